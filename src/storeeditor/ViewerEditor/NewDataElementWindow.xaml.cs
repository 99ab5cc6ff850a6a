/*
 * A modal dialog whose bindings read and write its own properties; each setter raises
 * PropertyChanged so the controls show changes made in code, and the OK handler ends ShowDialog
 * with a true result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace storeeditor.ViewerEditor
{
    /// <summary>
    /// Asks the name of a new data element (collection, key/value set) of ElementDataType, with
    /// OptionalElementNames offered; OK returns true with ElementName set.
    /// </summary>
    public partial class NewDataElementWindow : Window, INotifyPropertyChanged
    {
        private string fElementDataType = "";
        private string fElementName = "";

        public ObservableCollection<string> OptionalElementNames { get; } = new ObservableCollection<string>();

        public NewDataElementWindow()
        {
            InitializeComponent();
            // Bindings with no source of their own now resolve against this window.
            DataContext = this;
        }

        public string ElementDataType { get => fElementDataType; set { fElementDataType = value; NotifyPropertyChanged(); } }
        public string ElementName { get => fElementName; set { fElementName = value; NotifyPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the change
        /// for itself.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends ShowDialog with true; closing any other way leaves it
            // false.
            DialogResult = true;
            Close();
        }
    }
}
