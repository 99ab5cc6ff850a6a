using System;
using System.Windows.Input;

namespace SELLEVEX {
  /// <summary>
  /// A command that runs an action; it can always execute.
  /// </summary>
  public class CommandHandler : ICommand {
    private readonly Action fAction;

    public CommandHandler(Action aAction) {
      fAction = aAction;
    }

    /// <summary>
    /// Never raised: the command can always execute.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? aParameter) {
      return true;
    }

    public void Execute(object? aParameter) {
      fAction();
    }
  }
}
