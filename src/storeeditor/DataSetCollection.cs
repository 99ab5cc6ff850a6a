/*
 * Backs a collection's table view: it holds the loaded rows, their schema and the view counts, and
 * pushes local row edits and deletions to the owning TreeNodeCollection through the DataTable
 * event overrides. Those overrides skip forwarding while the node's RemoteUpdate flag is set.
 * UpdateProperties recomputes the loaded, showing and total counts after loads, pastes and
 * removals. Link and Unlink attach and detach the two DataViews from their tables. Clipboard paste
 * parses tab-separated text into rows of Data, and RemoveListedEntries deletes the filtered rows
 * in the store through a separate connection.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Data;
using System.Data.Common;

using System.Windows.Documents;
using SELLEVEX;
using NetTopologySuite.Index.HPRtree;
using System.Reflection.Emit;
using NetTopologySuite.Geometries;

namespace storeeditor
{
    public class DataSetCollection : DataSetBase
    {
        public DataTable Schema { get; set; } = new("schema");
        public bool DecimalID { get; set; } = true;

        /// <summary>
        /// Maps a key type to the DataColumn holding its values; the key-type lookups below search
        /// it by value, and it is handed to the node on every row add or change.
        /// </summary>
        public Dictionary<UInt32, DataColumn> KeyToColumn = [];

        /// <summary>
        /// Starts at -1 until a count is assigned; UpdateProperties only ever raises it to the
        /// loaded row count.
        /// </summary>
        int fTotalCount = -1;

        int fLoadedCount;
        int fShowingCount;
        public Action ReloadAll;

        public DataSetCollection(Dispatcher aDispatcher) : base (aDispatcher)
        {
            PasteCommand = new CommandHandler(() => HandleClipboardPaste());
        }

        public DataView SchemaView { get; set; }

        public int TotalCount
        {
            get => fTotalCount;
            set
            {
                fTotalCount = value;
                NotifyPropertyChanged("TotalCount");
            }
        }

        /// <summary>
        /// Writes the backing field directly, so unlike the TotalCount setter no change
        /// notification is raised.
        /// </summary>
        public void ResetTotalCount()
        {
            fTotalCount = 0;
        }

        public int LoadedCount
        {
            get => fLoadedCount;
            set
            {
                fLoadedCount = value;
                NotifyPropertyChanged("LoadedCount");
            }
        }

        public int ShowingCount
        {
            get => fShowingCount;
            set
            {
                fShowingCount = value;
                NotifyPropertyChanged("ShowingCount");
            }
        }

        public string fLoadingTime = "";
        public string LoadingTime 
        {
            get => fLoadingTime;
            set { 
                fLoadingTime = value;
                NotifyPropertyChanged("LoadingTime");
            }
        }
 
        private SolidColorBrush fLoadingTimeColor = SolidColorBrushes.SCB_Black;
        public SolidColorBrush LoadingTimeColor
        {
            get => fLoadingTimeColor;
            set
            {
                fLoadingTimeColor = value;
                NotifyPropertyChanged("LoadingTimeColor");
            }
        }

        /// <summary>
        /// Remembers every timestamp already seen so the observable list gets each value once.
        /// </summary>
        private readonly HashSet<Double> fTimestamps = [];

        public ObservableCollection<TimestampEntry> Timestamps { get; } = [];
        public double SelectedTimestamp { get; set; } = Double.NaN;

        public bool TimestampsEnabled { get; private set; } = false;

        /// <summary>
        /// The first new timestamp also inserts a NaN "&lt;no-timestamp&gt;" entry ahead of it; for
        /// example, calls with 5, 5 and 7 leave the list as NaN, 5, 7.
        /// </summary>
        public void HandleTimestamp(double aTimestamp)
        {
            if (fTimestamps.Add(aTimestamp))
            {
                lock (Timestamps)
                {
                    if (Timestamps.Count == 0)
                    {
                        Timestamps.Add(new TimestampEntry(Double.NaN, "<no-timestamp>"));
                        // TimestampsEnabled is set through the dispatcher, so bindings see it
                        // change on the UI thread even when this runs elsewhere.
                        fDispatcher.BeginInvoke(new Action(() => TimestampsEnabled = true));    // not accurate but when no explict timestamps are entered there
                        // should be no need to update column info in case wrongly assumed default timestamps..
                    }
                    Timestamps.Add(new TimestampEntry(aTimestamp));
                }
            }
        }

        /// <summary>
        /// Searches KeyToColumn linearly for the column. It returns the node's recorded type for
        /// that key, -1 when the key has no recorded type, and 0 when the column is not mapped or
        /// no collection node is attached.
        /// </summary>
        public int ColumnToKeyType(DataColumn aColumn)
        {
            if (TreeNode is TreeNodeCollection node)
            {
                foreach (uint key_type in KeyToColumn.Keys)
                {
                    if (KeyToColumn[key_type] == aColumn)
                    {
                        return node.fKeyToType.TryGetValue(key_type, out int type) ? type : -1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Same result rules as ColumnToKeyType, but the column is matched by name, ignoring case.
        /// </summary>
        public int ColumnNameToKeyType(string aColumnName)
        {
            if (TreeNode is TreeNodeCollection node)
            {
                foreach (uint key_type in KeyToColumn.Keys)
                {
                    if (KeyToColumn[key_type].ColumnName.Equals(aColumnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return node.fKeyToType.TryGetValue(key_type, out int type) ? type : -1;
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Every row needs an id before it reaches the node, because the change and delete handlers
        /// read it as a Guid.
        /// </summary>
        protected override void Data_TableNewRow(object sender, DataTableNewRowEventArgs e)
        {
            if (e.Row.IsNull("id"))
            {
                e.Row.SetField("id", Guid.NewGuid());	// there should always be a proper ID
            }
            UpdateProperties();
        }

        /// <summary>
        /// Only real deletions are forwarded, and not while RemoteUpdate is set, so that changes
        /// coming from the node are not sent back to it. TotalCount drops by one either way.
        /// </summary>
        protected override void Data_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            if (e.Action == DataRowAction.Delete)
            {
                Guid id = e.Row.Field<Guid>("id");
                if (TreeNode is TreeNodeCollection node)
                {
                    if (!node.RemoteUpdate)
                    {
                        node.RemoveObject(id);
                    }
                    TotalCount--;
                }
            }
        }

        protected override void Data_ColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            // not doing anything with this afterall
        }

        /// <summary>
        /// Added and changed rows are sent to the node together with KeyToColumn, so the node can
        /// map columns back to keys.
        /// </summary>
        protected override void Data_RowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (e.Action == DataRowAction.Add || e.Action == DataRowAction.Change)
            {
                Guid id = e.Row.Field<Guid>("id");
                if (TreeNode is TreeNodeCollection node)
                {
                    if (!node.RemoteUpdate)
                    {
                        node.UpdateObject(id, KeyToColumn, e.Row);
                    }
                }
            }
        }

        public override void RemoveObject(Guid aID)
        {
            if (TreeNode is TreeNodeCollection node)
            {
                node.RemoveObject(aID);
            }
        }

        /// <summary>
        /// Only the rows that pass the current DataView filter are removed. ShowingCount and
        /// TotalCount in the prompt come from the last UpdateProperties.
        /// </summary>
        public void RemoveListedEntries()
        {
            if (MessageBoxes.ShowMessageBoxConfirm("Remove " + ShowingCount + " listed entries out of " + TotalCount + " total entries from the collection?", "Remove listed entries", MessageBoxImage.Warning, MessageBoxResult.Cancel))
            {
                if (TreeNode is TreeNodeCollection collection)
                {
                    // ToTable copies just the visible rows, so the ids are gathered from the
                    // filtered set and not from all of Data.
                    DataTable table = DataView.ToTable();
                    List<Guid> removables = [];

                    foreach (var row in table.Rows)
                    {
                        if (row is DataRow dataRow)
                        {
                            removables.Add(dataRow.Field<Guid>("id"));
                        }
                    }

                    if (collection.Hub is TreeNodeHubNative node)
                    {
                        // Opens the store data through the native hub's connection, then resolves
                        // the bin and this collection by their headers.
                        TWDData twdData = new TWDData(node.Connection, "data");
                        TWDBin twdBin = twdData.GetBin(collection.Bin.Header, true);
                        TWDCollection<object> twdCollection = twdBin.GetCollectionUnique<object>(collection.Header);

                        lock (collection)
                        {
                            // RemoteUpdate is the flag the row handlers above check before
                            // forwarding; the finally block clears it even if SetNoObject throws.
                            collection.RemoteUpdate = true;
                            try
                            {
                                foreach (var guid in removables)
                                {
                                    twdCollection.SetNoObject(guid, Double.NaN);
                                }
                            }
                            finally
                            {
                                collection.RemoteUpdate = false;
                            }
                        }

                        // The removals are committed only after the loop, once the lock is
                        // released.
                        twdCollection.Commit();

                        twdData.Cleanup(false);

                        // The rows are still in Data at this point, so the counts do not yet
                        // reflect the removal until the collection is reloaded.
                        UpdateProperties();

                        // YUCK but now there's no other fool-proof way of removing rows correctly (might be a bit easier if we had valid KEYs + DONT skip POLYGON)
                        MessageBoxes.ShowMessageBoxInfo("Reload collection to show changes", "Reload collection");
                    }
                }
            }
        }

        /// <summary>
        /// Reuses an existing view by pointing it at the current table, so controls bound to it
        /// stay attached. Each view is handled in its own try, so a failure on one does not stop
        /// the other.
        /// </summary>
        public override void Link(bool aIsInitialised)
        {
            base.Link(aIsInitialised);
            try
            {
                if (SchemaView == null)
                {
                    SchemaView = new DataView(Schema);
                }
                else
                {
                    SchemaView.Table = Schema;
                }
                NotifyPropertyChanged("SchemaView");
            }
            catch
            {

            }
            try
            {
                if (DataView == null)
                {
                    DataView = new DataView(Data);
                }
                else 
                {
                    DataView.Table = Data;
                }
                NotifyPropertyChanged("DataView");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Detaching the tables leaves the views in place for a later Link to rebind.
        /// </summary>
        public override void Unlink()
        {
            base.Unlink();
            if (SchemaView != null)
            {
                SchemaView.Table = null;
                NotifyPropertyChanged("SchemaView");
            }
            if (DataView != null)
            {
                DataView.Table = null;
                NotifyPropertyChanged("DataView");
            }
        }

        /// <summary>
        /// With no DataView, ShowingCount falls back to LoadedCount. TotalCount is never allowed
        /// below the loaded count: a total of 100 with 120 rows loaded becomes 120.
        /// </summary>
        public override void UpdateProperties()
        {
            LoadedCount = Data.Rows.Count;
            ShowingCount = (DataView?.Count).GetValueOrDefault(LoadedCount);
            if (LoadedCount > TotalCount)
            {
                TotalCount = LoadedCount;
            }
        }

        static readonly string[] newLineSeparator = ["\r\n"];

        /// <summary>
        /// The expected input is a header line naming columns, followed by data lines. Cells are
        /// separated by tabs and lines by CRLF. The first header cell is treated as the id column.
        /// </summary>
        public void HandleClipboardPaste()
        {
            string text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text))
            {
                // Split clipboard into lines, remove empty last line (which happens w/ EXCEL)
                List<string> lines = [.. text.Split(newLineSeparator, StringSplitOptions.None).Where(x => !string.IsNullOrEmpty(x))];
                List<int> column_indices = [];
                int id_index = -1;
                int dim_index = -1;
                int dayp_index = -1;
                // At least one header line and one data line are needed, otherwise the format
                // error is shown.
                if (lines.Count > 1)
                {
                    // BeginLoadData suspends notifications, index maintenance and constraints
                    // while the rows are loaded.
                    Data.BeginLoadData();

                    bool first = true;

                    try
                    {
                        foreach (var line in lines)
                        {
                            string[] cells = line.Split('\t');
                            if (first)
                            {
                                // Assume first is the fields - find id + dim + dayp fields
                                for (int t = 0; t < cells.Length; t++)
                                {
                                    var column = cells[t];
                                    // IndexOf gives -1 for a header that names no column of Data,
                                    // and cells under that header are ignored.
                                    int index = Data.Columns.IndexOf(column);
                                    column_indices.Add(index);

                                    if (column.Equals("OBJECT_ID", StringComparison.OrdinalIgnoreCase))
                                    {
                                        id_index = t;
                                    }
                                    else if (column.Equals("DIMENSION_ID", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dim_index = t;
                                    }
                                    else if (column.Equals("DAYPART", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dayp_index = t;
                                    }
                                }
                                first = false;

                                // Check we found id column
                                if (column_indices[0] < 0)
                                {
                                    MessageBoxes.ShowMessageBoxError("id column not found on first line..", "Error processing clipboard data");
                                    return;
                                }
                            }
                            else
                            {
                                DBNull nul = null;
                                // Every column starts out null, so a column missing from the
                                // header or left empty in a cell stays unset.
                                object[] row = new object[Data.Columns.Count];
                                for (int t = 0; t < Data.Columns.Count; t++)
                                {
                                    row[t] = nul;
                                }

                                for (int i = 0; i < column_indices.Count; i++)
                                {
                                    int index = column_indices[i];
                                    if (index >= 0)
                                    {
                                        if (i == 0)
                                        {
                                            // Id column
                                            if (cells[i].Length == 0 || cells[i].Equals("GENERATE", StringComparison.OrdinalIgnoreCase))
                                            {
                                                Guid new_id = id_index >= 0 ? IMB5ProtocolWorld.WorldIDAndDimension(int.Parse(cells[id_index]), dim_index >= 0 ? int.Parse(cells[dim_index]) : 0, dayp_index >= 0 ? cells[dayp_index] : "") : Guid.NewGuid();
                                                row[index] = new_id;
                                            }
                                            else
                                            {
                                                // Assume we have a proper id here
                                                row[index] = cells[i];
                                            }
                                        }
                                        else if (cells[i].Length > 0)
                                        {
                                            row[index] = cells[i];
                                        }
                                    }
                                }

                                // LoadDataRow updates the row whose primary key matches, or adds a
                                // new one; true accepts the changes at once.
                                Data.LoadDataRow(row, true);
                            }
                        }
                        Data.EndLoadData();
                    }
                    catch (Exception ex)
                    {
                        MessageBoxes.ShowMessageBoxError("There where errors processing the data: " + ex.Message, "Error processing clipboard data");
                    }
                    finally
                    {
                        try
                        {
                            Data.EndLoadData();
                        }
                        catch (Exception ex)
                        {
                            MessageBoxes.ShowMessageBoxError("There where errors processing the data: " + ex.Message, "Error processing clipboard data");
                        }
                    }

                    UpdateProperties();
                }
                else
                {
                    MessageBoxes.ShowMessageBoxError("Cannot paste data, format should be: first line = headers, rest of lines are data, fields are tab-separated", "Error processing clipboard data");
                }
            }
        }

        public CommandHandler PasteCommand { get; set; }
    }
}
