/*
 * Builds the "matrices" node of the editor tree, which holds one child node per matrix of a bin
 * and runs menu actions on all of them. Most actions loop over Matrices and pick
 * TreeNodeMatrix<float> or TreeNodeMatrix<double> by pattern match, skipping any other node type.
 * Importing reads a text file whose header row lists zone numbers, followed by blocks of rows for
 * each named field, and writes the values into a newly created ODMatrix4 that is released
 * afterwards. Dimension copy and removal work on child headers that contain ".d" followed by a
 * number, which GetDimensions turns into name templates.
 */
using SELLEVEX;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using static storeeditor.TreeNodeMatrices;

namespace storeeditor
{
    public class SummaryQueueEntry
    {
        public SummaryType SummaryType;
        public int Index;
    }

    /// <summary>
    /// Wraps a TWDField for a bindable selection list. Each setter raises its change notice so that
    /// bound views update.
    /// </summary>
    public class MatrixField<T> : SELLEVEX.NotifyPropertyChangedBase where T : struct, IConvertible
    {
        public string FieldName
        {
            get => fFieldName;
            set 
            { 
                fFieldName = value;
                // Fires on every assignment, even when the value does not change.
                NotifyPropertyChanged("FieldName");
            }
        }
        private string fFieldName = "";
        bool fSelected; 
        public bool Selected 
        { 
            get => fSelected;
            set 
            { 
                fSelected = value;
                NotifyPropertyChanged("Selected");
                // Runs after the notice, so the callback sees the new value. It also runs when
                // Selected is set to the value it already holds.
                OnSelected?.Invoke(this);
            }
        }
        bool fExists;
        public bool Exists
        {
            get => fExists;
            set
            {
                fExists = value;
                NotifyPropertyChanged("Exists");
                // FontStyle is computed from Exists and has no setter of its own, so its notice
                // has to be raised here for bound text to restyle.
                NotifyPropertyChanged("FontStyle");
            }
        }
        public FontStyle FontStyle
        {
            get
            {
                // Existing fields are shown in italic and missing fields in normal style.
                if (!Exists)
                    return FontStyles.Normal;
                return FontStyles.Italic;
            }
        }
        public System.Windows.Media.SolidColorBrush FontColor
        {
            get
            {
                if (!Exists)
                    return System.Windows.Media.Brushes.Black;
                return System.Windows.Media.Brushes.Blue;
            }
        }

        public uint Key;
        public TWDField<T>? WDField;
        public Action<MatrixField<T>>? OnSelected;
    }

    public class TreeNodeMatrices : TreeNodeBase
    {
        /// <summary>
        /// Child nodes, one per matrix. Every bulk action below walks this collection.
        /// </summary>
        public ObservableCollection<TreeNodeBase> Matrices { get; set; } = new ObservableCollection<TreeNodeBase>();
        public TreeNodeMatrices(TreeNodeBin aParent, Dispatcher aDispatcher) : base (aDispatcher, "matrices", aParent)
        {
            // Shows this grouping node in italic to tell it apart from real matrix nodes.
            FontStyle = System.Windows.FontStyles.Italic;
        }

        /// <summary>
        /// Reads the collection's schema and reports false as soon as any entry's key has its low
        /// three bits equal to 1. If the schema read fails, or the schema is empty, the method
        /// falls through and returns true.
        /// </summary>
        public static bool IsFloatMatrix(SELLEVEX.TConnection aConnection, string aMatrixID)
        {
            Dictionary<string, SELLEVEX.TWDSchemaEntry> Schema = new Dictionary<string, SELLEVEX.TWDSchemaEntry>();
            if (SELLEVEX.IMB5ProtocolWorld.SchemaRead(aConnection, SELLEVEX.IMB5ProtocolWorld.CollectionNameToSchemaName(aMatrixID, true), Schema))
                foreach (var entry in Schema)
                    if ((entry.Value.key & 7u) == 1u)
                        return false;
            return true;
        }

        public override void Unlink()
        {
            // Children are unlinked before the base node, so no child is left pointing at a
            // detached parent.
            foreach (TreeNodeBase node in Matrices)
                node.Unlink();
            base.Unlink();
        }

        public void HandleUnload()
        {
            // Each typed matrix first gets its own unload handling, then every node is unlinked,
            // whatever its type. The list is cleared only after the loop, so the loop never
            // changes the collection while walking it.
            foreach (TreeNodeBase matrix in Matrices)
            {
                if (matrix is TreeNodeMatrix<float> fmatrix)
                    fmatrix.HandleUnload();
                else if (matrix is TreeNodeMatrix<double> dmatrix)
                    dmatrix.HandleUnload();
                matrix.Unlink();
            }
            Matrices.Clear();
        }

        /// <summary>
        /// Works only when the hub is native, because a connection is needed to open the bin. The
        /// import always creates a new matrix: if a matrix with the chosen name already exists, the
        /// user gets an error and nothing is written. Any exception inside, including a null first
        /// line from an empty file, ends the import and is reported by the catch at the bottom.
        /// </summary>
        public void MINewMatrix<T>() where T : struct, IConvertible
        {
            if (Hub is TreeNodeHubNative hub)
            {
                ImportNewODMatrixDialog dlg = new ImportNewODMatrixDialog();
                if (dlg.ShowDialog() == true)
                    if (!String.IsNullOrEmpty(dlg.FileName))
                        try
                        {
                            SELLEVEX.TWDData wdData = new SELLEVEX.TWDData(hub.Connection, "data");
                            SELLEVEX.TWDBin wdBin = wdData.GetBin(Bin.Header, true);
                            // The name check runs before the ODMatrix4 is constructed, so an
                            // existing matrix is never opened for writing here.
                            if (!wdBin.MatrixExists(dlg.NewMatrixName, -1))
                            {
                                SELLEVEX.ODMatrix4<T> matrix = new SELLEVEX.ODMatrix4<T>(wdBin.EventEntry, dlg.NewMatrixName, -1, false);
                                try
                                {
                                    // An ImportFormat outside 0 to 2 matches no case, so the
                                    // method ends silently with no message.
                                    switch (dlg.ImportFormat)
                                    {
                                        case 0://csv
                                        case 1://tab
                                        case 2://comma
                                            {
                                                // Format 1 uses a tab, format 0 uses a semicolon and
                                                // format 2 uses a comma.
                                                char separator = dlg.ImportFormat == 1 ? '\t' : dlg.ImportFormat == 0 ? ';' : ',';
                                                // FloatFormat 0 parses with a dot as the decimal
                                                // sign. Any other value uses the sv-SE culture,
                                                // which expects a decimal comma.
                                                CultureInfo floatFormat = dlg.FloatFormat == 0 ? CultureInfo.InvariantCulture : CultureInfo.CreateSpecificCulture("sv-SE");

                                                using (System.IO.StreamReader reader = new System.IO.StreamReader(dlg.FileName))
                                                {
                                                    //Read header; ;1;2;3;4 into the x and y index.
                                                    string[] items = reader.ReadLine().Split(separator);
                                                    // items[0] is the corner cell and is skipped. Every
                                                    // later cell must be an integer zone and is added to
                                                    // both the X and Y index, so the matrix is square
                                                    // over the header zones. For example, ";1;2;3" adds
                                                    // zones 1, 2 and 3. An empty cell, such as one left
                                                    // by a trailing separator, fails the parse and
                                                    // throws.
                                                    for (int i = 0; i < items.Length - 1; i++)
                                                    {
                                                        if (int.TryParse(items[i + 1].Trim(), out int zone))
                                                        {
                                                            matrix.CheckAddToIndexX(zone);
                                                            matrix.CheckAddToIndexY(zone);
                                                        }
                                                        else
                                                            throw new Exception($"header: x {items[i + 1]} @ {i} is not valid");
                                                    }
                                                    // Must run after the whole header is indexed and
                                                    // before any field data is written, because the row
                                                    // lookups below depend on y2index and CountX.
                                                    matrix.SignalIndex();

                                                    //Read data
                                                    TWDField<T>? wdField = null;
                                                    string dataField = "";
                                                    // Tracks whether the current field got any values,
                                                    // so SignalAllData is sent at most once per block
                                                    // and only when something was written.
                                                    bool gotData = false;
                                                    int line = 0;
                                                    while (!reader.EndOfStream)
                                                    {
                                                        line++;
                                                        string itemls = reader.ReadLine();
                                                        // Blank lines are ignored. A line containing the
                                                        // separator is a data row, and a line without it is
                                                        // a field name that starts a new block.
                                                        if (itemls.Length > 0)
                                                            if (itemls.Contains(separator))
                                                            {
                                                                if (wdField != null)
                                                                {
                                                                    items = itemls.Split(separator);
                                                                    // The row key is parsed as it stands, without
                                                                    // trimming, unlike the header cells.
                                                                    if (int.TryParse(items[0], out int r))
                                                                    {
                                                                        // Rows whose zone is missing from the header abort
                                                                        // the whole import.
                                                                        if (matrix.y2index.TryGetValue(r, out int ypos))
                                                                        {
                                                                            // Columns go by position and are not looked up in
                                                                            // the X index, so values must follow the header's
                                                                            // zone order. The flat index is ypos * CountX + i.
                                                                            // For example, ypos 2, CountX 3 and i 1 give cell 7.
                                                                            for (int i = 0; i < items.Length - 1; i++)
                                                                            {
                                                                                // Only double and float fields are written. For any
                                                                                // other T neither branch matches, gotData stays
                                                                                // false and the row has no effect.
                                                                                if (wdField is TWDField<double> df)
                                                                                {
                                                                                    if (SetDoubleValueOnIndexFromString(df, ypos * matrix.CountX + i, floatFormat, items[i + 1]))
                                                                                        gotData = true;
                                                                                    else
                                                                                        throw new Exception($"line {line}: field value {items[i + 1]} @ {i} on row {r} for double field {dataField} is not valid");
                                                                                }
                                                                                else if (wdField is TWDField<float> ff)
                                                                                {
                                                                                    if (SetFloatValueOnIndexFromString(ff, ypos * matrix.CountX + i, floatFormat, items[i + 1]))
                                                                                        gotData = true;
                                                                                    else
                                                                                        throw new Exception($"line {line}: field value {items[i + 1]} @ {i} on row {r} for float field {dataField} is not valid");
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                            throw new Exception($"line {line}: y {r} is not in the matrix");
                                                                    }
                                                                    else
                                                                        throw new Exception($"line {line}: row y value {items[0]} for field {dataField} is not valid");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Before switching to a new field, the previous
                                                                // field is signalled if it received data, then the
                                                                // flag is reset for the new block.
                                                                if (gotData)
                                                                {
                                                                    wdField?.SignalAllData();
                                                                    gotData = false;
                                                                }
                                                                dataField = itemls.Trim();
                                                                wdField = null;
                                                                // With the field list enabled, a name is registered
                                                                // only if it appears in dlg.Fields and is checked.
                                                                // Unknown or unchecked names leave wdField null, so
                                                                // their rows are skipped.
                                                                if (dlg.IsFieldsListEnabled)
                                                                {
                                                                    foreach (var field in dlg.Fields)
                                                                        if (field.Name == dataField)
                                                                        {
                                                                            if (field.IsChecked)
                                                                                wdField = matrix.RegisterField(dataField);
                                                                            break;
                                                                        }
                                                                }
                                                                else
                                                                    wdField = matrix.RegisterField(dataField);
                                                            }
                                                    }
                                                    // The last block has no following field name to
                                                    // trigger its signal, so it is flushed here.
                                                    if (gotData)
                                                        wdField?.SignalAllData();

                                                    SELLEVEX.MessageBoxes.ShowMessageBoxInfo("Imported all selected data into the matrix.\nReload the matrix to see the updated values", "Matrix data imported");
                                                }
                                            }
                                            break;
                                    }
                                }
                                finally
                                {
                                    // Runs even when parsing throws. The matrix, bin and data
                                    // handles are released in reverse order of creation before the
                                    // catch shows the error.
                                    matrix.UnLink();
                                    wdBin.Cleanup();
                                    wdData.Cleanup();
                                }
                            }
                            else
                                SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot import matrix data because matrix " + dlg.NewMatrixName + " alreadt exists", "Import error");
                        }
                        catch (Exception e)
                        {
                            SELLEVEX.MessageBoxes.ShowMessageBoxError("Exception importing: " + e.Message, "Exception importing matrix data");
                        }
            }
        }
        /// <summary>
        /// Parses with the given culture and writes the value only when parsing succeeds. A false
        /// result leaves the cell unchanged and makes the caller throw with the line details.
        /// </summary>
        protected static bool SetFloatValueOnIndexFromString(SELLEVEX.TWDField<float> aField, int aIndex, CultureInfo aFloatFormat, string aValue)
        {
            if (float.TryParse(aValue, aFloatFormat, out float value))
            {
                aField.Data[aIndex] = value;
                return true;
            }
            return false;
        }
        protected static bool SetDoubleValueOnIndexFromString(SELLEVEX.TWDField<double> aField, int aIndex, CultureInfo aFloatFormat, string aValue)
        {
            if (double.TryParse(aValue, aFloatFormat, out double value))
            {
                aField.Data[aIndex] = value;
                return true;
            }
            return false;
        }

        protected override void ExpandChildren(bool aExpand)
        {
            // Passes the expand or collapse request on to every child's full subtree.
            foreach (TreeNodeBase child in Matrices)
                child.ExpandAll(aExpand);
        }

        //Menu
        public void MIZeroAllMatricesDeltas()
        {
            // Children that are neither float nor double matrices are skipped.
            foreach (TreeNodeBase child in Matrices)
                if (child is TreeNodeMatrix<float> fnode)
                    fnode.MIZeroDeltas();
                else if (child is TreeNodeMatrix<double> dnode)
                    dnode.MIZeroDeltas();
        }
        public void MIForceAllMatricesFieldsConversion()
        {
            foreach (TreeNodeBase child in Matrices)
                if (child is TreeNodeMatrix<float> fnode)
                    fnode.MIForceAllMatricesFieldsConversion();
                else if (child is TreeNodeMatrix<double> dnode)
                    dnode.MIForceAllMatricesFieldsConversion();
        }
        public void MICopyAllMatricesToSuffixes()
        {
            SELLEVEX.OneQuestionDialog ask = new SELLEVEX.OneQuestionDialog()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Copy base matrices to suffixes",
                DialogQuestion = "What are the suffixes to copy the matrix to (separate by ; or ,)",
                DialogAnswer = "AM,IP,PM,OM"
            };
            // Nothing is copied unless the dialog returns true. Its preset answer "AM,IP,PM,OM" is
            // used if the user does not edit it.
            if (ask.ShowDialog() == true)
            {
                foreach (TreeNodeBase matrix in Matrices)
                {
                    if (matrix is TreeNodeMatrix<float> fmatrix)
                    {
                        // Only headers with at most one dot are copied, for example "od" or
                        // "od.base" but not "od.base.AM". The suffix list is split again for each
                        // matrix. A failed copy reports an error and the loop goes on with the
                        // next suffix and matrix.
                        if (fmatrix.Header.Count(c => c == '.') <= 1)
                        {
                            string[] suffixes = SELLEVEX.MCParameter.SplitStr(ask.DialogAnswer);
                            foreach (string suffix in suffixes)
                            {
                                if (!fmatrix.CopyToSuffix(suffix))
                                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not copy matrix " + fmatrix.Header + " to suffix " + suffix, "Could not copy matrix");
                            }
                        }
                    }
                    else if (matrix is TreeNodeMatrix<double> dmatrix)
                    {
                        if (dmatrix.Header.Count(c => c == '.') <= 1)
                        {
                            string[] suffixes = SELLEVEX.MCParameter.SplitStr(ask.DialogAnswer);
                            foreach (string suffix in suffixes)
                                if (!dmatrix.CopyToSuffix(suffix))
                                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not copy matrix " + dmatrix.Header + " to suffix " + suffix, "Could not copy matrix");
                        }
                    }
                }
            }
        }

        public void MICopyDimensions()
        {
            storeeditor.ViewerEditor.CopyDimensions ask = new storeeditor.ViewerEditor.CopyDimensions()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ActionDescription = "All matrices on all selected dimensions will be copied to dimensions with the given offsets..."
            };
            List<storeeditor.ViewerEditor.DimensionSelected> dims = GetDimensions();
            // Sorts by dimension number in ascending order, so the dialog lists dimensions in
            // order.
            dims.Sort((d1, d2) => (d1.Dimension - d2.Dimension));
            foreach (storeeditor.ViewerEditor.DimensionSelected dim in dims)
                ask.Dimensions.Add(dim);
            if (ask.ShowDialog() == true)
            {
                List<int> offsets = new List<int>();
                // Entries are trimmed and empty ones dropped, so "1, ,2," gives 1 and 2. Negative
                // offsets are accepted.
                foreach (string entry in ask.DimensionOffsets.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!int.TryParse(entry, out int offset))
                    {
                        // A single non-integer entry cancels the whole action before any matrix is
                        // copied.
                        SELLEVEX.MessageBoxes.ShowMessageBoxError("Offset " + entry + " is not a whole number", "Could not copy dimensions");
                        return;
                    }
                    offsets.Add(offset);
                }
                // Goes over the same DimensionSelected objects that were handed to the dialog, so
                // IsChecked reflects what the user ticked. Every checked dimension is copied once
                // per offset.
                foreach (storeeditor.ViewerEditor.DimensionSelected dim in dims)
                    if (dim.IsChecked)
                        foreach (int ds in offsets)
                        {
                            // For example, the header "od.d3.AM" with template "od.d%i%.AM" and
                            // offset 2 becomes "od.d5.AM".
                            string newname = dim.TemplatedName.Replace("%i%", (dim.Dimension + ds).ToString());
                            Bin.CopyMatrix(dim.Name, newname);
                        }
            }
        }

        public void MIRemoveDimensions()
        {
            storeeditor.ViewerEditor.RemoveDimensions ask = new storeeditor.ViewerEditor.RemoveDimensions()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ActionDescription = "All matrices on selected dimensions will be removed..."
            };
            List<storeeditor.ViewerEditor.DimensionSelected> dims = GetDimensions();
            dims.Sort((d1, d2) => (d1.Dimension - d2.Dimension));
            foreach (storeeditor.ViewerEditor.DimensionSelected dim in dims)
                ask.Dimensions.Add(dim);
            if (ask.ShowDialog() == true)
            {
                // Removes every ticked matrix by its full header name. Unticked ones are left
                // alone.
                foreach (storeeditor.ViewerEditor.DimensionSelected dim in ask.Dimensions)
                    if (dim.IsChecked)
                        Bin.RemoveMatrix(dim.Name);
            }
        }

        private List<storeeditor.ViewerEditor.DimensionSelected> GetDimensions()
        {
            List<storeeditor.ViewerEditor.DimensionSelected> dims = new List<storeeditor.ViewerEditor.DimensionSelected>();
            foreach (TreeNodeBase node in Matrices)
            {
                string name = node.Header;
                // Only the first ".d" in the header is considered. The number runs from just after
                // it up to the next dot, or to the end of the name.
                int index = name.IndexOf(".d");
                if (index >= 0)
                {
                    index = index + 2;
                    int end = name.IndexOf('.', index);
                    if (end < 0)
                        end = name.Length;
                    // For example, "trips.d12" finds ".d" at index 5, so the number starts at 7
                    // and ends at 9, giving "12".
                    string num = name.Substring(index, end - index);
                    // Replaces just the number with "%i%", for example "trips.d12" becomes
                    // "trips.d%i%", so a new dimension can be filled in later.
                    string templatedBinName = name.Remove(index, end - index).Insert(index, "%i%");
                    // Headers where ".d" is not followed by a number, such as "x.data", fail the
                    // parse and are left out of the list.
                    if (int.TryParse(num, out int dim))
                    {
                        dims.Add(new storeeditor.ViewerEditor.DimensionSelected()
                        {
                            Dimension = dim,
                            Name = name,
                            TemplatedName = templatedBinName,
                            IsChecked = false
                        });
                    }
                }
            }
            // Entries keep the order of Matrices and start unticked. Callers sort them.
            return dims;
        }

    }
}
