/*
 * A dialog for import options. The window is its own data context, and its properties hold the
 * source (file or clipboard), the format, the geometry type, the float format, the truncation flag
 * and the EPSG codes, stored as int codes or strings; each setter raises PropertyChanged. Two
 * Visibility properties are derived from the source and the format. The owner supplies OnAnalyse,
 * which runs from the Analyse button and after a file is picked, and Fields, a list of ImportField
 * rows, is shown through a sortable CollectionViewSource. Context menu handlers check, uncheck,
 * toggle or mark the selected rows, or copy an OverrideField's name, type and key onto one row;
 * Import closes the dialog with DialogResult true.
 */
using SELLEVEX;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace storeeditor
{
    /// <summary>
    /// A named, typed field with a numeric key; every setter calls the base NotifyPropertyChanged
    /// so bound views update.
    /// </summary>
    public class OverrideField : SELLEVEX.NotifyPropertyChangedBase
    {
        string fName = "";
        string ftype = "";
        UInt32 fKey = 0;

        public string Name
        {
            get { return fName; }
            set
            {
                fName = value;
                NotifyPropertyChanged();
            }
        }
        public UInt32 Key
        {
            get { return fKey; }
            set
            {
                fKey = value;
                NotifyPropertyChanged();
            }
        }
        public string Type
        {
            get { return ftype; }
            set
            {
                ftype = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Adds per-row import choices to a field: whether it is included (checked by default), whether
    /// it is marked as geometry, and the name copied in when an override is picked.
    /// </summary>
    public class ImportField : OverrideField
    {
        bool fIsChecked = true;
        bool fIsGeometry = false;
        string fOverrideName = "";

        public ImportField() : base()
        {
        }

        public bool IsChecked
        {
            get { return fIsChecked; }
            set
            {
                fIsChecked = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsGeometry
        {
            get { return fIsGeometry; }
            set
            {
                fIsGeometry = value;
                NotifyPropertyChanged();
                // IsGeometryChar is computed from fIsGeometry and has no setter, so a bound view
                // learns of its change only through this second notification.
                NotifyPropertyChanged(nameof(IsGeometryChar));
            }
        }
        /// <summary>
        /// Returns "*" when the field is marked as geometry and empty text otherwise.
        /// </summary>
        public string IsGeometryChar
        {
            get {
                if (fIsGeometry) return "*";
                return "";
            }
        }
        public string OverrideName
        {
            get { return fOverrideName; }
            set
            {
                fOverrideName = value;
                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Interaction logic for ImportDialog.xaml
    /// </summary>
    public partial class ImportDialog : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// These are the codes stored in ImportFrom; only IF_File makes the file name row visible.
        /// </summary>
        public const int IF_File = 0;
        public const int IF_Clipboard = 1;

        int fImportFrom;        /* IF_* */
        string fFileName = "";
        /// <summary>
        /// This starts as default(Visibility), which is Visible, because the constructor never
        /// assigns ImportFrom and so never runs its setter.
        /// </summary>
        Visibility fVisibilityFileName;

        /// <summary>
        /// These are the codes stored in ImportFormat; the three WKT codes, 0 to 2, show the float
        /// format choice, and codes 3 to 5 hide it.
        /// </summary>
        public const int IF_WKT_SemiColon = 0;
        public const int IF_WKT_Tab = 1;
        public const int IF_WKT_Comma = 2;
        public const int IF_GEO_JSON = 3;
        public const int IF_JSON = 4;
        public const int IF_SHAPE = 5;
        /// <summary>
        /// The initializer sets the field directly and skips the setter, so VisibilityFloatFormat
        /// keeps its default of Visible until ImportFormat is assigned; that default matches the
        /// tab code.
        /// </summary>
        int fImportFormat = IF_WKT_Tab;

        public const int GT_Polygon = 0;
        public const int GT_Line = 1;
        public const int GT_Point = 2;
        /// <summary>
        /// This starts at 0, which is GT_Polygon.
        /// </summary>
        int fGeometryType;

        Visibility fVisibilityFloatFormat;

        public const int FF_Dot = 0;
        public const int FF_Comma = 1;
        /// <summary>
        /// This starts at 0, which is FF_Dot.
        /// </summary>
        int fFloatFormat;
        bool fDoTruncate;

        /// <summary>
        /// Source and destination EPSG codes are kept as text, and both default to EPSG:4326; this
        /// class does not validate them.
        /// </summary>
        string fSrcEPSG = "EPSG:4326";
        string fDstEPSG = "EPSG:4326";

        /// <summary>
        /// A hook called with this dialog by the Analyse button and after a file is chosen; when it
        /// is null, both actions do nothing more.
        /// </summary>
        public System.Action<ImportDialog>? OnAnalyse;

        public ImportDialog()
        {
            InitializeComponent();
            // The view wraps this same collection instance, so rows added to Fields later appear
            // in it under the current sort; assigning a new collection to the Fields property
            // would leave the view on the old one.
            this.FieldsView.Source = this.Fields;
            this.DataContext = this;
        }

        public CollectionViewSource FieldsView { get; set; } = new CollectionViewSource();
        public ObservableCollection<ImportField> Fields { get; set; } = new ObservableCollection<ImportField>();
        /// <summary>
        /// MenuItem_OverrideField_Click reads its OverrideField from the clicked menu item's Tag.
        /// </summary>
        public ObservableCollection<OverrideField> OverrideFields { get; set; } = new ObservableCollection<OverrideField>();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public int ImportFrom {
            get { return fImportFrom; }
            set 
            { 
                fImportFrom = value;
                NotifyPropertyChanged();
                // The file name row stays visible only for IF_File; any other value, including
                // codes outside 0 and 1, collapses it.
                this.VisibilityFileName = (ImportFrom == IF_File) ? Visibility.Visible : Visibility.Collapsed;
            } 
        }
        /// <summary>
        /// A bool view over ImportFrom: true maps to IF_Clipboard and false to IF_File. Changes
        /// made through ImportFrom raise a notification for ImportFrom only, not for this property.
        /// </summary>
        public bool ImportFromClipboard
        {
            get { return ImportFrom == IF_Clipboard; }
            set
            {
                ImportFrom= value ? IF_Clipboard : IF_File;
            }
        }

        public Visibility VisibilityFileName
        {
            get { return fVisibilityFileName; }
            set
            {
                fVisibilityFileName = value;
                NotifyPropertyChanged();
            }
        }

        public string FileName { 
            get { return fFileName; }
            set 
            { 
                fFileName = value;
                NotifyPropertyChanged();
            } 
        }


        public int ImportFormat
        {
            get { return fImportFormat; }
            set
            {
                fImportFormat = value;
                NotifyPropertyChanged();
                // The float format option shows only for the WKT text codes. For example,
                // ImportFormat 3 (GeoJSON) collapses it, while 1 (tab) shows it.
                this.VisibilityFloatFormat = ((ImportFormat == IF_WKT_SemiColon)
                    || (ImportFormat == IF_WKT_Comma)
                    || (ImportFormat == IF_WKT_Tab)
                    )
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public int GeometryType
        {
            get { return fGeometryType; }
            set
            {
                fGeometryType = value;
                NotifyPropertyChanged();
            }
        }

        public Visibility VisibilityFloatFormat
        {
            get { return fVisibilityFloatFormat; }
            set
            {
                fVisibilityFloatFormat = value;
                NotifyPropertyChanged();
            }
        }

        public int FloatFormat {
            get { return fFloatFormat; }
            set 
            { 
                fFloatFormat = value;
                NotifyPropertyChanged();
            } 
        }

        public bool DoTruncate
        {
            get { return fDoTruncate; }
            set
            {
                fDoTruncate = value;
                NotifyPropertyChanged();
            }
        }

        public string SrcEPSG
        {
            get { return fSrcEPSG; }
            set
            {
                fSrcEPSG = value;
                NotifyPropertyChanged();
            }
        }

        public string DstEPSG
        {
            get { return fDstEPSG; }
            set
            {
                fDstEPSG = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The dialog stays open; only the owner's OnAnalyse reacts.
        /// </summary>
        void Button_Analyse_Click(object sender, RoutedEventArgs e)
        {
            OnAnalyse?.Invoke(this);
        }

        void Button_Select_FileName_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = "";
            // The dialog refuses to return a path to a file or folder that does not exist when the
            // user picks it.
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = ".*";
            // FilterIndex is 1-based, so 5 preselects the fifth pair in Filter, "Shape files
            // (*.shp)".
            dlg.FilterIndex = 5;
            dlg.Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|JSON file (*.json)|*.json|GeoJSON file (*.geojson)|*.geojson|Shape files (*.shp)|*.shp|All files (*.*)|*.*";

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // FileName is set before the callback so that OnAnalyse sees the new path; a
                // cancelled file dialog leaves both FileName and the analysis untouched.
                FileName = dlg.FileName;
                OnAnalyse?.Invoke(this);
            }
        }

        void Button_Import_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes the owner's ShowDialog call return true.
            this.DialogResult = true;
            this.Close();
        }

        void ListView_Header_Click(object sender, RoutedEventArgs e)
        {
            // e.Source is a GridViewColumnHeader only when a header was clicked; clicks elsewhere
            // in the ListView are ignored.
            GridViewColumnHeader? column = (e.Source as GridViewColumnHeader);
            if (column != null)
            {
                // The header's Tag carries the property name to sort by.
                SetFieldsSorting(column.Tag as string);
            }
        }

        void SetFieldsSorting(string? aFieldName)
        {
            // The direction becomes Descending only when this same property is already the first
            // sort key and is not descending; a first click or a new column sorts Ascending.
            // Repeated clicks on one header therefore alternate Ascending, Descending, Ascending.
            System.ComponentModel.ListSortDirection direction =
                ((this.FieldsView.SortDescriptions.Count > 0) && (this.FieldsView.SortDescriptions[0].PropertyName.Equals(aFieldName)) &&
                (this.FieldsView.SortDescriptions[0].Direction != System.ComponentModel.ListSortDirection.Descending))
                ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;

            // Clearing first keeps a single sort key, so choosing a new column drops the previous
            // one instead of keeping it as a tie-breaker.
            this.FieldsView.SortDescriptions.Clear();
            this.FieldsView.SortDescriptions.Add(new System.ComponentModel.SortDescription(aFieldName, direction));

        }


        /// <summary>
        /// Walks from the MenuItem to its parent ContextMenu, then to the ListView that opened it,
        /// and checks every selected ImportField; a link of any other type ends the walk without
        /// effect. The next three handlers use the same walk.
        /// </summary>
        void ListView_Check_Selected_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                ContextMenu? menu = item.Parent as ContextMenu;
                if (menu != null)
                {
                    ListView? lv = menu.PlacementTarget as ListView;
                    if (lv != null)
                    {
                        foreach (var selected in lv.SelectedItems)
                        {
                            ImportField? field = selected as ImportField;
                            if (field != null)
                            {
                                field.IsChecked = true;
                            }
                        }
                    }
                }
            }
        }
        void ListView_UnCheck_Selected_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                ContextMenu? menu = item.Parent as ContextMenu;
                if (menu != null)
                {
                    ListView? lv = menu.PlacementTarget as ListView;
                    if (lv != null)
                    {
                        foreach (var selected in lv.SelectedItems)
                        {
                            ImportField? field = selected as ImportField;
                            if (field != null)
                            {
                                field.IsChecked = false;
                            }
                        }
                    }
                }
            }
        }
        void ListView_Toggle_Selected_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                ContextMenu? menu = item.Parent as ContextMenu;
                if (menu != null)
                {
                    ListView? lv = menu.PlacementTarget as ListView;
                    if (lv != null)
                    {
                        foreach (var selected in lv.SelectedItems)
                        {
                            ImportField? field = selected as ImportField;
                            if (field != null)
                            {
                                // Each selected row flips on its own, so a mixed selection stays
                                // mixed rather than all rows taking one state.
                                field.IsChecked = !field.IsChecked;
                            }
                        }
                    }
                }
            }
        }

        void ListView_MarkAsGeometryField_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                ContextMenu? menu = item.Parent as ContextMenu;
                if (menu != null)
                {
                    ListView? lv = menu.PlacementTarget as ListView;
                    if (lv != null)
                    {
                        foreach (var selected in lv.SelectedItems)
                        {
                            ImportField? field = selected as ImportField;
                            if (field != null)
                            {
                                // This toggles each selected row separately, so several rows can
                                // be marked as geometry at once; this handler does not limit the
                                // mark to one field.
                                field.IsGeometry = !field.IsGeometry;
                            }
                        }
                    }
                }
            }
        }

        void MenuItem_OverrideField_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            if (item != null)
            {
                OverrideField? field = item.Tag as OverrideField;
                if (field != null)
                {
                    // Unlike the handlers above, this finds the ContextMenu by walking up from
                    // e.Source instead of using item.Parent, so it also reaches the menu when the
                    // clicked item is nested under another menu item.
                    ContextMenu? menu = VisualUpwardSearchContextMenu(e.Source as DependencyObject);

                    ListView? lv = menu?.PlacementTarget as ListView;
                    if (lv != null)
                    {
                        // Only SelectedItem is updated, even when several rows are selected; with
                        // no selection, nothing changes.
                        ImportField? selectField = lv.SelectedItem as ImportField;
                        if (selectField != null)
                        {
                            selectField.OverrideName = field.Name;
                            selectField.Type = field.Type;
                            selectField.Key = field.Key;
                            // Choosing an override also checks the row, even if it was unchecked
                            // before.
                            selectField.IsChecked = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Climbs from source, taking the logical parent first and the visual parent when there is
        /// no logical one, until it meets a ContextMenu. It returns null when source is null or
        /// when the top of both trees is reached first.
        /// </summary>
        static ContextMenu? VisualUpwardSearchContextMenu(DependencyObject? source)
        {
            DependencyObject? s = source;
            while (s != null && !(s is ContextMenu))
            {
                DependencyObject? parent = LogicalTreeHelper.GetParent(s);
                if (parent == null)
                {
                    DependencyObject? visParent = VisualTreeHelper.GetParent(s);
                    if (visParent != null) { s = visParent; }
                    else { s = null; }
                }
                else
                {
                    s = parent;
                }
            }

            return s as ContextMenu;
        }
    }
}
