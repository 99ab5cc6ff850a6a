/*
 * Code-behind of the resource dictionary for the collections of native hubs: the tree menus of the
 * collections folder and of each collection, and the tab that shows a loaded collection in a grid.
 * Menu handlers get the TreeNodeCollection or TreeNodeCollections from the menu item's DataContext
 * and call the matching MI method, so a missing or differently typed context does nothing.
 * Controls in the tab find their DataSetCollection the same way, through any FrameworkElement. The
 * grid handlers keep the main window's fDataGrids map, keyed by the grid's DataContext, in step
 * with the grids that are loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace storeeditor
{
    /// <summary>
    /// The resources of the collections of native hubs: the menus of the collections folder and
    /// of a collection (each item calls the node's MI method) and the collection tab.
    /// </summary>
    public partial class MainCollectionResources : ResourceDictionary
    {
        /// <summary>
        /// The colour of the next geometry part drawn; the same cycle as the REST collections'.
        /// </summary>
        public static Color NextPartColor(Color aColor)
        {
            // Passes the call to the REST collections' version, so both kinds of collection cycle
            // through the same sequence of part colours.
            return MainCollectionRestResources.NextPartColor(aColor);
        }

        private static TreeNodeCollection FindCollection(object sender)
        {
            // Yields null when the sender is not a MenuItem or its DataContext is not a collection
            // node, and each caller's "?." then skips the action.
            return (sender as MenuItem)?.DataContext as TreeNodeCollection;
        }

        private static DataSetCollection FindDataSetCollection(object sender)
        {
            // Takes any FrameworkElement rather than just a MenuItem, because the filter text box,
            // the buttons and the grid of a tab all carry the DataSetCollection as their
            // DataContext.
            return (sender as FrameworkElement)?.DataContext as DataSetCollection;
        }

        private void TreeNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MainWindow.FindMainWindow()?.TreeNode_MouseDown(sender, e);
        }

        private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeBase.FindBaseNode(sender)?.ExpandAll(true);
        }

        private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeBase.FindBaseNode(sender)?.ExpandAll(false);
        }

        private void MenuItem_NewCollection_Click(object sender, RoutedEventArgs e)
        {
            ((sender as MenuItem)?.DataContext as TreeNodeCollections)?.MINewCollection();
        }

        /// <summary>
        /// Each one-line handler forwards its menu item to the MI method of the same name on the
        /// clicked collection node; the node does the real work.
        /// </summary>
        private void MenuItem_CollectionOpen_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIOpen(); }
        private void MenuItem_CollectionCopy_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICopy(); }
        private void MenuItem_CollectionCopyToOtherBin_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICopyToOtherBin(); }
        private void MenuItem_CollectionCopyToMultipleBins_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICopyToMultipleBins(); }
        private void MenuItem_CollectionSplitIntoDimensions_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MISplitIntoDimensions(); }
        private void MenuItem_CollectionCopyToSuffixes_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICopyToSuffixes(); }
        private void MenuItem_CollectionSplitIntoDimensionsAndCopyToSuffixes_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MISplitIntoDimensionsAndCopyToSuffixes(); }
        private void MenuItem_CollectionRemoveAllDerived_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIRemoveAllDerived(); }
        private void MenuItem_CollectionCopyDimensions_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICopyDimensions(); }
        private void MenuItem_CollectionRemoveDimensions_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIRemoveDimensions(); }
        private void MenuItem_CollectionExport_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIExport(); }
        private void MenuItem_CollectionImport_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIImport(); }
        private void MenuItem_CollectionCompact_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICompact(); }
        private void MenuItem_CollectionTruncate_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MITruncate(); }
        private void MenuItem_CollectionRemove_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIRemove(); }
        private void MenuItem_CollectionUnload_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIUnload(); }
        private void MenuItem_CollectionReproject_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIReProject(); }
        private void MenuItem_CollectionReverseGeometries_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIReverseGeometries(); }
        private void MenuItem_CollectionCleanupGeometries_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MICleanupGeometries(); }
        private void MenuItem_CollectionFixWindingGeometries_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIFixWindingsGeometries(); }
        private void MenuItem_CollectionFixFirstPartGeometriesSolid_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIFixWindingsGeometriesFirstPartSolid(); }
        private void MenuItem_CollectionMergeRoadPartsGeometries_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIMergeRoadPartsGeometries(); }
        private void MenuItem_CollectionRecalcTimestamps_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIReCalculateTimestamps(); }
        private void MenuItem_CollectionRemoveTimestampGroups_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIRemoveTimestampGroups(); }
        /// <summary>
        /// The same node method serves both items: true keeps only the entries referenced in the
        /// chosen file, and false removes them.
        /// </summary>
        private void MenuItem_CollectionKeepOnRefInFile_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIFilterOnRefInFile(true); }
        private void MenuItem_CollectionRemoveOnRefInFile_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIFilterOnRefInFile(false); }
        private void MenuItem_CollectionConvertToMatrix_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIConvertToMatrix(); }
        private void MenuItem_CollectionFingerprint_Click(object sender, RoutedEventArgs e) { FindCollection(sender)?.MIFingerprint(); }

        /// <summary>
        /// Copies "hub/bin/collections/collection" to the clipboard.
        /// </summary>
        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeCollection lCollection = FindCollection(sender);
            if (lCollection != null)
                Clipboard.SetText($"{lCollection.Hub.Header}/{lCollection.Bin.Header}/collections/{lCollection.Header}");
        }

        /// <summary>
        /// Shows only the objects within the extent entered in the FilterExtentWindow.
        /// </summary>
        private void MenuItem_CollectionFilterOnGeometry_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeCollection lCollection = FindCollection(sender);
            if (lCollection != null)
            {
                // The dialog is owned by the application's main window and centred on it, so it
                // stays in front of that window while it is modal.
                FilterExtentWindow lWindow = new FilterExtentWindow
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // ShowDialog returns a nullable bool; GetValueOrDefault treats a null result like
                // a cancel, so only an explicit OK applies a filter.
                if (lWindow.ShowDialog().GetValueOrDefault())
                {
                    SELLEVEX.TWDExtent lExtent;
                    try
                    {
                        // All four bounds are parsed with the current culture before the extent is
                        // built, so one non-numeric entry stops the whole filter.
                        lExtent = new SELLEVEX.TWDExtent(double.Parse(lWindow.MinX), double.Parse(lWindow.MinY), double.Parse(lWindow.MaxX), double.Parse(lWindow.MaxY));
                    }
                    catch (FormatException ex)
                    {
                        SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot read extent: " + ex.Message, "Error in extent");
                        // Returning after the error leaves the collection's current view
                        // unchanged.
                        return;
                    }
                    lCollection.FilterOnGeometry(lExtent);
                }
            }
        }

        /// <summary>
        /// Enter applies the filter text as the row filter of the tab.
        /// </summary>
        private void Filter_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter applies the filter, so typing in the box does not filter each key stroke;
            // the pattern also binds the tab's collection in one step.
            if (e.Key == Key.Enter && FindDataSetCollection(sender) is DataSetCollection lCollection)
            {
                try
                {
                    // RowFilter takes a DataColumn expression; a bad expression or an unknown
                    // column throws, and the catch below reports it instead of letting it escape
                    // the key handler.
                    lCollection.DataView.RowFilter = lCollection.Filter;
                    // The shown count is read again after the filter is set, so it matches the
                    // rows the view now holds.
                    lCollection.ShowingCount = lCollection.DataView.Count;
                }
                catch (Exception ex)
                {
                    SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot apply filter: " + ex.Message, "Error applying filter");
                }
            }
        }

        private void Button_RemoveListedEntries_Click(object sender, RoutedEventArgs e)
        {
            FindDataSetCollection(sender)?.RemoveListedEntries();
        }

        private void Button_LoadAll_Click(object sender, RoutedEventArgs e)
        {
            // ReloadAll is a delegate that may be unset; "?.Invoke" makes the button do nothing in
            // that case.
            FindDataSetCollection(sender)?.ReloadAll?.Invoke();
        }

        /// <summary>
        /// Delete on a cell asks before the selected rows are removed.
        /// </summary>
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a Delete whose source is a DataGridCell is checked; while a cell is being
            // edited the key comes from the editor instead, so deleting text is not intercepted.
            if (e.Key == Key.Delete && e.OriginalSource is DataGridCell && sender is DataGrid lGrid)
            {
                // The default button is Cancel. Marking the event handled stops the grid from
                // deleting the selected rows, so they go only after a confirm.
                if (!SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Do you want to permanently remove {lGrid.SelectedItems.Count} rows?", "Remove rows", MessageBoxImage.Warning, MessageBoxResult.Cancel))
                    e.Handled = true;
            }
        }

        /// <summary>
        /// The main window keeps the grid of each tab (its column header menu finds it there).
        /// </summary>
        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // The map is locked because fDataGrids is shared state of the main window. Each grid
            // is stored under its DataContext, which lets the column header menu find the grid
            // from the data set alone.
            MainWindow lMain = MainWindow.FindMainWindow();
            if (lMain != null && sender is DataGrid lGrid && lGrid.DataContext != null)
                lock (lMain.fDataGrids)
                    lMain.fDataGrids[lGrid.DataContext] = lGrid;
        }

        private void DataGrid_ContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the grid's DataContext changes, the grid is stored again under the new context;
            // Loaded ignores its event arguments, so passing null is enough.
            DataGrid_Loaded(sender, null);
        }

        private void DataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the entry when the grid unloads stops the map from pointing at a grid that
            // is no longer shown.
            MainWindow lMain = MainWindow.FindMainWindow();
            if (lMain != null && sender is DataGrid lGrid && lGrid.DataContext != null)
                lock (lMain.fDataGrids)
                    lMain.fDataGrids.Remove(lGrid.DataContext);
        }
    }
}
