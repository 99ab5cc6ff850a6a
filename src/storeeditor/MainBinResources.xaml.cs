/*
 * Code-behind of the resource dictionary whose templates show the bin groups and bins of native
 * hubs. Each handler turns the clicked element back into its tree node and passes the action on.
 * Menu items carry that node as their DataContext, and the null-conditional calls make a click
 * with no context, or with a node of another type, do nothing. Mouse presses go to the main
 * window's own TreeNode_MouseDown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace storeeditor
{
    /// <summary>
    /// The menus of the bin groups and bins of native hubs.
    /// </summary>
    public partial class MainBinResources : ResourceDictionary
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
        /// The group's MIRemove gives the hub the group header and the headers of all its bins, so
        /// the whole group is offered for removal at once.
        /// </summary>
        private void MenuItem_ProjectRemove_Click(object sender, RoutedEventArgs e)
        {
            ((sender as MenuItem)?.DataContext as TreeNodeBinGroup)?.MIRemove();
        }

        private void MenuItem_BinRename_Click(object sender, RoutedEventArgs e)
        {
            FindBin(sender)?.MIRename();
        }

        private void MenuItem_BinRemove_Click(object sender, RoutedEventArgs e)
        {
            FindBin(sender)?.MIRemove();
        }

        /// <summary>
        /// Copies "hub/bin" to the clipboard.
        /// </summary>
        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeBin bin = FindBin(sender);
            // The path joins the hub's header and the bin's header with a slash; for example, hub
            // "H" and bin "b1" give "H/b1".
            if (bin != null)
                Clipboard.SetText(bin.Hub.Header + "/" + bin.Header);
        }

        private static TreeNodeBin FindBin(object sender)
        {
            return (sender as MenuItem)?.DataContext as TreeNodeBin;
        }
    }
}
