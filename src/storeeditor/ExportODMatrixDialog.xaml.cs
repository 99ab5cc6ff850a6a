/*
 * Gathers settings for an export of ExportODMatrixField rows in a modal window that binds to its
 * own properties and closes with DialogResult true on export. ExportFormat and FloatFormat hold
 * the integer codes from the public constants, and FileName holds the chosen path. Unlike
 * ExportDialog, none of these setters change other properties. Fields is shown through FieldsView
 * so a header click can sort it, and context menu items check, uncheck or toggle the highlighted
 * rows.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using System.Collections.ObjectModel;

namespace storeeditor
{
    public partial class ExportODMatrixDialog : Window, INotifyPropertyChanged
    {
        //formats
        public const int EF_WKT_SemiColon = 0;
        public const int EF_WKT_Tab = 1;
        public const int EF_WKT_Comma = 2;
        /// <summary>
        /// Codes differ from ExportDialog: JSON is 3 here, while ExportDialog uses 3 for GeoJSON
        /// and 4 for JSON.
        /// </summary>
        public const int EF_JSON = 3;

        //float formats
        public const int FF_Dot = 0;
        public const int FF_Comma = 1;

        /// <summary>
        /// Starting code is stored directly; the setter only stores and notifies, so skipping it
        /// here leaves nothing underived.
        /// </summary>
        int fExportFormat = EF_WKT_Tab; //0 wkt with semicolon, 1 wkt with tabs, 2 wkt with comma, 3 json
        int fFloatFormat = FF_Dot; //0 dot float format, 1 comma float format
        string fFileName = "";

        public CollectionViewSource FieldsView { get; set; } = new CollectionViewSource();
        public ObservableCollection<ExportODMatrixField> Fields { get; set; } = new ObservableCollection<ExportODMatrixField>();

        public ExportODMatrixDialog()
        {
            InitializeComponent();
            // Sorting acts on this view; Fields keeps its own order.
            this.FieldsView.Source = Fields;
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The code is only stored and announced; it is read when the file button presets the save
        /// dialog.
        /// </summary>
        public int ExportFormat
        {
            get { return fExportFormat; }
            set
            {
                fExportFormat = value;
                this.NotifyPropertyChanged("ExportFormat");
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
        /// Presets the save dialog from ExportFormat and copies the chosen path into FileName only
        /// when the dialog returns true.
        /// </summary>
        private void Button_Select_FileName_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.InitialDirectory = "";
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            dlg.OverwritePrompt = true;
            // JSON (3) gets .json; the three WKT codes get .csv.
            dlg.DefaultExt = (ExportFormat == EF_JSON) ? ".json" : ".csv"; // Default file extension
            // FilterIndex counts from one in Filter: 3 preselects JSON file, and every other
            // format preselects entry 2, Text file, even though the default extension is .csv.
            dlg.FilterIndex = (ExportFormat == EF_JSON) ? 3 : 2;
            dlg.Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|JSON file (*.json)|*.json|All files (*.*)|*.*"; // Filter files by extension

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
        /// Walks from the MenuItem to its parent ContextMenu and on to the PlacementTarget
        /// ListView. A menu item nested under another item has a MenuItem as parent, so nothing
        /// happens for it. Highlighted rows of any other type are skipped.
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
                            ExportODMatrixField? anExportField = item as ExportODMatrixField;
                            if (anExportField != null)
                                anExportField.IsChecked = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as ListView_Check_Selected_Click, but unchecks each highlighted row.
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
                            ExportODMatrixField? anExportField = item as ExportODMatrixField;
                            if (anExportField != null)
                                anExportField.IsChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inverts each highlighted row on its own, so checked rows become unchecked and the
        /// reverse.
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
                            ExportODMatrixField? anExportField = item as ExportODMatrixField;
                            if (anExportField != null)
                                anExportField.IsChecked = !anExportField.IsChecked;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Header Tag is the property name to sort by; clicks whose source is not a column header
        /// are ignored.
        /// </summary>
        private void ListView_Header_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader? headerClicked = e.Source as GridViewColumnHeader;
            if (headerClicked != null)
                this.SetFieldsSorting(headerClicked.Tag as string);
        }

        /// <summary>
        /// Same single-key sort as ExportDialog: a second click on the ascending column reverses
        /// it, and anything else sorts ascending.
        /// </summary>
        private void SetFieldsSorting(string? aFieldName)
        {
            System.ComponentModel.ListSortDirection direction = (FieldsView.SortDescriptions.Count > 0) && (FieldsView.SortDescriptions[0].PropertyName.Equals(aFieldName)) && (FieldsView.SortDescriptions[0].Direction != System.ComponentModel.ListSortDirection.Descending)
                                                                    ? System.ComponentModel.ListSortDirection.Descending
                                                                    : System.ComponentModel.ListSortDirection.Ascending;
            this.FieldsView.SortDescriptions.Clear();
            this.FieldsView.SortDescriptions.Add(new System.ComponentModel.SortDescription(aFieldName, direction));
        }
    }

    /// <summary>
    /// Row for this export; fIsChecked starts true, so every field is included until unchecked.
    /// Unlike ExportField it has no geometry flag or options.
    /// </summary>
    public class ExportODMatrixField : SELLEVEX.NotifyPropertyChangedBase
    {
        string fName = "";
        string ftype = "";
        bool fIsChecked = true;
        uint fKey = 0;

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
    }
}
