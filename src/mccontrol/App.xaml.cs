using System.Windows;
using SELLEVEX;

namespace mccontrol;

/// <summary>
/// The application: keeps the command line for MainWindow (hub URI, bin group, bin) and hands its
/// switches to StdIni (-Version, the TLS settings).
/// </summary>
public partial class App : Application
{
  public static string[] CommandLineArguments { get; set; }

  /// <summary>
  /// True when at least one argument was passed and the first is not empty.
  /// </summary>
  public static bool CommandLineParameterSet
  {
    get
    {
      return (CommandLineArguments != null) && (CommandLineArguments.Length > 0) && (CommandLineArguments[0].Length > 0);
    }
  }

  private void Application_Startup(object sender, StartupEventArgs e)
  {
    CommandLineArguments = e.Args;
    StdIni.CommandlineInitialize(e.Args);
  }
}
