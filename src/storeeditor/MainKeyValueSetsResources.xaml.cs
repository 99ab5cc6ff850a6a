/*
 * Code-behind of the resource dictionary for the key/value sets of native hubs: the tree menus of
 * the sets folder and of each set, and the tab that shows a set. Menu handlers get the node from
 * the menu item's DataContext and call its MI method, so a missing or differently typed context
 * does nothing. Deleting rows in the set's grid first asks for a confirmation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace storeeditor
{
    /// <summary>
    /// The menus of the key/value sets of native hubs and the key/value set tab.
    /// </summary>
    public partial class MainKeyValueSetsResources : ResourceDictionary
    {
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

        /// <summary>
        /// The folder node, not a single set, creates the new key/value set.
        /// </summary>
        private void MenuItem_NewKeyValueSet_Click(object sender, RoutedEventArgs e)
        {
            ((sender as MenuItem)?.DataContext as TreeNodeKeyValueSets)?.MINewKeyValueSet();
        }

        private void MenuItem_KeyValueSetOpen_Click(object sender, RoutedEventArgs e)
        {
            FindKeyValueSet(sender)?.MIOpen();
        }

        private void MenuItem_KeyValueSetRemove_Click(object sender, RoutedEventArgs e)
        {
            FindKeyValueSet(sender)?.MIRemove();
        }

        /// <summary>
        /// Copies "hub/bin/keyvaluesets/set" to the clipboard.
        /// </summary>
        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // For example, hub "H", bin "b1" and set "s" give "H/b1/keyvaluesets/s".
            TreeNodeKeyValueSet lKeyValueSet = FindKeyValueSet(sender);
            if (lKeyValueSet != null)
                Clipboard.SetText($"{lKeyValueSet.Hub.Header}/{lKeyValueSet.Bin.Header}/keyvaluesets/{lKeyValueSet.Header}");
        }

        /// <summary>
        /// Delete on a cell asks before the selected pairs are removed.
        /// </summary>
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a Delete coming from a cell is checked, so Delete while editing a cell's text
            // is not intercepted.
            if (e.Key == Key.Delete && e.OriginalSource is DataGridCell && sender is DataGrid lGrid)
            {
                // Marking the event handled blocks the grid's own delete, so the selected pairs
                // are removed only after a confirm.
                if (!SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Do you want to permanently remove {lGrid.SelectedItems.Count} rows?", "Remove rows", MessageBoxImage.Question, MessageBoxResult.Cancel))
                    e.Handled = true;
            }
        }

        private static TreeNodeKeyValueSet FindKeyValueSet(object sender)
        {
            return (sender as MenuItem)?.DataContext as TreeNodeKeyValueSet;
        }
    }
}
