/*
 * A dialog window for editing a Parameter object that it creates itself and binds as its data
 * context, so the XAML fields write straight into that object. The Add and Remove buttons edit the
 * parameter's Selection collection. OK and Cancel close the window, and they set DialogResult only
 * when it was opened modally.
 */
using System.Collections.Generic;
using System.Windows;
using ColorPicker;
using ColorPicker.Models;

namespace SELLEVEX {
    /// <summary>
    /// Interaction logic for EditParameter.xaml
    /// </summary>
    public partial class EditParameter:Window {
        /// <summary>
        /// The caller reads this after the window closes to get the edited values; the private
        /// setter keeps the bound instance fixed.
        /// </summary>
        public Parameter Parameter { get; private set; } = new Parameter();

        public EditParameter() {
            InitializeComponent();
            DataContext = Parameter;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e) {
            // DialogResult can only be set on a window opened with ShowDialog, so this check lets
            // the window also be closed when it was opened with Show.
            if(System.Windows.Interop.ComponentDispatcher.IsThreadModal) {
                this.DialogResult = false;
            }
            this.Close();
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e) {
            if(System.Windows.Interop.ComponentDispatcher.IsThreadModal) {
                this.DialogResult = true;
            }
            this.Close();
        }

        private void Button_Selection_Add_Click(object sender, RoutedEventArgs e) {
            // The text is added exactly as typed, so an empty string or a repeated entry is added
            // as well.
            Parameter.Selection.Add(NewSelectionText.Text);
        }

        private void Button_Selection_Remove_Click(object sender, RoutedEventArgs e) {
            if(Parameter.Selection.Count>0 &&SelectionListView.SelectedValue!=null) {
                // The removed value is copied back into the text box so that it can be edited and
                // added again.
                NewSelectionText.Text = SelectionListView.SelectedValue as string;
                Parameter.Selection.Remove(SelectionListView.SelectedValue as string);
            }
        }

    }

}
