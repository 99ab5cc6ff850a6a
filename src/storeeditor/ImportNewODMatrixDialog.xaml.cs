/*
 * Lets the user pick a matrix data file, scans it to list its fields with check boxes, and records
 * the detected delimiter and decimal separator for the import. Selecting a file guesses JSON or
 * text from its extension. Scanning then fills Fields, corrects ImportFormat for text files from
 * the first line, sets FloatFormat and enables the field list. Every property raises
 * PropertyChanged, so the XAML bindings, rooted at the dialog through DataContext, follow each
 * change. Fields is shown through FieldsView, so sorting by column header reorders the view and
 * not the collection.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SELLEVEX;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace storeeditor
{
  /// <summary>
  /// Interaction logic for ImportNewODMatrixDialog.xaml
  /// </summary>
	public partial class ImportNewODMatrixDialog : Window, INotifyPropertyChanged
  {
	  /// <summary>
	  /// Stays false until a scan succeeds; a later failed scan does not set it back.
	  /// </summary>
	  bool fIsFieldsListEnabled = false;
	  public bool IsFieldsListEnabled
	  {
		  get => fIsFieldsListEnabled;
		  set
		  {
			  fIsFieldsListEnabled = value;
			  NotifyPropertyChanged();
		  }
	  }

	  /// <summary>
	  /// Values of ImportFormat; when scanning, the three text codes map to the delimiters ';', tab
	  /// and ','.
	  /// </summary>
	  public const int IF_WKT_SemiColon = 0;
	  public const int IF_WKT_Tab = 1;
	  public const int IF_WKT_Comma = 2;
	  public const int IF_JSON = 3;

	  /// <summary>
	  /// Values of FloatFormat, the decimal separator used by numbers in the data rows.
	  /// </summary>
	  public const int FF_Dot = 0;
	  public const int FF_Comma = 1;
	  /// <summary>
	  /// Sorted view over Fields that the list shows; its SortDescriptions change display order
	  /// only.
	  /// </summary>
	  public CollectionViewSource FieldsView { get; set; } = new CollectionViewSource();

	  public ObservableCollection<ImportODMatrixField> Fields { get; set; } = new ObservableCollection<ImportODMatrixField>();

	  /// <summary>
	  /// Tab is the starting guess; scanning a text file replaces it with what the first line
	  /// shows.
	  /// </summary>
	  int fImportFormat = IF_WKT_Tab;
	  /// <summary>
	  /// Starts at 0, which is FF_Dot.
	  /// </summary>
	  int fFloatFormat;
	  string fFileName = "";
		string fNewMatrixName = "TRAF_ODMATRIX.dX";
	  public ImportNewODMatrixDialog()
    {
      InitializeComponent();
      // The view is bound to this collection instance, so later Clear and Add calls on Fields show
      // up in it; replacing Fields with a new collection would leave the view on the old one.
      FieldsView.Source = Fields;
      // Bindings in the XAML resolve against this dialog's own properties.
      DataContext = this; ;
    }

	  #region INotifyPropertyChanged Members

	  public event PropertyChangedEventHandler PropertyChanged;

	  /// <summary>
	  /// CallerMemberName supplies the calling property's name, so each setter raises a change for
	  /// itself; setters notify even when the value is unchanged.
	  /// </summary>
	  protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
	  {
		  PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	  }

	  #endregion

	  public int ImportFormat
	  {
		  get => fImportFormat;
		  set
		  {
			  fImportFormat = value;
			  NotifyPropertyChanged();
		  }
	  }

	  public int FloatFormat
	  {
		  get => fFloatFormat;
		  set
		  {
			  fFloatFormat = value;
			  NotifyPropertyChanged();
		  }
	  }

	  public string FileName
	  {
		  get => fFileName;
		  set
		  {
			  fFileName = value;
			  NotifyPropertyChanged();
		  }
	  }

		public string NewMatrixName
		{
			get => fNewMatrixName;
			set
			{
				fNewMatrixName = value;
				NotifyPropertyChanged();
			}
		}

	  private void Button_Select_FileName_Click(object sender, RoutedEventArgs e)
	  {
		  OpenFileDialog Dlg = new OpenFileDialog();
		  Dlg.InitialDirectory = "";
		  Dlg.CheckFileExists = true;
		  Dlg.CheckPathExists = true;
		  Dlg.DefaultExt = ImportFormat == IF_JSON ? ".json" : ".csv";
		  // The filter index is 1-based: 3 selects the JSON entry and 2 the text entry of the
		  // filter below.
		  Dlg.FilterIndex = ImportFormat == IF_JSON ? 3 : 2;
		  Dlg.Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|JSON file (*.json)|*.json|All files (*.*)|*.*";
		  if (Dlg.ShowDialog() == true)
		  {
			  FileName = Dlg.FileName;
			  // Only the extension decides JSON: .json and .jsn, in any case after ToLower, switch
			  // to JSON with dot decimals. Every other extension resets to tab and leaves
			  // FloatFormat as it was until a scan.
			  var Extension = Path.GetExtension(FileName).ToLower();
			  if (Extension == ".json" || Extension == ".jsn")
			  {
				  ImportFormat = IF_JSON;
				  FloatFormat = FF_Dot;
			  }
			  else
				  ImportFormat = IF_WKT_Tab;
		  }
	  }

	  private void Button_Scan_File_Click(object sender, RoutedEventArgs e)
	  {
		  // Both branches clear Fields first, so a rescan replaces the list rather than adding to
		  // it; with no file chosen the read throws and only the error box appears.
		  if (ImportFormat == IF_JSON)
		  {
			  FloatFormat = FF_Dot;
			  Fields.Clear();
			  try
			  {
				  // Every top-level key except x and y, compared ignoring case, becomes a checked
				  // field. Example: {"X":..,"y":..,"trips":..} yields the single field trips. JSON
				  // whose root is not an object makes Parse throw into the catch.
				  JToken j = JObject.Parse(File.ReadAllText(FileName));
				  foreach (var pair in (JObject)j)
				  {
					  if (!pair.Key.Equals("x", StringComparison.OrdinalIgnoreCase) && !pair.Key.Equals("y", StringComparison.OrdinalIgnoreCase))
						  Fields.Add(new ImportODMatrixField { Name = pair.Key, IsChecked = true });
				  }

				  IsFieldsListEnabled = true;
			  }
			  catch (Exception ex)
			  {
				  MessageBoxes.ShowMessageBoxError("Exception reading matrix data as JSON: " + ex.Message, "Exception reading data", this);
			  }
		  }
		  else
		  {
			  bool CheckedFormat = false;
			  Fields.Clear();
			  try
			  {
				  using (StreamReader ImportFile = new StreamReader(FileName))
				  {
					  // The first line only decides the delimiter: a tab wins over ';', which wins
					  // over ','. An empty file gives null here, and the resulting exception is
					  // reported by the catch below.
					  var str = ImportFile.ReadLine();
					  ImportFormat = str.Contains('\t') ? IF_WKT_Tab : str.Contains(';') ? IF_WKT_SemiColon : IF_WKT_Comma;
					  // ImportFormat 0 is IF_WKT_SemiColon, so this maps the three text formats
					  // back to their delimiter characters.
					  var dChar = ImportFormat == IF_WKT_Tab ? '\t' : ImportFormat == 0 ? ';' : ',';
					  while (!ImportFile.EndOfStream)
					  {
						  str = ImportFile.ReadLine();
						  // A non-empty line without the delimiter is a field name, trimmed; lines
						  // with the delimiter are data rows and only feed the separator check.
						  // Empty lines reach the else branch but, having neither '.' nor ',',
						  // change nothing.
						  if (str.Length > 0 && !str.Contains(dChar))
						  {
							  var FieldName = (str.Trim());
							  Fields.Add(new ImportODMatrixField { Name = FieldName, IsChecked = true });
						  }
						  else if (!CheckedFormat)
						  {
							  // The first data row with only dots or only commas fixes
							  // FloatFormat. For example, "1.5;2" gives FF_Dot and "1,5;2" gives
							  // FF_Comma. In a comma-delimited file commas are delimiters, so only
							  // dots count. If no row decides, the previous value stays.
							  if (str.Contains('.') && (dChar == ',' || !str.Contains(',')))
							  {
								  CheckedFormat = true;
								  FloatFormat = FF_Dot;
							  }
							  else if (dChar != ',' && str.Contains(',') && !str.Contains('.'))
							  {
								  CheckedFormat = true;
								  FloatFormat = FF_Comma;
							  }
						  }
					  }
					  IsFieldsListEnabled = true;
				  }
			  }
			  catch (Exception ex)
			  {
				  MessageBoxes.ShowMessageBoxError("Exception reading matrix data as text: " + ex.Message, "Exception reading data", this);
			  }
		  }
	  }

	  private void Button_Import_Click(object sender, RoutedEventArgs e)
	  {
		  // Setting DialogResult makes ShowDialog return true; Fields and the format properties
		  // keep their scanned state.
		  DialogResult = true;
		  Close();
	  }

	  private void ListView_Header_Click(object sender, RoutedEventArgs e)
	  {
		  // Each column header's Tag holds the property name to sort by.
		  var header = e.Source as GridViewColumnHeader;
		  if (header != null)
			  SetFieldsSorting(header.Tag as string);
	  }

	  private void SetFieldsSorting(string aFieldName)
	  {
		  // Re-clicking the column currently sorted ascending flips it to descending; any other
		  // click gives ascending. Example: clicking Name three times gives ascending, descending,
		  // ascending.
		  var NewDirection = FieldsView.SortDescriptions.Count != 0 && FieldsView.SortDescriptions[0].PropertyName.Equals(aFieldName) && FieldsView.SortDescriptions[0].Direction != ListSortDirection.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
		  // Only one sort key is kept, so the previous column's order is dropped.
		  FieldsView.SortDescriptions.Clear();
		  FieldsView.SortDescriptions.Add(new SortDescription(aFieldName, NewDirection));
	  }

	  private void ListView_Check_Selected_Click(object sender, RoutedEventArgs e)
	  {
		  // The context menu is opened over the list, so its PlacementTarget leads back to the
		  // list whose selected rows change; if any cast fails, nothing changes.
		  var MenuItem = sender as MenuItem;
		  if (MenuItem != null)
		  {
			  var ContextMenu = MenuItem.Parent as ContextMenu;
			  if (ContextMenu != null)
			  {
				  var TheListView = ContextMenu.PlacementTarget as ListView;
				  if (TheListView != null)
				  {
					  foreach (var item in TheListView.SelectedItems)
					  {
						  var itm = item as ImportODMatrixField;
						  if (itm != null)
							  itm.IsChecked = true;
					  }
				  }
			  }
		  }
	  }

	  private void ListView_UnCheck_Selected_Click(object sender, RoutedEventArgs e)
	  {
		  // Same lookup as for checking, but every selected field is unchecked.
		  var MenuItem = sender as MenuItem;
		  if (MenuItem != null)
		  {
			  var ContextMenu = MenuItem.Parent as ContextMenu;
			  if (ContextMenu != null)
			  {
				  var TheListView = ContextMenu.PlacementTarget as ListView;
				  if (TheListView != null)
				  {
					  foreach (var item in TheListView.SelectedItems)
					  {
						  var itm = item as ImportODMatrixField;
						  if (itm != null)
							  itm.IsChecked = false;
					  }
				  }
			  }
		  }
	  }

	  private void ListView_Toggle_Selected_Click(object sender, RoutedEventArgs e)
	  {
		  var MenuItem = sender as MenuItem;
		  if (MenuItem != null)
		  {
			  var ContextMenu = MenuItem.Parent as ContextMenu;
			  if (ContextMenu != null)
			  {
				  var TheListView = ContextMenu.PlacementTarget as ListView;
				  if (TheListView != null)
				  {
					  // Each selected field flips on its own, so a mixed selection stays mixed
					  // with every box inverted.
					  foreach (var item in TheListView.SelectedItems)
					  {
						  var itm = item as ImportODMatrixField;
						  if (itm != null)
							  itm.IsChecked = !itm.IsChecked;
					  }
				  }
			  }
		  }
	  }
}
}
