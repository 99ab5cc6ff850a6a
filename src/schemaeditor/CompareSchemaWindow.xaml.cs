/*
 * Shows a list of schema differences as CompareSchemaEntry rows, lets the user tick which ones to
 * apply, and reports the choice through DialogResult. The window is its own DataContext, so XAML
 * binds directly to SchemaChanges and the migrate-data properties. Check buttons set Selected on
 * the highlighted rows, or on every row when none are highlighted. The per-row checkbox handler
 * and the migrate checkbox handler keep MigrateStoreDataColor in step with
 * GetMigrateStoreDataSupported, which folds the selected rows into one tri-state verdict. Apply
 * asks for confirmation only when that color is Unsupported.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace schemaeditor
{
    /// <summary>
    /// Interaction logic for CompareSchemaWindow.xaml
    /// </summary>
    public partial class CompareSchemaWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Get-only, so the collection bound at construction stays the one that rows are added to,
        /// and ObservableCollection tells the list view about each add or removal.
        /// </summary>
        public ObservableCollection<CompareSchemaEntry> SchemaChanges { get; } = [];

        /// <summary>
        /// Plain auto-property with no change notification, so a binding sees only the value it
        /// holds when the binding is first evaluated.
        /// </summary>
        public bool MigrateStoreDataEnabled { get; set; } = true;

        private bool fMigrateStoreData = true; 
        /// <summary>
        /// The setter raises PropertyChanged, so bindings also see changes made from code.
        /// </summary>
        public bool MigrateStoreData
        {
            get => fMigrateStoreData; 
            set
            {
                fMigrateStoreData = value;
                NotifyPropertyChanged(); 
            }
        }

        private SolidColorBrush fMigrateStoreDataColor = CompareSchemaEntry.NotNeeded;
        /// <summary>
        /// Tri-state indicator for the migrate option: NotNeeded, Supported or Unsupported. The
        /// checks below compare it by reference against the static brushes of CompareSchemaEntry,
        /// so only those exact instances should be assigned.
        /// </summary>
        public SolidColorBrush MigrateStoreDataColor
        {
            get => fMigrateStoreDataColor; 
            set 
            {
                fMigrateStoreDataColor = value; 
                NotifyPropertyChanged(); 
            }
        }

        public CompareSchemaWindow()
        {
            InitializeComponent();

            // Binding against the window itself lets XAML reach SchemaChanges and the migrate
            // properties without a separate view model.
            DataContext = this;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above call this
        /// without an argument.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private void Button_Apply_Click(object sender, RoutedEventArgs e)
        {
            // Only the Unsupported state prompts; Supported and NotNeeded go straight to closing
            // with a true result.
            if (MigrateStoreDataColor == CompareSchemaEntry.Unsupported)
            {
                // Choosing Cancel returns before DialogResult is set, so the window stays open.
                if (MessageBox.Show("Not all data migrations are supported!\nAre you sure you want to continue?", "Not all data migrations are supported", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                    return;
            }

            DialogResult = true;
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SchemaChanges_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The label tells the user whether the check buttons act on the highlighted rows only
            // or on all rows, matching the branch SetSelection takes.
            CheckMode.Text = SchemaChangesListView.SelectedItems.Count >= 1 ? "Check selected" : "Check";
        }

        private void Button_Check_All_Click(object sender, RoutedEventArgs e)
        {
            SetSelection(true);
        }

        private void Button_Check_Toggle_Click(object sender, RoutedEventArgs e)
        {
            SetSelection(null);
        }

        private void Button_Check_None_Click(object sender, RoutedEventArgs e)
        {
            SetSelection(false);
        }

        /// <summary>
        /// Sets Selected to aMode on each target row, or flips it when aMode is null. Targets are
        /// the highlighted rows if there is at least one, otherwise every entry; with two of five
        /// rows highlighted, Toggle flips just those two.
        /// </summary>
        private void SetSelection(bool? aMode)
        {
            if (SchemaChangesListView.SelectedItems.Count >= 1)
            {
                foreach (var selectedObject in SchemaChangesListView.SelectedItems)
                {
                    // SelectedItems is an untyped list, so each item is type-checked before use.
                    if (selectedObject is CompareSchemaEntry selectedSchemaEntry)
                    {
                        (selectedSchemaEntry).Selected = (aMode != null) ? aMode.Value : !selectedSchemaEntry.Selected;
                        // Selected raises no notification itself, so the event is raised by hand
                        // to refresh the row's checkbox.
                        selectedSchemaEntry.NotifyPropertyChanged("Selected");
                    }
                }
            }
            else
            {
                foreach (var schemaEntry in SchemaChanges)
                {
                    schemaEntry.Selected = (aMode != null) ? aMode.Value : !schemaEntry.Selected;
                    schemaEntry.NotifyPropertyChanged("Selected");
                }
            }
        }

        private void Button_Check_Additions_Click(object sender, RoutedEventArgs e)
        {
            foreach (var schemaEntry in SchemaChanges)
            {
                // An addition is either a whole new schema (NewSchemaJSON set) or a new entry in
                // an existing schema. Like the other category buttons, this only ticks rows and
                // never clears any.
                if ((schemaEntry.NewSchemaJSON != null) || schemaEntry.NewSchemaEntry)
                {
                    schemaEntry.Selected = true;
                    schemaEntry.NotifyPropertyChanged("Selected");
                }
            }
        }

        private void Button_Check_Changes_Click(object sender, RoutedEventArgs e)
        {
            foreach (var schemaEntry in SchemaChanges)
            {
                // A change is any row that none of the four add/remove flags mark as an addition
                // or removal.
                if ((schemaEntry.NewSchemaJSON == null) && (schemaEntry.NewSchemaEntry == false) && (schemaEntry.RemoveSchema == false) && (schemaEntry.RemoveSchemaEntry == false))
                {
                    schemaEntry.Selected = true;
                    schemaEntry.NotifyPropertyChanged("Selected");
                }
            }
        }

        private void Button_Check_Removals_Click(object sender, RoutedEventArgs e)
        {
            foreach (var schemaEntry in SchemaChanges)
            {
                // Covers removal of a whole schema as well as of a single entry.
                if ((schemaEntry.RemoveSchema) || (schemaEntry.RemoveSchemaEntry))
                {
                    schemaEntry.Selected = true;
                    schemaEntry.NotifyPropertyChanged("Selected");
                }
            }
        }

        /// <summary>
        /// Updates MigrateStoreDataColor after a row checkbox toggles; the row is found through the
        /// checkbox's DataContext.
        /// </summary>
        private void CheckBox_SchemaChangeSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.DataContext is CompareSchemaEntry schemaEntry)
                {
                    // With migration turned off the indicator is NotNeeded, whatever the row says.
                    if (MigrateStoreData)
                    {
                        // Rows whose MigrateStoreDataSupported is null do not affect the verdict,
                        // so toggling them leaves the color unchanged.
                        if (schemaEntry.MigrateStoreDataSupported != null)
                        {
                            if (schemaEntry.Selected)
                            {
                                if (schemaEntry.MigrateStoreDataSupported == true)
                                {
                                    // A newly selected supported row may turn the color to
                                    // Supported only if no other selected row is unsupported, so
                                    // the verdict is recomputed. While an unsupported row is still
                                    // selected it returns false, and the color stays Unsupported.
                                    if (this.MigrateStoreDataColor != CompareSchemaEntry.Supported)
                                    {
                                        var supported = GetMigrateStoreDataSupported();
                                        if (supported == true)
                                        {
                                            MigrateStoreDataColor = CompareSchemaEntry.Supported;
                                        }
                                    }
                                }
                                else
                                {
                                    // A single selected unsupported row makes the whole migration
                                    // Unsupported, so nothing needs recomputing.
                                    if (this.MigrateStoreDataColor != CompareSchemaEntry.Unsupported)
                                    {
                                        this.MigrateStoreDataColor = CompareSchemaEntry.Unsupported;
                                    }
                                }
                            }
                            else
                            {
                                if (schemaEntry.MigrateStoreDataSupported == true)
                                {
                                    // Deselecting a supported row changes Supported only when no
                                    // supported rows remain selected. An Unsupported color is left
                                    // alone because this row did not cause it.
                                    if (MigrateStoreDataColor == CompareSchemaEntry.Supported)
                                    {
                                        bool? supported = GetMigrateStoreDataSupported();
                                        if (supported == null)
                                        {
                                            MigrateStoreDataColor = CompareSchemaEntry.NotNeeded;
                                        }
                                    }
                                }
                                else
                                {
                                    // Deselecting an unsupported row may clear Unsupported. With A
                                    // (supported) and B (unsupported) selected, deselecting B
                                    // gives true and Supported; deselecting A afterwards gives
                                    // null and NotNeeded. A false result means another unsupported
                                    // row is still selected, so the color is kept.
                                    bool? supported = GetMigrateStoreDataSupported();
                                    if (supported == null)
                                    {
                                        MigrateStoreDataColor = CompareSchemaEntry.NotNeeded;
                                    }
                                    else if (supported == true)
                                    {
                                        MigrateStoreDataColor = CompareSchemaEntry.Supported;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (this.MigrateStoreDataColor != CompareSchemaEntry.NotNeeded)
                        {
                            MigrateStoreDataColor = CompareSchemaEntry.NotNeeded;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unchecking the option resets the color to NotNeeded. Checking it maps the verdict on the
        /// selected rows to Supported or Unsupported, or to NotNeeded when no selected row reports
        /// support either way.
        /// </summary>
        private void CheckBox_MigrateData_Toggle(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                if (checkBox.IsChecked == true)
                {
                    bool? supported = GetMigrateStoreDataSupported();
                    if (supported != null)
                    {
                        MigrateStoreDataColor = (supported.Value) ? CompareSchemaEntry.Supported : CompareSchemaEntry.Unsupported;
                    }
                    else
                    {
                        MigrateStoreDataColor = CompareSchemaEntry.NotNeeded;
                    }
                }
                else
                {
                    MigrateStoreDataColor = CompareSchemaEntry.NotNeeded;
                }
            }
        }

        /// <summary>
        /// Folds MigrateStoreDataSupported over the selected rows. It returns false as soon as any
        /// selected row is false, true if at least one is true and none is false, and null when
        /// nothing is selected or every selected row is null.
        /// </summary>
        private bool? GetMigrateStoreDataSupported()
        {
            bool? supported = null;
            foreach (var schemaEntry in SchemaChanges)
            {
                if (schemaEntry.Selected)
                {
                    if (schemaEntry.MigrateStoreDataSupported == false)
                    {
                        return false;
                    }
                    else if (schemaEntry.MigrateStoreDataSupported == true)
                    {
                        supported = true;
                    }
                }
            }
            return supported;
        }
    }

    /// <summary>
    /// One row of the comparison list. The display strings are properties that bindings can reach,
    /// while the New* and Remove* members are plain fields that the window's Check buttons read to
    /// classify the row.
    /// </summary>
    public class CompareSchemaEntry : INotifyPropertyChanged
    {

        /// <summary>
        /// Auto-property without notification, so code that changes it must call
        /// NotifyPropertyChanged("Selected") itself, as the window does.
        /// </summary>
        public bool Selected { get; set; }

        public string? Schema { get; set; }
        public string? Field { get; set; }
        public string? Type { get; set; }
        public string? Key { get; set; }
        public string? Options { get; set; }

        public JToken? NewSchemaJSON = null;
        public bool NewSchemaEntry = false;
        public uint? NewKey = null;
        public string? NewType = null;
        public string? NewOptions = null;

        public bool RemoveSchemaEntry = false;
        public bool RemoveSchema = false;

        public string? Change { get; set; }

        public static readonly SolidColorBrush Changed = new SolidColorBrush(Colors.Black);
        public static readonly SolidColorBrush Removed = new SolidColorBrush(Colors.DarkRed);
        public static readonly SolidColorBrush Added = new SolidColorBrush(Colors.DarkGreen);
        public SolidColorBrush ChangeColor { get; set; }

        /// <summary>
        /// Null means the row has no bearing on data migration; true and false feed the window's
        /// GetMigrateStoreDataSupported.
        /// </summary>
        public bool? MigrateStoreDataSupported { get; set; }

        /// <summary>
        /// These share colors with Changed, Removed and Added but are separate instances, which
        /// matters because the window compares brushes by reference.
        /// </summary>
        public static readonly SolidColorBrush NotNeeded = new SolidColorBrush(Colors.Black);
        public static readonly SolidColorBrush Unsupported = new SolidColorBrush(Colors.DarkRed);
        public static readonly SolidColorBrush Supported = new SolidColorBrush(Colors.DarkGreen);
        public string? MigrateStoreData { get; set; }
        public SolidColorBrush? MigrateStoreDataColor { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Public and taking an explicit name, because code outside the class raises it for
        /// Selected.
        /// </summary>
        public void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
