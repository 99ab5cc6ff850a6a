/*
 * Modal prompt for a single collection name, which the caller reads from CollectionName after
 * ShowDialog returns true.
 */
using System.Windows;

namespace schemaeditor
{
    public partial class AddCollectionDialog : Window
    {
        public string CollectionName { get; set; }
        public AddCollectionDialog(Window aOwner)
        {
            Owner = aOwner;
            InitializeComponent();
            // Makes the dialog its own binding source, so the XAML can bind directly to
            // CollectionName.
            DataContext = this;
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
