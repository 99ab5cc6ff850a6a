/*
 * Runs the store editor's main window. The constructor registers code-page encodings, sets the UI
 * thread culture, runs the command-line and version-file handling, and rebuilds the hub tree from
 * a saved "|"-separated settings string, which Window_Closing writes back from each hub's
 * HubState. Tree nodes and open data set tabs share the Hubs and DataSets collections, and
 * selecting either one rewrites SelectedPath as a "/"-joined path of headers. Handlers on data
 * grid column header context menus find the column and its grid, then clear, set, scale,
 * summarize, draw or re-derive ids for the rows in the grid's current view. Update checks read a
 * version JSON file or settings and pass the download to AutoUpdaterDotNET.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace storeeditor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public const double MAX_INITIAL_DATA_GRID_COLUMN_WIDTH = 100d;
        public const string DEFAULT_SCHEMA_FILENAME = "default-schema.json";

        /// <summary>
        /// Created on the first TextInput event and armed again after every keystroke; when it
        /// fires, its callback empties fTreeViewKeyDownCache.
        /// </summary>
        private SELLEVEX.Timer fTimerToClearTreeViewKeyDownCache;
        /// <summary>
        /// Shown until the tree or a tab first sets a real path.
        /// Button_CopySelectedPathToClipboard_Click copies whatever value is current.
        /// </summary>
        private string fSelectedPath = "<nothing-selected>";
        /// <summary>
        /// Guards fTreeViewKeyDownCache. The handler holds this lock while it appends, and the
        /// timer callback holds it while it clears.
        /// </summary>
        private readonly object fLockTreeViewKeyDownCache = new object();
        /// <summary>
        /// Type-ahead prefix typed into the hub tree. Keystrokes build it up until the timer clears
        /// it.
        /// </summary>
        private string fTreeViewKeyDownCache = "";
        /// <summary>
        /// Makes the update check in Window_Activated run only on the first activation, not every
        /// time the window regains focus.
        /// </summary>
        private bool fFirstActivated = true;

        /// <summary>
        /// The first entry is always the TreeNodeAddHub added in the constructor. Saved hubs are
        /// appended after it.
        /// </summary>
        public ObservableCollection<TreeNodeHub> Hubs { get; } = new ObservableCollection<TreeNodeHub>();
        /// <summary>
        /// Tab items are DataSetBase objects from this collection, as
        /// DataSetsTabControl_SelectionChanged and Button_TabClose_Click show. Removing a data set
        /// here is how both handlers close its tab.
        /// </summary>
        public ObservableCollection<DataSetBase> DataSets { get; } = new ObservableCollection<DataSetBase>();
        public readonly Dictionary<object, DataGrid> fDataGrids = new Dictionary<object, DataGrid>();

        public MainWindow()
        {
            // Makes code-page encodings available to System.Text.Encoding. Without this
            // registration, asking for them by code page fails on .NET Core and later.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Only the UI thread gets this culture. Code on thread-pool threads, such as the
            // factor loop in DataGridCollection_Column_Apply_Filer, keeps the process default
            // culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            InitializeComponent();
            // Bindings in the XAML for Hubs, DataSets and SelectedPath resolve against this
            // window.
            DataContext = this;
            SELLEVEX.StdIni.CommandlineInitialize(App.CommandLineArguments);
            Title = Title + " - " + SELLEVEX.V.VERSION;
            new SELLEVEX.TWDGeometry();
            new SELLEVEX.TDiscretePalette();
            new SELLEVEX.TRampPalette();
            new SELLEVEX.TWDExtent();
            SELLEVEX.Log.AddLogger(new SELLEVEX.LogFile());
            // When this returns true, the window closes at once and no hubs are created.
            if (SELLEVEX.MCService.HandleVersionFile("StoreEditor", SELLEVEX.V.VERSION, 848ul, "", null, ""))
            {
                Close();
                return;
            }
            Hubs.Add(new TreeNodeAddHub(DataSets, Hubs, DataSetsTabControl, Dispatcher));
            // Each saved entry has the form "a=b". The first part goes where AddHub takes the URI
            // and the second where it takes the user name, with no password. Entries that do not
            // split into exactly two parts, such as an empty settings string, are skipped.
            foreach (string hub in Properties.Settings.Default.Hubs.Split("|", StringSplitOptions.None))
            {
                string[] parts = hub.Split("=", StringSplitOptions.None);
                if (parts.Length == 2)
                    TreeNodeHub.AddHub(parts[0], false, parts[1], null, DataSets, Hubs, DataSetsTabControl, Dispatcher);
            }
            // Called after the hubs are created, and before HubsTree_TextInput can create its
            // timer.
            SELLEVEX.Timers.Init();
        }

        public string SelectedPath
        {
            get { return fSelectedPath; }
            // Raises PropertyChanged on every assignment, even when the value has not changed.
            set
            {
                fSelectedPath = value;
                NotifyPropertyChanged("SelectedPath");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string aPropertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aPropertyName));
        }

        /// <summary>
        /// On first activation, asks the updater whether an automatic check is due. If the user
        /// accepts an available update, StartUpdate shuts the application down. Otherwise the check
        /// is recorded with MarkLastAutoUpdate. StartUpdate also calls MarkLastAutoUpdate, so both
        /// paths record it.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (!fFirstActivated)
                return;
            fFirstActivated = false;
            SELLEVEX.UpdaterWindow updater = CreateSetupUpdateDialog(true);
            if (updater.DoAutoUpdateCheck())
            {
                updater.CanUpdate = updater.LoadVersions(VersionFileName(), VersionMode(), VersionOption());
                if (updater.CanUpdate && updater.ShowDialog().GetValueOrDefault())
                {
                    StartUpdate(updater, true);
                    return;
                }
                updater.MarkLastAutoUpdate();
            }
        }

        /// <summary>
        /// Picks the version file name in this order: the "versionfile" field of the version JSON
        /// file, then "version-&lt;mode&gt;-&lt;option&gt;" from settings when both are non-empty,
        /// then the same pattern built from VersionMode and VersionOption. With no JSON file and no
        /// settings, the result is "version-prod-base". Any exception falls through to the last
        /// form.
        /// </summary>
        private static string VersionFileName()
        {
            try
            {
                JObject version = JVersion();
                if (version != null)
                    return (string)version["versionfile"];
                string mode = SELLEVEX.StdIni.GetSetting("mode", "");
                string option = SELLEVEX.StdIni.GetSetting("option", "");
                if (!string.IsNullOrEmpty(mode) && !string.IsNullOrEmpty(option))
                    return "version-" + mode + "-" + option;
            }
            catch
            {
            }
            return "version-" + VersionMode() + "-" + VersionOption();
        }

        /// <summary>
        /// Uses the JSON "mode" field when the version file exists. Otherwise it uses the "mode"
        /// setting with "prod" as the default, and any exception also yields "prod".
        /// </summary>
        private static string VersionMode()
        {
            try
            {
                JObject version = JVersion();
                if (version != null)
                    return (string)version["mode"];
                return SELLEVEX.StdIni.GetSetting("mode", "prod");
            }
            catch
            {
            }
            return "prod";
        }

        /// <summary>
        /// Same precedence as VersionMode, but for the "option" field and setting, with "base" as
        /// the default.
        /// </summary>
        private static string VersionOption()
        {
            try
            {
                JObject version = JVersion();
                if (version != null)
                    return (string)version["option"];
                return SELLEVEX.StdIni.GetSetting("option", "base");
            }
            catch
            {
            }
            return "base";
        }

        /// <summary>
        /// Reads a file named "version" in the directory that Path.GetDirectoryName gives for
        /// SELLEVEX.Exe.Folder, and parses it as a JSON object. Returns null when the file is
        /// absent or cannot be read or parsed, which tells callers to fall back to settings.
        /// </summary>
        private static JObject JVersion()
        {
            try
            {
                string fileName = Path.Combine(Path.GetDirectoryName(SELLEVEX.Exe.Folder), "version");
                if (File.Exists(fileName))
                    return JObject.Parse(File.ReadAllText(fileName));
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects every hub state before any hub is closed, then saves them as one "|"-joined
        /// string that the constructor splits again. Hubs whose HubState is null are left out of
        /// the saved setting.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            List<string> hubStates = new List<string>();
            foreach (TreeNodeHub hub in Hubs)
            {
                string state = hub.HubState();
                if (state != null)
                    hubStates.Add(state);
            }
            Properties.Settings.Default.Hubs = string.Join("|", hubStates);
            Properties.Settings.Default.Save();
            foreach (TreeNodeHub hub in Hubs)
                hub.MIClose();
        }

        /// <summary>
        /// The close button's Tag carries its data set. The tree node is closed first, then the
        /// data set is unlinked and removed from DataSets, which drops its tab.
        /// </summary>
        private void Button_TabClose_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DataSetBase dataSet)
            {
                dataSet.TreeNode?.MIClose();
                dataSet.Unlink();
                DataSets.Remove(dataSet);
            }
        }

        /// <summary>
        /// Only a left-button double click on a node's TextBlock runs its Default action. Handled
        /// takes the result of Default, so a false result lets the event keep routing.
        /// </summary>
        public void TreeNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                if (sender is TextBlock textBlock && textBlock.DataContext is TreeNodeBase node)
                    e.Handled = node.Default();
            }
        }

        /// <summary>
        /// Shows the connection dialog with the last URI and history. The URI and history are saved
        /// only when AddHub succeeds. If it throws, an error box names the URI and nothing is
        /// saved.
        /// </summary>
        public void MenuItem_HubAdd_Click(object sender, RoutedEventArgs e)
        {
            SELLEVEX.DialogConnection dialog = new SELLEVEX.DialogConnection
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                URI = Properties.Settings.Default.URI,
                URIHistory = Properties.Settings.Default.URIHistory
            };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    TreeNodeHub.AddHub(dialog.URI, true, dialog.UserName, dialog.Password.SecurePassword, DataSets, Hubs, DataSetsTabControl, Dispatcher);
                    Properties.Settings.Default.URI = dialog.URI;
                    Properties.Settings.Default.URIHistory = dialog.URIHistory;
                    Properties.Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not connect to " + dialog.URI + ": " + ex.Message, "Could open IMB connection", null);
                }
            }
        }

        /// <summary>
        /// Reads the non-public DataGridOwner property of the column through reflection, because
        /// WPF exposes no public way to get a column's grid. Returns null when the value is not a
        /// DataGrid.
        /// </summary>
        private static DataGrid OwnerDataGrid(DataGridColumn aColumn)
        {
            return aColumn.GetType().GetProperty("DataGridOwner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(aColumn, null) as DataGrid;
        }

        /// <summary>
        /// Resolves a clicked menu item to its column and grid. This works only for items whose
        /// logical parent is a ContextMenu placed on a DataGridColumnHeader, so items nested in a
        /// submenu do not resolve. Returns false when no owning grid is found.
        /// </summary>
        private static bool TryGetColumnOfMenuItem(RoutedEventArgs e, out DataGridColumn aColumn, out DataGrid aDataGrid)
        {
            aColumn = null;
            aDataGrid = null;
            if (e.Source is FrameworkElement element && element.Parent is ContextMenu menu && menu.PlacementTarget is DataGridColumnHeader header)
            {
                aColumn = header.Column;
                aDataGrid = OwnerDataGrid(aColumn);
                return aDataGrid != null;
            }
            return false;
        }

        /// <summary>
        /// Matches by header equality, not by reference, and returns the first match or -1. Callers
        /// use this grid position directly as the DataRow column index, so they depend on the
        /// grid's columns being in the same order as the table's columns.
        /// </summary>
        private static int ColumnIndex(DataGrid aDataGrid, DataGridColumn aColumn)
        {
            for (int c = 0; c < aDataGrid.Columns.Count; c++)
            {
                if (aDataGrid.Columns[c].Header.Equals(aColumn.Header))
                    return c;
            }
            return -1;
        }

        /// <summary>
        /// Items follows the grid's current view, so only sorted and filtered rows appear. Entries
        /// that are not DataRowView are skipped.
        /// </summary>
        private static List<DataRowView> DataRowViews(DataGrid aDataGrid)
        {
            List<DataRowView> rows = new List<DataRowView>();
            foreach (object item in aDataGrid.Items)
            {
                if (item is DataRowView row)
                    rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Formats the value with the invariant culture and doubles any single quote so it can sit
        /// inside a quoted DataTable.Select filter. For example, O'Brien becomes O''Brien.
        /// </summary>
        private static string FilterValue(object aValue)
        {
            return Convert.ToString(aValue, CultureInfo.InvariantCulture).Replace("'", "''");
        }

        /// <summary>
        /// Adjusts the header context menu just before it opens. Items tagged "0" show only on the
        /// first column. Items tagged "2" show only when the schema row named after the column
        /// header has type "complex:geometry". Untagged items, and items with other tags, keep
        /// their visibility.
        /// </summary>
        private void DataGridCollectionColumn_Opening(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is ContextMenu menu) || !(menu.PlacementTarget is DataGridColumnHeader header))
                return;
            DataGridColumn column = header.Column;
            DataGrid dataGrid = OwnerDataGrid(column);
            if (dataGrid == null)
                return;
            int columnIndex = ColumnIndex(dataGrid, column);
            bool isGeometry = false;
            // Schema lookup is skipped for the first two columns, so geometry-only items never
            // show there.
            if (columnIndex >= 2)
            {
                DataRow[] schemaRows = null;
                if (dataGrid.DataContext is DataSetCollection collection)
                    schemaRows = collection.Schema.Select($"name='{FilterValue(column.Header)}'");
                else if (dataGrid.DataContext is DataSetCollectionRest collectionRest)
                    schemaRows = collectionRest.Schema.Select($"name='{FilterValue(column.Header)}'");
                if (schemaRows != null && schemaRows.Length != 0 && schemaRows[0].Field<string>("type") == "complex:geometry")
                    isGeometry = true;
            }
            foreach (object item in menu.Items)
            {
                if (item is MenuItem menuItem && menuItem.Tag is string tag && int.TryParse(tag, out int kind))
                {
                    if (kind == 0)
                        menuItem.Visibility = columnIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
                    else if (kind == 2)
                        menuItem.Visibility = isGeometry ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Sets DBNull on the column for every row in the current view, after the user confirms.
        /// The confirm box defaults to Cancel. If a row rejects null, the error box appears, and
        /// rows cleared before it keep their cleared value.
        /// </summary>
        private void DataGridCollection_Column_Clear_Value(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int columnIndex = ColumnIndex(dataGrid, column);
            // The first two grid columns are never edited by this or the other column handlers
            // below.
            if (columnIndex < 2)
                return;
            try
            {
                int count = DataRowViews(dataGrid).Count;
                if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Do you want to clear all values of the {count} loaded (and filtered) objects in the column {column.Header} ?", "Clear values in column", MessageBoxImage.Question, MessageBoxResult.Cancel))
                {
                    foreach (DataRowView row in DataRowViews(dataGrid))
                        row.Row[columnIndex] = DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not set value on column: " + ex.Message, "Could not set value on column", null);
            }
        }

        /// <summary>
        /// Assigns the dialog's answer text to the column in each row of the current view. An
        /// exception from any row stops the remaining rows and shows an error, but rows already
        /// written keep the new value.
        /// </summary>
        private void DataGridCollection_Column_Set_Value(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int columnIndex = ColumnIndex(dataGrid, column);
            if (columnIndex < 2)
                return;
            int count = DataRowViews(dataGrid).Count;
            SELLEVEX.OneQuestionDialog dialog = new SELLEVEX.OneQuestionDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Set value on column",
                DialogQuestion = $"Set this value for all of the {count} loaded (and filtered) objects in column {column.Header}?"
            };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                try
                {
                    foreach (DataRowView row in DataRowViews(dataGrid))
                        row.Row[columnIndex] = dialog.DialogAnswer;
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not set value on column: " + ex.Message, "Could not set value on column", null);
                }
            }
        }

        /// <summary>
        /// Multiplies the numeric values of the column by a factor the user types. The work runs on
        /// a worker thread behind a non-modal, cancellable progress dialog.
        /// </summary>
        private void DataGridCollection_Column_Apply_Filer(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int columnIndex = ColumnIndex(dataGrid, column);
            if (columnIndex < 2)
                return;
            int count = DataRowViews(dataGrid).Count;
            SELLEVEX.OneQuestionDialog dialog = new SELLEVEX.OneQuestionDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Apply factor on values in column",
                DialogQuestion = $"Apply this factor on all of the {count} loaded (and filtered) object values in column {column.Header}?"
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;
            SELLEVEX.ProgressDialog progress = new SELLEVEX.ProgressDialog(new CancellationTokenSource())
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ProgressTitle = "Update values in column",
                ProgressAction = "Applying factor on column values...",
                ProgressIndeterminate = true
            };
            progress.Show();
            // The answer is read on the UI thread before the worker starts, so the worker never
            // touches the dialog.
            string answer = dialog.DialogAnswer;
            // The loop runs off the UI thread while the progress dialog is shown non-modally;
            // each step that touches the grid, its rows or the dialog is marshalled to the UI thread.
            Task.Run(() =>
            {
                try
                {
                    try
                    {
                        // Parsed on the worker thread with that thread's current culture. A bad
                        // number throws here, closes the progress dialog and shows the error box.
                        double factor = double.Parse(answer);
                        // Both the row list and each row edit are fetched through
                        // Dispatcher.Invoke, because the grid and its rows belong to the UI
                        // thread.
                        List<DataRowView> rows = Dispatcher.Invoke(() => DataRowViews(dataGrid));
                        int processed = 0;
                        foreach (DataRowView row in rows)
                        {
                            processed++;
                            bool cancelled = Dispatcher.Invoke(() =>
                            {
                                // Progress is the share of rows reached so far, truncated. For
                                // example, row 3 of 8 gives (int)37.5, which is 37.
                                progress.ProgressValuePercent = (int)(processed * 100.0 / rows.Count);
                                // Cancellation is checked before the row is changed, so the row
                                // showing when Cancel is seen stays unchanged.
                                if (progress.IsCancelled)
                                    return true;
                                object value = row.Row[columnIndex];
                                // Only double and int cells change, and other types and DBNull are
                                // left as they are. Int results use Math.Round's default to-even
                                // rounding, so 5 times 0.5 gives 2.5, which rounds to 2.
                                if (value is double doubleValue)
                                    row.Row[columnIndex] = doubleValue * factor;
                                else if (value is int intValue)
                                    row.Row[columnIndex] = (int)Math.Round(intValue * factor);
                                return false;
                            });
                            if (cancelled)
                                break;
                        }
                    }
                    finally
                    {
                        // Runs on success, cancellation and exception alike. BeginInvoke queues
                        // the close without the worker waiting for it.
                        Dispatcher.BeginInvoke(new Action(() => progress.Close()));
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(() => SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not apply factor on column: " + ex.Message, "Could not apply factor on column", null)));
                }
            });
        }

        /// <summary>
        /// Collects double, float and int cells of the column from the grid's current view into
        /// doubles and opens a non-modal statistics window. Cells of other types are counted in
        /// TotalRowCount but not added to Values.
        /// </summary>
        private void DataGridCollection_Column_ShowStatistics(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int columnIndex = ColumnIndex(dataGrid, column);
            if (columnIndex < 2)
                return;
            List<double> values = new List<double>();
            // Starting at -1 and counting every item makes TotalRowCount one less than
            // Items.Count. For example, 10 items give 9.
            int totalRowCount = -1;
            foreach (object item in dataGrid.Items)
            {
                if (item is DataRowView row)
                {
                    object value = row.Row[columnIndex];
                    if (value is double doubleValue)
                        values.Add(doubleValue);
                    else if (value is float floatValue)
                        values.Add(floatValue);
                    else if (value is int intValue)
                        values.Add(intValue);
                }
                totalRowCount++;
            }
            ColumnStaticsWindow statistics = new ColumnStaticsWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ColumnName = column.Header as string,
                TotalRowCount = totalRowCount,
                Values = values
            };
            // Generate runs on the filled-in properties before the window is shown.
            statistics.Generate();
            statistics.Show();
        }

        /// <summary>
        /// Parses each string cell of the column as a SELLEVEX.TWDGeometry and opens a debug
        /// drawing window over the extent of all their points. A "Red dot" checkbox toggles a
        /// marker on each geometry's first point.
        /// </summary>
        private void DataGridCollection_Column_ShowShapes(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int columnIndex = ColumnIndex(dataGrid, column);
            if (columnIndex < 2)
                return;
            DebugDrawing.WindowDraw drawWindow = new DebugDrawing.WindowDraw(null);
            CheckBox redDot = new CheckBox { Content = "Red dot", IsThreeState = false, IsChecked = true };
            // Both check state events redraw, so the marker appears or disappears at once.
            redDot.Checked += drawWindow.Refresh;
            redDot.Unchecked += drawWindow.Refresh;
            StackPanel overlay = new StackPanel { Background = Brushes.White, Opacity = 0.8 };
            overlay.Children.Add(redDot);
            drawWindow.VerticalOverlay.Children.Add(overlay);
            bool firstPoint = true;
            List<SELLEVEX.TWDGeometry> geometries = new List<SELLEVEX.TWDGeometry>();
            foreach (object item in dataGrid.Items)
            {
                if (item is DataRowView row && row[columnIndex] is string geometryText)
                {
                    SELLEVEX.TWDGeometry geometry = new SELLEVEX.TWDGeometry(geometryText);
                    geometries.Add(geometry);
                    foreach (SELLEVEX.TWDGeometryPart part in geometry.Parts)
                    {
                        for (int p = 0; p < part.Points.Count; p++)
                        {
                            // The first point sets the extent and every later point widens it, so
                            // the view covers all loaded geometries.
                            if (firstPoint)
                            {
                                drawWindow.DataExtent.Init(part.Points[p].x, part.Points[p].y);
                                firstPoint = false;
                            }
                            else
                                drawWindow.DataExtent.Expand(part.Points[p].x, part.Points[p].y);
                        }
                    }
                }
            }
            // Runs on each redraw. It reads the checkbox state at draw time and draws every part
            // as connected line segments between consecutive points.
            drawWindow.OnDraw = (DebugDrawing.WindowDraw aWindow) =>
            {
                bool showRedDot = redDot.IsChecked.GetValueOrDefault();
                Color partColor = Colors.Black;
                foreach (SELLEVEX.TWDGeometry geometry in geometries)
                {
                    if (showRedDot)
                    {
                        // Reads the first point of the first part, so a geometry needs at least
                        // one part with one point to reach this.
                        SELLEVEX.TWDGeometryPoint firstGeometryPoint = geometry.Parts[0].Points[0];
                        aWindow.AddPoint(firstGeometryPoint.x, firstGeometryPoint.y, 3d, Colors.Red);
                    }
                    foreach (SELLEVEX.TWDGeometryPart part in geometry.Parts)
                    {
                        SELLEVEX.TWDGeometryPoint previous = part.Points.First();
                        for (int p = 1; p < part.Points.Count; p++)
                        {
                            SELLEVEX.TWDGeometryPoint point = part.Points[p];
                            aWindow.AddLine(previous.x, previous.y, point.x, point.y, partColor);
                            previous = point;
                        }
                        // The colour steps once per part and is not reset between geometries, so
                        // the sequence carries on from one geometry to the next.
                        partColor = MainCollectionResources.NextPartColor(partColor);
                    }
                }
            };
            drawWindow.GeometryInfo.Text = $"geometries: {geometries.Count}";
            drawWindow.Show();
        }

        /// <summary>
        /// Rebuilds each row's Guid "id" from its OBJECT_ID, DIMENSION_ID and DAYPART cells through
        /// SELLEVEX.IMB5ProtocolWorld.WorldIDAndDimension. Changed ids are removed from the data
        /// set under their old value first, then written back.
        /// </summary>
        private void DataGridCollection_Column_StandardizeID(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int idIndex = -1;
            int objectIdIndex = -1;
            int dimensionIdIndex = -1;
            int dayPartIndex = -1;
            for (int c = 0; c < dataGrid.Columns.Count; c++)
            {
                if (dataGrid.Columns[c].Header is string header)
                {
                    // "id" must match exactly. The other three headers are matched
                    // case-insensitively through ToUpper, so "object_id" and "Object_Id" both
                    // count.
                    if (header.Equals("id"))
                        idIndex = c;
                    else
                    {
                        switch (header.ToUpper())
                        {
                            case "OBJECT_ID":
                                objectIdIndex = c;
                                break;
                            case "DIMENSION_ID":
                                dimensionIdIndex = c;
                                break;
                            case "DAYPART":
                                dayPartIndex = c;
                                break;
                        }
                    }
                }
            }
            // Needs an id column plus at least one of the three source columns. Otherwise nothing
            // happens and no prompt is shown.
            if (idIndex <= -1 || (objectIdIndex <= -1 && dimensionIdIndex <= -1 && dayPartIndex <= -1))
                return;
            int count = DataRowViews(dataGrid).Count;
            if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Standardize id from object_id/dimension_id for all of the {count} loaded (and filtered) objects in column {column.Header}?", "Standardize id from object_id/dimension_id", MessageBoxImage.Question, MessageBoxResult.Cancel))
            {
                try
                {
                    if (dataGrid.DataContext is DataSetBase dataSet)
                    {
                        // The id column is normally read-only. It is opened for writing only
                        // around this loop and closed again when the loop finishes.
                        dataSet.Data.Columns["id"].ReadOnly = false;
                        foreach (DataRowView row in DataRowViews(dataGrid))
                        {
                            Guid oldId = (Guid)row.Row[idIndex];
                            // A missing column gives 0, or "" for the day part. A cell that is not
                            // an int, such as DBNull, becomes null, and GetValueOrDefault then
                            // also turns it into 0.
                            int? objectId = objectIdIndex > -1 ? row.Row[objectIdIndex] as int? : 0;
                            int? dimensionId = dimensionIdIndex > -1 ? row.Row[dimensionIdIndex] as int? : 0;
                            string dayPart = dayPartIndex > -1 ? row.Row[dayPartIndex] as string : "";
                            Guid newId = SELLEVEX.IMB5ProtocolWorld.WorldIDAndDimension(objectId.GetValueOrDefault(), dimensionId.GetValueOrDefault(), dayPart ?? "");
                            // Only rows whose id actually changes are touched, so running this
                            // twice in a row changes nothing the second time.
                            if (!newId.Equals(oldId))
                            {
                                dataSet.RemoveObject(oldId);
                                row.Row[idIndex] = newId;
                            }
                        }
                        dataSet.Data.Columns["id"].ReadOnly = true;
                    }
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not force dimension in guid on column: " + ex.Message, "Could not set dimension in guid on column", null);
                }
            }
        }

        /// <summary>
        /// Writes ID1FromWorldID of each row's Guid id into its OBJECT_ID column. This covers every
        /// DataRowView in the grid's current view and needs both columns to be present. The id
        /// itself is not changed, so the id column stays read-only here.
        /// </summary>
        private void DataGridCollection_Column_StandardizeOBJECT_ID_FromID(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int idIndex = -1;
            int objectIdIndex = -1;
            for (int c = 0; c < dataGrid.Columns.Count; c++)
            {
                if (dataGrid.Columns[c].Header is string header)
                {
                    if (header.Equals("id"))
                        idIndex = c;
                    else if (header.ToUpper() == "OBJECT_ID")
                        objectIdIndex = c;
                }
            }
            if (idIndex <= -1 || objectIdIndex <= -1)
                return;
            int count = DataRowViews(dataGrid).Count;
            if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Standardize OBJECT_ID from id for all of the {count} loaded (and filtered) objects in column {column.Header}?", "Standardize OBJECT_ID from id", MessageBoxImage.Question, MessageBoxResult.Cancel))
            {
                try
                {
                    if (dataGrid.DataContext is DataSetBase)
                    {
                        foreach (object item in dataGrid.Items)
                        {
                            if (item is DataRowView row)
                            {
                                Guid id = (Guid)row[idIndex];
                                row[objectIdIndex] = SELLEVEX.IMB5ProtocolWorld.ID1FromWorldID(id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not set OBJECT_ID from id: " + ex.Message, "Could not set OBJECT_ID from guid on column", null);
                }
            }
        }

        /// <summary>
        /// Writes DimensionFromWorldID of each row's id into DIMENSION_ID for every row in the
        /// current view. It needs both columns to be present.
        /// </summary>
        private void DataGridCollection_Column_StandardizeDIMENSION_ID_FromID(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int idIndex = -1;
            int dimensionIdIndex = -1;
            for (int c = 0; c < dataGrid.Columns.Count; c++)
            {
                if (dataGrid.Columns[c].Header is string header)
                {
                    if (header.Equals("id"))
                        idIndex = c;
                    else if (header.ToUpper() == "DIMENSION_ID")
                        dimensionIdIndex = c;
                }
            }
            if (idIndex <= -1 || dimensionIdIndex <= -1)
                return;
            int count = DataRowViews(dataGrid).Count;
            if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Standardize DIMENSION_ID from id for all of the {count} loaded (and filtered) objects in column {column.Header}?", "Standardize DIMENSION_ID from id", MessageBoxImage.Question, MessageBoxResult.Cancel))
            {
                try
                {
                    if (dataGrid.DataContext is DataSetBase)
                    {
                        foreach (object item in dataGrid.Items)
                        {
                            if (item is DataRowView row)
                            {
                                Guid id = (Guid)row[idIndex];
                                row[dimensionIdIndex] = SELLEVEX.IMB5ProtocolWorld.DimensionFromWorldID(id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not set DIMENSION_ID from id: " + ex.Message, "Could not set DIMENSION_ID from guid on column", null);
                }
            }
        }

        /// <summary>
        /// Writes SuffixFromWorldID of each row's id into DAYPART for every row in the current
        /// view. It needs both columns to be present.
        /// </summary>
        private void DataGridCollection_Column_StandardizeDAYPART_FromID(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int idIndex = -1;
            int dayPartIndex = -1;
            for (int c = 0; c < dataGrid.Columns.Count; c++)
            {
                if (dataGrid.Columns[c].Header is string header)
                {
                    if (header.Equals("id"))
                        idIndex = c;
                    else if (header.ToUpper() == "DAYPART")
                        dayPartIndex = c;
                }
            }
            if (idIndex <= -1 || dayPartIndex <= -1)
                return;
            int count = DataRowViews(dataGrid).Count;
            if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Standardize DAYPART from id for all of the {count} loaded (and filtered) objects in column {column.Header}?", "Standardize DAYPART from id", MessageBoxImage.Question, MessageBoxResult.Cancel))
            {
                try
                {
                    if (dataGrid.DataContext is DataSetBase)
                    {
                        foreach (object item in dataGrid.Items)
                        {
                            if (item is DataRowView row)
                            {
                                Guid id = (Guid)row[idIndex];
                                row[dayPartIndex] = SELLEVEX.IMB5ProtocolWorld.SuffixFromWorldID(id);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not set DAYPART from id: " + ex.Message, "Could not set DAYPART from guid on column", null);
                }
            }
        }

        /// <summary>
        /// Gives the rows in the current view new ids numbered 0, 1, 2 and so on in view order.
        /// Each id comes from WorldIDAndDimension with dimension 0. It refuses when an OBJECT_ID
        /// column exists, which leaves StandardizeID as the path for such tables.
        /// </summary>
        private void DataGridCollection_Column_Renumber(object sender, RoutedEventArgs e)
        {
            if (!TryGetColumnOfMenuItem(e, out DataGridColumn column, out DataGrid dataGrid))
                return;
            int idIndex = -1;
            int objectIdIndex = -1;
            for (int c = 0; c < dataGrid.Columns.Count; c++)
            {
                if (dataGrid.Columns[c].Header is string header)
                {
                    if (header.Equals("id"))
                        idIndex = c;
                    else if (header.Equals("OBJECT_ID", StringComparison.OrdinalIgnoreCase))
                        objectIdIndex = c;
                }
            }
            if (idIndex <= -1)
                return;
            if (objectIdIndex != -1)
            {
                SELLEVEX.MessageBoxes.ShowMessageBoxError("OBJECT_ID column found: cannot renumber in order!", "Could not renumber collection ID", null);
                return;
            }
            int count = DataRowViews(dataGrid).Count;
            if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Renumber id for all of the {count} loaded (and filtered) objects in column {column.Header}?", "Renumber id", MessageBoxImage.Question, MessageBoxResult.Cancel))
            {
                try
                {
                    if (dataGrid.DataContext is DataSetBase dataSet)
                    {
                        dataSet.Data.Columns["id"].ReadOnly = false;
                        int number = 0;
                        // Numbering follows the grid's current sort and filter. For example, the
                        // third visible row gets number 2, whatever its position in the table.
                        foreach (DataRowView row in DataRowViews(dataGrid))
                        {
                            Guid oldId = (Guid)row.Row[idIndex];
                            Guid newId = SELLEVEX.IMB5ProtocolWorld.WorldIDAndDimension(number, 0, 0u);
                            if (!newId.Equals(oldId))
                            {
                                dataSet.RemoveObject(oldId);
                                row.Row[idIndex] = newId;
                            }
                            number++;
                        }
                        dataSet.Data.Columns["id"].ReadOnly = true;
                    }
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not force dimension in guid on column: " + ex.Message, "Could not set dimension in guid on column", null);
                }
            }
        }

        /// <summary>
        /// Walks up from the clicked element to its TreeViewItem and focuses it, so a right click
        /// selects that node before its context menu opens.
        /// </summary>
        private void HubsTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem item = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                item.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Type-ahead for the hub tree. Characters typed before the timer fires build up a prefix.
        /// When the focused node's header does not start with that prefix, focus moves to the first
        /// sibling whose header does, ignoring case. For example, typing "r" then "o" quickly
        /// searches for "ro".
        /// </summary>
        private void HubsTree_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (fTimerToClearTreeViewKeyDownCache == null)
            {
                fTimerToClearTreeViewKeyDownCache = SELLEVEX.Timers.CreateTimer((SELLEVEX.Timer aTimer) =>
                {
                    lock (fLockTreeViewKeyDownCache)
                    {
                        fTreeViewKeyDownCache = "";
                    }
                }, false, false, 750d, 9900d);
            }
            // Enter is dropped here, after the timer exists but before it is added to the prefix.
            // HubsTree_KeyDown handles Enter instead.
            if (e.Text == "\r")
                return;
            lock (fLockTreeViewKeyDownCache)
            {
                fTreeViewKeyDownCache += e.Text;
                if (sender is TreeView && e.OriginalSource is TreeViewItem currentItem)
                {
                    TreeNodeBase currentNode = currentItem.DataContext as TreeNodeBase;
                    if (!(currentNode != null ? currentNode.Header : "").StartsWith(fTreeViewKeyDownCache, StringComparison.OrdinalIgnoreCase))
                    {
                        // Siblings are the visual children of the focused item's visual parent,
                        // and the search stops at the first match.
                        foreach (DependencyObject child in SELLEVEX.ListViewHelper.GetChildren(VisualTreeHelper.GetParent(currentItem)))
                        {
                            if (child is TreeViewItem siblingItem)
                            {
                                TreeNodeBase siblingNode = siblingItem.DataContext as TreeNodeBase;
                                if ((siblingNode != null ? siblingNode.Header : "").StartsWith(fTreeViewKeyDownCache, StringComparison.OrdinalIgnoreCase))
                                {
                                    siblingItem.Focus();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Arming again on every keystroke keeps the prefix alive while the user keeps typing.
            fTimerToClearTreeViewKeyDownCache.Arm();
        }

        /// <summary>
        /// Keyboard commands on the selected node. Enter runs its Default action. Delete removes
        /// collections, key-value sets, matrices and bins. F2 renames bins. Ctrl+F4 closes the node
        /// and drops its data set tab. Every key except Ctrl+F4 acts only with no modifier held.
        /// </summary>
        private void HubsTree_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TreeView treeView) || !(treeView.SelectedItem is TreeNodeBase node))
                return;
            switch (e.Key)
            {
                case Key.Enter:
                    if (Keyboard.Modifiers == ModifierKeys.None)
                        node.Default();
                    break;
                case Key.Delete:
                    if (Keyboard.Modifiers != ModifierKeys.None)
                        break;
                    if (node is TreeNodeCollection collectionNode)
                    {
                        collectionNode.MIRemove();
                        // Moves keyboard focus back to the window after the node's remove action.
                        Focus();
                    }
                    else if (node is TreeNodeKeyValueSet keyValueSetNode)
                    {
                        keyValueSetNode.MIRemove();
                        Focus();
                    }
                    else if (node is TreeNodeMatrixDouble matrixDoubleNode)
                    {
                        matrixDoubleNode.MIRemove();
                        Focus();
                    }
                    else if (node is TreeNodeMatrixFloat matrixFloatNode)
                    {
                        matrixFloatNode.MIRemove();
                        Focus();
                    }
                    else if (node is TreeNodeBin binNode)
                    {
                        binNode.MIRemove();
                        Focus();
                    }
                    break;
                case Key.F2:
                    if (Keyboard.Modifiers == ModifierKeys.None && node is TreeNodeBin renameNode)
                    {
                        renameNode.MIRename();
                        Focus();
                    }
                    break;
                case Key.F4:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        node.MIClose();
                        if (node.Dataset != null)
                        {
                            DataSets.Remove(node.Dataset);
                            node.Dataset.Unlink();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns null when the application's main window is not a MainWindow.
        /// </summary>
        public static MainWindow FindMainWindow()
        {
            return Application.Current.MainWindow as MainWindow;
        }

        /// <summary>
        /// Checks the starting element itself first, then each visual parent in turn. Returns null
        /// when no element of type T is found.
        /// </summary>
        public static T VisualUpwardSearch<T>(DependencyObject source) where T : class
        {
            while (source != null && !(source is T))
                source = VisualTreeHelper.GetParent(source);
            return source as T;
        }

        /// <summary>
        /// Builds the path from the root down to the selected node by prepending parent headers.
        /// For example, node "roads" under "store" under "hub" gives "hub/store/roads".
        /// </summary>
        private void HubsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (sender is TreeView treeView && treeView.SelectedItem is TreeNodeBase node)
            {
                string path = node.Header;
                TreeNodeBase parent = node;
                while (parent.ParentNode != null)
                {
                    parent = parent.ParentNode;
                    path = parent.Header + "/" + path;
                }
                SelectedPath = path;
            }
        }

        private void Button_CopySelectedPathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPath != null)
                Clipboard.SetText(SelectedPath);
        }

        private void MenuItem_CheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            SELLEVEX.UpdaterWindow updater = CreateSetupUpdateDialog(true);
            updater.CanUpdate = updater.LoadVersions(VersionFileName(), VersionMode(), VersionOption());
            if (updater.ShowDialog().GetValueOrDefault())
                StartUpdate(updater, true);
        }

        /// <summary>
        /// Creates the updater dialog and calls Setup with no arguments. The window becomes its
        /// owner only when aUseOwner is true.
        /// </summary>
        private SELLEVEX.UpdaterWindow CreateSetupUpdateDialog(bool aUseOwner = true)
        {
            SELLEVEX.UpdaterWindow updater = new SELLEVEX.UpdaterWindow
            {
                Owner = aUseOwner ? this : null,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            updater.Setup(null, null, null, null, null);
            return updater;
        }

        /// <summary>
        /// Records the update time, then asks AutoUpdaterDotNET to download the latest MSI from the
        /// combined setup URL. new Version throws on an installed-version string it cannot parse.
        /// The application shuts down only when the download call succeeds and aShutdown is set.
        /// </summary>
        private static bool StartUpdate(SELLEVEX.UpdaterWindow aDialog, bool aShutdown)
        {
            aDialog.MarkLastAutoUpdate();
            AutoUpdaterDotNET.UpdateInfoEventArgs updateInfo = new AutoUpdaterDotNET.UpdateInfoEventArgs
            {
                DownloadURL = SELLEVEX.UpdaterWindow.CombineUri(aDialog.SetupURL, aDialog.LatestMSI),
                CurrentVersion = aDialog.LatestVersion,
                InstalledVersion = aDialog.InstalledVersion != null ? new Version(aDialog.InstalledVersion) : null,
                IsUpdateAvailable = true
            };
            if (AutoUpdaterDotNET.AutoUpdater.DownloadUpdate(updateInfo))
            {
                if (aShutdown)
                    Application.Current.Shutdown();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the tree path of the selected tab's data set. A data set with no tree node clears
        /// the path to "". Selecting something that is not a DataSetBase leaves the path as it was.
        /// </summary>
        private void DataSetsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is TabControl tabControl && tabControl.SelectedItem is DataSetBase dataSet)
            {
                TreeNodeBase node = dataSet.TreeNode;
                if (node != null)
                {
                    string path = node.Header;
                    while (node.ParentNode != null)
                    {
                        node = node.ParentNode;
                        path = node.Header + "/" + path;
                    }
                    SelectedPath = path;
                    return;
                }
                SelectedPath = "";
            }
        }
    }
}
