/*
 * Code-behind for a modal dialog that shows schema names as check boxes in the SchemaNames list.
 * Three buttons check all of them, none of them, or flip each one, and OK and Cancel close the
 * window with a true or false DialogResult for the caller to read.
 */
using System.Windows;
using System.Windows.Controls;

namespace schemaeditor
{
    /// <summary>
    /// Interaction logic for ImportSchemaWindow.xaml
    /// </summary>
    public partial class ImportSchemaWindow : Window
    {
        public ImportSchemaWindow()
        {
            InitializeComponent();
        }

        private void Button_Selection_All_Click(object sender, RoutedEventArgs e)
        {
            foreach (object lObject in this.SchemaNames.Items)
            {
                // Any item that is not a CheckBox is skipped, so the list may hold other content.
                CheckBox? lCheckBox = lObject as CheckBox;
                if (lCheckBox != null)
                {
                    lCheckBox.IsChecked = true;
                }
            }
        }

        private void Button_Selection_Toggle_Click(object sender, RoutedEventArgs e)
        {
            foreach (object lObject in this.SchemaNames.Items)
            {
                CheckBox? lCheckBox = lObject as CheckBox;
                if (lCheckBox != null)
                {
                    // IsChecked is a nullable bool, and negating null gives null, so a check box
                    // in the indeterminate state stays indeterminate.
                    lCheckBox.IsChecked = !lCheckBox.IsChecked;
                }
            }
        }

        private void Button_Selection_None_Click(object sender, RoutedEventArgs e)
        {
            foreach (object lObject in this.SchemaNames.Items)
            {
                CheckBox? lCheckBox = lObject as CheckBox;
                if (lCheckBox != null)
                {
                    lCheckBox.IsChecked = false;
                }
            }
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // For a window opened with ShowDialog, setting DialogResult makes ShowDialog return
            // this value to the caller.
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

    }
}
