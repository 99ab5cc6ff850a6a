/*
 * Code-behind for a resource dictionary whose hub tree items and context menus send their clicks
 * to the hub node behind each menu item. Each hub handler takes the TreeNodeHubNative from the
 * menu item's DataContext and calls the matching MI method on it, and does nothing when no hub is
 * found. The statistics, restore and commit handlers go through FindHubAndConnect, which reopens a
 * lost connection; they then check Connected again and show an error naming the remote URI if the
 * hub is still down. Mouse-down and hub-add events are passed to the main window, and expand and
 * collapse act on whichever tree node type owns the menu.
 */
using SELLEVEX;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace storeeditor
{
    public partial class MainHubResources : ResourceDictionary
    {        
        #region hub menu handlers
        /// <summary>
        /// Forwards to the main window's handler, and nothing happens when FindMainWindow returns
        /// null.
        /// </summary>
        private void TreeNode_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MainWindow.FindMainWindow()?.TreeNode_MouseDown(sender, e);
        }
        private void MenuItem_HubAdd_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.FindMainWindow()?.MenuItem_HubAdd_Click(sender, e);
        }
        private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            // find the (varied) tree node associated with this (common) menu item
            TreeNodeBase treeNode = TreeNodeBase.FindBaseNode(sender);
            treeNode?.ExpandAll(true);
        }
        private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            // find the (varied) tree node associated with this (common) menu item
            TreeNodeBase treeNode = TreeNodeBase.FindBaseNode(sender);
            // The expand handler above calls the same ExpandAll with true; false collapses.
            treeNode?.ExpandAll(false);
        }
        /// <summary>
        /// Hub-only actions use FindHub and need no live connection; a menu item bound to something
        /// other than a hub leaves them without effect.
        /// </summary>
        private void MenuItem_HubOpen_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MIOpen();
        }
        private void MenuItem_HubEdit_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MIEdit(true);
        }
        private void MenuItem_HubClose_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MIClose();
        }
        private void MenuItem_HubRemove_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MIRemove();
        }
        private void MenuItem_HubUploadFromIMB_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MIUploadFromIMB();
        }
        private void MenuItem_HubCleanupBins_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MICleanupBins();
        }
        private void MenuItem_HubLoadDefaultSchema_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            hub?.MILoadDefaultSchema();
        }
        private void MenuItem_HubSQL_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            // The cast gives null when the application's main window is not a MainWindow, and that
            // null is passed on to MISQL.
            hub?.MISQL(Application.Current.MainWindow as MainWindow);
        }
        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHub(sender);
            // Copies the hub's Header, the same text FindHubAndConnect uses to name the hub in its
            // error.
            if (hub != null)
                Clipboard.SetText(hub.Header);
        }
        /// <summary>
        /// A null hub means either that no hub is behind the menu item or that it has no connection
        /// object; in the second case FindHubAndConnect has already shown an error. Connected is
        /// checked again because the reopen attempt can leave the hub disconnected.
        /// </summary>
        private void MenuItem_HubStatistics_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                // The details item uses this same MIStatistics call but passes true instead of
                // false.
                if (hub.Connection.Connected)
                    hub.MIStatistics(Application.Current.MainWindow, false);
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }
        /// <summary>
        /// Same connect-then-check pattern as the statistics items, with the main window passed on
        /// to the restore call.
        /// </summary>
        private void MenuItem_HubRestoreLocallyFromZip_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                if (hub.Connection.Connected)
                    hub.MIRestoreLocallyFromZip(Application.Current.MainWindow);
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }
        private void MenuItem_HubRestoreLocallyFromFolder_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                if (hub.Connection.Connected)
                    hub.MIRestoreLocallyFromFolder(Application.Current.MainWindow);
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }
        private void MenuItem_HubStatisticsDev_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                if (hub.Connection.Connected)
                    hub.MIStatisticsDev(Application.Current.MainWindow);
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }
        private void MenuItem_HubStatisticsDetails_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                if (hub.Connection.Connected)
                    hub.MIStatistics(Application.Current.MainWindow, true);
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }
        private void MenuItem_HubStatisticsLoaded_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                if (hub.Connection.Connected)
                    hub.MIStatisticsLoaded(Application.Current.MainWindow);
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }
        /// <summary>
        /// Commit uses the same connect-then-check pattern, but MICommitStore takes no owner
        /// window.
        /// </summary>
        private void MenuItem_HubCommitStore_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeHubNative hub = FindHubAndConnect(sender);
            if (hub != null)
            {
                if (hub.Connection.Connected)
                    hub.MICommitStore();
                else
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Connection.RemoteURI()}", "Could not connect to HUB");
            }
        }

        /// <summary>
        /// The as cast gives null for a sender that is not a MenuItem, and the DataContext cast
        /// gives null for an item bound to something other than a hub, so callers need only one
        /// null check.
        /// </summary>
        private static TreeNodeHubNative FindHub(object sender)
        {
            // find the back-end data for this menu item
            MenuItem mi = sender as MenuItem;
            if (mi is MenuItem menuItem)
            {
                return menuItem.DataContext as TreeNodeHubNative;
            }
            return null;
        }
        /// <summary>
        /// Reopens only when a connection object exists but is down. The returned hub may still be
        /// disconnected; null is returned when the hub has no connection object.
        /// </summary>
        private static TreeNodeHubNative FindHubAndConnect(object sender)
        {
            // find the back-end data for this menu item
            TreeNodeHubNative hub = FindHub(sender);
            if (hub != null)
            {
                // reconnect if lost
                if (hub.Connection != null && !hub.Connection.Connected)
                    hub.MIOpen();
                // With no connection object there is no remote URI to ask for, so the message
                // names the hub by its Header.
                if (hub.Connection == null)
                {
                    MessageBoxes.ShowMessageBoxError($"Could not connect to HUB {hub.Header}", "Could not connect to HUB");
                    return null;
                }
            }
            return hub;
        }
        #endregion
    }
}
