/*
 * Shows a top-most progress window and runs work against it. Create opens a non-modal dialog for
 * an owner window with a fresh cancellation source. CreateTask runs a delegate on the thread pool
 * with that dialog and token and logs any exception. Afterwards it closes the dialog, or relabels
 * Cancel as Close if the task marked an error. ProgressError and ProgressOK are derived from the
 * bar brush. The cancel button first requests cancellation and closes the window on a later press.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace SELLEVEX
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : Window, INotifyPropertyChanged
    {
        protected CancellationTokenSource fCancellationTokenSource;
        private int fProgressValuePercent;
        public bool CancelButtonClose;

        public static readonly SolidColorBrush pcOK = Brushes.Green;
        public static readonly SolidColorBrush pcWarning = Brushes.Orange;
        public static readonly SolidColorBrush pcError = Brushes.Red;

        public static ProgressDialog Create(Window aOwner, string aTitle, string aInitialAction = "initialising", WindowStartupLocation aStartupLocation = WindowStartupLocation.CenterOwner, int aInitialValuePercent = 0, bool aInitialIndeterminate = true)
        {
            // The initial value and indeterminate flag go straight into fields because the
            // ProgressValuePercent setter would turn indeterminate mode off.
            ProgressDialog pD = 
                new ProgressDialog(new CancellationTokenSource())
                {
                    Owner=aOwner,
                    WindowStartupLocation=aStartupLocation,
                    ProgressTitle = aTitle,
                    ProgressAction = aInitialAction,
                    ProgressError = false,
                    fProgressValuePercent = aInitialValuePercent,
                    fProgressIndeterminate = aInitialIndeterminate,
                };
            pD.Show();
            return pD;
        }

        public static Task CreateTask(Window aOwner, string aTitle, Action<ProgressDialog, CancellationToken> aTask, string aInitialAction = "initialising", WindowStartupLocation aStartupLocation = WindowStartupLocation.CenterOwner, int aInitialValuePercent=0, bool aInitialIndeterminate=true)
        {
            ProgressDialog dialog = Create(aOwner, aTitle, aInitialAction, aStartupLocation, aInitialValuePercent, aInitialIndeterminate);
            CancellationToken token = dialog.CancellationTokenSource.Token;
            return Task.Run(
                () =>
                {
                    try
                    {
                        // aTask runs on a thread-pool thread and gets the dialog's token, which
                        // the Cancel button trips.
                        aTask(dialog, token);
                    } 
                    catch(Exception e) 
                    {
                        Log.WriteLn(e);
                        // Closing the dialog and showing the error box are queued to the owner's
                        // dispatcher, since this code runs off the UI thread.
                        aOwner.Dispatcher.BeginInvoke(
                            () =>
                            {
                                dialog.Close();
                                MessageBoxes.ShowMessageBoxError($"There was an unhandled exception during the last task: {e.Message}", "Exception during task");
                            });
                    }
                    // If aTask left the bar red, the dialog stays open, and CancelButtonClose
                    // makes the next button press close it instead of cancelling.
                    if (dialog.ProgressError)
                    {
                        dialog.CancelButtonClose = true;
                        dialog.CancelButtonText = "Close";
                    }
                    else
                    {
                        aOwner.Dispatcher.BeginInvoke(() => { dialog.Close(); });
                    }
                }); 
        }

        public ProgressDialog(CancellationTokenSource aCancellationTokenSource)
        {
            InitializeComponent();
            Topmost = true;
            fCancellationTokenSource = aCancellationTokenSource;
            DataContext = this;
        }

        public CancellationTokenSource CancellationTokenSource
        {
            get { return fCancellationTokenSource; }
        }

        private string fProgressTitle = "Progress";
        public string ProgressTitle
        {
            get { return fProgressTitle; }
            set { fProgressTitle = value; NotifyPropertyChanged("ProgressTitle"); }
        }

        private string fProgressAction = "";
        public string ProgressAction
        {
            get { return fProgressAction; }
            set { fProgressAction = value; NotifyPropertyChanged("ProgressAction"); }
        }

        public int ProgressValuePercent
        {
            get { return fProgressValuePercent; }
            // Setting a value also ends indeterminate mode.
            set { fProgressValuePercent = value; NotifyPropertyChanged("ProgressValuePercent"); ProgressIndeterminate = false; }
        }

        public SolidColorBrush fProgressColor = pcOK;
        public SolidColorBrush ProgressColor
        {
            get { return fProgressColor; }
            set { fProgressColor = value; NotifyPropertyChanged("ProgressColor"); }
        }

        private bool fProgressIndeterminate = true;
        public bool ProgressIndeterminate
        {
            get { return fProgressIndeterminate; }
            // ProgressValueVisible depends on this flag, so it is notified as well.
            set { fProgressIndeterminate = value; NotifyPropertyChanged("ProgressIndeterminate"); NotifyPropertyChanged("ProgressValueVisible"); }
        }

        public bool ProgressError
        {
            // Compared by reference with the shared static brushes, so a warning colour makes both
            // ProgressError and ProgressOK false.
            get { return ProgressColor == pcError; }
            set { ProgressColor = value ? pcError : pcOK; }
        }

        public bool ProgressOK
        {
            get { return ProgressColor == pcOK; }
        }

        public Visibility ProgressValueVisible
        {
            // Hidden only for a negative value on a determinate bar; for example, -1 with
            // indeterminate false hides it.
            get { return ProgressValuePercent < 0 && !ProgressIndeterminate ? Visibility.Hidden : Visibility.Visible; }
        }

        public bool IsCancelled
        {
            // With no cancellation source, an unloaded window counts as cancelled.
            get { return fCancellationTokenSource?.IsCancellationRequested ?? !IsLoaded; }
        }

        private string fCancelButtonText = "Cancel";
        public string CancelButtonText
        {
            get { return fCancelButtonText; }
            set { fCancelButtonText = value; NotifyPropertyChanged("CancelButtonText"); }
        }

        private bool fCancelButtonEnabled = true;
        public bool CancelButtonEnabled
        {
            get { return fCancelButtonEnabled; }
            set { fCancelButtonEnabled = value; NotifyPropertyChanged("CancelButtonEnabled"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void DispatchClose()
        {
            Dispatcher.BeginInvoke(() => { Close(); });
        }

        public void DispatchCheckedClose()
        {
            // On the UI thread: if already cancelled, switch to Close and turn a green bar orange.
            // If not cancelled but the bar is not green, cancel and leave the window for the user
            // to close. Otherwise close now.
            Dispatcher.BeginInvoke(() => 
            {
                if (IsCancelled)
                {
                    CancelButtonText = "Close";
                    CancelButtonEnabled = true;
                    if (ProgressOK)
                    {
                        ProgressColor = pcWarning;
                    }
                }
                else
                {
                    if (!ProgressOK)
                    {
                        CancellationTokenSource?.Cancel();
                        CancelButtonText = "Close";
                        CancelButtonEnabled = true;
                    }
                    else
                    {
                        Close();
                    }
                }
            });
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Is this a task dialog?
            if (fCancellationTokenSource != null && !CancelButtonClose)
            {
                if (!fCancellationTokenSource.IsCancellationRequested)
                {
                    CancelButtonEnabled = false;
                    fCancellationTokenSource.Cancel();
                    return;
                }
            }
            Close();
        }
    }
}
