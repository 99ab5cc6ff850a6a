/*
 * Gives the editor tree node for one matrix stored in a bin, generic over a struct element type,
 * so the user can load it into a local data set, copy it within or between bins, export or import
 * its fields as delimited text or JSON, clear selected fields, fingerprint it and remove or unload
 * it. Copy-type operations first call OpenInStore, then register a temporary event entry named
 * after the source bin and matrix, send one keyed request and unregister. Local work goes through
 * a DataSetMatrix from the abstract OpenDataSet. Methods needing one reuse the loaded Dataset or
 * open a temporary one and unlink it afterwards. Subclasses supply the data set and the
 * per-element parsing that import relies on.
 */
using SELLEVEX;
using SELLEVEX.usercontrols.dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace storeeditor;
/// <summary>
/// Subclasses fix the element type T and implement OpenDataSet plus the two value setters used by
/// MIImport. Everything else is shared by all element types.
/// </summary>
public abstract class TreeNodeMatrix<T> : TreeNodeBase
    where T : struct, IConvertible {
    /// <summary>
    /// Backing field for Loaded. Assigning it directly skips both the unload handling and the font
    /// update that the property performs.
    /// </summary>
    protected bool fLoaded;

    protected TreeNodeMatrix(TreeNodeMatrices aParentNode, Dispatcher aDispatcher, string aMatrixName) : base(aDispatcher, aMatrixName, aParentNode) {
    }

    /// <summary>
    /// Only a change from loaded to not loaded calls HandleUnload; setting the same value twice, or
    /// setting true, does not. The font is updated on every assignment, so loaded matrices show in
    /// italics in the tree.
    /// </summary>
    public bool Loaded {
        get {
            return fLoaded;
        }
        set {
            if (fLoaded && !value) {
                HandleUnload();
            }
            fLoaded = value;
            FontStyle = fLoaded ? FontStyles.Italic : FontStyles.Normal;
        }
    }
    public abstract DataSetMatrix<T> OpenDataSet();

    public void HandleUnload() {
        // With no hub nothing happens. The data set is only removed from the hub's list here; it
        // is not unlinked, and Dataset keeps its reference.
        Hub?.DataSets.Remove(Dataset);
    }

    /// <summary>
    /// Asks the bin, through its event, to open the matrix named by Header. The returned value and
    /// the out result are both discarded, so a failure here goes unnoticed by callers.
    /// </summary>
    public void OpenInStore() {
        // call to open matrix in store
        _ = Bin.BinEvent.Request(IMB5ProtocolWorld.OpenMatrix(Header), out _);
    }

    /// <summary>
    /// Replaces any current data set: the old one is unlinked and dropped from the hub list, the
    /// store is asked to open the matrix, then a fresh data set is created, listed, selected as the
    /// active tab, linked and enabled in that order. Unlike HandleUnload, Hub is not null-checked
    /// here.
    /// </summary>
    public void MIOpen() {
        if (Dataset != null) {
            // Holds the old data set so the same instance is removed from the hub list after it
            // has been unlinked.
            DataSetBase lTemp = Dataset;
            Dataset.Unlink();
            _ = Hub.DataSets.Remove(lTemp);
        }
        // open matrix in the bin
        OpenInStore();
        // open local dataset to work with
        Dataset = OpenDataSet();
        Hub.DataSets.Add(Dataset);
        Hub.DataSetsTabControl.SelectedValue = Dataset;
        Dataset.Link(true);
        Dataset.Enable();
    }

    public override void MIClose() {
    }

    /// <summary>
    /// Only acts for a native hub; other hubs get no dialog. The name check ignores case, so
    /// renaming "Trips" to "trips" counts as copying to itself and is refused. The copy stays in
    /// the same bin, because the payload holds just the new name.
    /// </summary>
    internal void MICopy() {
        if (Hub is TreeNodeHubNative lNativeHub) {
            OneQuestionDialog lChangeValDialog = new() {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Copy magtrix",
                DialogQuestion = "How should the copy of the matrix be named",
                DialogAnswer = Header,
            };
            if (lChangeValDialog.ShowDialog() == true) {
                if (lChangeValDialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase) == false) {
                    // open matrix in the bin
                    OpenInStore();
                    // create event entry
                    TEventEntry lEventEntry = lNativeHub.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix($"data.bins.{Bin.Header}", Header), true, true).RegisterEvent();
                    //create and send request
                    _ = lEventEntry.Request(TByteBuffer.BB_join(new byte[][] { TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, lChangeValDialog.DialogAnswer) }), out int lResult);
                    //remove the event receiver
                    lEventEntry.UnRegisterEvent();
                    // A zero result means the store accepted the copy; any other value is shown to
                    // the user together with the number.
                    if (lResult != 0) {
                        MessageBoxes.ShowMessageBoxError($"Could not copy matrix {Header} to {lChangeValDialog.DialogAnswer} ({lResult})", "Could not copy matrix");
                    }
                }
                else {
                    MessageBoxes.ShowMessageBoxError("Cannot copy matrix to itself", "Cannot not copy matrix");
                }
            }
        }
    }

    /// <summary>
    /// Like MICopy, but the target is a bin chosen from a combo plus a name, and the store receives
    /// them joined as "bin/name". The request still goes to the source matrix's event entry.
    /// </summary>
    public void MICopyToOtherBin() {
        if (Hub is TreeNodeHubNative lNativeHub) {
            TwoQuestionDialogWithCombo lChangeValDialog = new() {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Copy matrix to other bin",
                DialogQuestion = "Select the destination bin and specify how the copy of the matrix should be named",
                DialogAnswer = Header,
            };
            // Groups are ordered by header and then bins within each group, so the combo reads
            // group by group. The current bin is included, which is why it can be preset as the
            // default choice.
            foreach (TreeNodeBinGroup lGroup in lNativeHub.BinGroups.OrderBy(b => b.Header)) {
                foreach (TreeNodeBin lBin in lGroup.Bins.OrderBy(b => b.Header)) {
                    lChangeValDialog.ComboOptions.Add(lBin.Header);
                }
            }
            string lSourceBin = Bin.Header; // store current for future reference
            lChangeValDialog.SelectedComboOption = lSourceBin; // preset combo to current bin

            string lSourceName = Header; // store current for future reference
            if (lChangeValDialog.ShowDialog() == true) {
                // The copy is refused only when both the name matches ignoring case and the bin
                // matches exactly. For example, "trips" to "Trips" in the same bin is refused,
                // while "trips" to another bin under the same name goes ahead.
                if (lChangeValDialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase) == false || lChangeValDialog.SelectedComboOption.Equals(lSourceBin) == false) {
                    string lTargetBin = lChangeValDialog.SelectedComboOption;
                    string lTargetName = lChangeValDialog.DialogAnswer;
                    // open matrix in the bin
                    OpenInStore();
                    // create event entry
                    TEventEntry lEventEntry = lNativeHub.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix($"data.bins.{Bin.Header}", Header), true, true).RegisterEvent();
                    //create and send request
                    _ = lEventEntry.Request(TByteBuffer.BB_join(new byte[][] { TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, lTargetBin + "/" + lTargetName) }), out int lResult);
                    //remove the event receiver
                    lEventEntry.UnRegisterEvent();
                    if (lResult != 0) {
                        MessageBoxes.ShowMessageBoxError($"Could not copy matrix {lSourceName} to {lTargetName} in bin {lTargetBin} ({lResult})", "Could not copy matrix");
                    }
                }
                else {
                    MessageBoxes.ShowMessageBoxError("Cannot copy matrix to itself", "Cannot not copy matrix");
                }
            }
        }
    }

    /// <summary>
    /// Copies the matrix under its own name into several bins of the current bin's group. Each
    /// target can optionally have an existing collection of that name removed first. Errors are
    /// reported one message per bin, and the summary appears only when none failed.
    /// </summary>
    public void MICopyToMultipleBins() {
        if (Hub is TreeNodeHubNative lNativeHub) {
            string lSourceName = Header; // store current for future reference
            CopyCollectionToMultipleBinsWindow lChooseBins = new() {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Header = "Copy matrix " + lSourceName + " to the selected bins"
            };
            // Only other bins of the same group whose header contains a dot are offered. For
            // example, "base.2030" is listed, while "base" and the current bin are not.
            foreach (TreeNodeBin lBin in Bin.BinGroup.Bins.OrderBy(b => b.Header)) {
                if (lBin != Bin && lBin.Header.Contains('.')) {
                    lChooseBins.Bins.Add(new BinSelected() {
                        IsChecked = false,
                        Name = lBin.Header
                    });
                }
            }
            if (lChooseBins.ShowDialog() == true) {
                // open matrix in the bin
                OpenInStore();
                int lBinCount = 0;
                int lCopyError = 0;
                // Store handle used only to look up target bins and remove existing collections.
                // It is cleaned up once after all targets have been handled.
                TWDData lStore = new(lNativeHub.Connection, "data");
                foreach (BinSelected lSelected in lChooseBins.Bins) {
                    if (lSelected.IsChecked == true) {
                        lBinCount++;
                        string lTargetBin = lSelected.Name;
                        // remove existing data
                        if (lChooseBins.RemoveBeforeCopy) {
                            TWDBin lBinData = lStore.GetBin(lTargetBin, true);
                            if (lBinData.CollectionExists(lSourceName)) {
                                lBinData.RemoveCollection(lSourceName);
                            }
                        }
                        // create event entry
                        TEventEntry lEventEntry = lNativeHub.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix($"data.bins.{Bin.Header}", Header), true, true).RegisterEvent();
                        //create and send request
                        _ = lEventEntry.Request(TByteBuffer.BB_join(new byte[][] { TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, lTargetBin + "/" + lSourceName) }), out int lResult);
                        //remove the event receiver
                        lEventEntry.UnRegisterEvent();
                        if (lResult != 0) {
                            lCopyError++;
                            MessageBoxes.ShowMessageBoxError($"Could not copy matrix {lSourceName} to bin {lTargetBin} ({lResult})", "Could not copy matrix");
                        }
                    }
                }
                lStore.Cleanup(false);
                // lBinCount counts checked bins, not successful copies. With nothing checked, the
                // message reads "Copied matrix to 0 bins".
                if (lCopyError == 0) {
                    MessageBoxes.ShowMessageBoxInfo($"Copied matrix to {lBinCount} bins", "Copied matrix");
                }
            }
        }
    }

    /// <summary>
    /// Copies the matrix once per suffix into the same bin. The answer is split by
    /// MCParameter.SplitStr, and the prompt names ';' and ',' as separators. A failing suffix shows
    /// an error, and the remaining suffixes are still tried.
    /// </summary>
    internal void MICopyToSuffixes() {
        OneQuestionDialog lChangeValDialog = new() {
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "Copy matrix to suffixes",
            DialogQuestion = "What are the suffixes to copy the matrix to (separate by ; or ,)",
            DialogAnswer = "AM,IP,PM,OM",
        };
        if (lChangeValDialog.ShowDialog() == true) {
            foreach (string lSuffix in MCParameter.SplitStr(lChangeValDialog.DialogAnswer)) {
                if (CopyToSuffix(lSuffix) == false) {
                    MessageBoxes.ShowMessageBoxError("Could not copy matrix " + Header + " to suffix " + lSuffix, "Could not copy matrix");
                }
            }
        }
    }

    /// <summary>
    /// Builds the target name as Header + "." + suffix, so "trips" with "AM" becomes "trips.AM".
    /// Returns false without sending anything when the hub is not native. Otherwise it returns true
    /// only for a zero store result.
    /// </summary>
    internal bool CopyToSuffix(string aSuffix) {
        string lFrom = Header;
        string lTo = lFrom + "." + aSuffix;
        if (Hub is TreeNodeHubNative lNativeHub) {
            // open matrix in the bin
            OpenInStore();
            // create event entry
            TEventEntry lEventEntry = lNativeHub.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix($"data.bins.{Bin.Header}", lFrom), true, true).RegisterEvent();
            //create and send request
            _ = lEventEntry.Request(TByteBuffer.BB_join(new byte[][] { TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, lTo) }), out int lResult);
            //remove the event receiver
            lEventEntry.UnRegisterEvent();
            return (lResult == 0);
        }
        else {
            return false;
        }
    }

    /// <summary>
    /// Exports chosen fields to a file in one of four formats. It uses the loaded data set, or
    /// opens a temporary one that is unlinked at the end, also when the dialog is cancelled.
    /// aSchemaFieldType is only copied into the dialog's field rows.
    /// </summary>
    internal void MIExport(string aSchemaFieldType) {
        DataSetMatrix<T> lMatrix;
        bool lTmpLink;
        if (Dataset is DataSetMatrix<T> lRead) {
            lMatrix = lRead;
            lTmpLink = false;
        }
        else {
            // open local dataset to work with
            lMatrix = OpenDataSet();
            lTmpLink = true;
        }
        ExportODMatrixDialog lExportDialog = new();
        foreach (MatrixField<T> lField in lMatrix.FieldList) {
            // A field is pre-checked when it already has a registered store field, so fields
            // registered by an earlier export or load start out selected.
            lExportDialog.Fields.Add(new ExportODMatrixField() {
                Name = lField.FieldName,
                Key = lField.Key,
                Type = aSchemaFieldType,
                IsChecked = lField.WDField != null
            });
        }
        // Nothing is written when the dialog is cancelled or no file name was chosen.
        if (lExportDialog.ShowDialog() == true && !string.IsNullOrEmpty(lExportDialog.FileName)) {
            // register all selected fields
            List<TWDField<T>> lFields = [];
            foreach (ExportODMatrixField lFieldOption in lExportDialog.Fields) {
                if (lFieldOption.IsChecked) {
                    foreach (MatrixField<T> lField in lMatrix.FieldList) {
                        // Dialog rows and matrix fields are matched by exact name, and only the
                        // first match is used. A field without a store field is registered now and
                        // keeps it afterwards through the ??= assignment.
                        if (lFieldOption.Name.Equals(lField.FieldName)) {
                            lField.WDField ??= lMatrix.Matrix.RegisterField(lField.Key, false, true);
                            lFields.Add(lField.WDField);
                            break;
                        }
                    }
                }
            }
            // Formats 0 to 2 share one writer and differ only in the separator: 0 gives ';', 1
            // gives tab, 2 gives ','. Format 3 writes JSON, and any other value writes no file.
            switch (lExportDialog.ExportFormat) {
                case 0: // csv semicolon
                case 1: // tab separated
                case 2: { // csv comma
                        char lSeparator;
                        if (lExportDialog.ExportFormat == 1) {
                            lSeparator = '\t';
                        }
                        else if (lExportDialog.ExportFormat == 0) {
                            lSeparator = ';';
                        }
                        else {
                            lSeparator = ',';
                        }
                        List<string> lAllLines = [];

                        // FloatFormat 0 uses the invariant culture with a decimal point. Any other
                        // value uses sv-SE, which writes a decimal comma. The same choice is
                        // applied to the x header values.
                        CultureInfo lFormat = (lExportDialog.FloatFormat == 0) ? CultureInfo.InvariantCulture : CultureInfo.CreateSpecificCulture("sv-SE");
                        // write all x header
                        lAllLines.Add($"{lSeparator}{string.Join(lSeparator, lMatrix.Matrix.index2x.Select(v => v.ToString(lFormat)))}");
                        // write values for all fields
                        foreach (TWDField<T>? lField in lFields) {
                            if (lField != null) {
                                foreach (KeyValuePair<string, TWDSchemaEntry> lEntry in lMatrix.Matrix.Schema) {
                                    if (lEntry.Value.key == lField.Key) {
                                        lAllLines.Add(lEntry.Value.name);
                                        for (int lRow = 0; lRow < lMatrix.Matrix.CountY; lRow++) {
                                            // Data is stored row-major, so row r covers the
                                            // half-open range [r*CountX, (r+1)*CountX). With
                                            // CountX = 3, row 1 is indices 3 to 5.
                                            int lStart = lRow * lMatrix.Matrix.CountX;
                                            int lEnd = (lRow + 1) * lMatrix.Matrix.CountX;
                                            // The y label is interpolated without lFormat, while
                                            // the cell values use it.
                                            lAllLines.Add($"{lMatrix.Matrix.index2y[lRow]}{lSeparator}{string.Join(lSeparator, lField.Data[lStart..lEnd].Select(v => v.ToString(lFormat)))}");
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        // Replaces any existing file with the collected lines.
                        File.WriteAllLines(lExportDialog.FileName, lAllLines);
                        break;
                    }
                // Writes
                // {"indices":{"x":[...],"y":[...]},"data":{"<field>":[[row0...],[row1...]]}}. Each
                // field is an array of CountY rows of CountX raw values, with no culture
                // formatting. MIImport's format 3 reads this same shape.
                case 3: { // transportation survey tool json
                        JObject lTop = [];
                        JObject lSideX;
                        JObject lAll;
                        lSideX = new JObject {
                                { "x", new JArray(lMatrix.Matrix.index2x.ToArray()) },
                                { "y", new JArray(lMatrix.Matrix.index2y.ToArray()) }
                            };
                        lAll = new JObject {
                                { "indices", lSideX },
                                { "data", lTop }
                            };
                        // write values for all fields
                        foreach (TWDField<T>? lField in lFields) {
                            if (lField != null) {
                                foreach (KeyValuePair<string, TWDSchemaEntry> lEntry in lMatrix.Matrix.Schema) {
                                    if (lEntry.Value.key == lField.Key) {
                                        JArray lRows = new();
                                        for (int lY = 0; lY < lMatrix.Matrix.CountY; lY++) {
                                            int lStart = lY * lMatrix.Matrix.CountX;
                                            int lEnd = (lY + 1) * lMatrix.Matrix.CountX;
                                            lRows.Add(new JArray(lField.Data[lStart..lEnd]));
                                        }
                                        // Fields are keyed by schema name, so two fields sharing a
                                        // name would leave only the last one written.
                                        lTop[lEntry.Value.name] = lRows;
                                        break;
                                    }
                                }
                            }
                        }
                        // Formatting.None writes the whole document on a single line.
                        File.WriteAllText(lExportDialog.FileName, lAll.ToString(Formatting.None));
                        break;
                    }
                default:
                    break;
            }
        }
        if (lTmpLink) {
            lMatrix.Unlink();
        }
    }

    /// <summary>
    /// Writes straight into the stored matrix through a fresh TWDData, TWDBin and ODMatrix4,
    /// bypassing the local data set. That is why the user is told to reload afterwards. Any
    /// exception, including those from parsing or cleanup, ends the import with one error message,
    /// and values already written stay written.
    /// </summary>
    internal void MIImport() {
        if (Hub is TreeNodeHubNative lNativeHub) {
            ImportODMatrixDialog lReadDialog = new();
            if (lReadDialog.ShowDialog() == true && !string.IsNullOrEmpty(lReadDialog.FileName)) {
                try {
                    TWDData lDataStore = new(lNativeHub.Connection, "data");
                    TWDBin lBin = lDataStore.GetBin(Bin.Header, true);
                    ODMatrix4<T> lMatrix = new(lBin.EventEntry, Header, -1);
                    try {
                        switch (lReadDialog.ImportFormat) {
                            case 0: // csv semicolon
                            case 1: // tab separated
                            case 2: { // csv comma                            
                                    char lSeparator;
                                    if (lReadDialog.ImportFormat == 1) {
                                        lSeparator = '\t';
                                    }
                                    else if (lReadDialog.ImportFormat == 0) {
                                        lSeparator = ';';
                                    }
                                    else {
                                        lSeparator = ',';
                                    }
                                    CultureInfo lFormat = (lReadDialog.FloatFormat == 0) ? CultureInfo.InvariantCulture : CultureInfo.CreateSpecificCulture("sv-SE");
                                    using (StreamReader lReader = new(lReadDialog.FileName)) {
                                        // The header row's first cell, the row-label column, is
                                        // skipped. lXvalues[i] becomes the matrix column of file
                                        // column i+1. For ";101;102", columns 101 and 102 are
                                        // mapped, and an unknown or non-integer x aborts the whole
                                        // import. An empty file makes ReadLine return null, and
                                        // the following Split throws, which the outer catch
                                        // reports.
                                        string?[] lLineVals = lReader.ReadLine()!.Split(lSeparator);
                                        List<int> lXvalues = [];
                                        for (int lX = 0; lX < lLineVals.Length - 1; lX++) {
                                            if (int.TryParse(lLineVals[lX + 1]!.Trim(), out int lHeadX)) {
                                                if (lMatrix.x2index.TryGetValue(lHeadX, out int lPosX)) {
                                                    lXvalues.Add(lPosX);
                                                }
                                                else {
                                                    throw new Exception($"header: x {lHeadX} @ {lX} is not in the matrix");
                                                }
                                            }
                                            else {
                                                throw new Exception($"header: x {lLineVals[(lX + 1)]} @ {lX} is not valid");
                                            }
                                        }
                                        TWDField<T>? lCurrentField = null;
                                        string lCurrentFieldName = "";
                                        bool lHasData = false;
                                        int lLineCount = 0;
                                        // Empty lines are skipped. A line without the separator
                                        // names the next field, and a line with it is a value row
                                        // for the current field. Value rows arriving while no
                                        // field is current are skipped silently, for example under
                                        // an unchecked or unlisted name.
                                        while (!lReader.EndOfStream) {
                                            lLineCount++;
                                            string lLine = lReader.ReadLine()!;
                                            if (lLine.Length > 0) {
                                                if (lLine.Contains(lSeparator)) {
                                                    // contains separator => should be a value line
                                                    if (lCurrentField != null) {
                                                        lLineVals = lLine.Split(lSeparator);
                                                        // The row label is parsed without trimming, unlike
                                                        // the header cells, so a label with surrounding
                                                        // spaces is rejected as invalid.
                                                        if (int.TryParse(lLineVals[0], out int lHeadY)) {
                                                            if (lMatrix.y2index.TryGetValue(lHeadY, out int lPosY)) {
                                                                // Every cell after the label is written to index
                                                                // posY * CountX + posX. For example, row position 2,
                                                                // column position 1 and CountX 4 give 9. A row with
                                                                // more cells than the header indexes past lXvalues
                                                                // and throws; a shorter row leaves the remaining
                                                                // cells untouched.
                                                                for (int lX = 0; lX < lLineVals.Length - 1; lX++) {
                                                                    int lPosX = lXvalues[lX];
                                                                    // The subclass parser decides validity. A false
                                                                    // result aborts the import with the line number, the
                                                                    // column and the field name.
                                                                    if (SetValueOnIndexFromString(lCurrentField, lPosY * lMatrix.CountX + lPosX, lFormat, lLineVals[lX + 1]!)) {
                                                                        lHasData = true;
                                                                    }
                                                                    else {
                                                                        throw new Exception($"line {lLineCount}: field value {lLineVals[lX + 1]} @ {lX} on row {lHeadY} for field {lCurrentFieldName} is not valid");
                                                                    }
                                                                }
                                                            }
                                                            else {
                                                                throw new Exception($"line {lLineCount}: y {lHeadY} is not in the matrix");
                                                            }
                                                        }
                                                        else {
                                                            throw new Exception($"line {lLineCount}: row y value {lLineVals[0]} for field {lCurrentFieldName} is not valid");
                                                        }
                                                    }
                                                }
                                                else {
                                                    // no separator, so should be field token
                                                    if (lHasData) {
                                                        lCurrentField?.SignalAllData(); // signal new data
                                                        lHasData = false;
                                                    }
                                                    lCurrentFieldName = lLine.Trim();
                                                    lCurrentField = null;
                                                    // When the dialog's field list is enabled, only
                                                    // names found in that list and checked are
                                                    // registered, and anything else leaves no current
                                                    // field. Without the list, every field name in the
                                                    // file is registered.
                                                    if (lReadDialog.IsFieldsListEnabled) {
                                                        foreach (ImportODMatrixField lField in lReadDialog.Fields) {
                                                            if (lField.Name == lCurrentFieldName) {
                                                                if (lField.IsChecked) {
                                                                    lCurrentField = lMatrix.RegisterField(lCurrentFieldName);
                                                                }
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else {
                                                        lCurrentField = lMatrix.RegisterField(lCurrentFieldName);
                                                    }
                                                }
                                            }
                                        }
                                        // Signals the final field, which has no following name
                                        // line to trigger the signal. The success message appears
                                        // even if no value was imported.
                                        if (lHasData) {
                                            lCurrentField?.SignalAllData(); // signal last data
                                        }
                                        MessageBoxes.ShowMessageBoxInfo("Imported all selected data into the matrix.\nReload the matrix to see the updated values", "Matrix data imported");
                                    }
                                    break;
                                }
                            // Reads the JSON shape written by MIExport's format 3. The file may
                            // cover fewer x or y values than the matrix but not more. Missing keys
                            // or mismatched shapes raise exceptions that the outer catch reports.
                            case 3: { // transportation survey tool json
                                    JObject lJSonData = JObject.Parse(File.ReadAllText(lReadDialog.FileName));
                                    JObject lIndices = (JObject)lJSonData["indices"]!;
                                    JObject lFields = (JObject)lJSonData["data"]!;
                                    JArray lXvalues = (JArray)lIndices["x"]!;
                                    JArray lYvalues = (JArray)lIndices["y"]!;
                                    // Example: a file with 3 x and 5 y values fits a 4 by 5
                                    // matrix, whereas 6 x values are rejected with the dimension
                                    // message and nothing is written.
                                    if (lXvalues.Count <= lMatrix.CountX && lYvalues.Count <= lMatrix.CountY) {
                                        List<int> lXpositions = [];
                                        List<int> lYpositions = [];
                                        for (int lX = 0; lX < lXvalues.Count; lX++) {
                                            // Each file index value is cast to int and mapped to
                                            // its matrix position, so rows and cells in "data"
                                            // follow the order of "indices" in the file, not the
                                            // matrix order.
                                            if(lMatrix.x2index.TryGetValue((int)lXvalues[lX]!, out int lPosX)) {
                                                lXpositions.Add(lPosX);
                                            }
                                            else {
                                                throw new Exception($"x {(int)lXvalues[lX]!} is not in the matrix");
                                            }
                                        }
                                        for (int lY = 0; lY < lYvalues.Count; lY++) {
                                            if (lMatrix.y2index.TryGetValue((int)lYvalues[lY]!, out int lPosY)) {
                                                lYpositions.Add(lPosY);
                                            }
                                            else {
                                                throw new Exception($"y {(int)lYvalues[lY]!} is not in the matrix");
                                            }
                                        }
                                        // With the dialog's list, only checked names are read from
                                        // "data". Without it, every entry in "data" is imported.
                                        // Either way, each field is signalled and unlinked as soon
                                        // as its values are written.
                                        if (lReadDialog.IsFieldsListEnabled) {
                                            foreach (ImportODMatrixField lField in lReadDialog.Fields) {
                                                if (lField.IsChecked) {
                                                    string lFieldName = lField.Name;
                                                    TWDField<T>? lTarget = lMatrix.RegisterField(lFieldName);
                                                    if (lTarget != null) {
                                                        JArray lRows = (JArray)lFields[lFieldName]!;
                                                        for (int lY = 0; lY < lYpositions.Count; lY++) {
                                                            int lPosY = lYpositions[lY];
                                                            JArray lInRow = (JArray)lRows[lY]!;
                                                            for (int lX = 0; lX < lXpositions.Count; lX++) {
                                                                int lPosX = lXpositions[lX];
                                                                // Same row-major flat index as the text path. The
                                                                // subclass converts the token to T.
                                                                SetFieldValueOnIndexFromToken(lTarget, lPosY * lMatrix.CountX + lPosX, lInRow[lX]!);
                                                            }
                                                        }
                                                        lTarget.SignalAllData();
                                                        lTarget.UnLink();
                                                    }
                                                }
                                            }
                                        }
                                        else {
                                            foreach (KeyValuePair<string, JToken?> lField in lFields) {
                                                string lFieldName = lField.Key;
                                                TWDField<T>? lTarget = lMatrix.RegisterField(lFieldName);
                                                if (lTarget != null) {
                                                    JArray lRows = (JArray)lField.Value!;
                                                    for (int lY = 0; lY < lYpositions.Count; lY++) {
                                                        int lPosY = lYpositions[lY];
                                                        JArray lInRow = (JArray)lRows[lY]!;
                                                        for (int lX = 0; lX < lXpositions.Count; lX++) {
                                                            int lPosX = lXpositions[lX];
                                                            SetFieldValueOnIndexFromToken(lTarget, lPosY * lMatrix.CountX + lPosX, lInRow[lX]!);
                                                        }
                                                    }
                                                    lTarget.SignalAllData();
                                                    lTarget.UnLink();
                                                }
                                            }
                                        }                                        
                                        MessageBoxes.ShowMessageBoxInfo("Imported all selected data into the matrix.\nReload the matrix to see the updated values", "Matrix data imported");
                                    }
                                    else {
                                        MessageBoxes.ShowMessageBoxError(
                                            "Cannot import matrix data because dimensions are larger\n" +
                                            $"x: {lXvalues.Count} <-> {lMatrix.CountX}, y: {lYvalues.Count} <-> {lMatrix.CountY}",
                                            "Import error");
                                    }
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                    finally {
                        // Runs whether the switch finished or threw: the matrix is unlinked, then
                        // the bin and store are cleaned up, before the outer catch shows any
                        // message.
                        lMatrix.UnLink();
                        lBin.Cleanup();
                        lDataStore.Cleanup(false);
                    }
                }
                catch (Exception lException) {
                    MessageBoxes.ShowMessageBoxError("Exception importing: " + lException.Message, "Exception importing matrix data");
                }
            }
        }
    }

    /// <summary>
    /// After confirmation, sends the matrix-removed key with the name on the bin event. A non-zero
    /// result only shows an error, and the local Dataset and Loaded state are not changed here.
    /// </summary>
    internal void MIRemove() {
        if (MessageBoxes.ShowMessageBoxConfirm("Are you sure you want to remove matrix " + Header + " ?", "Remove matrix")) {
            _ = Bin.BinEvent.Request(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyMatrixRemoved, Header), out int lResult);
            if (lResult != 0) {
                MessageBoxes.ShowMessageBoxError("Could not remove matrix " + Header, "Could not remove matrix");
            }
        }
    }

    /// <summary>
    /// Sets every element of each field whose name starts with "Delta" (case-sensitive) to
    /// default(T), which is zero for numeric types. The fields are obtained through RegisterField
    /// on the matrix, and a null result is skipped.
    /// </summary>
    internal void MIZeroDeltas() {
        DataSetMatrix<T> lMatrix;
        bool lTmpLink;
        if (Dataset is DataSetMatrix<T> lRead) {
            lMatrix = lRead;
            lTmpLink = false;
        }
        else {
            // open local dataset to work with
            lMatrix = OpenDataSet();
            lTmpLink = true;
        }
        // clear all delta fields
        foreach (MatrixField<T> lField in lMatrix.FieldList) {
            if (lField.FieldName.StartsWith("Delta", StringComparison.InvariantCulture)) {
                lMatrix.Matrix.RegisterField(lField.FieldName)?.Clear(default);
            }
        }

        if (lTmpLink) {
            lMatrix.Unlink();
        }
    }

    /// <summary>
    /// Reads the schema of the collection named after this matrix and sends the keys of all its
    /// entries as one vector under the matrix-fields key. If the schema read fails, the request
    /// still goes out with an empty key list.
    /// </summary>
    internal void MIForceAllMatricesFieldsConversion() {
        if (Hub is TreeNodeHubNative lNativeHub) {
            List<uint> lKeys = [];
            Dictionary<string, TWDSchemaEntry> lSchema = [];
            if (IMB5ProtocolWorld.SchemaRead(lNativeHub.Connection, IMB5ProtocolWorld.CollectionNameToSchemaName(Header, true), lSchema)) {
                foreach (KeyValuePair<string, TWDSchemaEntry> lField in lSchema) {
                    lKeys.Add(lField.Value.key);
                }
            }
            _ = lNativeHub.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix($"data.bins.{Bin.Header}", Header), true, true).RegisterEvent().Request(
                TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixFields, [.. lKeys]), out _);
        }
    }

    /// <summary>
    /// Same pattern as MIZeroDeltas, but matches "ReferenceTrips" anywhere in the name, so both
    /// "ReferenceTrips" and "BaseReferenceTrips" are cleared.
    /// </summary>
    internal void MIZeroReferenceTrips() {
        DataSetMatrix<T> lMatrix;
        bool lTmpLink;
        if (Dataset is DataSetMatrix<T> lRead) {
            lMatrix = lRead;
            lTmpLink = false;
        }
        else {
            // open local dataset to work with
            lMatrix = OpenDataSet();
            lTmpLink = true;
        }
        // clear all reference trips fields
        foreach (MatrixField<T> lField in lMatrix.FieldList) {
            if (lField.FieldName.Contains("ReferenceTrips", StringComparison.InvariantCulture)) {
                lMatrix.Matrix.RegisterField(lField.FieldName)?.Clear(default);
            }
        }
        if (lTmpLink) {
            lMatrix.Unlink();
        }
    }

    /// <summary>
    /// Requires a loaded data set. The fingerprint is formatted as 16 uppercase, zero-padded hex
    /// digits, so 0x1F becomes "000000000000001F". The same text goes to the clipboard and into the
    /// message.
    /// </summary>
    internal void MIFingerprint() {
        if (Dataset is DataSetMatrix<T> lRead) {
            ulong lPrint = lRead.Matrix.Fingerprint();
            Clipboard.SetText($"{lPrint:X16}");
            MessageBoxes.ShowMessageBoxInfo($"Finger print for matrix '{Header}' in '{Bin.Header}': {lPrint:X16}\n" +
                $"a copy is put on the clipboard", "Matrix fingerprint");
        }
        else {
            MessageBoxes.ShowMessageBoxInfo("Please load matrix first", "Cannot calculate fingerprint for matrix");
        }
    }

    /// <summary>
    /// Implemented per element type: parses aValue with aFloatFormat and stores it at the row-major
    /// flat index aIndex. Returning false aborts the text import with a message naming the cell.
    /// </summary>
    protected abstract bool SetValueOnIndexFromString(TWDField<T> aField, int aIndex, CultureInfo aFloatFormat, string aValue);
    /// <summary>
    /// Token counterpart used by the JSON import. It has no result, so an unusable token can only
    /// stop the import by throwing.
    /// </summary>
    protected abstract void SetFieldValueOnIndexFromToken(TWDField<T> aField, int aIndex, JToken aValue);

    /// <summary>
    /// Sends the matrix name under key 258 on the bin event and reports a non-zero result. The
    /// local Loaded flag and data set are left untouched here.
    /// </summary>
    internal void MIUnload() {
        _ = Bin.BinEvent.Request(TByteBuffer.BB_key_string(258, Header), out int lResult);
        if (lResult != 0) {
            MessageBoxes.ShowMessageBoxError("Could not unload matrix " + Header, "Could not unload matrix");
        }
    }
}
