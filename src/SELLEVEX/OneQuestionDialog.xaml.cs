/*
 * Dialog that asks one question and takes one answer. The window is its own DataContext, so the
 * XAML binds to the question, answer and OK caption, which raise change notifications when set.
 * PasswordMode switches which input is visible, the answer box or the password box. OK and Cancel
 * set DialogResult to true or false and close.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace SELLEVEX
{
    /// <summary>
    /// Interaction logic for OneQuestionDialog.xaml
    /// </summary>
    public partial class OneQuestionDialog : Window, INotifyPropertyChanged
    {
        private string fDialogQuestion;
        private string fDialogAnswer;
        private string fOkButtonCaption = "OK";

        public bool OkButtonDefault { get; set; } = true;
        public bool CancelButtonDefault { get; set; } = false;
        /// <summary>
        /// With no setter run, this is Visible, the enum's zero value, so the answer box shows by
        /// default.
        /// </summary>
        public Visibility VisibilityDialogAnswer { get; private set; }
        public Visibility VisibilityMainPasswordBox { get; private set; } = Visibility.Collapsed;

        public OneQuestionDialog()
        {
            InitializeComponent();
            DataContext = this;
        }

        public string DialogQuestion
        {
            get { return fDialogQuestion; }
            set { fDialogQuestion = value; NotifyPropertyChanged("DialogQuestion"); }
        }

        public string DialogAnswer
        {
            get { return fDialogAnswer; }
            set { fDialogAnswer = value; NotifyPropertyChanged("DialogAnswer"); }
        }

        public string OkButtonCaption
        {
            get { return fOkButtonCaption; }
            set { fOkButtonCaption = value; NotifyPropertyChanged("OkButtonCaption"); }
        }

        public bool PasswordMode
        {
            // Password mode is read back from the password box's visibility rather than kept in a
            // separate field.
            get { return VisibilityMainPasswordBox == Visibility.Visible; }
            set
            {
                VisibilityDialogAnswer = value ? Visibility.Collapsed : Visibility.Visible;
                VisibilityMainPasswordBox = value ? Visibility.Visible : Visibility.Collapsed;
                // Both visibilities are raised here because their setters are private and do not
                // notify.
                NotifyPropertyChanged("VisibilityDialogAnswer");
                NotifyPropertyChanged("VisibilityMainPasswordBox");
            }
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters pass names explicitly; when no name is passed, CallerMemberName fills in the
        /// calling member.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
