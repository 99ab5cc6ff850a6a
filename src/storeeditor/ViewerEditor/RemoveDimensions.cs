/*
 * Dialog that lists dimension entries for the user to check or uncheck, and closes with
 * DialogResult true on Apply or false on Cancel. After ShowDialog returns, the caller can read the
 * IsChecked flags in Dimensions. The three selection buttons share one helper that sets entries to
 * true or false, or flips each one.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace storeeditor.ViewerEditor
{
    /// <summary>
    /// Interaction logic for RemoveDimensions.xaml
    /// </summary>
    public partial class RemoveDimensions : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Get-only and created once, so bindings keep this same instance; entries are added to it
        /// rather than the collection being replaced.
        /// </summary>
        public ObservableCollection<DimensionSelected> Dimensions { get; } = new ObservableCollection<DimensionSelected>();

        string fActionDescription = "All objects in selected dimensions will be removed...";

        public RemoveDimensions()
        {
            InitializeComponent();

            // Binding the window to itself makes the XAML bindings resolve against Dimensions and
            // ActionDescription.
            DataContext = this;
        }

        public string ActionDescription
        {
            get
            { return fActionDescription; }
            set
            {
                fActionDescription = value;
                // CallerMemberName supplies "ActionDescription" as the name, so bound text
                // refreshes.
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Button_Apply_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Button_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            SelectDimensions(true);
        }

        private void Button_SelectToggle_Click(object sender, RoutedEventArgs e)
        {
            SelectDimensions(null);
        }

        private void Button_SelectNone_Click(object sender, RoutedEventArgs e)
        {
            SelectDimensions(false);
        }

        /// <summary>
        /// Null flips each entry's current IsChecked, and true or false sets it. With two or more
        /// highlighted rows only those change; with one or none every entry changes, so one
        /// highlighted row plus Select None clears all entries.
        /// </summary>
        void SelectDimensions(bool? aValue)
        {
            if (SelectedDimensions.SelectedItems.Count > 1)
            { // a selected group
              // select the specified selected objects
                foreach (Object lItem in SelectedDimensions.SelectedItems)
                {
                    // Highlighted items that aren't DimensionSelected are skipped.
                    if (lItem is DimensionSelected)
                        (lItem as DimensionSelected).IsChecked = aValue == null ? !(lItem as DimensionSelected).IsChecked : aValue.Value;

                }
            }

            else
            {  // select all 
                foreach (DimensionSelected d in Dimensions)
                    d.IsChecked = aValue == null ? !d.IsChecked : aValue.Value;
            }
        }
    }
}
