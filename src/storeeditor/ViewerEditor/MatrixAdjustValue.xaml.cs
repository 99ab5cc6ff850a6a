/*
 * Modal dialog editing SubTitle, Factor, Offset and Affecting through bindings to itself. OK and
 * Cancel close it with DialogResult true or false, and the caller then reads the properties back.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace storeeditor.ViewerEditor
{
	/// <summary>
	/// Interaction logic for MatrixAdjustValue.xaml
	/// </summary>
	public partial class MatrixAdjustValue : Window, INotifyPropertyChanged
	{
		private string fSubTitle = "";
		/// <summary>
		/// Factor starts at 1.0 and Offset at 0.0, and these stay until the user or the caller
		/// changes them.
		/// </summary>
		private double fFactor = 1.0;
		private double fOffset = 0.0;
		private int fAffecting = 0;

		public MatrixAdjustValue()
		{
			InitializeComponent();
			DataContext = this;
		}

		public string SubTitle { get => fSubTitle; set { fSubTitle = value; NotifyPropertyChanged(); } }
		public double Factor { get => fFactor; set { fFactor = value; NotifyPropertyChanged(); } }
		public double Offset { get => fOffset; set { fOffset = value; NotifyPropertyChanged(); } }
		public int Affecting { get => fAffecting; set { fAffecting = value; NotifyPropertyChanged(); } }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		private void Button_OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}


		/// <summary>
		/// Closing with false lets the caller tell a cancel apart from a confirmed edit.
		/// </summary>
		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
