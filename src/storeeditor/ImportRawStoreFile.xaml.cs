/*
 * Collects the inputs for importing a raw store file: the store file path, a schema file path, a
 * collection name and whether to create new schema entries. Both browse buttons fill in their path
 * and, while CollectionName is still empty, propose a name from the chosen path. So whichever file
 * is picked first sets the name, and a typed name is kept. OK and Cancel set DialogResult to
 * match, and the values remain on the bound properties.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Runtime.CompilerServices;

namespace storeeditor
{
	/// <summary>
	/// Interaction logic for ImportRawStoreFile.xaml
	/// </summary>
	public partial class ImportRawStoreFileDialog : Window, INotifyPropertyChanged
	{
		string fRawStoreFileName;
		public string RawStoreFileName
		{
			get => fRawStoreFileName;
			set
			{
				fRawStoreFileName = value;
				NotifyPropertyChanged();
			}
		}

		string fRawSchemaFileName;

		public string RawSchemaFileName
		{
			get => fRawSchemaFileName;
			set
			{
				fRawSchemaFileName = value;
				NotifyPropertyChanged();
			}
		}

		string fCollectionName;

		public string CollectionName
		{
			get => fCollectionName;
			set
			{
				fCollectionName = value;
				NotifyPropertyChanged();
			}

		}

		bool fCreateNewSchemaEntries;
		public bool CreateNewSchemaEntries
		{
			get => fCreateNewSchemaEntries;
			set
			{
				fCreateNewSchemaEntries = value;
				NotifyPropertyChanged();
			}
		}

		public ImportRawStoreFileDialog()
		{
			InitializeComponent();
			DataContext = this; ;
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		private void BrowseStoreFileButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dlg = new OpenFileDialog();
			Dlg.InitialDirectory = "";
			Dlg.CheckFileExists = true;
			Dlg.CheckPathExists = true;
			Dlg.DefaultExt = "";
			// The patterns objects and deltas match only files with exactly those names and no
			// extension.
			Dlg.Filter = "Store objects files|objects|Store deltas files|deltas|All files (*.*)|*.*";
			if (Dlg.ShowDialog() == true)
			{
				RawStoreFileName = Dlg.FileName;
				// Uses the name of the folder that holds the file: for data\roads\objects,
				// GetDirectoryName gives data\roads and the result is roads.
				if (string.IsNullOrEmpty(CollectionName))
					CollectionName = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(Dlg.FileName));
			}
		}

		private void BrowseSchemaFileButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dlg = new OpenFileDialog();
			Dlg.InitialDirectory = "";
			Dlg.CheckFileExists = true;
			Dlg.CheckPathExists = true;
			Dlg.DefaultExt = ".wsc";
			Dlg.Filter = "Schema files (*.wsc)|*.wsc|All files (*.*)|*.*";
			if (Dlg.ShowDialog() == true)
			{
				RawSchemaFileName = Dlg.FileName;
				// Takes the schema file's own name: roads.wsc gives roads.
				if (string.IsNullOrEmpty(CollectionName))
					CollectionName = Path.GetFileNameWithoutExtension(Dlg.FileName);
			}
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// ShowDialog returns false, and the entered values are left as they were.
			DialogResult = false;
			Close();
		}
	}
}
