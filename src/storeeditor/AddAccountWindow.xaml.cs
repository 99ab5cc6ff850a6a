/*
 * Dialog whose OK and Cancel buttons set DialogResult to true or false and close, so ShowDialog
 * returns that value to the caller.
 */
using System.Windows;

namespace storeeditor
{
    public partial class AddAccountWindow : Window
    {
        public AddAccountWindow()
        {
            InitializeComponent();
        }

        private void Button_OK_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = false;
            Close();
        }
    }
}
