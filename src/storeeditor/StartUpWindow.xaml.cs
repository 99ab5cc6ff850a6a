/*
 * Logs every unhandled exception on the UI dispatcher, asks the user whether to stop showing the
 * error dialog for that exception type for the rest of the session, and marks the exception
 * handled so the application keeps running. It also stores the startup arguments for later checks.
 */
using System;
using System.Windows;
using SELLEVEX;
using System.Collections.Generic;

namespace storeeditor
{
    public partial class App: Application
    {
        /// <summary>
        /// A "No" answer is stored as false, so that exception type keeps prompting.
        /// </summary>
        readonly Dictionary<Type, bool> fSuppressedExceptionTypes= new Dictionary<Type, bool>();
        protected override void OnStartup(StartupEventArgs e)
        {
            //setup unhandled exception handler   -- use with care!
            Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler((sender, unhandledException) =>
            {
                Log.WriteLn(unhandledException.Exception.Message + "\n" + unhandledException.Exception.StackTrace, LogLevel.llError);
                lock (fSuppressedExceptionTypes)
                {
                    // The dialog appears when the type is unseen or recorded as not suppressed.
                    if (!fSuppressedExceptionTypes.TryGetValue(unhandledException.Exception.GetType(), out bool supressed) || !supressed)
                    {
                        MessageBoxResult msgRes = MessageBox.Show("Unhandled exception occurred: " + unhandledException.Exception.Message + "\n\nSuppress this exception type for this session?", "Unhandled exception", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No);
                        fSuppressedExceptionTypes[unhandledException.Exception.GetType()] = msgRes == MessageBoxResult.Yes;
                    }
                }
                // Suppressed types are still logged before being marked handled.
                unhandledException.Handled = true;
            });

            base.OnStartup(e);
        }


        public static string[] CommandLineArguments { get; set; } = null;

        /// <summary>
        /// If command line are provided assume they are something like [workentry|database] [filename]
        /// </summary>
        public static bool CommandLineParameterSet { get { return CommandLineArguments != null && CommandLineArguments.Length > 0 && CommandLineArguments[0].Length > 0; } }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // With no arguments this is an empty array, so CommandLineParameterSet reports false.
            CommandLineArguments = e.Args;
        }
    }
}
