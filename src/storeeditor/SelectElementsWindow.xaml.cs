using System.Collections.ObjectModel;
using System.Windows;

namespace storeeditor
{
    /// <summary>
    /// Lists elements (bin and element name) with a check box each; OK returns true with the
    /// checked ones Selected.
    /// </summary>
    public partial class SelectElementsWindow : Window
    {
        public ObservableCollection<SelectableElement> Elements { get; } = new ObservableCollection<SelectableElement>();

        public SelectElementsWindow()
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
