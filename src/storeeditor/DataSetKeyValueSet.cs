/*
 * Backs a name/value table for one key/value set in the editor, keeps a DataView bound to it, and
 * mirrors row edits onto the owning TreeNodeKeyValueSet. Overrides of the DataSetBase table events
 * do the syncing: new rows get placeholder text, changed rows go out through UpdateObject and
 * deleted rows through RemoveObject, and both calls are skipped while the node's RemoteUpdate flag
 * is set. Link has to run before the view can be used, and Unlink detaches it again. PasteCommand
 * loads tab-separated clipboard text as a batch of rows.
 */
using SELLEVEX;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace storeeditor
{
    public class DataSetKeyValueSet : DataSetBase
    {
        public DataSetKeyValueSet(Dispatcher aDispatcher) : base(aDispatcher)
        {
            // With CaseSensitive set, string comparisons in the table, such as key matches during
            // a paste, treat names that differ only in case as separate rows.
            Data.CaseSensitive = true;    // precise key value set handling
            PasteCommand = new CommandHandler(() =>
            {
                HandleClipboardPaste();
            });
        }
        /// <summary>
        /// Fills the blank cells of a newly created row, so it starts with a placeholder name and
        /// the text "[]" as its value; a cell that already holds text is left as it is.
        /// </summary>
        protected override void Data_TableNewRow(object sender, DataTableNewRowEventArgs e)
        {
            string nameValue = e.Row.Field<string>("name");
            if (nameValue == null || nameValue.Length == 0)
            {
                e.Row.SetField("name", "<model-name>");
            }
            string valueValue = e.Row.Field<string>("value");
            if (valueValue == null || valueValue.Length == 0)
            {
                e.Row.SetField("value", "[]");
            }
        }
        /// <summary>
        /// Removes the object by the row's name before the row goes away; nothing is sent when
        /// TreeNode is not a TreeNodeKeyValueSet or its RemoteUpdate flag is set.
        /// </summary>
        protected override void Data_RowDeleting(object sender, System.Data.DataRowChangeEventArgs e)
        {
            var name = e.Row.Field<string>("name");
            if (TreeNode is TreeNodeKeyValueSet ds && !ds.RemoteUpdate)
                ds.RemoveObject(name);
        }
        /// <summary>
        /// Single-column changes are ignored here, because the whole row's name and value are
        /// pushed when RowChanged fires.
        /// </summary>
        protected override void Data_ColumnChanged(object sender, System.Data.DataColumnChangeEventArgs e)
        {
        }
        /// <summary>
        /// Sends the row's current name and value for every action except Commit, which
        /// AcceptChanges raises without any new content.
        /// </summary>
        protected override void Data_RowChanged(object sender, System.Data.DataRowChangeEventArgs e)
        {
            if (TreeNode is TreeNodeKeyValueSet ds && !ds.RemoteUpdate && e.Action != DataRowAction.Commit)
                ds.UpdateObject(e.Row.Field<string>("name"), e.Row.Field<string>("value"));
        }

        /// <summary>
        /// The DataView is created once and only re-pointed at the current table on later links, so
        /// bindings keep the same view object, and the notification makes them read it again.
        /// Exceptions here are swallowed and do not propagate.
        /// </summary>
        public override void Link(bool aIsInitialised)
        {
            base.Link(aIsInitialised);
            try
            {
                if (DataView == null)
                    DataView = new DataView(Data);
                else
                    DataView.Table = Data;
                NotifyPropertyChanged("DataView");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The view object is kept with no table, so the next Link only has to re-point it.
        /// </summary>
        public override void Unlink()
        {
            base.Unlink();
            if (DataView != null)
            {
                DataView.Table = null;
                NotifyPropertyChanged("DataView");
            }
        }

        #region Clipboard import
        /// <summary>
        /// Treats the first non-empty line as tab-separated column names and each later line as one
        /// row, all loaded in one load batch. For example, if name is column 0 and value is column
        /// 1, a header "name\tvalue\textra" maps to [0, 1, -1], and the line "speed\t[1]\tx" loads
        /// name speed and value [1] while x is dropped.
        /// </summary>
        public void HandleClipboardPaste()
        {
            // Retrieve data from the clipboard 
            var data = Clipboard.GetText();

            // If there is no data in the Clipboard, there is nothing to paste
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            // Split the clipboard data by newline. Also remove any empty values.
            var records = data.Split(["\r\n"], StringSplitOptions.None).Where(x => !string.IsNullOrEmpty(x)).ToList();

            // Set a list of column indexes
            List<int> columnIndexes = [];

            // Check that we have more than 1 row of data
            if (records.Count > 1)
            {
                // Pause the Table notifications while we are loading the data
                Data.BeginLoadData();
                bool first = true;

                try
                {
                    foreach (string record in records)
                    {
                        //Splitting rows by tab                                                                                                                                                                                                                                                
                        var cells = record.Split('\t');
                        if (first)
                        {
                            //Setting up header: map the header names to column indexes
                            first = false;
                            // Each header field maps to its column position, or to -1 when no
                            // column has that name; entry i of columnIndexes goes with field i of
                            // every data line.
                            for (int i = 0; i < cells.Length; i++)
                            {
                                columnIndexes.Add(Data.Columns.IndexOf(cells[i]));
                            }
                            // if id column is not found
                            if (columnIndexes[0] < 0)
                            {
                                // Load mode must be ended here because this return skips the
                                // EndLoadData calls below. Only the first header field is checked;
                                // later ones may be -1 and are skipped.
                                Data.EndLoadData();
                                MessageBoxes.ShowMessageBoxError("id column not found on first line..", "Error processing clipboard data");
                                return;
                            }
                        }
                        else
                        {
                            // Create a new row
                            DBNull I = null;
                            // Cells start as null, so columns missing from the header, or given an
                            // empty field, get no pasted text.
                            object[] row = new object[Data.Columns.Count];
                            // Initialize row to DBNull values
                            for (int i = 0; i < Data.Columns.Count; i++)
                            {
                                row[i] = I;
                            }
                            // Fille with content
                            for (int i = 0; i < columnIndexes.Count; i++)
                            {
                                int index = columnIndexes[i];
                                // A line with fewer tab fields than the header makes cells[i]
                                // throw, and the catch below reports that.
                                if (index >= 0 && cells[i].Length > 0)
                                {
                                    row[index] = cells[i];
                                }
                            }
                            // Add new row
                            Data.LoadDataRow(row, true);
                        }
                    }
                    // EndLoadData turns notifications and constraint checks back on. Because of
                    // the true argument, LoadDataRow has either updated the row whose primary key
                    // matched or added a new one, and has already accepted the change.
                    Data.EndLoadData();
                }
                catch (Exception e)
                {
                    // Rows loaded before the failing line stay in the table. Load mode is still
                    // ended, inside its own try so that a second failure cannot escape.
                    MessageBoxes.ShowMessageBoxError("There where errors processing the data: " + e.Message, "Error processing clipboard data");
                    try
                    {
                        Data.EndLoadData();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs after a full load and after a caught failure, but not after the
                // missing-column return.
                UpdateProperties();
                return;
            }
            // Reached when fewer than two non-empty lines remain, for example a header alone, or
            // text with bare \n line ends, which the \r\n split leaves as a single record.
            MessageBoxes.ShowMessageBoxError("Cannot paste data, format should be: first line = headers, rest of lines are data, fields are tab-separated", "Error processing clipboard data");
        }
        #endregion

        /// <summary>
        /// Runs HandleClipboardPaste when executed, as set up in the constructor.
        /// </summary>
        public CommandHandler PasteCommand { get; set; }
    }
}
