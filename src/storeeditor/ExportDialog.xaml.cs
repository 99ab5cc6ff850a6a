/*
 * Collects export settings for a list of fields in a modal window that binds to its own properties
 * and closes with DialogResult true on export. The public integer constants are codes for format,
 * geometry type, part filter, float format and output target, and the bound properties store those
 * codes and raise PropertyChanged. Two setters derive other values: ExportFormat decides whether
 * the float format choice is visible and forces file output for shape and geopackage, and OutputTo
 * shows or hides the file name. Fields is wrapped by FieldsView so a header click can sort it.
 * Context menu items on the list check, uncheck, toggle or flag the highlighted ExportField rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using System.ComponentModel;
using SELLEVEX;

namespace storeeditor
{
    public partial class ExportDialog : Window, INotifyPropertyChanged
    {
        //formats
        public const int EF_WKT_SemiColon = 0;
        public const int EF_WKT_Tab = 1;
        public const int EF_WKT_Comma = 2;
        public const int EF_GEO_JSON = 3;
        public const int EF_JSON = 4;
        /// <summary>
        /// EF_SHAPE and EF_GDAL_GPKG make the ExportFormat setter force OutputTo to OT_File.
        /// </summary>
        public const int EF_SHAPE = 5;
        public const int EF_GDAL_GPKG = 6;

        //geometry types
        public const int GT_Polygon = 0;
        public const int GT_Line = 1;
        public const int GT_Point = 2;
        public const int GT_XY = 3;

        //parts filter
        public const int PF_All = 0;
        public const int PF_Largest = 1;
        public const int PF_First = 2;
        public const int PF_MoreOrEqual6 = 3;

        //float formats
        public const int FF_Dot = 0;
        public const int FF_Comma = 1;

        //output targets
        public const int OT_File = 0;
        /// <summary>
        /// OutputTo is compared only against OT_File; any other value, OT_Clipboard included, hides
        /// the file name.
        /// </summary>
        public const int OT_Clipboard = 1;

        /// <summary>
        /// Initial value is stored without running the setter, so VisibilityFloatFormat is not
        /// derived from it at construction.
        /// </summary>
        int fExportFormat = EF_WKT_Tab; //0 wkt with semicolon, 1 wkt with tabs, 2 wikt with comma, 3 geojson, 4 json
        /// <summary>
        /// Visibility fields start at Visibility.Visible, the enum's zero value, until their
        /// setters are called.
        /// </summary>
        Visibility fVisibilityFilter;
        int fGeometryType = GT_Polygon;
        int fPartFilter = PF_All;
        Visibility fVisibilityFloatFormat;
        int fFloatFormat = FF_Dot; //0 dot float format, 1 comma float format
        bool fExportODFields = false;
        bool fExportDecimalFields = false;
        Visibility fVisibilityEPSGs;
        /// <summary>
        /// Source and destination projection both default to the first code the constructor adds to
        /// EPSGList.
        /// </summary>
        string fSrcEPSG = "EPSG:4326";
        string fDstEPSG = "EPSG:4326";
        /// <summary>
        /// Like fExportFormat, this starts without the OutputTo setter, so VisibilityFileName keeps
        /// its default until OutputTo is assigned.
        /// </summary>
        int fOutputTo = OT_File;
        Visibility fVisibilityFileName;
        string fFileName = "";

        /// <summary>
        /// Sorted view over Fields; sorting changes only the order the view presents, not the order
        /// of Fields itself.
        /// </summary>
        public CollectionViewSource FieldsView { get; set; } = new CollectionViewSource();
        public ObservableCollection<ExportField> Fields { get; set; } = new ObservableCollection<ExportField>();
        public ObservableCollection<string> EPSGList { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Plain auto property: unlike the other settings it raises no PropertyChanged when
        /// assigned.
        /// </summary>
        public string Filter { get; set; } = "";

        public ExportDialog()
        {
            InitializeComponent();
            // Connecting the view to Fields here is what lets the sort descriptions from
            // SetFieldsSorting act on the field rows.
            this.FieldsView.Source = Fields;
            this.DataContext = this;
            EPSGList.Add("EPSG:4326");
            EPSGList.Add("EPSG:28992");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only stored and announced here; nothing in this class derives it, so it changes only
        /// when assigned from outside.
        /// </summary>
        public Visibility VisibilityFilter
        {
            get { return fVisibilityFilter; }
            set
            {
                fVisibilityFilter = value;
                this.NotifyPropertyChanged("VisibilityFilter");
            }
        }

        public int ExportFormat
        {
            get { return fExportFormat; }
            set
            {
                fExportFormat = value;
                this.NotifyPropertyChanged("ExportFormat");
                // Float format is shown only for the WKT codes 0, 1 and 2. Example: ExportFormat =
                // EF_SHAPE (5) collapses it, then sets OutputTo to OT_File, which in turn makes
                // the file name visible.
                VisibilityFloatFormat = (ExportFormat == EF_WKT_SemiColon || ExportFormat == EF_WKT_Tab || ExportFormat == EF_WKT_Comma) ? Visibility.Visible : Visibility.Collapsed;
                // For shape and geopackage the target is reset to file, overriding a clipboard
                // choice; it goes through OutputTo so the file name visibility is updated too.
                if (value == EF_SHAPE || value == EF_GDAL_GPKG)
                    this.OutputTo = OT_File;
            }
        }

        public int GeometryType
        {
            get { return fGeometryType; }
            set
            {
                fGeometryType = value;
                this.NotifyPropertyChanged("GeometryType");
            }
        }

        public int PartFilter
        {
            get { return fPartFilter; }
            set
            {
                fPartFilter = value;
                this.NotifyPropertyChanged("PartFilter");
            }
        }

        public Visibility VisibilityFloatFormat
        {
            get { return fVisibilityFloatFormat; }
            set
            {
                fVisibilityFloatFormat = value;
                this.NotifyPropertyChanged("VisibilityFloatFormat");
            }
        }

        public int FloatFormat
        {
            get { return fFloatFormat; }
            set
            {
                fFloatFormat = value;
                this.NotifyPropertyChanged("FloatFormat");
            }
        }

        public bool ExportODFields
        {
            get { return fExportODFields; }
            set
            {
                fExportODFields = value;
                this.NotifyPropertyChanged("ExportODFields");
            }
        }
        public bool ExportDecimalFields
        {
            get { return fExportDecimalFields; }
            set
            {
                fExportDecimalFields = value;
                this.NotifyPropertyChanged("ExportDecimalFields");
            }
        }


        /// <summary>
        /// Like VisibilityFilter, nothing in this class derives this value.
        /// </summary>
        public Visibility VisibilityEPSGs
        {
            get { return fVisibilityEPSGs; }
            set
            {
                fVisibilityEPSGs = value;
                this.NotifyPropertyChanged("VisibilityEPSGs");
            }
        }

        public string SrcEPSG
        {
            get { return fSrcEPSG; }
            set
            {
                fSrcEPSG = value;
                this.NotifyPropertyChanged("SrcEPSG");
            }
        }

        public string DstEPSG
        {
            get { return fDstEPSG; }
            set
            {
                fDstEPSG = value;
                this.NotifyPropertyChanged("DstEPSG");
            }
        }

        public int OutputTo
        {
            get { return fOutputTo; }
            set
            {
                fOutputTo = value;
                this.NotifyPropertyChanged("OutputTo");
                // Derived after the notification: OT_File shows the file name, and any other code
                // collapses it.
                VisibilityFileName = OutputTo == OT_File ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Visibility VisibilityFileName
        {
            get { return fVisibilityFileName; }
            set
            {
                fVisibilityFileName = value;
                this.NotifyPropertyChanged("VisibilityFileName");
            }
        }
        public string FileName
        {
            get { return fFileName; }
            set
            {
                fFileName = value;
                this.NotifyPropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Opens a save dialog preset for the current format and stores the picked path in
        /// FileName; cancelling leaves FileName unchanged.
        /// </summary>
        private void Button_Select_FileName_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = "";
            // A new file name is accepted, but the folder must exist, and picking an existing file
            // asks before overwriting it.
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            dlg.OverwritePrompt = true;
            // Extension mapping: codes 3 and 4 give .json, 5 gives .shp, 6 gives .gpkg, and the
            // WKT codes 0 to 2 give .csv.
            dlg.DefaultExt = (ExportFormat == EF_GEO_JSON || ExportFormat == EF_JSON) ? ".json" : (ExportFormat == EF_SHAPE) ? ".shp" : (ExportFormat == EF_GDAL_GPKG) ? ".gpkg" : ".csv"; // Default file extension
            // FilterIndex counts from one in the Filter list below: 3 is JSON file, 5 is Shape
            // files and 6 is Geopackage. GeoJSON export (3) therefore preselects the JSON entry,
            // not the GeoJSON one.
            dlg.FilterIndex = (ExportFormat == EF_GEO_JSON || ExportFormat == EF_JSON) ? 3 : (ExportFormat == EF_SHAPE) ? 5 : (ExportFormat == EF_GDAL_GPKG) ? 6 : 0;
            dlg.Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|JSON file (*.json)|*.json|GeoJSON file (*.geojson)|*.geojson|Shape files (*.shp)|*.shp|Geopackage (*.gpkg)|*.gpkg|All files (*.*)|*.*"; // Filter files by extension

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                FileName = dlg.FileName;
            }
        }

        private void Button_Export_Click(object sender, RoutedEventArgs e)
        {
            // Makes ShowDialog return true to the caller; only valid for a window opened with
            // ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Finds the ListView the menu was opened on by walking from the MenuItem to its parent
        /// ContextMenu and then to PlacementTarget. If any link lacks the expected type the handler
        /// does nothing, so a menu item nested under another item has no effect. Each highlighted
        /// ExportField is then checked.
        /// </summary>
        private void ListView_Check_Selected_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.PlacementTarget as ListView;
                    if (listView != null)
                    {
                        foreach (var item in listView.SelectedItems)
                        {
                            ExportField? anExportField = item as ExportField;
                            if (anExportField != null)
                                anExportField.IsChecked = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as ListView_Check_Selected_Click, but unchecks each highlighted field.
        /// </summary>
        private void ListView_UnCheck_Selected_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.PlacementTarget as ListView;
                    if (listView != null)
                    {
                        foreach (var item in listView.SelectedItems)
                        {
                            ExportField? anExportField = item as ExportField;
                            if (anExportField != null)
                                anExportField.IsChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flips IsChecked row by row, so a mixed selection stays mixed, with each row inverted.
        /// </summary>
        private void ListView_Toggle_Selected_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.PlacementTarget as ListView;
                    if (listView != null)
                    {
                        foreach (var item in listView.SelectedItems)
                        {
                            ExportField? anExportField = item as ExportField;
                            if (anExportField != null)
                                anExportField.IsChecked = !anExportField.IsChecked;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles IsGeometry rather than setting it, and other rows are left alone. Several fields
        /// can therefore be flagged at once, and running this twice on a row clears its flag.
        /// </summary>
        private void ListView_MarkAsGeometryField_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                ContextMenu? contextMenu = menuItem.Parent as ContextMenu;
                if (contextMenu != null)
                {
                    ListView? listView = contextMenu.PlacementTarget as ListView;
                    if (listView != null)
                    {
                        foreach (var item in listView.SelectedItems)
                        {
                            ExportField? anExportField = item as ExportField;
                            if (anExportField != null)
                                anExportField.IsGeometry = !anExportField.IsGeometry;
                        }
                    }
                }
            }
        }



        private void ListView_Header_Click(object sender, RoutedEventArgs e)
        {
            // The header's Tag supplies the property name to sort by; clicks whose source is not a
            // column header are ignored.
            GridViewColumnHeader? headerClicked = e.Source as GridViewColumnHeader;
            if (headerClicked != null)
                this.SetFieldsSorting(headerClicked.Tag as string);
        }

        /// <summary>
        /// Keeps a single sort key. A click on the column that is currently sorted ascending
        /// switches it to descending; every other case, a new column or one that is descending,
        /// sorts ascending. Example: Name, Name, Name gives ascending, descending, ascending, and
        /// then Type gives Type ascending.
        /// </summary>
        private void SetFieldsSorting(string? aFieldName)
        {
            System.ComponentModel.ListSortDirection direction = (FieldsView.SortDescriptions.Count > 0) && (FieldsView.SortDescriptions[0].PropertyName.Equals(aFieldName)) && (FieldsView.SortDescriptions[0].Direction != System.ComponentModel.ListSortDirection.Descending)
                                                                    ? System.ComponentModel.ListSortDirection.Descending
                                                                    : System.ComponentModel.ListSortDirection.Ascending;
            // Clearing first means only the latest column sorts; earlier keys do not stay on as
            // tie breakers.
            this.FieldsView.SortDescriptions.Clear();
            this.FieldsView.SortDescriptions.Add(new System.ComponentModel.SortDescription(aFieldName, direction));
        }
    }

    /// <summary>
    /// One exportable field row; fIsChecked starts true, so every field is included until it is
    /// unchecked.
    /// </summary>
    public class ExportField : SELLEVEX.NotifyPropertyChangedBase
    {        
        string fName = "";
        string ftype = "";
        bool fIsChecked = true;
        string fOptions = "";
        uint fKey = 0;
        bool fIsGeometry = false;

        public string Name
        {
            get { return this.fName; }
            set
            {
                this.fName = value;
                this.NotifyPropertyChanged("Name");
            }
        }
        public string Type
        {
            get { return this.ftype; }
            set
            {
                this.ftype = value;
                this.NotifyPropertyChanged("Type");
            }
        }

        public uint Key
        {
            get { return this.fKey; }
            set
            {
                this.fKey = value;
                this.NotifyPropertyChanged("Key");
            }
        }

        public bool IsChecked
        {
            get { return this.fIsChecked; }
            set
            {
                this.fIsChecked = value;
                this.NotifyPropertyChanged("IsChecked");
            }
        }

        public bool IsGeometry
        {
            get { return this.fIsGeometry; }
            set
            {
                this.fIsGeometry = value;
                // IsGeometryChar has no setter of its own, so this setter announces it as well,
                // letting a binding to the star refresh.
                this.NotifyPropertyChanged("IsGeometryChar");
                this.NotifyPropertyChanged("IsGeometry");
            }
        }

        public string IsGeometryChar
        {
            // Star for a flagged geometry field, empty string otherwise.
            get { return this.fIsGeometry ? "*" : ""; }
        }
        public string Options
        {
            get { return this.fOptions; }
            set
            {
                this.fOptions = value;
                this.NotifyPropertyChanged("Options");
            }
        }

    }
}
