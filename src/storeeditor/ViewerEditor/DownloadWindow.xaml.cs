using System.Windows;

namespace storeeditor.ViewerEditor
{
	/// <summary>
	/// Interaction logic for DownloadWindow.xaml
	/// </summary>
	public partial class DownloadWindow : Window
	{
		/// <summary>
		/// Sets no DataContext; the grid in its XAML holds no content.
		/// </summary>
		public DownloadWindow()
		{
			InitializeComponent();
		}
	}
}
