using System.Windows;

namespace IMBMonitor
{
    /// <summary>
    /// The monitor's start: the first argument, the URI of the hub to watch, goes to
    /// CommandLineCache before the main window opens.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            CommandLineCache.CommandLineArgument = e.Args.Length > 0 ? e.Args[0] : "";
        }
    }
}
