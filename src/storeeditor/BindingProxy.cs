/*
 * Stores any object, null by default, in a Data dependency property on a Freezable, so XAML
 * resources can hold a bound value and hand it to other bindings.
 */
using System.Windows;

namespace storeeditor
{
    public class BindingProxy : Freezable
    {
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(
                "Data", typeof(object),
                typeof(BindingProxy), new UIPropertyMetadata(null));
    }

}
