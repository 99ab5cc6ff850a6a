/*
 * Small modal dialog that collects an Origin and a Destination integer through bindings to itself.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace storeeditor.ViewerEditor
{
	public partial class MatrixGotoOD : Window, INotifyPropertyChanged
	{
		private int fOrigin;
		private int fDestination;

		public MatrixGotoOD()
		{
			InitializeComponent();
			DataContext = this;
		}

		public int Origin { get => fOrigin; set { fOrigin = value; NotifyPropertyChanged(); } }
		public int Destination { get => fDestination; set { fDestination = value; NotifyPropertyChanged(); } }


		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		/// <summary>
		/// Only this handler sets DialogResult, so closing the window any other way makes
		/// ShowDialog return false.
		/// </summary>
		private void Button_Goto_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
	}
}
