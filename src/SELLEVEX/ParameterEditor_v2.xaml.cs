/*
 * A WPF window that shows MCParameter objects in a list view and edits their values in place. When
 * an edit starts, the value cell's TextBlock is swapped for a TextBox, ComboBox or CheckBox. When
 * the edit ends, the text or state is written back to the parameter and the TextBlock is put back.
 * One edit session is held in three shared fields: StartEdit fills them, and StopEdit commits,
 * restores and clears them. Callers end any open session before they start another. A context menu
 * entry imports a polygon from a shape file, GeoJSON or geometry text, projects it between EPSG
 * codes and stores it as JSON in the selected parameter. Parameter2Text and Text2Parameter convert
 * between stored values and editor text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Interaction logic for ParameterEditor_v2.xaml
    /// </summary>
    public partial class ParameterEditorWindowV2 : System.Windows.Window
    {
        /// <summary>
        /// Error callback taking a message, a caption and the window that owns the report. The
        /// polygon import calls it with ?., so when it is left unset, import errors are not
        /// reported anywhere.
        /// </summary>
        public System.Action<string, string, System.Windows.Window> OnError;

        /// <summary>
        /// EPSG code that imported polygons are projected to. It is handed to ImportPolygonDialog
        /// as its target, and the dialog's values are read back when the projection is built.
        /// </summary>
        public string TargetEPSG = "";
        
        /// <summary>
        /// The list of parameters to be edited.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<MCParameter> Parameters { get; private set; } = new ObservableCollection<MCParameter>();
        
        /// <summary>
        /// The list view row whose value is in edit. StopEdit gives it focus again once the edit
        /// control is gone, so keyboard navigation carries on from that row.
        /// </summary>
        private System.Windows.Controls.ListViewItem   fSelectedListViewItem;
        /// <summary>
        /// Value cell whose Content is swapped for the edit control. It is non-null while a session
        /// is open, which is what StopEdit and the Enter/F2 handler test.
        /// </summary>
        private System.Windows.Controls.ContentControl fContentControl;
        /// <summary>
        /// The TextBlock that showed the value before editing, put back by StopEdit. When the cell
        /// held anything other than a TextBlock, this is null, and StopEdit then writes no value
        /// back.
        /// </summary>
        private System.Windows.FrameworkElement        fPreviousContent;
        /// <summary>
        /// Width in device-independent units given to each new edit control.
        /// </summary>
        private const int                               INITIAL_EDIT_WIDTH = 250;

        /// <summary>
        /// Codes compared with MCParameter.Type. String, int and double get a text or combo box
        /// editor, and bool gets a check box. List and 3D array codes get no editor, and
        /// Parameter2Text shows them joined with '|'.
        /// </summary>
        private const int PARAMETER_TYPE_STRING         = 0;
        private const int PARAMETER_TYPE_INT            = 1;
        private const int PARAMETER_TYPE_DOUBLE         = 2;
        private const int PARAMETER_TYPE_BOOL           = 3;
        private const int PARAMETER_TYPE_STRING_LIST    = 4;
        private const int PARAMETER_TYPE_DOUBLE_LIST    = 5;
        private const int PARAMETER_TYPE_ROCRATE_LIST   = 6;
        private const int PARAMETER_TYPE_STRING_3DARRAY = 7;

        /// <summary>
        /// Creates a new instance of ParameterEditorWindow and initializes it so that it is ready to be shown.
        /// At creation, the editor checks, if it is created in a thread with modal windows. If this is not the case,
        /// the editor gets created in TypeEditing:=true mode, which allows the user to change the types of parameters.
        /// In modal threads, the editor stays in TypeEditing:=false mode, which prohibits editing the type of
        /// a parameter.
        /// </summary>
        public ParameterEditorWindowV2()
        {
            // Loads the XAML-defined controls; setting DataContext to the window itself lets
            // bindings in the XAML resolve against its properties, such as Parameters.
            InitializeComponent();
            this.DataContext = this;
            // IsThreadModal is true while a modal dialog runs on this thread, so a window created
            // during a modal session keeps type editing off.
            if (!ComponentDispatcher.IsThreadModal)
            {
                TypeEditing = true;
            }
        }

        /// <summary>
        /// Determines if editing the type of a parameter is allowed or not.
        /// </summary>
        public bool TypeEditing { get; set; } = false;
        

        // UI events ===================================================

        /// <summary>
        /// OK button pressed.
        /// </summary>
        private void Button_Ok_Click(object sender, RoutedEventArgs e)
        {
            // Commits a still open value edit first, so text typed into an editor that has not
            // lost focus is written to the parameter before closing.
            StopEdit(true);
            // WPF accepts DialogResult only on a window shown with ShowDialog; the modal check
            // keeps it from being set when the window was opened some other way.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                this.DialogResult = true;
            }
            Close();
        }

        /// <summary>
        /// Cancel button pressed.
        /// </summary>
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Same modal check as the OK button; unlike OK, this handler does not call StopEdit
            // before closing.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                this.DialogResult = false;
            }
            Close();
        }
        
        /// <summary>
        /// The selection of list items of the parameter list changed.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the rows, such as an edit combo
            // box. Checking OriginalSource keeps a pick in that combo box from ending its own
            // edit.
            if (e.OriginalSource is ListView) // only react to list item selection -- not to child views...
            {
                StopEdit(aCommit:true);
            }
        }

        /// <summary>
        /// Keys pressed somewhere over the list view. Used to switch from list item selection control to 
        /// list item edit control if possible: Hit enter -> start edit of selected item.
        /// </summary>
        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter and F2 start an edit only when the selected row holds an MCParameter.
            ListView _listView = sender as ListView;
            if (    (_listView != null)
                 && ((_listView.SelectedValue as MCParameter) != null))
            {
                switch (e.Key)
                {
                    case Key.Enter:
                    case Key.F2:
                        // The guard keeps a second session from overwriting the three edit fields
                        // while one is open. Marking the key handled stops the list view from
                        // processing it as well.
                        if (fContentControl == null)    // don't start another edit session, if edit is already active
                        {
                            StartEditSelectedListViewItem(_listView);
                            e.Handled = true;   // handled !
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// User clicked on a value cell. Open this cell for editing...
        /// </summary>
        private void ListView_ValuePart_MouseClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked value cell arrives as sender; a sender that is not a ContentControl is
            // ignored.
            ContentControl _contentControl = sender as ContentControl;
            if (_contentControl != null)
            {
                // Ends and commits any edit in another row before the session fields are reused
                // for this one.
                StopEdit(true);

                // search for listview item...
                ListViewItem _listViewItem = ListViewHelper.GetParent<ListViewItem>(_contentControl);

                // select list item entry when clicking on the value field...
                ListView _listView = System.Windows.Controls.ItemsControl.ItemsControlFromItemContainer(_listViewItem) as ListView;
                // Selecting the row's data item keeps the context menu actions and the Up/Down
                // navigation, which both work from the selection, in step with the clicked cell.
                if (_listView != null)
                {
                    _listView.SelectedItem = _listViewItem.DataContext;
                }

                StartEdit(_contentControl, _listViewItem);

                // Handled keeps the click from going on to the list view once the edit control is
                // in place.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resizes the columns of the list view correctly if the size of the list view (or its included columns) change
        /// (e.g. if the scrollbar appears or disappears). Each column gets resized by the ratio of the old dialog window
        /// size to the new one.
        /// </summary>
        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // An initial layout reports a previous width of 0, which would give an infinite ratio,
            // so it is skipped; the NaN and infinity checks catch any remaining degenerate ratio.
            if (e.PreviousSize.Width != 0)
            {
                // Example: the list grows from 400 to 500 wide, giving a ratio of 1.25, so a
                // column currently laid out at 120 becomes 150.
                double _ratio = e.NewSize.Width / e.PreviousSize.Width;
                if (    (!double.IsNaN(_ratio))
                     && (!double.IsInfinity(_ratio)))
                {
                    foreach (GridViewColumn _column in ListViewGrid.Columns)
                    {
                        // Columns whose Width is NaN size to their content and are left alone. The
                        // new width is computed from ActualWidth, the width currently laid out.
                        if (!Double.IsNaN(_column.Width))
                        {
                            _column.Width = _column.ActualWidth * _ratio;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check for key events, while editing some value. Used to stop editing (keys: Enter, Escape, Tab) and  jump
        /// to the next/previous edit line (Key: Up, Down).
        /// </summary>
        private void EditValueControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Looked up once for the Up and Down cases, starting from the row whose value is in
            // edit.
            ListView _listView = ListViewHelper.GetParent<ListView>(fSelectedListViewItem);
            switch (e.Key)
            {
                // Escape ends the edit without writing the text back, so the original display
                // returns with the old value.
                case Key.Escape:
                    StopEdit(aCommit:false);
                    e.Handled = true;
                    break;

                case Key.Enter:
                {
                    // While a combo box drop-down is open, Enter is left to the combo box to pick
                    // an item. Only with the drop-down closed does Enter commit.
                    ComboBox _comboBox = sender as ComboBox;
                    if (_comboBox != null)
                    {
                        if (!_comboBox.IsDropDownOpen)
                        {
                            StopEdit(aCommit:true);
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        StopEdit(aCommit:true);
                        e.Handled = true;
                    }
                }
                break;

                case Key.Up:
                    // Combo boxes keep Up and Down for moving through their items. For other
                    // editors, these keys commit and then move the selection to the neighbouring
                    // row.
                    if (!(sender is ComboBox))
                    {
                        StopEdit(aCommit:true);
                    
                        if ((_listView != null) && (_listView.Items.Count > 1))
                        {
                            // Wraps around: with 5 rows and row 0 selected, Up selects row 4. At
                            // least two rows are needed; with fewer, only the commit happens.
                            _listView.SelectedIndex = (_listView.SelectedIndex >= 1)
                                                    ? _listView.SelectedIndex - 1
                                                    : _listView.Items.Count - 1;
                            // Focus goes to the row itself, not into a new editor; Enter or F2
                            // then opens that row for editing.
                            FocusOnSelectedListViewItem(_listView);
                        }
                        e.Handled = true;
                    }
                    break;

                case Key.Down:
                    if (!(sender is ComboBox))
                    {
                        StopEdit(aCommit:true);

                        if ((_listView != null) && (_listView.Items.Count > 1))
                        {
                            // Wraps around: with 5 rows and row 4 selected, Down selects row 0.
                            _listView.SelectedIndex = (_listView.SelectedIndex < (_listView.Items.Count - 1))
                                                    ? _listView.SelectedIndex + 1
                                                    : 0;
                            FocusOnSelectedListViewItem(_listView);
                        }
                        e.Handled = true;
                    }
                    break;

                case Key.Tab:
                    // Tab commits but is not marked handled, so WPF still moves focus to the next
                    // control.
                    StopEdit(true);
                    break;

                case Key.Space:
                {
                    CheckBox _checkBox = sender as CheckBox;
                    if (_checkBox != null)
                    {
                        // Flips a checked or unchecked box, so true becomes false and false
                        // becomes true; an indeterminate null state stays null. Marking the key
                        // handled keeps it from reaching the check box's own key handling.
                        _checkBox.IsChecked = (_checkBox.IsChecked != null) ? !(_checkBox.IsChecked ?? true)
                                                                            : null;
                        e.Handled = true;
                    }
                }
                break;
            }
        }

        /// <summary>
        /// The focus is lost. We try to stop editing and update the value of the parameter.
        /// </summary>
        private void EditValueControl_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving a text box or check box commits its value; StartEdit attaches no LostFocus
            // handler to combo boxes.
            StopEdit(aCommit:true);
        }
        
        /// <summary>
        /// Take the full focus for the edit control, so that the use can directly use the keyboard to do 
        /// the editing.
        /// </summary>
        private void EditValueControl_Loaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement _control = sender as FrameworkElement;
            if (_control != null)
            {
                // Loaded fires once the control is in the visual tree, where Focus can take
                // effect, so typing goes straight into the new editor.
                _control.Focus();
            }
        }
        
        /// <summary>
        /// Controls the input for editing int/double values. If the text of the editor control is invalid for the
        /// value type, the background of the edit control is set to orange, and the event is set to handled to block
        /// the event propergation to the parameter.
        /// </summary>
        private void EditControl_TextChanged(object sender, TextChangedEventArgs e)
        {
            // StartEdit hooks this only to text box editors, and StopEdit unhooks it.
            TextBox _textBoxControl = sender as TextBox;
            if (_textBoxControl != null)
            {
                MCParameter _parameter = _textBoxControl.DataContext as MCParameter;
                if (_parameter != null)
                {
                    // ValidateEdit recolours the box as a side effect. Invalid text marks the
                    // event handled so it travels no further up the tree. The text itself is kept,
                    // and StopEdit later ignores text that will not parse.
                    e.Handled = !ValidateEdit(_textBoxControl, _parameter.Type);
                }
            }
        }
        
        /// <summary>
        /// Helper function, finds the currently selected list view item, and focuses it.
        /// </summary>
        private static void FocusOnSelectedListViewItem(ListView aListView)
        {
            // Row containers are walked in order while the selected index counts down, so index 2
            // stops at the third row. A null entry there ends the walk without focusing anything.
            IEnumerable<ListViewItem> _overallItems = ListViewHelper.GetListViewItemsFromList(aListView);
            int _index = aListView.SelectedIndex;
            foreach (var _item in _overallItems)
            {
                if (_index-- == 0)
                {
                    if (_item == null) break;
                    ListViewItem _itemNN = _item;
                    _itemNN.Focus();
                    break;
                }
            }
        }
        
        /// <summary>
        /// Helper function, finds the currently selected list view item, and starts value editing.
        /// </summary>
        private System.Windows.Controls.Control StartEditSelectedListViewItem(ListView aListView)
        {
            // Same count-down walk as FocusOnSelectedListViewItem. With no selection,
            // SelectedIndex is -1, the counter never reaches 0 and null is returned.
            IEnumerable<ListViewItem> _overallItems = ListViewHelper.GetListViewItemsFromList(aListView);
            int _index = aListView.SelectedIndex;
            ListViewItem _listViewItem = null;
            foreach (var _item in _overallItems)
            {
                if (_index-- == 0)
                {
                    _listViewItem = _item;
                    break;
                }
            }

            if (_listViewItem != null)
            {
                // ugly! i don't know why we have to search for ContentControls here...
                ContentControl _contentControl  = ListViewHelper.FindChildrenOfType<ContentControl>(_listViewItem).First();
                // Any open edit is committed first, because StartEdit overwrites the session
                // fields.
                StopEdit(true);
                return StartEdit(_contentControl, _listViewItem);
            }
            return null;
        }
        
        /// <summary>
        /// Validate an edit control. It gets marked orange, if the input data is invalid.
        /// </summary>
        /// <param name="aTextBox">The editor.</param>
        /// <param name="aParameterType">The type of the underlying parameter. Validation is conducted 
        /// with regard to this parameter type.</param>
        /// <returns>true, if everything is valid and stop editing is ok.</returns>
        private static bool ValidateEdit(TextBox aTextBox, int aParameterType)
        {
            // Only int and double text is checked; every other type counts as valid and stays
            // white.
            bool _valid = true;
            switch (aParameterType)
            {
                case PARAMETER_TYPE_INT:
                {
                    int    _result;
                    // int.TryParse uses the current culture: "42" is valid, while "4.2" and "12a"
                    // are not.
                    _valid = int.TryParse(aTextBox.Text, out _result);
                }
                break;

                case PARAMETER_TYPE_DOUBLE:
                {
                    double _result;
                    // Doubles use the invariant culture with NumberStyles.Float, matching the
                    // parse in StopEdit. "1.5" and "1e3" pass; "1,5" fails because thousands
                    // separators are not allowed.
                    _valid = double.TryParse(aTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _result);
                }
                break;
            }
            // White marks valid input and sandy brown marks invalid input; the brush is set again
            // on every text change.
            aTextBox.Background = _valid ? SolidColorBrushes.SCB_WHITE
                                         : SolidColorBrushes.SCB_SANDY_BROWN;
            return _valid;
        }

        /// <summary>
        /// Starts editing a value of a parameter. As an argument in needs the content element and the list view
        /// item which hold a given parameter. These values to not get directly resolved by inspecting the mouse
        /// event, as the edit process may start with a key event as well.
        /// Editing is done with the value field: A text based control replaces the value label.
        /// </summary>
        /// <param name="aContentControl">The content control of the value field controls.</param>
        /// <param name="aSelectedListViewItem">The currently selected list view item.</param>
        /// <returns>The editing control, or null if something went wrong in the edit process.</returns>
        private System.Windows.Controls.Control StartEdit(ContentControl aContentControl, ListViewItem aSelectedListViewItem)
        {
            // The row's Content is the MCParameter it shows. A row bound to anything else starts
            // no edit and returns null.
            MCParameter _parameter = aSelectedListViewItem.Content as MCParameter;
            if (_parameter != null)
            {
                // The fields are filled before the type switch, so a later StopEdit restores this
                // cell even for types that get no editor.
                fSelectedListViewItem   = aSelectedListViewItem;
                fContentControl         = aContentControl;

                // Only a TextBlock is remembered; StopEdit commits only when this is non-null.
                fPreviousContent        = aContentControl.Content as TextBlock;
                switch (_parameter.Type)
                {
                    case PARAMETER_TYPE_STRING:
                    case PARAMETER_TYPE_INT:
                    case PARAMETER_TYPE_DOUBLE:
                    {
                        // A parameter with a Selection list gets a combo box of those choices;
                        // otherwise it gets a plain text box.
                        if (_parameter.Selection.Count == 0)
                        {
                            // simple text editor...
                            TextBox _textBox    = new TextBox() { Text  = Parameter2Text(_parameter), Width = INITIAL_EDIT_WIDTH };
                            // These handlers are attached here and detached in StopEdit. Loaded
                            // gives the box focus, and LostFocus or the keys end the edit.
                            _textBox.Loaded            += EditValueControl_Loaded;
                            _textBox.LostFocus         += EditValueControl_LostFocus;
                            _textBox.PreviewKeyDown    += EditValueControl_PreviewKeyDown;
                            aContentControl.Content     = _textBox;
                        
                            _textBox.TextChanged       += EditControl_TextChanged;
                            // Colours the starting text once, so a stored value that does not
                            // parse shows as invalid as soon as the editor opens.
                            ValidateEdit(_textBox, _parameter.Type);
                            return _textBox;
                        }
                        else
                        {
                            // combo box editor...
                            ComboBox _comboBox = new ComboBox() { Width = INITIAL_EDIT_WIDTH };
                            foreach (string _item in _parameter.Selection)
                            {
                                _comboBox.Items.Add(_item);
                            }
                            // FreeEdit lets the user type a value that is not in the list. Without
                            // it, only listed items can be chosen, and StopEdit reads
                            // SelectedValue instead of Text.
                            _comboBox.IsEditable        = _parameter.FreeEdit;
                            _comboBox.Text              = Parameter2Text(_parameter);
                            _comboBox.Loaded           += EditValueControl_Loaded;
                            _comboBox.PreviewKeyDown   += EditValueControl_PreviewKeyDown;
                            aContentControl.Content     = _comboBox;
                            // Focus is also requested here, before Loaded fires. No LostFocus
                            // handler is attached, so a combo box edit ends by key, by a click on
                            // another cell, by a selection change or by OK.
                            _comboBox.Focus();
                            return _comboBox;
                        }                        
                    }

                    case PARAMETER_TYPE_BOOL:
                    {
                        // Bool parameters are edited with a check box rather than text; Space
                        // toggles it through EditValueControl_PreviewKeyDown.
                        CheckBox _checkBox = new CheckBox() { IsChecked = _parameter.GetValue(false), Width = INITIAL_EDIT_WIDTH };
                        _checkBox.Loaded           += EditValueControl_Loaded;
                        _checkBox.LostFocus        += EditValueControl_LostFocus;
                        _checkBox.PreviewKeyDown   += EditValueControl_PreviewKeyDown;
                        aContentControl.Content     = _checkBox;
                        _checkBox.Focus();
                        return _checkBox;
                    }
                }
            }
            // Types without an editor, that is lists and 3D arrays, and rows without an
            // MCParameter end up here.
            return null;
        }

        /// <summary>
        /// Stops the value edit process, started by StartEdit().
        /// </summary>
        /// <param name="aCommit"></param>
        private void StopEdit(bool aCommit)
        {
            // Does nothing when no session is open, so every handler can call it without checking
            // first.
            if (fContentControl != null)
            {
                // check for textbox control
                TextBox _textBox = fContentControl.Content as TextBox;
                if (_textBox != null)
                {
                    // The handlers come off before the cell's content is replaced below, so events
                    // the old control raises while it is removed do not call StopEdit again.
                    _textBox.Loaded            -= EditValueControl_Loaded;
                    _textBox.LostFocus         -= EditValueControl_LostFocus;
                    _textBox.PreviewKeyDown    -= EditValueControl_PreviewKeyDown;
                    _textBox.TextChanged       -= EditControl_TextChanged;

                    // Writes back only on commit, and only when the cell originally showed a
                    // TextBlock.
                    if (    (aCommit == true)
                         && (fPreviousContent as TextBlock != null))
                    {
                        int     _intValue;
                        double  _doubleValue;

                        // The parameter is read from the editor's DataContext, which it takes from
                        // the cell it was placed into.
                        MCParameter _parameter = _textBox.DataContext as MCParameter;
                        if (_parameter != null)
                        {
                            switch (_parameter.Type)
                            {
                                // List and 3D array values are never written from text here.
                                case PARAMETER_TYPE_STRING_LIST:
                                case PARAMETER_TYPE_STRING_3DARRAY:
                                case PARAMETER_TYPE_DOUBLE_LIST:
                                case PARAMETER_TYPE_ROCRATE_LIST:
                                    break;

                                case PARAMETER_TYPE_INT:
                                    // Text that does not parse leaves the old value; for example,
                                    // "12a" keeps the value shown before the edit.
                                    if (int.TryParse(_textBox.Text, out _intValue))
                                    {
                                        _parameter.Value = _intValue;
                                    }
                                    break;

                                case PARAMETER_TYPE_DOUBLE:
                                    if (double.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _doubleValue))
                                    {
                                        _parameter.Value = _doubleValue;
                                    }
                                    break;

                                case PARAMETER_TYPE_BOOL:
                                    // Here "true" in any case, or "1", gives true, and any other
                                    // non-empty text gives false; empty text keeps the old value.
                                    string _textValue = _textBox.Text;
                                    if (_textValue.Length > 0)
                                    {
                                        _parameter.Value = ((_textValue.Equals("true", StringComparison.OrdinalIgnoreCase)) || (_textValue == "1"));
                                    }
                                    break;

                                default:
                                    // Plain strings, and any type code not listed above, store the
                                    // raw text.
                                    _parameter.Value = _textBox.Text;
                                    break;
                            }
                        }
                    }
                }
                
                // check for ComboBox control
                ComboBox _comboBox = fContentControl.Content as ComboBox;
                if (_comboBox != null)
                {
                    _comboBox.Loaded            -= EditValueControl_Loaded;
                    _comboBox.LostFocus         -= EditValueControl_LostFocus;
                    _comboBox.PreviewKeyDown    -= EditValueControl_PreviewKeyDown;

                    if (    (aCommit == true)
                         && (fPreviousContent as TextBlock != null))
                    {
                        MCParameter _parameter = _comboBox.DataContext as MCParameter;
                        if (_parameter != null)
                        {
                            // With FreeEdit, the typed or picked text is in Text; Text2Parameter
                            // parses it according to the parameter's type.
                            if (_parameter.FreeEdit)
                            {
                                // new val is already in the text box...
                                Text2Parameter(_comboBox.Text, _parameter);
                            }
                            else
                            {
                                // no free edit -> we need to read the selected item value as new value.
                                if (_comboBox.SelectedValue != null)
                                {
                                    Text2Parameter(_comboBox.SelectedValue.ToString(), _parameter);
                                }
                            }
                        }
                    }
                }

                // check for CheckBox control
                CheckBox _checkBox = fContentControl.Content as CheckBox;
                if (_checkBox != null)
                {
                    _checkBox.Loaded            -= EditValueControl_Loaded;
                    _checkBox.LostFocus         -= EditValueControl_LostFocus;
                    _checkBox.PreviewKeyDown    -= EditValueControl_PreviewKeyDown;

                    if (    (aCommit == true)
                         && (fPreviousContent as TextBlock != null))
                    {
                        MCParameter _parameter = _checkBox.DataContext as MCParameter;
                        if (_parameter != null)
                        {
                            // An indeterminate check box (null) is stored as false.
                            _parameter.SetValue(_checkBox.IsChecked.GetValueOrDefault());
                        }
                    }
                }
                
                // Puts the original TextBlock back in the cell.
                fContentControl.Content = fPreviousContent;
                // Returns keyboard focus to the row, so Up, Down, Enter and F2 keep working after
                // the edit.
                fSelectedListViewItem?.Focus();

                // Clearing the fields ends the session: the next StopEdit does nothing, and Enter
                // or F2 may start a new edit.
                fSelectedListViewItem = null;
                fContentControl       = null;
                fPreviousContent      = null;
            }
        }

        /// <summary>
        /// Create a new parameter with the parameter dialog.
        /// </summary>
        private void MenuItem_New_Parameter_Click(object sender, RoutedEventArgs e)
        {
            // Only available while type editing is on.
            if (TypeEditing)
            {
                EditParameter _dialog = new EditParameter();
                // The dialog's parameter starts with the name "new".
                _dialog.Parameter.Name  = "new";
                // After OK, a null Value is filled by SetDefaultValue; a null ShowDialog result
                // counts as cancel.
                if ((_dialog.ShowDialog() ?? false) && (_dialog.Parameter.Value == null))
                {
                    _dialog.Parameter.SetDefaultValue();
                }
            }
        }


        /// <summary>
        /// Edit currently selected parameter by starting the parameter editor.
        /// </summary>
        private void MenuItem_Edit_Parameter_Click(object sender, RoutedEventArgs e)
        {
            MenuItem _menuItem = sender as MenuItem;
            if (_menuItem != null)
            {
                // A context menu is not part of the list view's visual tree, so the list is
                // reached through PlacementTarget, the element the menu opened on.
                ContextMenu _contextMenu = _menuItem.Parent as ContextMenu;
                if (_contextMenu != null)
                {
                    ListView _listView = _contextMenu.PlacementTarget as ListView;
                    // Requires a selected MCParameter and type editing switched on.
                    if (    (_listView != null)
                         && ((_listView.SelectedValue as MCParameter) != null)
                         && (TypeEditing))
                    {
                        EditParameter _parameterEditor = new EditParameter();
                    }
                }
            }
        }

        /// <summary>
        /// Context menu entry for removing the selected parameter.
        /// </summary>
        private void MenuItem_Remove_Parameter_Click(object sender, RoutedEventArgs e)
        {
            MenuItem _menuItem = sender as MenuItem;
            if (_menuItem != null)
            {
                // Same path from menu item to list view as the edit entry uses.
                ContextMenu _contextMenu = _menuItem.Parent as ContextMenu;
                if (_contextMenu != null)
                {
                    ListView _listView = _contextMenu.PlacementTarget as ListView;
                    if (_listView != null)
                    {
                        MCParameter _parameter = _listView.SelectedValue as MCParameter;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the currently selected parameter to a polygon imported from a file (shape file, GeoJSON or
        /// geometry text), projected from the source to the target EPSG.
        /// </summary>
        private void MenuItem_ImportPolygon_Click(object sender, RoutedEventArgs e)
        {
            MenuItem _menuItem = sender as MenuItem;
            if (_menuItem != null)
            {
                // This item sits in a submenu, so the context menu is two Parent steps up.
                MenuItem _menuParent = _menuItem.Parent as MenuItem;
                if (_menuParent != null)
                {
                    ContextMenu _contextMenu = _menuParent.Parent as ContextMenu;
                    if (_contextMenu != null)
                    {
                        ListView _listView = _contextMenu.PlacementTarget as ListView;
                        if (_listView != null)
                        {
                            MCParameter _parameter = _listView.SelectedValue as MCParameter;
                            if (_parameter != null)
                            {
                                // The dialog is owned by this window and centred on it, and it
                                // receives the target EPSG up front.
                                ImportPolygonDialog _dialog = new ImportPolygonDialog()
                                {
                                    Owner                   = this,
                                    WindowStartupLocation   = WindowStartupLocation.CenterOwner,
                                    TargetEPSG              = TargetEPSG
                                };
                                // When the dialog analyses a chosen file, the source EPSG is read
                                // from the projection file whose name is derived from that file's
                                // name.
                                _dialog.OnAnalyse = aDialog =>
                                {
                                    _dialog.SourceEPSG = WorldShapeFile.ReadEPSGFromProjectionFile(WorldShapeFile.DeriveProjectionFileName(aDialog.FileName));
                                };
                                
                                // Nothing happens on cancel or on a null dialog result.
                                if (_dialog.ShowDialog() ?? false)
                                {
                                    TWDGeometry _targetGeometry = null;
                                    // Built from the dialog's EPSG values, which may differ from
                                    // the ones passed in. Every use below goes through ?., so a
                                    // null projection leaves coordinates unprojected.
                                    Projection _projection = Projection.Create(_dialog.SourceEPSG, _dialog.TargetEPSG);
                                    
                                    // The extension is lower-cased, so ".SHP" and ".GeoJSON"
                                    // select the same branches as their lower-case forms.
                                    string _ext = Path.GetExtension(_dialog.FileName).ToLower();
                                    switch (_ext)
                                    {
                                        case ".shp":
                                            {
                                                try
                                                {
                                                    DotSpatial.Data.Shapefile _shapeFile = DotSpatial.Data.Shapefile.OpenFile(_dialog.FileName);
                                                    if (_shapeFile != null)
                                                    {
                                                        int numGeometries = 0;
                                                        // Reading Features can throw. A failure is treated
                                                        // as zero features, and the file is then read
                                                        // through ShapeIndices below instead.
                                                        try
                                                        {
                                                            numGeometries = _shapeFile.Features?.Count ?? 0;
                                                        }
                                                        catch
                                                        {
                                                        }
                                                        if (numGeometries > 0)
                                                        {
                                                            // Only the first feature is imported, and of it only
                                                            // the first geometry's coordinates, into a single
                                                            // part.
                                                            DotSpatial.Data.IFeature feature = _shapeFile.Features[0];
                                                            if (feature.Geometry.NumGeometries > 0)
                                                            {
                                                                _targetGeometry = new TWDGeometry();
                                                                
                                                                TWDGeometryPart _targetPart = _targetGeometry.AddPart();
                                                                var geometryType = TWDGeometry.GeoJSONTypeToGeometryFormat(feature.Geometry.GeometryType);

                                                                // Each point's X and Y are projected in place; Z is
                                                                // copied unchanged.
                                                                foreach (var _coord in feature.Geometry.GetGeometryN(0).Coordinates)
                                                                {
                                                                    double x = _coord.X;
                                                                    double y = _coord.Y;
                                                                    _projection?.ProjectGeometryPoint(ref x, ref y);
                                                                    _targetPart.AddPoint(x, y, _coord.Z);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                OnError?.Invoke("No features in imported shape file.", "Import polygon from shape file", this);
                                                            }
                                                        }
                                                        else if (_shapeFile.ShapeIndices != null)
                                                        {
                                                            if (_shapeFile.ShapeIndices.Count > 0)
                                                            {
                                                                // Fallback through the raw shape indices: only the
                                                                // first shape and its first part are read, with Z
                                                                // set to NaN.
                                                                DotSpatial.Data.ShapeRange _shapeRange = _shapeFile.ShapeIndices[0];
                                                                if (_shapeRange.NumParts > 0)
                                                                {
                                                                    DotSpatial.Data.PartRange _partRange = _shapeRange.Parts[0];

                                                                    _targetGeometry = new TWDGeometry();

                                                                    TWDGeometryPart _targetPart = _targetGeometry.AddPart();
                                                                    
                                                                    // Stride between points, computed as the vertex
                                                                    // array length divided by the vertex count. For
                                                                    // example, 10 values for 5 vertices gives 2, so
                                                                    // point i is read from indices i*2 and i*2+1.
                                                                    int _numPoints = _partRange.Vertices.Length / _partRange.NumVertices;
                                                                    for (int i = 0; i < _partRange.NumVertices; i++)
                                                                    {
                                                                        double x = _partRange.Vertices[i * _numPoints];
                                                                        double y = _partRange.Vertices[i * _numPoints + 1];
                                                                        _projection?.ProjectGeometryPoint(ref x, ref y);
                                                                        _targetPart.AddPoint(x, y, double.NaN);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    OnError?.Invoke("No parts in first shape.", "Import polygon from shape file", this);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                OnError?.Invoke("No shapes in imported shape file.", "Import polygon from shape file", this);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        OnError?.Invoke("Could not read shape file.", "Import polygon from shape file", this);
                                                    }
                                                }
                                                catch (Exception _e)
                                                {
                                                    // Exceptions anywhere in this branch are reported
                                                    // through OnError with the exception message.
                                                    OnError?.Invoke("Exception importing shape: " + _e.Message, "Import polygon from shape file", this);
                                                }
                                            }
                                            break;

                                        case ".geojson":
                                            {
                                                // Read and parse errors here are reported, as in the
                                                // shape file branch.
                                                try
                                                {
                                                    // The whole file is parsed as one JSON object, and
                                                    // only a top-level "features" array is looked at. A
                                                    // file without one imports nothing and reports
                                                    // nothing.
                                                    JObject jObject = JObject.Parse(File.ReadAllText(_dialog.FileName));
                                                    if (jObject.ContainsKey("features"))
                                                    {
                                                        JArray _features = jObject["features"] as JArray;
                                                        if (_features != null)
                                                        {
                                                            // The first entry that is a JSON object supplies the
                                                            // geometry, and the loop breaks after it.
                                                            foreach (JToken _feature in _features)
                                                            {
                                                                JObject _featureContainer = _feature as JObject;
                                                                if (_featureContainer != null)
                                                                {
                                                                    _targetGeometry = new TWDGeometry();
                                                                    _targetGeometry.SetFromGeoJSON(_featureContainer.Value<JObject>("geometry"));
                                                                    _projection?.ProjectGeometryInPlace(_targetGeometry);
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception _e)
                                                {
                                                    // On any error the geometry is dropped, so the
                                                    // parameter is left unchanged.
                                                    _targetGeometry = null;
                                                    OnError?.Invoke("Exception importing GeoJSON: " + _e.Message, "Import polygon from GeoJSON file", this);
                                                }
                                            }
                                            break;

                                        default:
                                            try
                                            {
                                                // Any other extension is read as geometry text and
                                                // parsed by SetFromString.
                                                _targetGeometry = new TWDGeometry();
                                                _targetGeometry.SetFromString(File.ReadAllText(_dialog.FileName));
                                                _projection?.ProjectGeometryInPlace(_targetGeometry);
                                            }
                                            catch (Exception _e)
                                            {
                                                _targetGeometry = null;
                                                OnError?.Invoke("Exception importing geometry: " + _e.Message, "Import polygon from geometry file", this);
                                            }
                                            break;
                                    }

                                    // Only a geometry that was actually built replaces the
                                    // parameter value.
                                    if (_targetGeometry != null)
                                    {
                                        // unselect item to make sure, that all values are correctly updated
                                        StopEdit(false);
                                        // The geometry's JSON text goes through Text2Parameter,
                                        // which stores it with SetValue for non-numeric, non-bool
                                        // types. The StopEdit(false) before it discards any open
                                        // edit, so that edit cannot overwrite the new value.
                                        Text2Parameter(_targetGeometry.GetJSON(), _parameter);
                                        // The row is opened for edit and closed again at once
                                        // without a commit, leaving no session open afterwards.
                                        StartEditSelectedListViewItem(_listView);
                                        StopEdit(false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mouse events anywhere in the parameter list. Used to trigger the actition of the new parameter dialog.
        /// </summary>
        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click acts only on a row that holds an MCParameter.
            ListView _listView = sender as ListView;
            if (    (_listView != null) 
                 && ((_listView.SelectedValue as MCParameter) != null))
            {
                // check for editing of parameter type: Trigger new parameter dialog...
                if (TypeEditing)
                {
                    // With type editing on, any open value edit is committed and the parameter
                    // dialog path is taken instead of value editing.
                    StopEdit(true);
                    EditParameter _parameterEditor = new EditParameter();
                }
                else
                {
                    // no editing of type -> start value editing...
                    StartEditSelectedListViewItem(_listView);
                }
            }
        }

        /// <summary>
        /// The context menu of the parameter list is about to open.
        /// </summary>
        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }


        // static helper functions =====================================

        /// <summary>
        /// Converts a parameter to string format. Used for value edit controls.
        /// </summary>
        /// <param name="aParameter">The parameter to convert.</param>
        /// <returns>A string representation of the parameter value.</returns>
        private static string Parameter2Text(MCParameter aParameter)
        {
            // A null value shows as an empty string, whatever the type.
            if (aParameter.Value != null)
            {
                try
                {
                    string _value;
                    switch (aParameter.Type)
                    {
                        case PARAMETER_TYPE_INT:
                        {
                            // Each branch casts Value to the CLR type expected for its code. A
                            // mismatch throws, and the catch below then tries the value as a
                            // string.
                            Int32 _list = (Int32)aParameter.Value;
                            _value = _list.ToString();
                            break;
                        }

                        case PARAMETER_TYPE_DOUBLE:
                        {
                            double _list = (double)aParameter.Value;
                            // Uses the invariant culture, so 2.5 shows as "2.5" and parses back
                            // the same way in ValidateEdit and StopEdit.
                            _value = _list.ToString(CultureInfo.InvariantCulture);
                            break;
                        }

                        case PARAMETER_TYPE_BOOL:
                        {
                            bool _list = (bool)aParameter.Value;
                            // bool.ToString gives "True" or "False"; Text2Parameter reads "False"
                            // back as false and "True" as true.
                            _value = _list.ToString();
                            break;
                        }

                        case PARAMETER_TYPE_STRING_LIST:
                        {
                            List<string> _list = (List<string>)aParameter.Value;
                            // List entries are joined with '|': ["a", "b"] gives "a|b", and an
                            // empty list gives "".
                            _value = string.Join("|", _list);
                            break;
                        }

                        case PARAMETER_TYPE_DOUBLE_LIST:
                        {
                            List<string> _list = (List<string>)aParameter.Value;
                            // The double list code, like the other list codes, is cast to
                            // List<string>, so it joins the same way.
                            _value = string.Join("|", _list.Select(x => x.ToString()));
                            break;
                        }

                        case PARAMETER_TYPE_ROCRATE_LIST:
                        {
                            List<string> _list = (List<string>)aParameter.Value;
                            _value = string.Join("|", _list.Select(x => x.ToString(CultureInfo.InvariantCulture)));
                            break;
                        }

                        case PARAMETER_TYPE_STRING_3DARRAY:
                        {
                            List<string> _list = (List<string>)aParameter.Value;
                            _value = string.Join("|", _list.Select(x => x.ToString()));
                            break;
                        }

                        default:
                            // Plain strings and unknown codes are cast straight to string.
                            _value = (string)aParameter.Value;
                            break;
                    }
                    return _value;
                }
                catch (Exception)
                {
                    // Fallback when a cast above fails: the value is used as a string.
                    return (string)aParameter.Value;
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Converts a string representation back to the raw parameter value. Used to destill back values
        /// from string input of editor controls (in this case).
        /// </summary>
        private static void Text2Parameter(string aValue, MCParameter aParameter)
        {
            // Each case leaves the parameter unchanged when the text cannot be read, except bool,
            // which writes a value every time.
            switch (aParameter.Type)
            {
                case PARAMETER_TYPE_INT:
                {
                    // Empty or unparseable text keeps the old int.
                    if ((!string.IsNullOrEmpty(aValue)) 
                     && (int.TryParse(aValue, out int _value)))
                    {
                        aParameter.Value = _value;
                    }
                }
                break;

                case PARAMETER_TYPE_DOUBLE:
                {
                    // Doubles parse with the invariant culture, the same way Parameter2Text writes
                    // them, so "2.5" stores 2.5.
                    if ((!string.IsNullOrEmpty(aValue)) 
                         && (double.TryParse(aValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double _value)))
                    {
                        aParameter.Value = _value;
                    }
                }
                break;

                case PARAMETER_TYPE_BOOL:
                {
                    // Empty text, "-", "0" and "false" in any case give false; anything else, such
                    // as "True" or "yes", gives true.
                    if ((!string.IsNullOrEmpty(aValue)) 
                        && (aValue != "-") 
                        && (aValue != "0")
                        && (!aValue.Equals("false", StringComparison.OrdinalIgnoreCase)))
                    {
                        aParameter.Value = true;
                    }
                    else
                    {
                        aParameter.Value = false;
                    }
                }
                break;

                default:
                    // Strings, lists and geometry JSON go through SetValue, and a null text is
                    // stored as "".
                    aParameter.SetValue(aValue ?? "");
                    break;
            }
        }
    }
}
