/*
 * Captures the command-line arguments at startup into a static property that other code can read.
 */
namespace TilerEditor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public static string[] CommandLineArguments { get; set; }

        public static bool CommandLineParameterSet
        {
            get
            {
                // True only when a first argument exists and is non-empty; a null array before
                // startup gives false.
                return ((App.CommandLineArguments != null) && (App.CommandLineArguments.Length > 0) && (App.CommandLineArguments[0].Length > 0));
            }
        }

        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            App.CommandLineArguments = e.Args;
        }
    }
}
