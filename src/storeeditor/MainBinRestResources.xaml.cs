/*
 * Code-behind for a resource dictionary's tree item templates. Each handler resolves its target
 * node from the sender and forwards the action to it. Project actions go to a
 * TreeNodeBinGroupRest, bin actions go to a TreeNodeBinRest, and expand or collapse goes to the
 * nearest base node. A handler does nothing when no matching node is found.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.Concurrent;

using SELLEVEX;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.InteropServices.JavaScript;
using DotSpatial.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;

namespace storeeditor
{
    public partial class MainBinRestResources : ResourceDictionary
    {
        private void TreeNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse handling lives in the main window, since a resource dictionary has no window
            // of its own.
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

        private void MenuItem_ProjectCopy_Click(object sender, RoutedEventArgs e)
        {
            FindBinGroup(sender)?.MICopy();
        }

        private void MenuItem_ProjectRename_Click(object sender, RoutedEventArgs e)
        {
            FindBinGroup(sender)?.MIRename();
        }

        private void MenuItem_ProjectRemove_Click(object sender, RoutedEventArgs e)
        {
            FindBinGroup(sender)?.MIRemove();
        }

        private void MenuItem_BinCopy_Click(object sender, RoutedEventArgs e)
        {
            FindBin(sender)?.MICopy();
        }

        private void MenuItem_BinRename_Click(object sender, RoutedEventArgs e)
        {
            FindBin(sender)?.MIRename();
        }

        private void MenuItem_BinRemove_Click(object sender, RoutedEventArgs e)
        {
            FindBin(sender)?.MIRemove();
        }

        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            var bin = FindBin(sender);
            // Copies the path as the hub header and the bin header joined by "/".
            Clipboard.SetText(bin.Hub.Header + "/" + bin.Header);
        }

        /// <summary>
        /// The node comes from the menu item's DataContext; any other sender or context type yields
        /// null.
        /// </summary>
        private static TreeNodeBinGroupRest FindBinGroup(object sender)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNodeBinGroupRest binGroup)
            {
                return binGroup;
            }
            return null;
        }

        private static TreeNodeBinRest FindBin(object sender)
        {
            if (sender is MenuItem menuItem && menuItem.DataContext is TreeNodeBinRest bin)
            {
                return bin;
            }
            return null;
        }
    }
}
