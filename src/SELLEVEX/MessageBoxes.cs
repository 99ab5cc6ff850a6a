/*
 * Wraps the WPF MessageBox with one call per icon style. The owner defaults to the application's
 * main window when none is given, and a log level can be mapped to a matching box.
 */
using System.Windows;

namespace SELLEVEX
{
    public class MessageBoxes
    {
        public static void ShowMessageBoxError(string aMessage, string aCaption, Window? aOwner=null)
        {
            MessageBox.Show(aOwner??Application.Current.MainWindow, aMessage, aCaption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowMessageBoxOK(string aMessage, string aCaption, Window? aOwner = null)
        {
            // Same as the other boxes but with no icon.
            MessageBox.Show(aOwner ?? Application.Current.MainWindow, aMessage, aCaption, MessageBoxButton.OK);
        }

        public static void ShowMessageBoxInfo(string aMessage, string aCaption, Window? aOwner = null)
        {
            MessageBox.Show(aOwner ?? Application.Current.MainWindow, aMessage, aCaption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ShowMessageBoxWarning(string aMessage, string aCaption, Window? aOwner = null)
        {
            MessageBox.Show(aOwner ?? Application.Current.MainWindow, aMessage, aCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Error, OK and warning levels get their own box; every other level is shown as
        /// information.
        /// </summary>
        public static void ShowMessageBox(string aMessage, string aCaption, LogLevel aLogLevel, Window? aOwner = null)
        {
            switch(aLogLevel)
            {
                case LogLevel.llError :
                    ShowMessageBoxError(aMessage, aCaption, aOwner);
                    break;
                case LogLevel.llOK:
                    ShowMessageBoxOK(aMessage, aCaption, aOwner);
                    break;
                case LogLevel.llWarning:
                    ShowMessageBoxWarning(aMessage, aCaption, aOwner);
                    break;
                default:
                    ShowMessageBoxInfo(aMessage, aCaption, aOwner);
                    break;
            }
        }

        /// <summary>
        /// Shows OK and Cancel, with Cancel as the default button unless told otherwise; returns
        /// true only for OK, so Cancel or closing the box gives false.
        /// </summary>
        public static bool ShowMessageBoxConfirm(string aMessage, string aCaption, MessageBoxImage aImage = MessageBoxImage.Warning, MessageBoxResult aDefaultResult = MessageBoxResult.Cancel)
        {
            return MessageBox.Show(Application.Current.MainWindow, aMessage, aCaption, MessageBoxButton.OKCancel, aImage, aDefaultResult) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Same as the overload above, but owned by the given window instead of the main window.
        /// </summary>
        public static bool ShowMessageBoxConfirm(Window aOwner, string aMessage, string aCaption, MessageBoxImage aImage = MessageBoxImage.Warning, MessageBoxResult aDefaultResult = MessageBoxResult.Cancel)
        {
            return MessageBox.Show(aOwner, aMessage, aCaption, MessageBoxButton.OKCancel, aImage, aDefaultResult) == MessageBoxResult.OK;
        }
    }
}
