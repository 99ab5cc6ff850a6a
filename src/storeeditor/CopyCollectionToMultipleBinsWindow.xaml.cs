/*
 * Lets the user tick a set of bins in a modal window that binds to its own properties, and reports
 * the choice through DialogResult. Bins is public and starts empty, so its BinSelected rows are
 * supplied from outside before the window is shown; afterwards the checked rows and
 * RemoveBeforeCopy carry the result. The Select All, Select None and Select Toggle buttons all go
 * through SelectBins. SelectBins acts on the highlighted rows when more than one is highlighted,
 * and on every row otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace storeeditor
{
    public partial class CopyCollectionToMultipleBinsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigning this public field directly raises no PropertyChanged, unlike assigning through
        /// Header.
        /// </summary>
        public string fHeader = "Copy collection % to the selected bins";
        public ObservableCollection<BinSelected> Bins { get; } = new ObservableCollection<BinSelected>();
        bool fRemoveBeforeCopy = true;

        public CopyCollectionToMultipleBinsWindow()
        {
            InitializeComponent();
            // Makes binding paths resolve against this window, so Bins, Header and
            // RemoveBeforeCopy are read from here.
            this.DataContext = this;
        }

        public string Header
        {
            get { return fHeader; }
            set
            {
                fHeader = value;
                this.NotifyPropertyChanged("Header");
            }
        }

        public bool RemoveBeforeCopy
        {
            get { return fRemoveBeforeCopy; }
            set
            {
                fRemoveBeforeCopy = value;
                this.NotifyPropertyChanged("RemoveBeforeCopy");
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Select_All_Button(object sender, RoutedEventArgs e)
        {
            SelectBins(true);
        }

        private void Select_None_Button(object sender, RoutedEventArgs e)
        {
            SelectBins(false);
        }

        private void Select_Toggle_Button(object sender, RoutedEventArgs e)
        {
            SelectBins(null);
        }

        /// <summary>
        /// aValue true checks, false unchecks, and null flips each row's own state. With two or
        /// more rows highlighted only those rows change; with zero or one highlighted every bin
        /// changes, so one highlighted row plus Select None still clears all bins.
        /// </summary>
        private void SelectBins(bool? aValue)
        {
            if (BinsListBox.SelectedItems.Count > 1)
            {
                foreach (var item in BinsListBox.SelectedItems)
                {
                    BinSelected? bin = item as BinSelected;
                    if (bin != null)
                        bin.IsChecked = bin.IsChecked = aValue ?? !bin.IsChecked;
                }
            }
            else
            {
                foreach (var bin in Bins)
                    bin.IsChecked = aValue ?? !bin.IsChecked;
            }
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return true to the caller; setting DialogResult is only allowed on
            // a window opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }

    /// <summary>
    /// One row of the bin list: a name and a check state, each raising a change notification with
    /// its property name when set.
    /// </summary>
    public class BinSelected : SELLEVEX.NotifyPropertyChangedBase
    {
        string fName;
        bool fIsChecked;


        public string Name
        {
            get { return fName; }
            set
            {
                fName = value;
                this.NotifyPropertyChanged("Name");
            }
        }

        public bool IsChecked
        {
            get { return fIsChecked; }
            set
            {
                fIsChecked = value;
                this.NotifyPropertyChanged("IsChecked");
            }
        }
    }
}
