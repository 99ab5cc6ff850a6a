/*
 * Event handlers for the templates in this resource dictionary. Each context-menu handler takes
 * the tree node bound as the DataContext of the clicked MenuItem and passes the action to that
 * node, doing nothing when the sender or its binding is of another type. The grid handlers ask for
 * confirmation before Delete removes rows. A double-click on a row of a set whose name ends in
 * "parameters" opens a parameter editor, and an accepted edit is written back into the row's value
 * column as compact JSON.
 */
using SELLEVEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace storeeditor
{
    public partial class MainKeyValueSetsRestResources : ResourceDictionary
    {
        private void TreeNode_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tree clicks are handled by the main window; if none is found, the click is ignored.
            MainWindow cw = MainWindow.FindMainWindow();
            cw?.TreeNode_MouseDown(sender, e);
        }

       #region KeyValueSets BinRest
        private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            // FindBaseNode resolves the node from the menu sender, and ExpandAll(true) opens it
            // along with the nodes below it; a null node makes this a no-op.
            TreeNodeBase node = TreeNodeBase.FindBaseNode(sender);
            node?.ExpandAll(true);
        }

        private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeBase node = TreeNodeBase.FindBaseNode(sender);
            node?.ExpandAll(false);
        }


        #region KeyValueSetsRest
        private void MenuItem_NewKeyValueSet_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetsRest node = FindNodeKeyValueSets(sender);
            node?.MINewKeyValueSet();
        }

        private static TreeNodeKeyValueSetsRest FindNodeKeyValueSets(object sender)
        {
            // Returns null when the sender is not a MenuItem or its DataContext is another node
            // type, so callers using ?. ignore the click.
            if (sender is not MenuItem mi || mi.DataContext is not TreeNodeKeyValueSetsRest node)
                return null;
            return node;
        }
        #endregion KeyValueSetsRest

        #region KeyValueSetRest
        private void MenuItem_KeyValueSetOpen_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            node?.MIOpen();
        }

        private void MenuItem_KeyValueSetCopyToOtherBin_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            node?.MICopyToOtherBin();
        }

        private void MenuItem_KeyValueSetRemove_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            node?.MIRemove();
        }

        private void MenuItem_KeyValueSetTruncate_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            node?.MITruncate();
        }

        private void MenuItem_KeyValueSetCopyToMultipleBins_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            node?.MICopyToMultipleBins();
        }

        private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            if (node != null)
            {
                // The path is hub, bin, the literal "keyvaluesets" and the set name; headers "h",
                // "b" and "s" give "h/b/keyvaluesets/s".
                var iname = $"{node.Hub.Header}/{node.BinRest.Header}/keyvaluesets/{node.Header}";
                Clipboard.SetText(iname);
            }
        }

        private void MenuItem_KeyValueSetFingerprint_Click(object sender, RoutedEventArgs e)
        {
            TreeNodeKeyValueSetRest node = FindNodeKeyValueSet(sender);
            node?.MIFingerprint();
        }

        private static TreeNodeKeyValueSetRest FindNodeKeyValueSet(object sender)
        {
            if (sender is not MenuItem mi || mi.DataContext is not TreeNodeKeyValueSetRest node)
                return null;
            return node;
        }

        #endregion KeyValueSetRest
        private void DataGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Delete pressed with a grid cell as the original source is intercepted; other
            // key presses pass through without a prompt.
            if (e.Key == Key.Delete)
            {
                if (e.OriginalSource is DataGridCell)
                {
                    if (sender is DataGrid dg)
                    {
                        if (!MessageBoxes.ShowMessageBoxConfirm($"Do you want to permanently remove {dg.SelectedItems.Count} rows?", "Remove rows",
                            MessageBoxImage.Question, MessageBoxResult.Cancel))
                        {
                            // Marking the event handled when the user declines keeps the DataGrid
                            // from deleting the selected rows; on confirmation the event stays
                            // unhandled and the grid deletes them.
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void DataGrid_KeyValueSet_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
        }

        private void DataGrid_KeyValueSet_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGrid dg)
            {
                if (dg.CurrentItem is DataRowView row)
                {

                    // The dataset Name is built in MIOpen as bin header, newline, set header, so
                    // this test matches on the end of the set's name.
                    if (dg.DataContext is DataSetKeyValueSetRest ds && ds.Name.EndsWith("parameters"))
                    {
                        try
                        {
                            var rowName = row.Row["name"].ToString();
                            var rowValue = row.Row["value"].ToString();
                            // The value column must hold JSON array text, which MIOpen keeps by
                            // storing non-string values as compact JSON; a parse failure or a
                            // missing column throws, and the catch below then skips the edit.
                            var parametersInstance = JArray.Parse(rowValue);

                            var parameters = new List<Parameter>();
                            TreeNodeBinRest binNode = ds.TreeNode.BinRest;
                            foreach (var e1 in parametersInstance)
                            {
                                var e2 = e1.ToObject<Parameter>();
                                parameters.Add(e2);
                            }

                            // TargetEPSG is empty when the set has no bin node, otherwise the
                            // bin's DstEPSG, or the project EPSG from FindBaseProjectEPSG when
                            // DstEPSG is empty.
                            var w = new ParameterEditorWindow
                            {
                                Owner = Application.Current.MainWindow,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                TypeEditing = true,
                                Title = "Parameters - " + rowName,
                                TargetEPSG = binNode == null ? "" : string.IsNullOrEmpty(binNode.DstEPSG) ? binNode.FindBaseProjectEPSG() : binNode.DstEPSG,
                                // Display errors
                                OnError = MessageBoxes.ShowMessageBoxError
                            };
                            foreach (var p in parameters)
                            {
                                w.Parameters.Add(p);
                            }

                            // The row changes only when the dialog returns true; a cancel leaves
                            // the stored value as it was.
                            if (w.ShowDialog() == true)
                            {
                                foreach (var p2 in w.Parameters)
                                {
                                    p2.Value = p2.Value;
                                }
                                // The edited list is serialized with Parameter.Serializer() and no
                                // indentation, so the cell holds one line of array text that a
                                // later double-click can parse again.
                                rowValue = JArray.FromObject(w.Parameters, Parameter.Serializer()).ToString(Formatting.None);
                                row.Row["value"] = rowValue;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        #endregion KeyValueSets BinRest
    }
}
