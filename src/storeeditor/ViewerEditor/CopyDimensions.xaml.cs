/*
 * A modal dialog that lists dimensions with checkboxes beside a free-text offsets field, and acts
 * as its own binding source. The three selection buttons share one helper that sets, clears or
 * flips IsChecked. Apply and Cancel set DialogResult before closing, so ShowDialog returns true or
 * false to match.
 */
namespace storeeditor.ViewerEditor
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;

    using SELLEVEX;

    /// <summary>
    /// Interaction logic for CopyDimensions.xaml
    /// </summary>
    public partial class CopyDimensions : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Get-only, so bindings always see the same instance; entries can only be added or removed
        /// in place.
        /// </summary>
        public ObservableCollection<DimensionSelected> Dimensions { get; } = new ObservableCollection<DimensionSelected>();

        private string fActionDescription = "All objects in all selected dimensions will be copied to dimensions with the given offsets...";
        public string ActionDescription { get => fActionDescription; set { fActionDescription = value; NotifyPropertyChanged(); } }

        private string fDimensionOffsets = "";
        public string DimensionOffsets { get => fDimensionOffsets; set { fDimensionOffsets = value; NotifyPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName supplies the name of the property whose setter called this, so each
            // setter notifies for itself without naming it.
            PropertyChanged?.Invoke(this, new(propertyName));
        }

        public CopyDimensions()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties; without this they
            // would find no source.
            DataContext = this;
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

        private void SelectDimensions(bool? aValue)
        {
            // A single highlighted row counts as no selection, so the action falls through to the
            // whole list; with three rows highlighted, Toggle flips just those three.
            if (SelectedDimensions.SelectedItems.Count > 1)
            {
                foreach(var dimension in SelectedDimensions.SelectedItems)
                {
                    // SelectedItems is untyped, so each item is matched to the row type before it
                    // is changed.
                    if (dimension is DimensionSelected selectedDim)
                    {
                        // A null argument means toggle: true becomes false and false becomes true.
                        selectedDim.IsChecked = aValue ?? !selectedDim.IsChecked;
                    }
                }
            }
            else
            {
                foreach (var dimension in Dimensions)
                {
                    dimension.IsChecked = aValue ?? !dimension.IsChecked;
                }
            }
        }

    }

    /// <summary>
    /// One list row. Every setter raises a change notification, even when the value is unchanged.
    /// </summary>
    public class DimensionSelected : NotifyPropertyChangedBase
    {
        private string fName = "";
        private string fTemplatedName = "";
        private bool fIsChecked;
        public bool IsChecked { get => fIsChecked; set { fIsChecked = value; NotifyPropertyChanged(); } }
        private int fDimension;
        public int Dimension { get => fDimension; set { fDimension = value; NotifyPropertyChanged(); } }
        public string Name { get => fName; set { fName = value; NotifyPropertyChanged(); } }

        public string TemplatedName { get => fTemplatedName; set { fTemplatedName = value;NotifyPropertyChanged(); } }
    }
}
