/*
 * Routes WPF events raised by templates in this resource dictionary to the objects bound behind
 * them, since a ResourceDictionary has no view model of its own. Each handler finds its target by
 * casting the sender, usually to MenuItem or FrameworkElement, and reading its DataContext, then
 * forwards the call. Matrix tree nodes and matrix data sets are generic, so their handlers try the
 * float type and then the double type; whichever cast fails just yields null. A sender with an
 * unexpected type or DataContext turns any handler into a no-op, because every call is guarded
 * with the null-conditional operator.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace storeeditor
{
  public partial class MainMatrixResources : ResourceDictionary
  {
    // ********************** //
    // * MainWindow.xaml.cs * //
    // ********************** //

    private void TreeNode_MouseDown(object sender, MouseButtonEventArgs e) { MainWindow.FindMainWindow()?.TreeNode_MouseDown(sender, e); }

    // ******************* //
    // * TreeNodeBase.cs * //
    // ******************* //

    private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e) { TreeNodeBase.FindBaseNode(sender)?.ExpandAll(true); }
    /// <summary>
    /// Same lookup as the expand handler above, but passes false to ExpandAll instead of true.
    /// </summary>
    private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e) { TreeNodeBase.FindBaseNode(sender)?.ExpandAll(false); }

    // *********************** //
    // * TreeNodeMatrices.cs * //
    // *********************** //

    private void MenuItem_NewFloatMatrix_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MINewMatrix<float>(); }
    /// <summary>
    /// Identical to the float handler except for the element type given to MINewMatrix.
    /// </summary>
    private void MenuItem_NewDoubleMatrix_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MINewMatrix<double>(); }
    /// <summary>
    /// The handlers from here through the remove-dimensions one act on the collection node:
    /// FindNodeMatrices returns null unless the sender is a MenuItem whose DataContext is a
    /// TreeNodeMatrices.
    /// </summary>
    private void MenuItem_MatrixZeroAllMatricesDeltas_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MIZeroAllMatricesDeltas(); }
    private void MenuItem_MatrixForceAllMatricesFieldsConversion_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MIForceAllMatricesFieldsConversion(); }
    private void MenuItem_MatrixCopyAllToSuffixes_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MICopyAllMatricesToSuffixes(); }
    private void MenuItem_MatrixCopyDimensions_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MICopyDimensions(); }
    private void MenuItem_MatrixRemoveDimensions_Click(object sender, RoutedEventArgs e) { FindNodeMatrices(sender)?.MIRemoveDimensions(); }

    // ********************* //
    // * TreeNodeMatrix.cs * //
    // ********************* //

    private void MenuItem_MatrixOpen_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIOpen(); FindNodeMatrix<double>(sender)?.MIOpen(); }
    /// <summary>
    /// Each single-matrix handler calls the same method through both FindNodeMatrix&lt;float&gt;
    /// and FindNodeMatrix&lt;double&gt;, so one handler serves menus on either kind of node; a cast
    /// that doesn't match gives null and its call is skipped.
    /// </summary>
    private void MenuItem_MatrixCopy_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MICopy(); FindNodeMatrix<double>(sender)?.MICopy(); }
    private void MenuItem_MatrixCopyToOtherBin_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MICopyToOtherBin(); FindNodeMatrix<double>(sender)?.MICopyToOtherBin(); }
    private void MenuItem_MatrixExport_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIExport("double"); FindNodeMatrix<double>(sender)?.MIExport("double"); }
    private void MenuItem_MatrixImport_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIImport(); FindNodeMatrix<double>(sender)?.MIImport(); }
    private void MenuItem_MatrixRemove_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIRemove(); FindNodeMatrix<double>(sender)?.MIRemove(); }
    private void MenuItem_MatrixCopyToMultipleBins_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MICopyToMultipleBins(); FindNodeMatrix<double>(sender)?.MICopyToMultipleBins(); }
    private void MenuItem_MatrixCopyToSuffixes_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MICopyToSuffixes(); FindNodeMatrix<double>(sender)?.MICopyToSuffixes(); }
    private void MenuItem_MatrixZeroMatrixDeltas_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIZeroDeltas(); FindNodeMatrix<double>(sender)?.MIZeroDeltas(); }
    private void MenuItem_MatrixZeroMatrixReferenceTrips_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIZeroReferenceTrips(); FindNodeMatrix<double>(sender)?.MIZeroReferenceTrips(); }
    /// <summary>
    /// Builds the path as hub header, bin header, the literal "matrices", then the matrix header;
    /// for example headers "H1", "B2" and "M" give "H1/B2/matrices/M". If both lookups found a
    /// node, the double one's text would overwrite the float one's on the clipboard.
    /// </summary>
    private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e) { var node = FindNodeMatrix<float>(sender); if (node != null) { Clipboard.SetText($"{node.Hub.Header}/{node.Bin.Header}/matrices/{node.Header}"); } var node2 = FindNodeMatrix<double>(sender); if (node2 != null) { Clipboard.SetText($"{node2.Hub.Header}/{node2.Bin.Header}/matrices/{node2.Header}"); } }
    private void MenuItem_MatrixFingerprint_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIFingerprint(); FindNodeMatrix<double>(sender)?.MIFingerprint(); }
    private void MenuItem_MatrixUnload_Click(object sender, RoutedEventArgs e) { FindNodeMatrix<float>(sender)?.MIUnload(); FindNodeMatrix<double>(sender)?.MIUnload(); }

    // ******************** //
    // * DataSetMatrix.cs * //
    // ******************** //

    public void MatrixView_Size_Changed     (object sender, SizeChangedEventArgs   e) { FindMatrixDataSet<float>(sender)?.SizeChanged();              FindMatrixDataSet<double>(sender)?.SizeChanged(); }
    /// <summary>
    /// Hands the sender to Loaded as an Image; if the sender is some other element, the "as" cast
    /// passes null.
    /// </summary>
    public void MatrixView_Loaded           (object sender, RoutedEventArgs        e) { FindMatrixDataSet<float>(sender)?.Loaded(sender as Image);   FindMatrixDataSet<double>(sender)?.Loaded(sender as Image); }
    /// <summary>
    /// Data-set handlers resolve through FindMatrixDataSet, which accepts any FrameworkElement, so
    /// they work for the image and for other controls bound to the same data set.
    /// </summary>
    public void Matrix_Refresh              (object sender, RoutedEventArgs        e) { FindMatrixDataSet<float>(sender)?.Refresh();                 FindMatrixDataSet<double>(sender)?.Refresh(); }
    public void Matrix_ToolTip_Opening      (object sender, RoutedEventArgs        e) { FindMatrixDataSet<float>(sender)?.ToolTipOpening();          FindMatrixDataSet<double>(sender)?.ToolTipOpening(); }
    public void Matrix_ToolTip_Closing      (object sender, RoutedEventArgs        e) { FindMatrixDataSet<float>(sender)?.ToolTipClosing();          FindMatrixDataSet<double>(sender)?.ToolTipClosing(); }
    public void Matrix_MouseMove            (object sender, MouseEventArgs         e) { FindMatrixDataSet<float>(sender)?.MouseMove(e);              FindMatrixDataSet<double>(sender)?.MouseMove(e); }
    public void Matrix_MouseWheel           (object sender, MouseWheelEventArgs    e) { FindMatrixDataSet<float>(sender)?.MouseWheel(e);             FindMatrixDataSet<double>(sender)?.MouseWheel(e); }
    public void Matrix_MouseDown            (object sender, MouseButtonEventArgs   e) { FindMatrixDataSet<float>(sender)?.MouseDown(e);              FindMatrixDataSet<double>(sender)?.MouseDown(e); }
    public void Matrix_KeyDown              (object sender, KeyEventArgs           e) { FindMatrixDataSet<float>(sender)?.KeyDown(e);                FindMatrixDataSet<double>(sender)?.KeyDown(e); }
    /// <summary>
    /// Unlike the other data-set handlers, this one also passes the sender on, along with the event
    /// args.
    /// </summary>
    public void Matrix_PopupFieldsContextMenu (object sender, ContextMenuEventArgs  e) { FindMatrixDataSet<float>(sender)?.PopupFieldsContextMenu(sender, e);  FindMatrixDataSet<double>(sender)?.PopupFieldsContextMenu(sender, e); }

    // ********************* //
    // * Utilities Methods * //
    // ********************* //

    private static TreeNodeMatrices? FindNodeMatrices(object sender) { return (sender as MenuItem)?.DataContext as TreeNodeMatrices; }
    /// <summary>
    /// Requires a MenuItem sender, so a TreeNodeMatrix&lt;T&gt; bound to any other kind of element
    /// is not found. The struct and IConvertible constraint matches the float and double arguments
    /// used above.
    /// </summary>
    private static TreeNodeMatrix<T>? FindNodeMatrix<T>(object        sender) where T : struct, IConvertible { return (sender as MenuItem)   ?.DataContext as TreeNodeMatrix<T>; }
    /// <summary>
    /// Widens the sender check to FrameworkElement because the matrix view events come from images
    /// and other controls, not menu items.
    /// </summary>
    private static DataSetMatrix<T>?  FindMatrixDataSet<T>(object     sender) where T : struct, IConvertible { return (sender as FrameworkElement)?.DataContext as DataSetMatrix<T>; }

    public void Tooltip_MouseDown(object sender, RoutedEventArgs e)
    {
    }
  }
}
