/*
 * A rename window whose buttons set DialogResult, true for OK and false for Cancel, and then close
 * it.
 */
using System.Windows;

namespace schemaeditor {
  public partial class RenameItemDialog: Window {
    public RenameItemDialog(Window aOwner) {
      Owner = aOwner;
      InitializeComponent();
      // Points the XAML bindings at this window's own OldName and NewName.
      DataContext = this;
    }

    public string OldName { get; set; }
    public string NewName { get; set; }

    private void OK_Button_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      Close();
    }

    private void Cancel_Button_Click_1(object sender, RoutedEventArgs e) {
      DialogResult = false;
      Close();
    }
  }
}
