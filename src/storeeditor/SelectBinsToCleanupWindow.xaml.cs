using System.Collections.ObjectModel;
using System.Windows;

namespace storeeditor
{
    /// <summary>
    /// Lists bins with a check box each; OK returns true with the bins to remove Selected.
    /// </summary>
    public partial class SelectBinsToCleanupWindow : Window
    {
        public ObservableCollection<CleanupWindowBin> Bins { get; } = new ObservableCollection<CleanupWindowBin>();

        public SelectBinsToCleanupWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
