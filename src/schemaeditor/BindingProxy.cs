/*
 * Holds one object in a dependency property, MainWindowContext, which starts as null. Being a
 * Freezable, it can sit among resources and still be a binding source there.
 */
using System.Windows;

namespace schemaeditor {
  public class BindingProxy : Freezable {
    /// <summary>
    /// Freezable needs this factory to make copies; it returns a new proxy with its property unset.
    /// </summary>
    protected override Freezable CreateInstanceCore() {
      return new BindingProxy();
    }

    public object MainWindowContext {
      get { return GetValue(MainWindowContextProperty); }
      set { SetValue(MainWindowContextProperty, value); }
    }
    public static readonly DependencyProperty MainWindowContextProperty =
        DependencyProperty.Register("MainWindowContext", typeof(object),
                                    typeof(BindingProxy), new UIPropertyMetadata(null));
  }
}
