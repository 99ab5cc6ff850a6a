/*
 * Code-behind for a WPF resource dictionary that routes tree-node and context-menu events for REST
 * hub nodes to the objects that act on them. Mouse-down and hub-add events are passed to the
 * window returned by MainWindow.FindMainWindow. Expand and collapse act on the TreeNodeBase found
 * from the sender. The hub menu items take the TreeNodeHubRest from the clicked MenuItem's
 * DataContext and call the matching hub method. Every handler does nothing when its target cannot
 * be found.
 */
namespace storeeditor
{
    using SELLEVEX;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;

    public partial class MainHubRestResources : ResourceDictionary
    {
        private void TreeNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The dictionary has no tree state of its own, so node selection is handled by the
            // main window; if no main window is found, the click is ignored.
            MainWindow.FindMainWindow()?.TreeNode_MouseDown(sender, e);
        }

        private void MenuItem_HubAdd_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = MainWindow.FindMainWindow();
            if (mainWindow != null)
                mainWindow.MenuItem_HubAdd_Click(sender, e);
        }

        private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
        {
             // Passing true expands this node and everything below it; the collapse handler passes
             // false.
             TreeNodeBase node = TreeNodeBase.FindBaseNode(sender);
            if (node != null)
                node.ExpandAll(true);
        }

        private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeBase node = TreeNodeBase.FindBaseNode(sender);
            if (node != null)
                node.ExpandAll(false);
        }

        #region Hub Menu handlers -------------------------------------------------------
        private void MenuItem_HubOpen_Click(object sender, RoutedEventArgs e)
        {
            var hub = FindHub(sender);
            hub?.MIOpen();
        }

        private void MenuItem_HubEdit_Click(object sender, RoutedEventArgs e)
        {
            var hub = FindHub(sender);
            // Both MIEdit(true) here and MIEdit(false) in HandleConnect call the same hub method
            // and differ only in the flag.
            hub?.MIEdit(true);
        }

        private void MenuItem_HubClose_Click(object sender, RoutedEventArgs e)
        {
            var hub = FindHub(sender);
            hub?.MIClose();
        }

        private void MenuItem_HubRemove_Click(object sender, RoutedEventArgs e)
        {
            FindHub(sender)?.MIRemove();
        }

        private void MenuItem_HubRefresh_Click(object sender, RoutedEventArgs e)
        {
            FindHub(sender)?.InquireBins();
        }

        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            var hub = FindHub(sender);
            // Copies the hub's Header, the text shown for the node in the tree, to the clipboard.
            if (hub != null)
                Clipboard.SetText(hub.Header);
        }

        private static TreeNodeHubRest FindHub(object sender)
        {
            // Gives null when the sender is not a MenuItem or its DataContext is not a REST hub,
            // so callers must check for null before use.
            return (sender as MenuItem)?.DataContext as TreeNodeHubRest;
        }

        private static TreeNodeHubRest FindHubAndConnect(object sender)
        {
            TreeNodeHubRest hub = FindHub(sender);
            // Opens the hub before returning it; the hub is null-checked, so a missing hub returns
            // null without an attempt to connect.
            hub?.MIOpen();
            return hub;
        }
        #endregion Hub Menu handlers -------------------------------------------------------

    }
}
