/*
 * Raises PropertyChanged: NotifyPropertyChanged receives the calling member's name through
 * CallerMemberName, while SignalPropertyChanged lets outside code raise it for any name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SELLEVEX {
  public class NotifyPropertyChangedBase : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string aPropertyName = "") {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aPropertyName));
    }

    public void SignalPropertyChanged(string aPropertyName) {
      NotifyPropertyChanged(aPropertyName);
    }
  }
}
