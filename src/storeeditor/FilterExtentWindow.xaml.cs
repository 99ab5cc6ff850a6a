/*
 * A dialog for editing a rectangle given as four strings, MinX, MinY, MaxX and MaxY. The window is
 * its own data context, and each setter raises PropertyChanged so the bound fields refresh. OK
 * closes the dialog with DialogResult true and Cancel with false, and ShowDialog returns that
 * value.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace storeeditor
{
    /// <summary>
    /// Interaction logic for FilterExtentWindow.xaml
    /// </summary>
    public partial class FilterExtentWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        string fMinX;
        string fMinY;
        string fMaxX;
        string fMaxY;

        public FilterExtentWindow()
        {
            InitializeComponent();
            // Binding paths in the XAML resolve against this window, so the four properties below
            // are what the fields show and edit.
            this.DataContext = this;
            // Preset values are stored as text with comma decimal marks; this class never parses
            // or checks them, so whatever the user types is what the properties return.
            this.MinX = "121355,95";
            this.MinY = "489997,66";
            this.MaxX = "124496,76";
            this.MaxY = "493746,25";
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter below notifies for
        /// itself with no string literal.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public string MinX { 
            get { return fMinX;}
            set 
            { 
                fMinX = value;
                NotifyPropertyChanged();
            } 
        }
        public string MinY
        {
            get { return fMinY; }
            set
            {
                fMinY = value;
                NotifyPropertyChanged();
            }
        }
        public string MaxX
        {
            get { return fMaxX; }
            set
            {
                fMaxX = value;
                NotifyPropertyChanged();
            }
        }
        public string MaxY
        {
            get { return fMaxY; }
            set
            {
                fMaxY = value;
                NotifyPropertyChanged();
            }
        }


        void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog makes ShowDialog return that
            // value once the window closes.
            this.DialogResult = true;
            this.Close();
        }
        void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
