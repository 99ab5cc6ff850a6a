using SELLEVEX;

namespace monitor;

/// <summary>
/// Base of the monitor's tree entries: a data context whose bindings are told of changed fields.
/// </summary>
internal class TMonBase : NotifyPropertyChangedBase
{
  /// <summary>
  /// Tells the bindings that the property aPropertyName changed.
  /// </summary>
  public void OnPropertyChanged(string aPropertyName)
  {
    NotifyPropertyChanged(aPropertyName);
  }
}
