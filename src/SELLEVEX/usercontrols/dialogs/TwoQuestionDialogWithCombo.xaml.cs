/*
 * Implements a WPF dialog whose DataContext is the window itself, so its XAML can bind to the
 * question, combo options, selected option, answer and OK caption. Those properties raise
 * PropertyChanged with explicit names when set. OK and Cancel set DialogResult and close the
 * window. Setting DialogResult throws InvalidOperationException unless the window was opened with
 * ShowDialog.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace SELLEVEX.usercontrols.dialogs {
  public partial class TwoQuestionDialogWithCombo : Window, INotifyPropertyChanged {
    /// <summary>
    /// The collection is created once and never replaced, so callers add options to it and the
    /// bound combo updates.
    /// </summary>
    public ObservableCollection<string> ComboOptions { get; } = new();
    string fDialogQuestion;
    string fSelectedComboOption;
    string fDialogAnswer;

    private string fOkButtonCaption = "OK";

    /// <summary>
    /// OkButtonDefault and CancelButtonDefault raise no change notification, so bound controls only
    /// see the values they hold when the binding is read.
    /// </summary>
    public bool OkButtonDefault { get; set; } = true;

    public TwoQuestionDialogWithCombo() {
      InitializeComponent();
      DataContext = this;
    }

    public string DialogQuestion {
      get { return fDialogQuestion; }
      set {
        fDialogQuestion = value;
        NotifyPropertyChanged("DialogQuestion");
      }
    }

    public string SelectedComboOption {
      get { return fSelectedComboOption; }
      set { 
        fSelectedComboOption = value; 
        NotifyPropertyChanged("SelectedComboOption"); 
      }
    }

    public string DialogAnswer {
      get { return fDialogAnswer; }
      set {
        fDialogAnswer = value;
        NotifyPropertyChanged("DialogAnswer");
      }
    }

    public string OkButtonCaption {
      get { return fOkButtonCaption; }
      set {
        fOkButtonCaption = value;
        NotifyPropertyChanged("OkButtonCaption");
      }
    }

    public bool CancelButtonDefault { get; set; } = false;

    private void Button_Ok_Click(object sender, RoutedEventArgs e) {
      this.DialogResult = true;
      this.Close();
    }

    private void Button_Cancel_Click(object sender, RoutedEventArgs e) {
      this.DialogResult = false;
      this.Close();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Callers pass the property name explicitly, so the CallerMemberName default is never used.
    /// </summary>
    protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
