/*
 * Compares the field definitions of every schema read over a connection with the worksheets of a
 * running Excel instance, collects each difference as a row in a bound list, and applies the fixes
 * the user checks. A scan runs on a background task: for each schema it finds the sheet named
 * after the schema (cut to 31 characters), looks up each field's row, compares the type text in
 * column 2, and posts a result to the UI thread through the dispatcher. A monitor can also push
 * live field registrations through ProcessMonitoredChange, which adds results the same way. Every
 * result passes through GetOrAddSchemaScanResult, which merges entries that have the same
 * collection, field and source. Apply reads each checked row's chosen action, a combination of bit
 * flags, and hands it to one Fix method that edits the sheet or the schema and records the outcome
 * in the row.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SELLEVEX;
using Window = System.Windows.Window;
using Range = Microsoft.Office.Interop.Excel.Range;
using Action = System.Action;

namespace schemaeditor
{
    /// <summary>
    /// Interaction logic for ExcelDataModelWindow.xaml
    /// </summary>
    public partial class ExcelDataModelWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// These strings are both the texts shown in the cleanup-mode list and the values compared
        /// against SelectedCleanupMode, so renaming one changes both the UI text and the matching
        /// in the IsCleanupMode properties and the default-action switches.
        /// </summary>
        const string CLEANUP_MODE_SCHEMA = "Cleanup schema";
        const string CLEANUP_MODE_EXCEL = "Cleanup Excel";
        const string CLEANUP_MODE_BOTH = "Cleanup both";

        /// <summary>
        /// Filled from the running Excel instances each time the source drop-down opens; the window
        /// reads and writes sheets only through SelectedExcelSource.
        /// </summary>
        public ObservableCollection<ExcelInstance> ExcelSources { get; } = new ObservableCollection<ExcelInstance>();
        public ObservableCollection<string> CleanupModes { get; } = new ObservableCollection<string> { CLEANUP_MODE_SCHEMA, CLEANUP_MODE_EXCEL, CLEANUP_MODE_BOTH };
        /// <summary>
        /// The rows the user reviews, checks and applies. GetOrAddSchemaScanResult keeps one row
        /// per collection, field and source.
        /// </summary>
        public ObservableCollection<TSchemaScanResult> SchemaScanResults { get; } = new ObservableCollection<TSchemaScanResult>();

        /// <summary>
        /// Backing fields for the bound properties below; each setter raises PropertyChanged so the
        /// XAML bindings refresh.
        /// </summary>
        private ExcelInstance fSelectedExcelSource;
        private string fSelectedCleanupMode = CLEANUP_MODE_SCHEMA;
        private string fE2SProgress;
        private string fButtonProcessCaption = "Process";
        private string fUpgradesJsonFileName = "";
        private bool fOptionsEnabled = true;
        /// <summary>
        /// Black while the monitor is idle and orange while it listens, as toggled in
        /// Button_Monitor_Click.
        /// </summary>
        private SolidColorBrush fMonitorBorderBrush = SolidColorBrushes.SCB_Black;

        /// <summary>
        /// Passed in by the caller and never replaced; Process, the monitor and the schema fixes
        /// all talk to the server through it.
        /// </summary>
        private readonly TConnection fConnection;
        private DataModelMonitor fMonitor = null;

        /// <summary>
        /// A non-null fProcessCancellation marks a scan in progress, so the Process button cancels
        /// instead of starting a second scan. The task's finally block sets it back to null.
        /// </summary>
        private Task fProcessTask = null;
        private CancellationTokenSource fProcessCancellation = null;
        /// <summary>
        /// Bit flags that are ORed into one action code per possible fix. Apply_Click switches on
        /// the exact combination, so a new action needs both its flag sum here and a matching case
        /// there.
        /// </summary>
        private const int ACTION_NEW = 1;
        private const int ACTION_UPDATE = 2;
        private const int ACTION_DELETE = 4;
        private const int ACTION_TARGET_SCHEMA = 8;
        private const int ACTION_TARGET_EXCEL = 16;
        /// <summary>
        /// Whether an action works on a whole sheet or schema, or on a single field inside it.
        /// </summary>
        private const int ACTION_AFFECT_SHEET_OR_COLLECTION = 32;
        private const int ACTION_AFFECT_FIELD = 64;
        private const int ACTION_MIGRATE_DATA = 128;
        /// <summary>
        /// The two use flags share the bits 256 and 512; ACTION_SET_USE_ALL is 768, both together.
        /// Masking an action with 768 therefore gives 256, 512 or 768, which ModelModeToStr turns
        /// into "w", "r" or "*".
        /// </summary>
        private const int ACTION_SET_USE_W = 256;
        private const int ACTION_SET_USE_R = 512;
        private const int ACTION_SET_USE_ALL = 768;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name. When no name is passed, CallerMemberName
        /// fills in the calling member's name.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Setters raise the change notification on every assignment, even when the value stays the
        /// same.
        /// </summary>
        public String SelectedCleanupMode { get { return fSelectedCleanupMode; } set { fSelectedCleanupMode = value; NotifyPropertyChanged("SelectedCleanupMode"); } }
        public ExcelInstance SelectedExcelSource { get { return fSelectedExcelSource; } set { fSelectedExcelSource = value; NotifyPropertyChanged("SelectedExcelSource"); } }

        public String E2SProgress { get { return fE2SProgress; } set { fE2SProgress = value; NotifyPropertyChanged("E2SProgress"); } }
        public String ButtonProcessCaption { get { return fButtonProcessCaption; } set { fButtonProcessCaption = value; NotifyPropertyChanged("ButtonProcessCaption"); } }
        public String UpgradesJsonFileName { get { return fUpgradesJsonFileName; } set { fUpgradesJsonFileName = value; NotifyPropertyChanged("UpgradesJsonFileName"); } }
        public Boolean OptionsEnabled { get { return fOptionsEnabled; } set { fOptionsEnabled = value; NotifyPropertyChanged("OptionsEnabled"); } }
        public SolidColorBrush MonitorBorderBrush { get { return fMonitorBorderBrush; } set { fMonitorBorderBrush = value; NotifyPropertyChanged("MonitorBorderBrush"); } }

        /// <summary>
        /// True only when the selected text equals the constant exactly.
        /// </summary>
        private Boolean IsCleanupModeSchema { get { return SelectedCleanupMode == CLEANUP_MODE_SCHEMA; } }
        private Boolean IsCleanupModeExcel { get { return SelectedCleanupMode == CLEANUP_MODE_EXCEL; } }
        private Boolean IsCleanupModeBoth { get { return SelectedCleanupMode == CLEANUP_MODE_BOTH; } }

        /// <summary>
        /// Sets the window as its own DataContext so the XAML binds straight to these properties.
        /// It then fills the Excel source list once by calling the drop-down handler directly,
        /// which is why that handler accepts null arguments.
        /// </summary>
        public ExcelDataModelWindow(TConnection aConnection)
        {
            InitializeComponent();
            this.DataContext = this;
            fConnection = aConnection;
            ComboBox_DropDownOpened(null, null);
        }

        /// <summary>
        /// Rebuilds the list of running Excel instances on each drop-down. An earlier selection is
        /// kept even if its instance no longer shows up; the first entry is selected only when
        /// nothing is selected. Any exception is swallowed, so the list keeps whatever was added
        /// before the failure.
        /// </summary>
        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            try
            {
                ExcelSources.Clear();
                ExcelInstance.AddRunningExcelInstances(ExcelSources);
                if ((ExcelSources.Count > 0) && (SelectedExcelSource == null))
                {
                    SelectedExcelSource = ExcelSources[0];
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// One button both starts and cancels a scan. With a connection and an Excel source, the
        /// first click starts a background task and a click during the scan requests cancellation.
        /// Without a connection or source, the list is replaced by a single message row.
        /// </summary>
        private void Button_Process_Click(object sender, RoutedEventArgs e)
        {
            if ((fConnection != null) && (SelectedExcelSource != null))
            {
                if (fProcessCancellation == null)
                {
                    fProcessCancellation = new CancellationTokenSource();
                    // The scan runs off the UI thread. Each result row is built inside
                    // Dispatcher.BeginInvoke, so the bound SchemaScanResults collection is only
                    // changed on the UI thread.
                    fProcessTask = Task.Run(() =>
                    {
                        OptionsEnabled = false;
                        ButtonProcessCaption = "Canel";

                        try
                        {
                            int lIndex = 0;
                            // The schemas come back in sorted order; lIndex counts them so the
                            // progress text reads, for example, "orders (3/12)".
                            String[] lSchemas = IMB5ProtocolWorld.SchemasReadSorted(fConnection);
                            foreach (String schemaName in lSchemas)
                            {
                                E2SProgress = $"{schemaName} ({++lIndex}/{lSchemas.Length})";
                                // Sheet names are the schema name cut to 31 characters, so two
                                // schemas sharing their first 31 characters look up the same
                                // sheet.
                                Worksheet lWorksheet = SelectedExcelSource.FindWorksheet(ConvertToSheetName(schemaName));

                                if (lWorksheet != null)
                                {
                                    Dictionary<string, TWDSchemaEntry> lSchemaEntries = new Dictionary<string, TWDSchemaEntry>();
                                    // SchemaRead fills lSchemaEntries and returns false when the
                                    // schema cannot be read; that case adds a "##1" row instead of
                                    // comparing fields.
                                    if (IMB5ProtocolWorld.SchemaRead(fConnection, schemaName, lSchemaEntries))
                                    {
                                        foreach (var schemaEntry in lSchemaEntries)
                                        {
                                            string fieldName = schemaEntry.Value.name;
                                            // A field with an empty name cannot be looked up on
                                            // the sheet, so it falls through to the "empty field
                                            // name" row whose only fix is removal from the schema.
                                            if (fieldName.Length > 0)
                                            {
                                                // A row number above 0 means the field name was
                                                // found on the sheet; otherwise the field is
                                                // reported as missing from the sheet.
                                                int lRow = ExcelInstance.FindFieldRow(lWorksheet, fieldName);
                                                if (lRow > 0)
                                                {
                                                    // Column 2 of the field's row holds the type text.
                                                    // The comparison ignores case, so "Int32" and
                                                    // "int32" count as equal and produce no row.
                                                    String lExcelType = (lWorksheet.Cells[lRow, 2] as Range).Value as String;
                                                    if (!schemaEntry.Value.type.Equals(lExcelType, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        // Both types are turned into wire types: the sheet's
                                                        // from its type name, the schema's from the encoded
                                                        // key.
                                                        UInt32 lExcelWireType = IMB5ProtocolWorld.WorldTypeToWireType(lExcelType);
                                                        UInt32 lSchemaWireType = TByteBuffer.KeyToWireType(schemaEntry.Value.key);
                                                        // Data must be migrated when the wire types differ,
                                                        // or when the schema key gives wire type 0. The
                                                        // migrate action is offered only when Schema also
                                                        // reports that this pair of types supports
                                                        // migration.
                                                        bool lDataMigrationNeeded = (lSchemaWireType != lExcelWireType || lSchemaWireType == 0);
                                                        bool lDataMigrationSupported = Schema.IsDataMigrationSupported(schemaEntry.Value.type, lExcelType);

                                                        // Captured values such as schemaName, fieldName and
                                                        // the wire types are fixed per iteration, so each
                                                        // queued lambda builds its row from the field it was
                                                        // queued for.
                                                        this.Dispatcher.BeginInvoke(new Action(() =>
                                                        {
                                                            // FieldKeyInExcel keeps the tag of the schema key
                                                            // but swaps in the sheet's wire type, giving the key
                                                            // the field would have if the schema took the
                                                            // sheet's type.
                                                            TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                                                            {
                                                                Collection = schemaName,
                                                                Field = fieldName,
                                                                Source = "<schema>",
                                                                FieldTypeInSchema = schemaEntry.Value.type,
                                                                FieldWireTypeInSchema = lSchemaWireType,
                                                                FieldKeyInSchema = schemaEntry.Value.key,
                                                                FieldTypeInExcel = lExcelType,
                                                                FieldWireTypeInExcel = lExcelWireType,
                                                                FieldKeyInExcel = TByteBuffer.TagAndWireTypeToKey(TByteBuffer.KeyToTag(schemaEntry.Value.key), lExcelWireType),
                                                                FieldOptionsInSchema = schemaEntry.Value.options,
                                                                Found = $"different type {schemaEntry.Value.type} (Schema) != {lExcelType} (Excel)"
                                                            };
                                                            // A row with the same collection, field and source
                                                            // is merged rather than duplicated. The actions are
                                                            // added to the row that comes back.
                                                            lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                                                            lSchemaScanResult.AddPossibleAction("update field type in excel sheet", ACTION_TARGET_EXCEL | ACTION_UPDATE | ACTION_AFFECT_FIELD);
                                                            lSchemaScanResult.AddPossibleAction("update field type in schema", ACTION_TARGET_SCHEMA | ACTION_UPDATE | ACTION_AFFECT_FIELD);
                                                            lSchemaScanResult.AddPossibleAction("remove field from schema and excel", ACTION_TARGET_EXCEL | ACTION_TARGET_SCHEMA | ACTION_DELETE | ACTION_AFFECT_FIELD);

                                                            if (lDataMigrationNeeded && lDataMigrationSupported)
                                                            {
                                                                lSchemaScanResult.AddPossibleAction("update field type and data in schema", ACTION_TARGET_SCHEMA | ACTION_UPDATE | ACTION_AFFECT_FIELD | ACTION_MIGRATE_DATA);
                                                            }

                                                            // The default picks an action by its position in the
                                                            // order added above: Schema mode chooses 1 (update
                                                            // type in schema), Excel mode 0 (update type in
                                                            // sheet), and Both mode 2 (remove the field from
                                                            // schema and sheet).
                                                            lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                                                            {
                                                                CLEANUP_MODE_SCHEMA => 1,
                                                                CLEANUP_MODE_EXCEL => 0,
                                                                CLEANUP_MODE_BOTH => 2,
                                                                _ => 0
                                                            });
                                                        }));
                                                    }
                                                }
                                                else
                                                {
                                                    // The field exists in the schema but has no row on
                                                    // the sheet. Schema mode defaults to removing it
                                                    // from the schema (index 0) and Excel mode to adding
                                                    // it to the sheet (index 1).
                                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                                    {
                                                        TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                                                        {
                                                            Collection = schemaName,
                                                            Field = fieldName,
                                                            Source = "<schema>",
                                                            FieldTypeInSchema = schemaEntry.Value.type,
                                                            Found = $"field not in excel sheet"
                                                        };
                                                        lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                                                        lSchemaScanResult.AddPossibleAction("remove field from schema", ACTION_DELETE | ACTION_TARGET_SCHEMA | ACTION_AFFECT_FIELD);
                                                        lSchemaScanResult.AddPossibleAction("add field to excel sheet", ACTION_NEW | ACTION_TARGET_EXCEL | ACTION_AFFECT_FIELD);
                                                        lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                                                        {
                                                            CLEANUP_MODE_SCHEMA => 0,
                                                            CLEANUP_MODE_EXCEL => 1,
                                                            _ => 0
                                                        });
                                                    }));
                                                }
                                            }
                                            else
                                            {
                                                // An empty field name is reported with removal from
                                                // the schema as its only and default action.
                                                this.Dispatcher.BeginInvoke(new Action(() =>
                                                {
                                                    TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                                                    {
                                                        Collection = schemaName,
                                                        Field = fieldName,
                                                        Source = "<schema>",
                                                        FieldTypeInSchema = schemaEntry.Value.type,
                                                        Found = $"empty field name"
                                                    };
                                                    lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                                                    lSchemaScanResult.AddPossibleAction("remove field from schema", ACTION_DELETE | ACTION_TARGET_SCHEMA | ACTION_AFFECT_FIELD);
                                                    lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                                                    {
                                                        _ => 0
                                                    });
                                                }));
                                            }
                                            // Cancellation is checked after each field and again
                                            // after each schema, so a cancel stops within one
                                            // field. The break leaves only the field loop; the
                                            // outer check then stops the schema loop.
                                            if (fProcessCancellation.IsCancellationRequested) break;
                                        }
                                    }
                                    else
                                    {
                                        // Field "##1" is a fixed marker so the unreadable-schema
                                        // row gets its own key in GetOrAddSchemaScanResult,
                                        // separate from any real field.
                                        this.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                                            {
                                                Collection = schemaName,
                                                Field = "##1",
                                                Source = "<schema>",
                                                Found = $"## could not read schema {schemaName}"
                                            };
                                            lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                                            return;
                                        }));
                                    }
                                }
                                else
                                {
                                    // No sheet matches the schema. Schema mode defaults to
                                    // removing the whole schema (index 0) and Excel mode to adding
                                    // a sheet built from the schema (index 1).
                                    this.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                                        {
                                            Collection = schemaName,
                                            Field = "##2",
                                            Source = "<schema>",
                                            Found = $"no excel sheet",
                                        };
                                        lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                                        lSchemaScanResult.AddPossibleAction("remove schema", ACTION_DELETE | ACTION_TARGET_SCHEMA | ACTION_AFFECT_SHEET_OR_COLLECTION);
                                        lSchemaScanResult.AddPossibleAction("add excel sheet", ACTION_NEW | ACTION_TARGET_EXCEL | ACTION_AFFECT_SHEET_OR_COLLECTION);
                                        lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                                        {
                                            CLEANUP_MODE_SCHEMA => 0,
                                            CLEANUP_MODE_EXCEL => 1,
                                            _ => 0
                                        });
                                    }));
                                }
                                if (fProcessCancellation.IsCancellationRequested) break;
                            }
                            // The summary uses lIndex, which counts schemas started, so a cancel
                            // during the fifth of twelve schemas reports "after processing 5 of
                            // 12".
                            E2SProgress = !fProcessCancellation.IsCancellationRequested ? $"processed {lSchemas.Length} entries" : $"CANCELLED after processing {lIndex} of {lSchemas.Length} entries";
                        }
                        finally
                        {
                            // Runs whether the loop ends, is cancelled or throws. Clearing the
                            // source lets the next click start a new scan, and the caption and
                            // option controls are restored.
                            fProcessCancellation = null;
                            ButtonProcessCaption = "Process";
                            OptionsEnabled = true;
                        }
                    }, fProcessCancellation.Token);
                }
                else
                {
                    // Only requests cancellation; the running task notices it at its next check
                    // and then resets its own state in its finally block.
                    fProcessCancellation?.Cancel();
                }
            }
            else
            {
                // Without a connection or Excel source, all earlier rows are cleared and one "##3"
                // message row is shown instead.
                SchemaScanResults.Clear();
                TSchemaScanResult lScanResult = new TSchemaScanResult()
                {
                    Collection = "##",
                    Field = "##3",
                    Source = "<schema>",
                    Found = $"## not connected or no excel instance selected"
                };
                lScanResult = GetOrAddSchemaScanResult(lScanResult);
            }
        }

        /// <summary>
        /// Check, Uncheck and Toggle act only on the rows selected in the list and ignore any
        /// selected item that is not a scan result.
        /// </summary>
        private void Button_Check_Click(object sender, RoutedEventArgs e)
        {
            foreach (object item in ScanResults.SelectedItems)
            {
                if (item is TSchemaScanResult lScanResult)
                {
                    lScanResult.Checked = true;
                }
            }
        }

        private void Button_Uncheck_Click(object sender, RoutedEventArgs e)
        {
            foreach (object item in ScanResults.SelectedItems)
            {
                if (item is TSchemaScanResult lScanResult)
                {
                    lScanResult.Checked = false;
                }
            }
        }

        private void Button_Toggle_Click(object sender, RoutedEventArgs e)
        {
            foreach (object item in ScanResults.SelectedItems)
            {
                if (item is TSchemaScanResult lScanResult)
                {
                    lScanResult.Checked = !lScanResult.Checked;
                }
            }
        }

        /// <summary>
        /// A double-click brings the Excel sheet for the row's collection to the front and selects
        /// the row of its field, when both are found. Rows whose field is a "##" marker normally
        /// find no row and only switch the sheet.
        /// </summary>
        private void ScanResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ScanResults.SelectedValue is TSchemaScanResult lScanResult && SelectedExcelSource != null)
            {
                string lSchema = lScanResult.Collection;
                Worksheet lWorksheet = SelectedExcelSource.FindWorksheet(ConvertToSheetName(lSchema));
                if (lWorksheet != null)
                {
                    SelectedExcelSource.SelectWorksheet(ConvertToSheetName(lSchema));
                    int lRow = ExcelInstance.FindFieldRow(lWorksheet, lScanResult.Field);
                    if (lRow > 0)
                    {
                        ExcelInstance.SelectRow(lWorksheet, lRow);
                    }
                }
            }
        }

        /// <summary>
        /// Only stores the chosen path. Button_Apply_Click parses the file when it applies the
        /// fixes.
        /// </summary>
        private void Button_FindUpgradesJson_Click(object sender, RoutedEventArgs e)
        {
            var lUpgradesJsonFileDialog = new Microsoft.Win32.OpenFileDialog()
            {
                InitialDirectory = "",
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = ".json",
                FilterIndex = 1,
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
            };

            if (lUpgradesJsonFileDialog.ShowDialog() == true)
            {
                UpgradesJsonFileName = lUpgradesJsonFileDialog.FileName;
            }
        }

        /// <summary>
        /// The monitor is created and subscribed on the first click only, so ProcessMonitoredChange
        /// is never attached twice. Later clicks toggle listening, and the border colour shows the
        /// state.
        /// </summary>
        private void Button_Monitor_Click(object sender, RoutedEventArgs e)
        {
            if (fMonitor == null)
            {
                fMonitor = new DataModelMonitor(fConnection);
                fMonitor.OnRegistration += ProcessMonitoredChange;
            }

            if (!fMonitor.IsListening)
            {
                fMonitor.StartListening();
                MonitorBorderBrush = SolidColorBrushes.SCB_Orange;
            }
            else
            {
                fMonitor.StopListening();
                MonitorBorderBrush = SolidColorBrushes.SCB_Black;
            }
        }

        private void Button_Clear_Click(object sender, RoutedEventArgs e)
        {
            SchemaScanResults.Clear();
        }

        private void Button_Apply_Click(object sender, RoutedEventArgs e)
        {
            // Read once per Apply and passed to the schema fixes. With a path set, a missing file
            // or invalid JSON throws here, before any row is processed.
            JObject lUpgradesJSON = !String.IsNullOrEmpty(UpgradesJsonFileName) ? JObject.Parse(File.ReadAllText(UpgradesJsonFileName)) : null;
            foreach (TSchemaScanResult lScanResult in SchemaScanResults)
            {
                // A row is applied only when it is checked and its ActionIndex points inside its
                // list of possible actions; other rows are left unchanged.
                if (lScanResult.Checked && (0 <= lScanResult.ActionIndex) && (lScanResult.ActionIndex < lScanResult.PosibleActions.Count))
                {
                    int lAction = lScanResult.PosibleActions[lScanResult.ActionIndex].Action;
                    // The cases match whole flag sums. For example, "update field type in excel
                    // sheet" is 16|2|64 = 82 and "add excel sheet" is 1|16|32 = 49. A success
                    // unchecks the row so a second Apply does not repeat it, while a failure stays
                    // checked with its message in Result.
                    switch (lAction)
                    {
                        case ACTION_TARGET_EXCEL | ACTION_UPDATE | ACTION_AFFECT_FIELD: // update field type in excel sheet
                            if (FixUpdateFieldTypeOnSheetInExcel(lScanResult)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD | ACTION_SET_USE_ALL: // set use all on field in excel sheet
                        case ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD | ACTION_SET_USE_W: // set use w on field in excel sheet
                        case ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD | ACTION_SET_USE_R: // set use r on field in excel sheet
                            // Masking with ACTION_SET_USE_ALL (768) removes every bit except the
                            // use bits. For example, 16|1|64|256 = 337 masks to 256, which becomes
                            // "w".
                            if (FixUpdateFieldModelModeOnSheetInExcel(lScanResult, lAction & (ACTION_SET_USE_ALL))) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_SCHEMA | ACTION_UPDATE | ACTION_AFFECT_FIELD: // update field type in schema
                        case ACTION_TARGET_SCHEMA | ACTION_UPDATE | ACTION_AFFECT_FIELD | ACTION_MIGRATE_DATA: // update field type and data in schema
                            // Both schema update cases share one method. The masked
                            // ACTION_MIGRATE_DATA bit is 128 when data should be migrated and 0
                            // when it should not.
                            if (FixUpdateFieldTypeInSchema(lScanResult, (lAction & ACTION_MIGRATE_DATA), lUpgradesJSON)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_EXCEL | ACTION_DELETE | ACTION_AFFECT_FIELD: // remove field from excel sheet
                            if (FixRemoveFieldFromSheetInExcel(lScanResult)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_SCHEMA | ACTION_DELETE | ACTION_AFFECT_FIELD: // remove field from schema
                            if (FixRemoveFieldFromSchema(lScanResult, lUpgradesJSON)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_SCHEMA | ACTION_DELETE | ACTION_TARGET_EXCEL | ACTION_AFFECT_FIELD: // remove field from both schema and excel sheet
                            // The && short-circuits, so the field is removed from the sheet only
                            // after removing it from the schema succeeded, and the row is
                            // unchecked only when both steps succeed.
                            if (FixRemoveFieldFromSchema(lScanResult, lUpgradesJSON) && FixRemoveFieldFromSheetInExcel(lScanResult)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD: // add field to excel sheet
                            if (FixAddFieldToSheetInExcel(lScanResult)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_SCHEMA | ACTION_DELETE | ACTION_AFFECT_SHEET_OR_COLLECTION: // remove schema
                            if (FixRemoveCollectionFromSchema(lScanResult, lUpgradesJSON)) lScanResult.Checked = false;
                            break;
                        case ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_SHEET_OR_COLLECTION: // add excel sheet
                            if (FixAddSheetInExcel(lScanResult)) lScanResult.Checked = false;
                            break;
                        default:
                            // An action code with no matching case leaves the row checked and
                            // marks it in Result.
                            lScanResult.Result = "## not implemented yet";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the monitor's OnRegistration event. It checks one registered field of one
        /// model against the sheet and adds rows for a type difference, a missing use entry for the
        /// model, a missing field row or a missing sheet. Rows are built through the dispatcher, so
        /// the collection changes only on the UI thread.
        /// </summary>
        private void ProcessMonitoredChange(string aCollectionName, string aFieldName, string aFieldType, string aModelName)
        {
            string schemaName = aCollectionName;
            // The selection is read once into a local so the whole check uses one Excel instance,
            // even if the selection changes meanwhile. With none selected, the registration is
            // ignored.
            ExcelInstance lExcelSource = SelectedExcelSource;
            if (lExcelSource == null) return;
            Worksheet lWorksheet = lExcelSource.FindWorksheet(ConvertToSheetName(schemaName));
            if (lWorksheet != null)
            {
                int lRow = ExcelInstance.FindFieldRow(lWorksheet, aFieldName);
                if (lRow > 0)
                {
                    String lExcelType = (lWorksheet.Cells[lRow, 2] as Range).Value as String;
                    // An empty type cell gives null here. It counts as a difference and is shown
                    // as "<not-set>" in the message.
                    if (lExcelType == null || !lExcelType.Equals(aFieldType, StringComparison.OrdinalIgnoreCase))
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                            {
                                Collection = schemaName,
                                Field = aFieldName,
                                Source = aModelName,
                                FieldTypeInSchema = aFieldType,
                                FieldTypeInExcel = lExcelType,
                                Found = $"different type {aFieldType} ({aModelName}) != {lExcelType ?? "<not-set>"} (Excel)",
                            };
                            lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                            lSchemaScanResult.AddPossibleAction("update field type in excel sheet", ACTION_TARGET_EXCEL | ACTION_UPDATE | ACTION_AFFECT_FIELD);
                            lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                            {
                                _ => 0
                            });
                        }));
                    }

                    // The model's column is looked up only when its header exists (column above
                    // 0). A null mode, whether from a missing column or an empty cell, produces
                    // the "set use" row with the choices *, w and r.
                    int lModelColumn = ExcelInstance.FindModelColumn(lWorksheet, aModelName);
                    String? lExcelModelMode = lModelColumn > 0 ? ExcelInstance.GetModelStateForFieldOnWorksheet(lWorksheet, lRow, lModelColumn) : null;
                    if (lExcelModelMode == null)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                            {
                                Collection = schemaName,
                                Field = aFieldName,
                                Source = aModelName,
                                FieldTypeInSchema = lExcelType,
                                Found = $"set use for {aModelName} on field in excel sheet",
                            };
                            lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                            lSchemaScanResult.AddPossibleAction("update field use in excel sheet: *", ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD | ACTION_SET_USE_ALL);
                            lSchemaScanResult.AddPossibleAction("update field use in excel sheet: w", ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD | ACTION_SET_USE_W);
                            lSchemaScanResult.AddPossibleAction("update field use in excel sheet: r", ACTION_TARGET_EXCEL | ACTION_NEW | ACTION_AFFECT_FIELD | ACTION_SET_USE_R);
                            lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                            {
                                _ => 0
                            });
                        }));
                    }
                }
                else
                {
                    // Source "<scan>" differs from the model name used by the other rows, so this
                    // row is merged only with other missing-field reports for the same collection
                    // and field. ModelNames records the model so adding the field also adds that
                    // model's column.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                        {
                            Collection = schemaName,
                            Field = aFieldName,
                            Source = "<scan>",
                            FieldTypeInSchema = aFieldType,
                            ModelNames = [aModelName],
                            Found = $"field not on excel sheet",
                        };
                        lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                        lSchemaScanResult.AddPossibleAction("add field to excel sheet", ACTION_NEW | ACTION_TARGET_EXCEL | ACTION_AFFECT_FIELD);
                        lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                        {
                            _ => 0
                        });
                    }));
                }
            }
            else
            {
                // With no sheet at all, the row offers the add-field action.
                // FixAddFieldToSheetInExcel creates the sheet first when it is missing.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TSchemaScanResult lSchemaScanResult = new TSchemaScanResult()
                    {
                        Collection = schemaName,
                        Field = aFieldName,
                        Source = aModelName,
                        FieldTypeInSchema = aFieldType,
                        ModelNames = [aModelName],
                        Found = $"no sheet in excel sheet",
                    };
                    lSchemaScanResult = GetOrAddSchemaScanResult(lSchemaScanResult);
                    lSchemaScanResult.AddPossibleAction("add field to new excel sheet", ACTION_NEW | ACTION_TARGET_EXCEL | ACTION_AFFECT_FIELD);
                    lSchemaScanResult.SetDefaultAction(SelectedCleanupMode switch
                    {
                        _ => 0
                    });
                }));
            }
        }

        /// <summary>
        /// Returns the row for the collection, field and source of the given result. A matching row
        /// is merged with it and returned; otherwise the new row is stored and returned. Callers
        /// must add actions to the returned row, not to the one they passed in.
        /// </summary>
        private TSchemaScanResult GetOrAddSchemaScanResult(TSchemaScanResult aSchemaScanResult)
        {
            for (int index = 0; index < SchemaScanResults.Count; index++)
            {
                TSchemaScanResult lScanResult = SchemaScanResults[index];
                if (lScanResult.Collection == aSchemaScanResult.Collection && lScanResult.Field == aSchemaScanResult.Field && lScanResult.Source == aSchemaScanResult.Source)
                {
                    lScanResult.Merge(aSchemaScanResult);
                    return lScanResult;
                }
                // Rows are compared first by Collection, then by Field, using culture-aware string
                // comparison. The first row that sorts after the new one marks where the new one
                // belongs.
                if ((lScanResult.Collection.CompareTo(aSchemaScanResult.Collection) > 0) || ((lScanResult.Collection == aSchemaScanResult.Collection) && (lScanResult.Field.CompareTo(aSchemaScanResult.Field) > 0)))
                {
                    if (index < SchemaScanResults.Count - 1)
                    {
                        // ObservableCollection has no sorted insert here, so the row is appended
                        // and then moved from the last position to index, which shifts the later
                        // rows down by one.
                        SchemaScanResults.Add(aSchemaScanResult);
                        SchemaScanResults.Move(SchemaScanResults.Count - 1, index);
                    }
                    else
                    {
                        SchemaScanResults.Add(aSchemaScanResult);
                    }
                    return aSchemaScanResult;
                }
            }
            // When no row sorts after the new one, it goes to the end of the list.
            SchemaScanResults.Add(aSchemaScanResult);
            return aSchemaScanResult;
        }

        /// <summary>
        /// Excel limits sheet names to 31 characters, so longer schema names are cut. A
        /// 40-character name keeps its first 31 characters, and shorter names are returned
        /// unchanged.
        /// </summary>
        private static string ConvertToSheetName(string aSchemaName)
        {
            return aSchemaName.Substring(0, Math.Min(31, aSchemaName.Length));
        }

        /// <summary>
        /// Builds a new sheet from the schema as it is read now, not from the data stored in the
        /// row. It fails without changes if the schema cannot be read or the sheet already exists.
        /// </summary>
        private bool FixAddSheetInExcel(TSchemaScanResult aScanResult)
        {
            if (SelectedExcelSource != null)
            {
                string schemaName = aScanResult.Collection;
                Dictionary<string, TWDSchemaEntry> lSchemaEntries = new Dictionary<string, TWDSchemaEntry>();
                if (IMB5ProtocolWorld.SchemaRead(fConnection, schemaName, lSchemaEntries))
                {
                    if (SelectedExcelSource.FindWorksheet(ConvertToSheetName(schemaName)) == null)
                    {
                        Worksheet lWorksheet = SelectedExcelSource.AddNewDefaultWorksheet(ConvertToSheetName(schemaName));

                        // Field keys are sorted so the new sheet lists fields alphabetically. Name
                        // and type go into columns 1 and 2, starting at row 2, with row 1 left
                        // untouched.
                        List<string> lFieldNames = new List<string>(lSchemaEntries.Keys);
                        lFieldNames.Sort();
                        int lRow = 1;
                        foreach (var lFieldName in lFieldNames)
                        {
                            ++lRow;

                            TWDSchemaEntry lSchemaEntry = lSchemaEntries[lFieldName];
                            lWorksheet.Cells[lRow, 1] = lSchemaEntry.name;
                            lWorksheet.Cells[lRow, 2] = lSchemaEntry.type;
                        }

                        // Formatting is reapplied after the rows are written so the new rows fall
                        // inside the sheet's table layout.
                        ExcelInstance.ReApplyTableFormat(lWorksheet);
                        return true;
                    }
                    else
                    {
                        aScanResult.Result = $"## worksheet {schemaName} already exists\n";
                    }
                }
                else
                {
                    aScanResult.Result = $"## cannot read schema {schemaName}\n";
                }
                return false;
            }
            aScanResult.Result = $"## no Excel source selected";
            return false;
        }

        /// <summary>
        /// Creates the sheet when it is missing, then adds the field with the schema type. For each
        /// model in ModelNames it adds the model column and sets the field's use to "*".
        /// </summary>
        private bool FixAddFieldToSheetInExcel(TSchemaScanResult aScanResult)
        {
            if (SelectedExcelSource != null)
            {
                string schemaName = aScanResult.Collection;
                Worksheet lWorksheet = SelectedExcelSource.FindWorksheet(ConvertToSheetName(schemaName));
                if (lWorksheet == null)
                {
                    lWorksheet = SelectedExcelSource.AddNewDefaultWorksheet(ConvertToSheetName(schemaName));
                }
                if (lWorksheet != null)
                {
                    // When this call fails, no model columns are added and the row keeps a failure
                    // message.
                    if (ExcelInstance.AddFieldToWorksheet(lWorksheet, aScanResult.Field, aScanResult.FieldTypeInSchema))
                    {
                        if (aScanResult.ModelNames != null && aScanResult.ModelNames.Count > 0)
                        {
                            foreach (var lModelName in aScanResult.ModelNames)
                            {
                                ExcelInstance.AddModelToWorksheet(lWorksheet, lModelName);
                                ExcelInstance.SetModelModeForFieldToWorksheet(lWorksheet, aScanResult.Field, lModelName, "*");
                            }
                        }
                        ExcelInstance.ReApplyTableFormat(lWorksheet);
                        aScanResult.Result = "done";
                        return true;
                    }
                    else
                    {
                        aScanResult.Result = $"## Could not add field {aScanResult.Field} on Excel sheet {schemaName}";
                    }
                }
                else
                {
                    aScanResult.Result = $"## Excel sheet {schemaName} not found to update";
                }
                return false;
            }
            aScanResult.Result = $"## no Excel source selected";
            return false;
        }

        /// <summary>
        /// Writes the schema type for the field through AddFieldToWorksheet and reports success
        /// when that call succeeds, creating the sheet first if it is missing.
        /// </summary>
        private bool FixUpdateFieldTypeOnSheetInExcel(TSchemaScanResult aScanResult)
        {
            if (SelectedExcelSource != null)
            {
                string schemaName = aScanResult.Collection;
                Worksheet lWorksheet = SelectedExcelSource.FindWorksheet(ConvertToSheetName(schemaName));
                if (lWorksheet == null)
                {
                    lWorksheet = SelectedExcelSource.AddNewDefaultWorksheet(ConvertToSheetName(schemaName));
                }
                if (lWorksheet != null)
                {
                    if (ExcelInstance.AddFieldToWorksheet(lWorksheet, aScanResult.Field, aScanResult.FieldTypeInSchema))
                    {
                        ExcelInstance.ReApplyTableFormat(lWorksheet);
                        aScanResult.Result = "done";
                        return true;
                    }
                    else
                    {
                        aScanResult.Result = $"## Could not set field type {aScanResult.FieldTypeInSchema} for {aScanResult.Field} on Excel sheet {schemaName}";
                    }
                }
                else
                {
                    aScanResult.Result = $"## Excel sheet {schemaName} not found to update field type {aScanResult.FieldTypeInSchema} for {aScanResult.Field}";
                }
                return false;
            }
            aScanResult.Result = $"## no Excel source selected";
            return false;
        }

        /// <summary>
        /// Sets the use of one model, whose name is the row's Source, for one field. The field and
        /// the model column must exist or be added first, and the mode value is one of the three
        /// masked use codes.
        /// </summary>
        private bool FixUpdateFieldModelModeOnSheetInExcel(TSchemaScanResult aScanResult, int aModelMode)
        {
            if (SelectedExcelSource != null)
            {
                string schemaName = aScanResult.Collection;
                Worksheet lWorksheet = SelectedExcelSource.FindWorksheet(ConvertToSheetName(schemaName));
                if (lWorksheet != null)
                {
                    if (ExcelInstance.AddFieldToWorksheet(lWorksheet, aScanResult.Field, aScanResult.FieldTypeInSchema))
                    {
                        string lModelName = aScanResult.Source;
                        // The existing column is reused, and the model is added only when the
                        // lookup fails. Formatting is then reapplied before the cell is written.
                        if (ExcelInstance.FindModelColumn(lWorksheet, lModelName) >= 0 || ExcelInstance.AddModelToWorksheet(lWorksheet, lModelName))
                        {
                            ExcelInstance.ReApplyTableFormat(lWorksheet);
                            if (ExcelInstance.SetModelModeForFieldToWorksheet(lWorksheet, aScanResult.Field, lModelName, ModelModeToStr(aModelMode)))
                            {
                                aScanResult.Result = "done";
                                return true;
                            }
                            aScanResult.Result = $"## could set model mode on sheet";
                            return false;
                        }
                        aScanResult.Result = $"## could not add model to sheet";
                    }
                    else
                    {
                        aScanResult.Result = $"## Could not set field type {aScanResult.FieldTypeInSchema} for {aScanResult.Field} on Excel sheet {schemaName}";
                    }
                }
                else
                {
                    aScanResult.Result = $"## Excel sheet {schemaName} not found to update field type {aScanResult.FieldTypeInSchema} for {aScanResult.Field}";
                }
                return false;
            }
            aScanResult.Result = $"## no Excel source selected";
            return false;
        }

        /// <summary>
        /// Turns a masked use code into the text written on the sheet: 512 gives "r", 256 gives "w"
        /// and 768 gives "*". Any other value gives "?".
        /// </summary>
        static string ModelModeToStr(int aModelMode) {
            switch (aModelMode)
            {
                case ACTION_SET_USE_R: return "r";
                case ACTION_SET_USE_W: return "w";
                case ACTION_SET_USE_ALL: return "*";
                default: return "?";
            }
        }

        /// <summary>
        /// Removes the field's row from the sheet and reapplies the table format. A missing sheet
        /// or a failed removal leaves a message in Result and returns false.
        /// </summary>
        private bool FixRemoveFieldFromSheetInExcel(TSchemaScanResult aScanResult)
        {
            if (SelectedExcelSource != null)
            {
                string schemaName = aScanResult.Collection;
                Worksheet lWorksheet = SelectedExcelSource.FindWorksheet(ConvertToSheetName(schemaName));
                if (lWorksheet != null)
                {
                    if (ExcelInstance.RemoveFieldFromWorksheet(lWorksheet, aScanResult.Field))
                    {
                        ExcelInstance.ReApplyTableFormat(lWorksheet);
                        aScanResult.Result = "done";
                        return true;
                    }
                    else
                    {
                        aScanResult.Result = $"## Could not remove field {aScanResult.Field} from Excel sheet {schemaName}";
                    }
                }
                else
                {
                    aScanResult.Result = $"## Excel sheet {schemaName} not found to remove field {aScanResult.Field} from";
                }
                return false;
            }
            aScanResult.Result = $"## no Excel source selected";
            return false;
        }

        /// <summary>
        /// Passes both the schema's and the sheet's key and type to Schema.ChangeSchemaEntryType,
        /// so the entry can be rewritten from the old key to the key built with the sheet's wire
        /// type. The boolean asks it to migrate stored data as well.
        /// </summary>
        private bool FixUpdateFieldTypeInSchema(TSchemaScanResult aScanResult, int aMigrateData, JObject aUpgradesJSON)
        {
            switch (Schema.ChangeSchemaEntryType(fConnection, aScanResult.Collection, aScanResult.FieldKeyInSchema, aScanResult.FieldTypeInSchema, aScanResult.Field, aScanResult.FieldKeyInExcel, aScanResult.FieldTypeInExcel, aScanResult.FieldOptionsInSchema, aMigrateData != 0))
            {
                // Success returns true without setting Result. Each failure code sets its own
                // message and returns false.
                case Schema.ChangeSchemaEntryTypeEnum.CSET_OK:
                    return true;
                case Schema.ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_MIGRATE_DATA:
                    aScanResult.Result = $"## could not migrate data";
                    return false;
                case Schema.ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_CHANGE_SCHEMA_ENTRY:
                    aScanResult.Result = $"## could change schema entry";
                    return false;
                default:
                    aScanResult.Result = $"## unknown error";
                    return false;
            }
        }

        /// <summary>
        /// Sends a remove request for the field on the schema's entry event. An error code of 0
        /// counts as success; any other value leaves the row checked with a message.
        /// </summary>
        private bool FixRemoveFieldFromSchema(TSchemaScanResult aScanResult, JObject aUpgradesJSON)
        {
            var lSchema = Schema.SchemaEntryEvent(fConnection, aScanResult.Collection);
            lSchema.Request(Schema.RemoveSchemaEntry(aScanResult.Field), out int lErrorCode);
            if (lErrorCode == 0)
            {
                aScanResult.Result = "done";
                return true;
            }
            aScanResult.Result = $"## could not remove field {aScanResult.Field} from schema {aScanResult.Collection}";
            return false;
        }

        /// <summary>
        /// Same request pattern as removing a field, but sent on the root event of all schemas with
        /// the collection name, so the whole schema is removed.
        /// </summary>
        private bool FixRemoveCollectionFromSchema(TSchemaScanResult aScanResult, JObject aUpgradesJSON)
        {
            var lSchemas = Schema.SchemasRootEvent(fConnection);
            lSchemas.Request(Schema.RemoveSchemaEntry(aScanResult.Collection), out int lErrorCode);
            if (lErrorCode == 0)
            {
                aScanResult.Result = "done";
                return true;
            }
            aScanResult.Result = $"## could not remove schema {aScanResult.Collection}";
            return false;
        }

        /// <summary>
        /// Reads ExcelDataModel.json from the current working directory and does nothing when it is
        /// missing. Rows are appended directly, without the merging or ordering of
        /// GetOrAddSchemaScanResult, so loading twice gives duplicate rows.
        /// </summary>
        private void Button_Load_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists("ExcelDataModel.json")) return;
            JArray lScanResultsJSON = JArray.Parse(File.ReadAllText("ExcelDataModel.json"));
            var lScanResults = lScanResultsJSON.ToObject<List<TSchemaScanResult>>();
            foreach (TSchemaScanResult lScanResult in lScanResults)
            {
                SchemaScanResults.Add(lScanResult);
            }
        }

        /// <summary>
        /// Writes all rows, indented, to ExcelDataModel.json in the current working directory,
        /// replacing any earlier file. Button_Load_Click reads the same file.
        /// </summary>
        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            JArray lScanResultsJSON = JArray.FromObject(SchemaScanResults);
            File.WriteAllText("ExcelDataModel.json", lScanResultsJSON.ToString(Formatting.Indented));
        }

        private void ScanResults_ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader)
            {
                // Maps the clicked header to the property to sort by. The Action column sorts by
                // ActionSorted instead of its displayed value, and an unknown header gives null.
                string sortBy = ListViewSorting.GetListViewColumnName(e) switch
                {
                    "Collection" => "Collection",
                    "Field" => "Field",
                    "Source" => "Source",
                    "Found" => "Found",
                    "Action" => "ActionSorted",
                    "Result" => "Result",
                    _ => null
                };
                ListViewSorting.SetListViewSorting(ScanResults, e.OriginalSource as GridViewColumnHeader, sortBy);
            }
        }
    }
}
