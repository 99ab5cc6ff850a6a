/*
 * Code-behind for a window that lists Parameter objects in a ListView and lets the user edit their
 * values in place, or edit whole definitions through an EditParameter dialog when TypeEditing is
 * on. Clicking a value cell, or pressing Enter or F2 on a row, calls StartEdit, which swaps the
 * cell's TextBlock for a CheckBox, TextBox or ComboBox chosen by the parameter type. StopEdit
 * swaps it back and optionally commits. The three f-prefixed fields hold the cell being edited
 * between these two calls, and StopEdit must run before a new StartEdit. A context menu adds,
 * edits, removes or fills a parameter with a polygon imported from a shapefile, GeoJSON or text
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using DotSpatial.Projections;
using DotSpatial.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Policy;

namespace SELLEVEX
{
    /// <summary>
    /// Interaction logic for ParameterEditor.xaml
    /// </summary>
    public partial class ParameterEditorWindow : Window
    {
        public object? KeyValueSetNode;
        public ObservableCollection<Parameter> Parameters { get; private set; } = new ObservableCollection<Parameter>();
        /// <summary>
        /// Called with a message, a title and this window when a polygon import fails; it is
        /// invoked with ?. so with no handler set the error is dropped.
        /// </summary>
        public Action<string, string, Window> OnError = null;
        /// <summary>
        /// Row whose cell is being edited inline; null when no edit is open.
        /// </summary>
        private ListViewItem fSelectedListViewItem;
        /// <summary>
        /// Cell whose Content currently holds the editor control; StopEdit and the Enter/F2 handler
        /// treat null as no open edit.
        /// </summary>
        private ContentControl fContentControl;
        /// <summary>
        /// Original cell content, kept only when it is a TextBlock and otherwise null. StopEdit
        /// commits only when this is a TextBlock and always writes it back as the cell content.
        /// </summary>
        private FrameworkElement fPreviousContent;
        /// <summary>
        /// Minimum width in pixels for the TextBox and ComboBox editors, so a narrow column still
        /// leaves room to type.
        /// </summary>
        private const int MIN_EDIT_WIDTH = 100;
        /// <summary>
        /// Passed to ImportPolygonDialog as the projection target for imported coordinates.
        /// </summary>
        public string TargetEPSG = "";

        public ParameterEditorWindow()
        {
            InitializeComponent();

            // Binding to the window itself lets the XAML reach Parameters and TypeEditing
            // directly.
            DataContext = this;

            // TypeEditing is switched on only when the dispatcher thread is not in a modal state
            // at construction time.
            if (!System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                this.TypeEditing = true;
            }
        }
        /// <summary>
        /// When true, double click and the context menu edit whole parameter definitions; when
        /// false the context menu is suppressed and double click only starts an inline value edit.
        /// </summary>
        public Boolean TypeEditing { get; set; }

        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Commits any open inline edit before closing, so a value still being typed is not
            // lost.
            StopEdit(true);

            // DialogResult may only be set on a window shown with ShowDialog; WPF throws
            // InvalidOperationException otherwise.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                this.DialogResult = true;
            }
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // This handler does not call StopEdit, so it commits no open inline edit itself.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                this.DialogResult = false;
            }
            Close();
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from the ComboBox editor inside a row too; reacting only
            // to the ListView's own event keeps a combo selection from ending the edit.
            if (e.OriginalSource is ListView)
                StopEdit(true);
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ListView aListView = sender as ListView;
            if (aListView?.SelectedValue is Parameter)
            {
                switch (e.Key)
                {
                    case Key.Enter:
                    case Key.F2:
                        // Starts an edit only when none is open, so Enter inside a running editor
                        // is left to EditValueControl_PreviewKeyDown.
                        if (fContentControl == null)
                        {
                            StartEditSelectedListViewItem(aListView);
                            e.Handled = true;
                        }
                        break;
                }
            }
        }

        private void ListView_ValuePart_MouseClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ContentControl aContentControl)
            {
                // Any edit on another cell is committed first, because the edit fields can hold
                // just one cell.
                StopEdit(true);
                ListViewItem selectedListViewItem = ListViewHelper.GetParent<ListViewItem>(aContentControl);
                // The row is selected so SelectedIndex matches the edited cell and Up/Down
                // navigation continues from it.
                if (ItemsControl.ItemsControlFromItemContainer(selectedListViewItem) is ListView lv)
                {
                    lv.SelectedItem = selectedListViewItem.DataContext;
                }
                StartEdit(aContentControl, selectedListViewItem);
                e.Handled = true;
            }
        }

        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero previous width is skipped, both on first layout and to avoid dividing by
            // zero.
            if (e.PreviousSize.Width != 0)
            {
                // Columns keep their share of the width: a list going from 400 to 600 pixels gives
                // fraction 1.5, so a 120 pixel column becomes 180.
                double fraction = e.NewSize.Width / e.PreviousSize.Width;
                if (!double.IsNaN(fraction) && !double.IsInfinity(fraction))
                {
                    foreach (GridViewColumn col in this.ListViewGrid.Columns)
                    {
                        // Auto-sized columns have a NaN Width and are left to size themselves.
                        if (!double.IsNaN(col.Width))
                        {
                            col.Width = col.ActualWidth * fraction;
                        }
                    }
                }
            }
        }

        private void EditValueControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Resolved before the switch, because StopEdit clears fSelectedListViewItem.
            ListView aListView = ListViewHelper.GetParent<ListView>(fSelectedListViewItem);
            switch (e.Key)
            {
                case Key.Escape:
                    // Escape discards the typed value and puts the original TextBlock back.
                    StopEdit(false);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    if (sender is ComboBox comboBox)
                    {
                        // While the drop-down is open, Enter is left to the ComboBox to pick the
                        // highlighted item; the next Enter commits.
                        if (comboBox.IsDropDownOpen)
                            break;
                        StopEdit(true);
                        e.Handled = true;
                    }
                    else
                    {
                        StopEdit(true);
                        e.Handled = true;
                    }
                    break;
                case Key.Up:
                    // Up and Down are left to a ComboBox so they move through its items instead of
                    // between rows.
                    if (!(sender is ComboBox))
                    {
                        StopEdit(true);
                        if ((aListView != null) && (aListView.Items.Count > 1))
                        {
                            // Wraps around: with 5 rows, Up from index 0 selects index 4; a single
                            // row is not moved.
                            aListView.SelectedIndex = (aListView.SelectedIndex < 1) ? aListView.Items.Count - 1 : aListView.SelectedIndex - 1;
                            FocusOnSelectedListViewItem(aListView);
                        }
                        e.Handled = true;
                    }
                    break;
                case Key.Down:
                    if (!(sender is ComboBox))
                    {
                        StopEdit(true);
                        if ((aListView != null) && (aListView.Items.Count > 1))
                        {
                            // Wraps around: with 5 rows, Down from index 4 selects index 0.
                            aListView.SelectedIndex = (aListView.SelectedIndex < (aListView.Items.Count - 1)) ? aListView.SelectedIndex + 1 : 0;
                            FocusOnSelectedListViewItem(aListView);
                        }
                        e.Handled = true;
                    }
                    break;
                case Key.Tab:
                    // Tab commits but is not marked handled, so focus still moves on as usual.
                    StopEdit(true);
                    break;
                case Key.Space:
                    if (sender is CheckBox checkBox)
                    {
                        // Toggled here and marked handled so the key is processed only once by the
                        // editor.
                        checkBox.IsChecked = !(checkBox.IsChecked);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void EditValueControl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the editor by any route commits its value.
            StopEdit(true);
        }

        private void EditValueControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement aFrameworkElement)
            {
                // Focus is requested again once the control is in the visual tree, since a Focus
                // call made before loading may not take effect.
                aFrameworkElement.Focus();
            }
        }

        private void EditControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox aTextBox)
            {
                if (aTextBox.DataContext is Parameter parameter)
                {
                    // ValidateEdit also colours the box; the result is only mirrored into Handled,
                    // and the text itself is kept.
                    e.Handled = !ValidateEdit(aTextBox, parameter.Type);
                }
            }
        }

        private static void FocusOnSelectedListViewItem(ListView aListView)
        {
            IEnumerable<ListViewItem> itemList = ListViewHelper.GetListViewItemsFromList(aListView);
            int selectedIndex = aListView.SelectedIndex;
            // Walks the row containers with a post-decremented counter, so SelectedIndex 2 matches
            // the third item; with SelectedIndex -1 no row matches and nothing is focused.
            foreach (ListViewItem item in itemList)
            {
                if (selectedIndex-- == 0)
                {
                    if (item == null)
                        break;
                    item.Focus();
                    break;
                }
            }
        }

        private void StartEditSelectedListViewItem(ListView aListView)
        {
            IEnumerable<ListViewItem> itemList = ListViewHelper.GetListViewItemsFromList(aListView);
            int selectedIndex = aListView.SelectedIndex;
            ListViewItem selectedListViewItem = null;
            // Same counter walk as FocusOnSelectedListViewItem to find the container of the
            // selected row.
            foreach (ListViewItem item in itemList)
            {
                if (selectedIndex-- == 0)
                {
                    selectedListViewItem = item;
                    break;
                }
            }
            if (selectedListViewItem != null)
            {
                // The first ContentControl inside the row is taken as the value cell; First throws
                // InvalidOperationException if the row has none.
                ContentControl aContentControl = ListViewHelper.FindChildrenOfType<ContentControl>(selectedListViewItem).First();
                StopEdit(true);
                StartEdit(aContentControl, selectedListViewItem);
            }
        }

        /// <summary>
        /// Returns whether the text parses for the parameter type and colours the box white or
        /// sandy brown; string and other types always pass. Parsing uses the current culture.
        /// </summary>
        private static bool ValidateEdit(TextBox aTextBox, int aParameterType)
        {
            bool ok = true;

            switch (aParameterType)
            {
                case Parameter.typeInteger:
                    ok = int.TryParse(aTextBox.Text, out _);
                    break;
                case Parameter.typeFloat:
                    ok = double.TryParse(aTextBox.Text, out _);
                    break;
            }
            aTextBox.Background = (ok ? SolidColorBrushes.SCB_WHITE : SolidColorBrushes.SCB_SANDY_BROWN);

            return ok;
        }

        private void StartEdit(ContentControl aContentControl, ListViewItem aSelectedListViewItem)
        {
            // Only rows whose content is a Parameter can be edited; the state fields are set for
            // any such row, even when its type gets no editor below.
            if (aSelectedListViewItem.Content is Parameter parameter)
            {
                fSelectedListViewItem = aSelectedListViewItem;
                fContentControl = aContentControl;
                // Becomes null when the cell did not show a TextBlock, which later blocks the
                // commit in StopEdit.
                fPreviousContent = aContentControl.Content as TextBlock;

                switch (parameter.Type)
                {
                    case Parameter.typeBool:
                        {
                            CheckBox editCheckBox = new CheckBox()
                            {
                                IsChecked = parameter.CheckedValue
                            };
                            editCheckBox.Loaded += new RoutedEventHandler(EditValueControl_Loaded);
                            editCheckBox.LostFocus += new RoutedEventHandler(EditValueControl_LostFocus);
                            editCheckBox.PreviewKeyDown += new KeyEventHandler(EditValueControl_PreviewKeyDown);
                            aContentControl.Content = editCheckBox;
                            editCheckBox.Focus();
                        }
                        break;
                    case Parameter.typeString:
                    case Parameter.typeInteger:
                    case Parameter.typeFloat:
                        // Without predefined choices a free TextBox is used; with choices, a
                        // ComboBox.
                        if (parameter.Selection.Count == 0)
                        {
                            TextBox aTextBox = new TextBox()
                            {
                                Text = parameter.TextValue,
                                MinWidth = MIN_EDIT_WIDTH
                            };
                            aTextBox.Loaded += new RoutedEventHandler(EditValueControl_Loaded);
                            aTextBox.LostFocus += EditValueControl_LostFocus;
                            aTextBox.PreviewKeyDown += new KeyEventHandler(EditValueControl_PreviewKeyDown);
                            aContentControl.Content = aTextBox;
                            aTextBox.TextChanged += new TextChangedEventHandler(EditControl_TextChanged);
                            // Run once up front so an already invalid value is coloured as soon as
                            // editing starts.
                            ValidateEdit(aTextBox, parameter.Type);
                        }
                        else
                        {
                            ComboBox comboBox = new ComboBox()
                            {
                                MinWidth = MIN_EDIT_WIDTH
                            };
                            foreach (string s in parameter.Selection)
                            {
                                comboBox.Items.Add(s);
                            }
                            // FreeEdit allows typing a value that is not among the choices;
                            // otherwise only listed items can be chosen.
                            comboBox.IsEditable = parameter.FreeEdit;
                            comboBox.Text = parameter.TextValue;
                            comboBox.Loaded += new RoutedEventHandler(EditValueControl_Loaded);
                            comboBox.PreviewKeyDown += new KeyEventHandler(EditValueControl_PreviewKeyDown);
                            aContentControl.Content = comboBox;
                            comboBox.Focus();
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// Ends the open inline edit, if any: removes the editor's handlers, writes its value to
        /// the Parameter when aCommit is true, restores the original cell content, focuses the row
        /// and clears the edit state. Calling it with no open edit does nothing.
        /// </summary>
        private void StopEdit(bool aCommit)
        {
            if (fContentControl != null)
            {
                switch (fContentControl.Content)
                {
                    case TextBox textBox:
                        {
                            // Removing with new delegate instances works because C# delegate
                            // equality compares target and method. The handlers go before the
                            // content is swapped back, so the editor losing focus during the swap
                            // cannot call StopEdit again.
                            textBox.Loaded -= new RoutedEventHandler(EditValueControl_Loaded);
                            textBox.LostFocus -= new RoutedEventHandler(EditValueControl_LostFocus);
                            textBox.PreviewKeyDown -= new KeyEventHandler(EditValueControl_PreviewKeyDown);
                            textBox.TextChanged -= new TextChangedEventHandler(EditControl_TextChanged);
                            if (aCommit && (fPreviousContent is TextBlock))
                            {
                                if (textBox.DataContext is Parameter parameter)
                                {
                                    // Text is stored through Value rather than TextValue.
                                    parameter.Value = textBox.Text;
                                }
                            }
                        }
                        break;
                    case ComboBox comboBox:
                        {
                            comboBox.Loaded -= new RoutedEventHandler(EditValueControl_Loaded);
                            comboBox.LostFocus -= new RoutedEventHandler(EditValueControl_LostFocus);
                            comboBox.PreviewKeyDown -= new KeyEventHandler(EditValueControl_PreviewKeyDown);
                            if (aCommit)
                            {
                                if (fPreviousContent is TextBlock)
                                {
                                    if (comboBox.DataContext is Parameter parameter)
                                    {
                                        // A free-edit combo commits its typed Text; otherwise the
                                        // selected item is used, and with nothing selected the
                                        // value is left unchanged.
                                        if (parameter.FreeEdit)
                                            parameter.TextValue = comboBox.Text;
                                        else
                                        {
                                            if (comboBox.SelectedValue != null)
                                                parameter.TextValue = comboBox.SelectedValue.ToString();
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case CheckBox checkBox:
                        {
                            checkBox.Loaded -= new RoutedEventHandler(EditValueControl_Loaded);
                            checkBox.LostFocus -= new RoutedEventHandler(EditValueControl_LostFocus);
                            checkBox.PreviewKeyDown -= new KeyEventHandler(EditValueControl_PreviewKeyDown);
                            if (aCommit)
                            {
                                if (fPreviousContent is TextBlock)
                                {
                                    if (checkBox.DataContext is Parameter parameter)
                                    {
                                        // An indeterminate check state is committed as false.
                                        parameter.CheckedValue = checkBox.IsChecked.GetValueOrDefault();
                                    }
                                }
                            }
                        }
                        break;
                }
                // Restores the original content and gives focus back to the row, so keyboard
                // navigation continues from there.
                fContentControl.Content = fPreviousContent;
                fSelectedListViewItem?.Focus();

                // Cleared last, after the restore above, so the fields describe the open edit for
                // the whole cleanup.
                fSelectedListViewItem = null;
                fContentControl = null;
                fPreviousContent = null;
            }
        }

        private void MenuItem_New_Parameter_Click(object sender, RoutedEventArgs e)
        {
            if (this.TypeEditing)
            {
                EditParameter aEditParameter = new EditParameter();
                // The dialog starts with the name "new"; the user renames it there.
                aEditParameter.Parameter.Name = "new";

                bool OK = aEditParameter.ShowDialog().GetValueOrDefault();
                if (OK)
                {
                    // A parameter left without a value gets its type's default before it is added
                    // to the list.
                    if (aEditParameter.Parameter.Value == null)
                        aEditParameter.Parameter.SetDefaultValue();
                    this.Parameters.Add(aEditParameter.Parameter);
                }
            }
        }

        private void MenuItem_Edit_Parameter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem aMenuItem)
            {
                if (aMenuItem.Parent is ContextMenu contextMenu)
                {
                    if (contextMenu.PlacementTarget is ListView aListView)
                    {
                        if (aListView.SelectedItem is Parameter parameter)
                        {
                            if (this.TypeEditing)
                            {
                                EditParameter aEditParameter = new EditParameter();
                                // The dialog works on a copy, so cancelling leaves the listed
                                // parameter untouched; it is copied back only on OK.
                                parameter.CopyTo(aEditParameter.Parameter);

                                bool OK = aEditParameter.ShowDialog().GetValueOrDefault();
                                if (OK)
                                {
                                    aEditParameter.Parameter.CopyTo(parameter);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void MenuItem_Remove_Parameter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem aMenuItem)
            {
                if (aMenuItem.Parent is ContextMenu contextMenu)
                {
                    if (contextMenu.PlacementTarget is ListView aListView)
                    {
                        if (aListView.SelectedItem is Parameter parameter)
                        {
                            // Cancel is the default button, so a stray Enter does not remove the
                            // parameter.
                            if (MessageBoxes.ShowMessageBoxConfirm(this, "Remove parameter '" + parameter.Name + "'", "Remove parameter", MessageBoxImage.Exclamation, MessageBoxResult.Cancel))
                            {
                                this.Parameters.Remove(parameter);
                            }
                        }
                    }
                }
            }
        }
        private void MenuItem_ImportPolygon_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem aMenuItem)
            {
                // This item sits in a submenu, so two Parent steps are needed to reach the
                // ContextMenu and its ListView.
                if (aMenuItem.Parent is MenuItem aparentMenuItem)
                {
                    if (aparentMenuItem.Parent is ContextMenu contextMenu)
                    {
                        if (contextMenu.PlacementTarget is ListView aListView)
                        {
                            if (aListView.SelectedItem is Parameter parameter)
                            {
                                ImportPolygonDialog dialog = new ImportPolygonDialog()
                                {
                                    Owner = this,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    TargetEPSG = TargetEPSG
                                };
                                // When the dialog analyses a chosen file, the source EPSG is read
                                // from the projection file derived from that file's name.
                                dialog.OnAnalyse = new Action<ImportPolygonDialog>(aDialog =>
                                {
                                    dialog.SourceEPSG = WorldShapeFile.ReadEPSGFromProjectionFile(WorldShapeFile.DeriveProjectionFileName(aDialog.FileName));
                                });
                                if (dialog.ShowDialog().GetValueOrDefault())
                                {
                                    TWDGeometry geom = null;

                                    // When aProj is null, the ?. calls below skip projecting and
                                    // coordinates stay as read.
                                    Projection aProj = Projection.Create(dialog.SourceEPSG, dialog.TargetEPSG);
                                    // Lowercased so an extension like ".SHP" matches the same
                                    // case.
                                    string extension = System.IO.Path.GetExtension(dialog.FileName).ToLower();
                                    switch (extension)
                                    {
                                        case ".shp":
                                            {
                                                Shapefile shp = Shapefile.OpenFile(dialog.FileName);
                                                if (shp != null)
                                                {
                                                    if (shp.Features.Count > 0)
                                                    {
                                                        // Only the first feature, and only the first
                                                        // sub-geometry of it, is imported into a single
                                                        // part; other features and geometries are ignored.
                                                        IFeature aFeature = shp.Features[0];
                                                        if (aFeature.Geometry.NumGeometries > 0)
                                                        {
                                                            geom = new TWDGeometry();
                                                            TWDGeometryPart aTWDGeometryPart = geom.AddPart();

                                                            TWDGeometry.GeoJSONTypeToGeometryFormat(aFeature.Geometry.GeometryType);
                                                            foreach (NetTopologySuite.Geometries.Coordinate coord in aFeature.Geometry.GetGeometryN(0).Coordinates)
                                                            {
                                                                double X = coord.X;
                                                                double Y = coord.Y;
                                                                // Each point is projected before it is added; Z is
                                                                // copied unchanged.
                                                                aProj?.ProjectGeometryPoint(ref X, ref Y);
                                                                aTWDGeometryPart.AddPoint(X, Y, coord.Z);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            OnError?.Invoke("No geometries in first feature.", "Import polygon from shape file", this);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        OnError?.Invoke("No features in imported shape.", "Import polygon from shape file", this);
                                                    }
                                                }
                                                else
                                                {
                                                    OnError?.Invoke("Could not read shape file.", "Import polygon from shape file", this);
                                                }
                                            }
                                            break;
                                        case ".geojson":
                                            {
                                                JObject aJObject = JObject.Parse(System.IO.File.ReadAllText(dialog.FileName));
                                                // Only the first element of the features array that
                                                // is an object is used; the break ends the loop
                                                // after it. Without such an element geom stays null
                                                // and the parameter is unchanged.
                                                if (aJObject.ContainsKey("features"))
                                                {
                                                    if (aJObject["features"] is JArray jArray)
                                                    {
                                                        foreach (JToken jToken in jArray)
                                                        {
                                                            if (jToken is JObject feature)
                                                            {
                                                                geom = new TWDGeometry();

                                                                geom.SetFromGeoJSON(feature.Value<JObject>("geometry"));

                                                                aProj?.ProjectGeometryInPlace(geom);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        default:
                                            {
                                                // Any other extension is read as text and parsed by
                                                // TWDGeometry itself.
                                                geom = new TWDGeometry();
                                                geom.SetFromString(System.IO.File.ReadAllText(dialog.FileName));

                                                aProj?.ProjectGeometryInPlace(geom);
                                            }
                                            break;
                                    }

                                    // On a failed or empty import geom is null and the parameter
                                    // keeps its old value.
                                    if (geom != null)
                                    {
                                        parameter.Value = geom.GetJSON();
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListView aListView)
            {
                if (aListView.SelectedItem is Parameter parameter)
                {
                    if (this.TypeEditing)
                    {
                        // Closes any open inline edit before the full definition dialog copies the
                        // parameter.
                        StopEdit(true);
                        EditParameter aEditParameter = new EditParameter();
                        parameter.CopyTo(aEditParameter.Parameter);

                        bool OK = aEditParameter.ShowDialog().GetValueOrDefault();
                        if (OK)
                        {
                            aEditParameter.Parameter.CopyTo(parameter);
                        }
                    }
                    else
                    {
                        // Without TypeEditing, double click only opens the inline value editor.
                        StartEditSelectedListViewItem(aListView);
                    }
                }
            }
        }

        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (!this.TypeEditing)
            {
                // Marking the event handled suppresses the context menu, which hides the New,
                // Edit, Remove and Import commands.
                e.Handled = true;
            }
        }
    }
}
