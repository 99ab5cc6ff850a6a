/*
 * Main window of the schema editor: it connects to a server through a TConnection, lists the
 * schema collections found there in a tree, and runs the actions that add, rename, retype or
 * remove collections and fields, copy and paste them as JSON, generate code and compare with an
 * exported file. Collections are listed by InquireSchemaCollections and filled by
 * SchemaCollection.Load when a node is expanded or an action needs the fields. Context menu
 * actions work on ContextMenu_SchemaCollection_PlacementTarget, copied from the tree selection
 * when the menu opens. Compare applies the chosen differences on a background task and then
 * reloads the list on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using SELLEVEX;
using System.Data;


namespace schemaeditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by Connect_OnConnect; Window_Closed, Compare and Button_Cleanup_Click test it for
        /// null before use.
        /// </summary>
        private TConnection fConnection;
        private string fOutputFolder;
        /// <summary>
        /// Backing field of GenerateOutputFileName, passed to CodeGenerator.GenerateCode as the
        /// output file name.
        /// </summary>
        private string fCollectionName;

        private enum MergeMode
        {
            mmMergeNew,
            mmMergeAndReplace,
            mmMergeAfterTruncate,
        }

        /// <summary>
        /// Top-level tree items, kept in name order when listed and when a collection is added.
        /// </summary>
        public ObservableCollection<SchemaCollection> Schema { get; private set; } = new ObservableCollection<SchemaCollection>();
        /// <summary>
        /// Passed to CodeGenerator.Init and copied into the field type list of the add-field
        /// dialog.
        /// </summary>
        public ObservableCollection<string> ComplexTypeNames { get; private set; } = new ObservableCollection<string>();
        public ObservableCollection<OutputLanguage> OutputLanguages { get; set; } = new ObservableCollection<OutputLanguage>();

        private string fSelectedOutputLanguage = "";
        /// <summary>
        /// Remembers the last choice about migrating stored data on a type change; it seeds the
        /// checkbox of the type-change and compare dialogs.
        /// </summary>
        private bool fUpdateDataStoreOnTypeChange = true;


        public MainWindow()
        {
            InitializeComponent();

            Timers.Init();

            // assign some settings to controls
            Connect.URI = Properties.Settings.Default.Remote;
            Connect.URIHistory = Properties.Settings.Default.RemoteHistory;

            // Bindings in the window resolve against this object's properties, including the
            // OutputFolder change that follows.
            DataContext = this;

            OutputFolder = Properties.Settings.Default.OutputFolder;

            // init with basic output languages
            CodeGenerator.Init(ComplexTypeNames);
            // Fills OutputLanguages, which ProcessDroppedFiles scans for the language matching a
            // dropped file.
            CodeGenerator.AddOutputLanguages(OutputLanguages);
        }



        public string OutputFolder
        {
            get => fOutputFolder;
            set
            {
                fOutputFolder = value;
                NotifyPropertyChanged(nameof(OutputFolder));
            }
        }

        public string OutputFileName
        {
            get;
            set;
        }

        /// <summary>
        /// Output file name for code generation; set from the selected collection's name or from a
        /// dropped file.
        /// </summary>
        public string GenerateOutputFileName
        {
            get => fCollectionName;
            set
            {
                fCollectionName = value;
                NotifyPropertyChanged(nameof(GenerateOutputFileName));
            }
        }

        public string SelectedOutputLanguage
        {
            get => fSelectedOutputLanguage;
            set
            {
                fSelectedOutputLanguage = value;
                NotifyPropertyChanged(nameof(SelectedOutputLanguage));
            }
        }



        public bool UpdateDataStoreOnTypeChange
        {
            get => fUpdateDataStoreOnTypeChange;
            set
            {
                fUpdateDataStoreOnTypeChange = value;
                NotifyPropertyChanged(nameof(UpdateDataStoreOnTypeChange));
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        

        /// <summary>
        /// The heartbeat is stopped before disconnecting; both calls are skipped when no connection
        /// was made.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            fConnection?.StopHeartbeat();
            fConnection?.Disconnect();
        }

        /// <summary>
        /// Scrolls by the raw wheel delta, upward for a positive delta; marking the event handled
        /// keeps it from reaching inner controls, so only this ScrollViewer scrolls.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scroller = (ScrollViewer)sender;
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Replaces the tree's collections with the names the server reports. Each one starts
        /// unloaded with a single entry named "not loaded yet..", which Load clears on first
        /// expansion. When the name request returns null the list shows one row named "## error on
        /// request" instead.
        /// </summary>
        private void InquireSchemaCollections()
        {
            Schema.Clear();
            var names = SELLEVEX.Schema.InquireSchemaCollectionNames(fConnection);
            if (names != null)
            {
                var schemas = new List<SchemaCollection>();
                foreach (var name in names)
                {
                    var collection = new SchemaCollection(Dispatcher)
                    {
                        Name = name
                    };
                    collection.Children.Add(new SchemaCollectionEntry
                    {
                        Name = "not loaded yet.."
                    });
                    schemas.Add(collection);
                }
                // Collections are gathered first and then added in name order.
                foreach (var schema in schemas.OrderBy(x => x.Name))
                    Schema.Add(schema);
            }
            else
            {
                Schema.Add(new SchemaCollection(Dispatcher)
                {
                    Name = "## error on request"
                });
            }
        }

        /// <summary>
        /// Expanded bubbles up from every TreeViewItem, so OriginalSource names the item actually
        /// expanded; only an unloaded SchemaCollection triggers Load.
        /// </summary>
        private void Tree_SchemaCollection_Expanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TreeViewItem treeViewItem)
            {
                if (treeViewItem.DataContext is SchemaCollection collection && !collection.Loaded)
                {
                    collection.Load(fConnection);
                }
            }
        }

        /// <summary>
        /// Tree item the context menu acts on, set when the menu opens; click handlers test its
        /// type to tell a collection from a field entry.
        /// </summary>
        private object ContextMenu_SchemaCollection_PlacementTarget;

        private void ContextMenu_SchemaCollection_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu contextMenu)
            {
                // always update placementtarget to point to the selected item, regardless contextmenu itself is correctly
                ContextMenu_SchemaCollection_PlacementTarget = Tree.SelectedItem;

                foreach (var subItem in contextMenu.Items)
                {
                    if (subItem is MenuItem menuItem)
                    {
                        // The item is found by its header text, so the enable check depends on
                        // that exact caption, compared ignoring case.
                        if (menuItem.Header is string header && header.Equals("Generate code", StringComparison.OrdinalIgnoreCase))
                        {
                            // disable generate unless a valid output folder and output language
                            menuItem.IsEnabled = SelectedOutputLanguage.Length > 0 && OutputFolder.Length > 0;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Renames one field on the server through RenameSchemaEntry with the entry's current key,
        /// type and options; the local entry object is not changed here, and a false result shows
        /// an error.
        /// </summary>
        private void MenuItem_SchemaCollectionEntry_Rename_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollectionEntry entry)
                {
                    var dialog = new RenameItemDialog(this)
                    {
                        OldName = entry.Name,
                        NewName = entry.Name,
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    if (dialog.ShowDialog() == true)
                    {
                        if (!SELLEVEX.Schema.RenameSchemaEntry(fConnection, entry.Parent.Name, entry.Name, dialog.NewName, entry.Key, entry.Type, entry.Options))
                        {
                            MessageBoxes.ShowMessageBoxError($"Could not rename schema entry from {entry.Name} to {dialog.NewName} in collection {entry.Parent.Name}", "Rename schema entry");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The clicked item carries the change: its Header is the new type name and its Tag the new
        /// wire type as decimal text. An item whose Tag is not a string that parses as uint does
        /// nothing.
        /// </summary>
        private void MenuItem_SchemaCollectionEntry_ChangeType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.Header is string newType)
                {
                    if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollectionEntry entry)
                    {
                        if (menuItem.Tag is string tag && uint.TryParse(tag, out uint newWireType))
                        {
                            // The new key is built from the old key's tag and the wire type from
                            // the menu item.
                            var keyTag = TByteBuffer.KeyToTag(entry.Key);
                            var newKey = TByteBuffer.TagAndWireTypeToKey(keyTag, newWireType);
                            // Migration is offered when the wire type really changes or the old
                            // wire type is 0, and only if IsDataMigrationSupported accepts the old
                            // and new type names.
                            var fieldOnlyChangeType = TByteBuffer.KeyToWireType(entry.Key) != TByteBuffer.KeyToWireType(newKey) || TByteBuffer.KeyToWireType(entry.Key) == 0;
                            var isDataMigrationSupported = SELLEVEX.Schema.IsDataMigrationSupported(entry.Type, newType);

                            var dialog = new ConfirmSchemaEntryTypeChange
                            {
                                Owner = this,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,

                                SchemaName = entry.Parent.Name,
                                SchemaEntryName = entry.Name,

                                OldType = entry.Type,
                                NewType = newType,

                                OldKeyTagWireType = $"{entry.Key} / {entry.Key >> 3} / {TByteBuffer.WireTypeToStr(entry.Key & 7)} ({entry.Key & 7})",
                                NewKeyTagWireType = $"{newKey} / {newKey >> 3} / {TByteBuffer.WireTypeToStr(newKey & 7)} ({newKey & 7})",

                                MigrateStoreData = fieldOnlyChangeType && isDataMigrationSupported && UpdateDataStoreOnTypeChange,
                                MigrateStoreDataEnabled = fieldOnlyChangeType && isDataMigrationSupported
                            };
                            if (dialog.ShowDialog() == true)
                            {
                                // The checkbox becomes the remembered default only when it was
                                // enabled, so a disabled box leaves the earlier choice in place.
                                if (dialog.MigrateStoreDataEnabled)
                                    UpdateDataStoreOnTypeChange = dialog.MigrateStoreData;

                                // Each of the three listed results shows its own message; the tree
                                // is not reloaded here.
                                switch (SELLEVEX.Schema.ChangeSchemaEntryType(fConnection, entry.Parent.Name, entry.Key, entry.Type, entry.Name, newKey, newType, entry.Options, dialog.MigrateStoreData))
                                {
                                    case SELLEVEX.Schema.ChangeSchemaEntryTypeEnum.CSET_OK:
                                        MessageBoxes.ShowMessageBoxInfo($"Changed schema entry type {entry.Type} to {newType} in collection {entry.Parent.Name}.", "Change schema entry type");
                                        break;
                                    case SELLEVEX.Schema.ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_MIGRATE_DATA:
                                        MessageBoxes.ShowMessageBoxError($"Changed schema entry type {entry.Type} to {newType} in collection {entry.Parent.Name} but could NOT migrate data.", "Change schema entry type");
                                        break;
                                    case SELLEVEX.Schema.ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_CHANGE_SCHEMA_ENTRY:
                                        MessageBoxes.ShowMessageBoxError($"Could not change schema entry type {entry.Type} to {newType} in collection {entry.Parent.Name}", "Change schema entry type");
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes the field by name on the server; a false result
        /// shows an error and the local tree is left as it is.
        /// </summary>
        private void MenuItem_SchemaCollectionEntry_Remove_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollectionEntry entry)
                {
                    if (MessageBoxes.ShowMessageBoxConfirm($"Remove schema entry {entry.Name} from {entry.Parent.Name}", "Remove schema entry"))
                    {
                        if (!SELLEVEX.Schema.RemoveSchemaEntry(fConnection, entry.Parent.Name, entry.Name))
                        {
                            MessageBoxes.ShowMessageBoxError($"Could not removed schema entry {entry.Name} from {entry.Parent.Name}", "Removed schema entry");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a collection on the server by sending an entry event with no payload, then
        /// inserts a loaded, empty SchemaCollection into Schema without inquiring again. The
        /// response and return code are not inspected.
        /// </summary>
        private void MenuItem_SchemaCollection_Add_Click(object sender, RoutedEventArgs e)
        {
            // contextmenu placement target invalid here, so regardless selection always add a new collection
            var dialog = new AddCollectionDialog(this)
            {
                CollectionName = ""
            };
            if (dialog.ShowDialog() == true)
            {
                // create the schema by sending the add schema entry event
                var response = SELLEVEX.Schema.SchemaEntryEvent(fConnection, dialog.CollectionName).Request(null, out var rc);
                // add to list in the order, do not need to inquire it
                var collection = new SchemaCollection(Dispatcher)
                {
                    Name = dialog.CollectionName,
                    Loaded = true
                };
                collection.Link(fConnection);
                // Inserts before the first name that compares greater ignoring case, keeping the
                // list ordered; adding "beta" to [Alpha, Gamma] puts it at index 1. If no name is
                // greater it is appended.
                for (int i = 0; i < Schema.Count; i++)
                {
                    if (String.Compare(collection.Name, Schema[i].Name, true) < 0)
                    {
                        Schema.Insert(i, collection);
                        return;
                    }
                }
                Schema.Add(collection);
            }
        }

        private void MenuItem_SchemaCollection_Double2Single_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    // Converts every "double" field of this collection to "single", passing 1 and
                    // 5 as source and destination wire types, without migrating stored data.
                    ConvertSchemFieldTypes(collection, "double", 1, "single", 5, false);
                }
            }
        }

        private void MenuItem_SchemaCollection_Single2Double_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    // Reverse of the conversion above, with the wire types swapped.
                    ConvertSchemFieldTypes(collection, "single", 5, "double", 1, false);
                }
            }
        }
     
        /// <summary>
        /// Reloads the collection first so the count and conversion use the server's current
        /// fields. Fields match on type name ignoring case; the user confirms once for all matches,
        /// and each match is retyped with ChangeSchemaEntryType, any result other than CSET_OK
        /// counting as a fail. With no matches only an info message is shown.
        /// </summary>
        private void ConvertSchemFieldTypes(SchemaCollection aSchemaCollection, string aSrcFieldType, uint aSrcFieldWireType, string aDstcFieldType, uint aDstFieldWireType, bool aMigrateData)
        {
            aSchemaCollection.Load(fConnection);

            var cnt = 0;
            foreach (var child in aSchemaCollection.Children)
            {
                if (child.Type.Equals(aSrcFieldType, StringComparison.OrdinalIgnoreCase))
                    cnt++;
            }
            if (cnt > 0)
            {
                if (MessageBoxes.ShowMessageBoxConfirm($"Convert {cnt} {aSrcFieldType} fields to {aDstcFieldType} in schema {aSchemaCollection.Name}", "Schema field type conversion"))
                {
                    var fails = 0;
                    foreach (var child in aSchemaCollection.Children)
                    {
                        if (child.Type.Equals(aSrcFieldType, StringComparison.OrdinalIgnoreCase))
                        {
                            // The new key clears the low three bits of the old key and puts in the
                            // destination wire type: key 13 with destination 1 gives (13 &
                            // 0xfffffff8) | 1 = 8 | 1 = 9.
                            if (SELLEVEX.Schema.ChangeSchemaEntryType(fConnection, aSchemaCollection.Name, child.Key, child.Type, child.Name, (child.Key & 0xfffffff8) | aDstFieldWireType, aDstcFieldType, child.Options, aMigrateData) != SELLEVEX.Schema.ChangeSchemaEntryTypeEnum.CSET_OK)
                                fails++;
                        }
                    }
                    // The summary sets fails against the count taken before the loop.
                    if (fails == 0)
                        MessageBoxes.ShowMessageBoxOK("Converted all "+aSrcFieldType+" fields to "+aDstcFieldType, "Schema field type conversion");
                    else
                        MessageBoxes.ShowMessageBoxError($"Could not convert {fails} of {cnt} fields from {aSrcFieldType} to {aDstcFieldType}", "Schema field type conversion");
                }
            }
            else
            {
                MessageBoxes.ShowMessageBoxInfo($"No fields of type {aSrcFieldType} found in {aSchemaCollection.Name} to convert...", "Schema field type conversion");
            }
        }

        /// <summary>
        /// Registers one new field in the collection with the dialog's name, type, options and
        /// preferred key; the dialog starts on "double" and also lists ComplexTypeNames. The local
        /// tree is not refreshed here.
        /// </summary>
        private void MenuItem_SchemaCollectionEntry_Add_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    var dialog = new AddCollectionEntryDialog(this)
                    {
                        FieldName = "",
                        FieldType = "double"
                    };
                    dialog.FieldTypes.AddRange(ComplexTypeNames);
                    if (dialog.ShowDialog() == true)
                    {
                        SELLEVEX.Schema.RegisterSchemaEntry(fConnection, collection.Name, dialog.FieldName, dialog.FieldType, dialog.FieldOptions, dialog.FieldPreferredKey);
                    }
                }
            }
        }

        private void MenuItem_SchemaCollection_Rename_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    var dialog = new RenameItemDialog(this)
                    {
                        OldName = collection.Name,
                        NewName = collection.Name,
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    if (dialog.ShowDialog() == true)
                    {
                        if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection)
                        {
                            // Only RSC_OK changes the local name; the other three results name the
                            // step that failed and the collection keeps its old name in the tree.
                            switch (SELLEVEX.Schema.RenameSchemaCollection(fConnection, dialog.OldName, dialog.NewName))
                            {
                                case SELLEVEX.Schema.RenameSchemaCollectionEnum.RSC_OK:
                                    collection.Name = dialog.NewName;
                                    break;
                                case SELLEVEX.Schema.RenameSchemaCollectionEnum.RSC_COULD_NOT_READ_SOURCE_SCHEMA:
                                    MessageBoxes.ShowMessageBoxError($"Could not read schema entries from {collection.Name}", "Rename schema collection");
                                    break;
                                case SELLEVEX.Schema.RenameSchemaCollectionEnum.RSC_COULD_NOT_COPY_SCHEMA:
                                    MessageBoxes.ShowMessageBoxError($"Could not copy schema entries from {collection.Name} to {dialog.NewName}", "Rename schema collection");
                                    break;
                                case SELLEVEX.Schema.RenameSchemaCollectionEnum.RSC_COULD_NOT_REMOVE_SOURCE_SCHEMA:
                                    MessageBoxes.ShowMessageBoxError($"Could not remove old schema {collection.Name}", "Rename schema collection");
                                    break;
                            }
                        }
                    }
                }
            }
        }

        private void MenuItem_SchemaCollection_Remove_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    if (MessageBoxes.ShowMessageBoxConfirm($"Remove schema collection {collection.Name}", "Remove schema collection"))
                    {
                        // The tree item is removed only after the server reports success.
                        if (SELLEVEX.Schema.RemoveSchemaCollection(fConnection, collection.Name))
                        {
                            Schema.Remove(collection);
                        }
                        else
                        {
                            MessageBoxes.ShowMessageBoxError($"Could not removed schema collection {collection.Name}", "Remove schema collection");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Select all, inverse and none load an unloaded collection first so the check states land
        /// on the server's fields.
        /// </summary>
        private void MenuItem_SchemaCollection_SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    if (!collection.Loaded)
                        collection.Load(fConnection);
                    foreach (var child in collection.Children)
                        child.Check = true;
                }
            }
        }

        private void MenuItem_SchemaCollection_SelectInverse_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    if (!collection.Loaded)
                        collection.Load(fConnection);
                    // Inverse turns true into false and false into true; an unset (null) state
                    // becomes false, because !null is null and ?? then gives false.
                    foreach (var child in collection.Children)
                        child.Check = !child.Check ?? false;
                }
            }
        }

        private void MenuItem_SchemaCollection_SelectNone_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    if (!collection.Loaded)
                        collection.Load(fConnection);
                    foreach (var child in collection.Children)
                        child.Check = false;
                }
            }
        }

        private void MenuItem_SchemaCollection_ExportToClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is MenuItem)
            {
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    if (!collection.Loaded)
                        collection.Load(fConnection);

                    // Copies the JSON2 form, indented, to the clipboard; the import handler reads
                    // the same shape.
                    System.Windows.Clipboard.SetText(collection.JSON2.ToString(Newtonsoft.Json.Formatting.Indented));
                }
            }
        }

        /// <summary>
        /// Reads a JSON2-shaped object from the clipboard and registers each of its fields on the
        /// server, first creating the collection when no listed collection has that name ignoring
        /// case. Any exception, such as text that is not JSON or an object without name or fields,
        /// ends the import with one error message; fields registered before it stay registered.
        /// </summary>
        private void MenuItem_SchemaCollection_ImportFromClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var schemas = JObject.Parse(System.Windows.Clipboard.GetText());
                var collectionName = schemas["name"].ToString();

                // find the collection if exists, create if not
                SchemaCollection collection = null;
                for (var i = 0; i < Schema.Count; i++)
                {
                    if (collectionName.Equals(Schema[i].Name, StringComparison.OrdinalIgnoreCase))
                    {
                        collection = Schema[i];
                        break;
                    }
                }
                // Same creation and ordered insertion as the Add collection handler.
                if (collection == null)
                {
                    // create the schema by sending the add schema entry event
                    var response = SELLEVEX.Schema.SchemaEntryEvent(fConnection, collectionName).Request(null, out var rc);
                    // add to list in the order, do not need to inquire it
                    collection = new SchemaCollection(Dispatcher)
                    {
                        Name = collectionName,
                        Loaded = true
                    };
                    collection.Link(fConnection);

                    var wasInserted = false;
                    for (int i = 0; i < Schema.Count; i++)
                    {
                        if (String.Compare(collection.Name, Schema[i].Name, true) < 0)
                        {
                            Schema.Insert(i, collection);
                            wasInserted = true;
                            break;
                        }
                    }
                    if (!wasInserted)
                        Schema.Add(collection);
                }

                // just copy/paste and then step in complex..
                foreach (var child in schemas["fields"])
                {
                    // Items of "fields" that are not objects are skipped.
                    var childJO = child as JObject;
                    if (childJO != null)
                    {
                        var childName = childJO["name"].ToString();
                        var childKey = (uint)childJO["key"];
                        var childType = childJO["type"].ToString();
                        var childOptions = childJO["options"].ToString();

                        // The key's low three bits are dropped and the remaining tag is passed as
                        // the preferred key: a stored key of 13 passes 1.
                        SELLEVEX.Schema.RegisterSchemaEntry(fConnection, collectionName, childName, childType, childOptions, childKey >> 3);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxes.ShowMessageBoxError($"Cannot import schema from clipboard: {ex.Message}", "Exception importing schema");
            }
        }

        /// <summary>
        /// Handles two cases by sender. From a MenuItem it uses the context menu target and, when
        /// OutputFolder is empty, the item's Tag as folder; otherwise it uses the tree selection.
        /// Both build a map of field name to check state, add cached extra fields, create the
        /// folder and call CodeGenerator.GenerateCode.
        /// </summary>
        private void MenuItem_SchemaCollection_GenerateCode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem source)
            {
                // generate from click on output folder button
                if (ContextMenu_SchemaCollection_PlacementTarget is SchemaCollection collection)
                {
                    var fieldSettings = new Dictionary<string, int>();
                    foreach (var child in collection.Children)
                    {
                        // Dictionary.Add throws when a field name repeats.
                        fieldSettings.Add(child.Name, GetFieldCheckState(collection, child));
                    }
                    if (collection.CachedFieldStates != null)
                    {
                        AddExtraFields(collection.CachedFieldStates, fieldSettings);
                    }

                    var outputLanguage = SelectedOutputLanguage;
                    var outputFolder = OutputFolder.Length > 0 ? OutputFolder : source.Tag as string;
                    // CreateDirectory does nothing for a folder that exists; an empty folder skips
                    // creation and is passed on as is.
                    if (outputFolder.Length > 0)
                        Directory.CreateDirectory(outputFolder);
                    CodeGenerator.GenerateCode(fConnection, collection.Name, outputLanguage, outputFolder, fieldSettings, null, GenerateOutputFileName);
                }
            }
            // generate from collection in list but with selected output language/folder
            else
            {
                var collectionObject = Tree.SelectedValue;
                // A selected field resolves to its parent collection; anything else leaves
                // collection null and shows a warning.
                var collection = collectionObject as SchemaCollection ?? (collectionObject as SchemaCollectionEntry)?.Parent;
                if (collection != null)
                {
                    var fieldSettings = new Dictionary<string, int>();
                    foreach (var child in collection.Children)
                    {
                        // Each field is added inside its own try, so a repeated name shows one
                        // message and the remaining fields are still added.
                        try
                        {
                            fieldSettings.Add(child.Name, GetFieldCheckState(collection, child));
                        }
                        catch (Exception ex)
                        {
                            MessageBoxes.ShowMessageBoxError($"Cannot add field {child.Name}: {ex.Message}", "Exception adding field");
                        }
                    }
                    if (collection.CachedFieldStates != null)
                    {
                        AddExtraFields(collection.CachedFieldStates, fieldSettings);
                    }

                    var outputLanguage = SelectedOutputLanguage;
                    var outputFolder = OutputFolder;
                    if (outputFolder.Length > 0)
                        Directory.CreateDirectory(outputFolder);
                    CodeGenerator.GenerateCode(fConnection, collection.Name, outputLanguage, outputFolder, fieldSettings, null, GenerateOutputFileName);
                }
                else
                    MessageBoxes.ShowMessageBoxWarning("No schema collection selected to generate code for", "No schema selected");
            }
        }

        /// <summary>
        /// Scans stored data for a record that uses this field's key. For each bin of a TWDData
        /// named "data" it inquires the bin's collection states, opens each collection whose schema
        /// name matches, and reads the inquire reply as key/value pairs until a key equals the
        /// field's key. The message names the first bin and collection found; Cleanup runs in
        /// finally even when a request throws.
        /// </summary>
        private void MenuItem_SchemaCollectionEntry_IsUsed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem senderItem)
            {
                if (senderItem.DataContext is SchemaCollectionEntry entry)
                {
                    // The schema name is upper-cased before the == comparison below, which is
                    // case-sensitive.
                    var schemaName = entry.Parent.Name.ToUpper();
                    var schemaKey = entry.Key;
                    var isUsed = false;
                    var usedInBin = "";
                    var usedInCollection = "";

                    var data = new TWDData(fConnection, "data");
                    try
                    {
                        foreach (var binName in data.BinStates.Keys)
                        {
                            var bin = data.GetBin(binName, true);
                            bin.InquireStates();
                            foreach (var collectionName in bin.CollectionStates.Keys)
                            {
                                var cSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(collectionName, true);

                                if (cSchemaName == schemaName)
                                {
                                    // Open is requested on the bin's event entry before the
                                    // collection's inquire request is sent.
                                    bin.EventEntry.Request(IMB5ProtocolWorld.Open(collectionName), out int rc);
                                    // add eventname collection to inquire at right level of IMBw
                                    var entries = fConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(bin.EventEntry.EventName, collectionName)).Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out rc);
                                    // A nonzero return code skips the collection.
                                    if (rc == 0)
                                    {
                                        foreach (var chunk in entries.Buffers)
                                        {
                                            var bb = new TByteBuffer(chunk);
                                            while (bb.Remaining > 0)
                                            {
                                                // Each pair starts with a uint32 key; for a key that
                                                // does not match, its value is skipped using that
                                                // key.
                                                var key = bb.BB_read_uint32();
                                                if (key == schemaKey)
                                                {
                                                    isUsed = true;
                                                    usedInBin = binName;
                                                    usedInCollection = collectionName;
                                                    break;
                                                }
                                                else
                                                {
                                                    bb.BB_read_skip(key);
                                                }
                                            }
                                            // isUsed is checked after each loop level so the first
                                            // hit leaves all four loops.
                                            if (isUsed)
                                                break;
                                        }
                                    }
                                }
                                if (isUsed)
                                    break;
                            }
                            if (isUsed)
                                break;
                        }

                        if (isUsed)
                            MessageBoxes.ShowMessageBoxInfo($"field {entry.Name} with key {entry.Key} IS used with collection {usedInBin}.{usedInCollection} based on schema {schemaName}", "Scan usage of field key");
                        else
                            MessageBoxes.ShowMessageBoxInfo($"field {entry.Name} with key {entry.Key} is not used with collections based on schema {schemaName}", "Scan usage of field key");
                    }
                    finally
                    {
                        data.Cleanup();
                    }
                }
            }
        }

        /// <summary>
        /// Gives the code-generation state of one field. A cleared check (false) gives 0. A checked
        /// or unset field takes the first positive cached state whose name matches ignoring case;
        /// without one, checked gives 1 and unset gives -1. Example: Check true and
        /// CachedFieldStates {"Speed": 1001} give 1001 for field "speed".
        /// </summary>
        private static int GetFieldCheckState(SchemaCollection aCollection, SchemaCollectionEntry aEntry)
        {
            if (!aEntry.Check.HasValue || aEntry.Check.Value)
            {
                if (aCollection.CachedFieldStates != null)
                {
                    foreach (var pair in aCollection.CachedFieldStates)
                    {
                        if (pair.Value > 0 && pair.Key.Equals(aEntry.Name, StringComparison.OrdinalIgnoreCase))
                            return pair.Value;
                    }
                }
                return aEntry.Check.HasValue ? 1 : -1;
            }
            return 0;
        }


        /// <summary>
        /// Copies cached fields with a state of 1000 or more that the schema map lacks; smaller
        /// states and names already present are ignored. Example: cached {"X": 1000, "Y": 1} adds
        /// only X.
        /// </summary>
        private static void AddExtraFields(Dictionary<string, int> aCachedFieldStates, Dictionary<string, int> aFieldSelection)
        {
            // add cached fields not present in the schema, but always ordered on first position
            foreach (var field in aCachedFieldStates)
            {
                // not very elegant, as we need the missing  fields field types from the collection we mixed this in with. Nonetheless do it
                if (field.Value >= 1000 && !aFieldSelection.ContainsKey(field.Key))
                {
                    aFieldSelection[field.Key] = field.Value;
                }
            }
        }

        /// <summary>
        /// Drops any previous connection, blurs the window and queues the connect at
        /// ApplicationIdle priority, so the blur is rendered before the connect runs on the UI
        /// thread. On success the heartbeat starts, tree and buttons are enabled, collections are
        /// listed and the URI and its history are saved; on failure the controls are disabled and
        /// nothing is saved. The blur is removed in both cases.
        /// </summary>
        private void Connect_OnConnect(object aSender, UserControlConnection.ConnectURIEventArgs e)
        {
            fConnection?.StopHeartbeat();
            fConnection?.Disconnect();

            this.Effect = new BlurEffect { Radius = 3 };
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                fConnection = UserControlConnection.ConnectToIMBOnURI(e.URI, "schema editor", V.VERSION, "world");
                if (fConnection?.Connect() ?? false)
                {
                    fConnection.StartHeartbeat();

                    if (aSender is UserControlConnection connect)
                        connect.ConnectCaption = "Reconnect";
                    this.Tree.IsEnabled = true;
                    this.ExportBtn.IsEnabled = true;
                    this.CompareBtn.IsEnabled = true;
                    this.ComparePlusKeyBtn.IsEnabled = true;
                    this.CleanupBtn.IsEnabled = true;

                    InquireSchemaCollections();

                    Properties.Settings.Default.Remote = e.URI;
                    Properties.Settings.Default.RemoteHistory = e.URIHistory;
                    Properties.Settings.Default.Save();
                }
                else
                {
                    if (aSender is UserControlConnection connect)
                        connect.ConnectCaption = "Connect";
                    this.Tree.IsEnabled = false;
                    this.ExportBtn.IsEnabled = false;
                    this.CompareBtn.IsEnabled = false;
                    this.ComparePlusKeyBtn.IsEnabled = false;
                    this.CleanupBtn.IsEnabled = false;
                }
                this.Effect = null;
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Ordinary file drops are handled first; the two project item formats are read through
        /// VisualStudioDataObject and turned into file paths. Both go to ProcessDroppedFiles.
        /// </summary>
        private void Tree_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Note that you can have more than one file.
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                ProcessDroppedFiles(files);
                return;
            }
            if (e.Data.GetDataPresent("CF_VSREFPROJECTITEMS") || e.Data.GetDataPresent("CF_VSSTGPROJECTITEMS"))
            {
                var vsDataObject = new VisualStudioDataObject(e.Data);
                var files = vsDataObject.FileList.Select(fo => fo.FilePath).ToArray();
                ProcessDroppedFiles(files);
            }
        }

        /// <summary>
        /// Uses a dropped source file to set up code generation: its folder becomes OutputFolder, a
        /// matching output language is selected and parses the file's field states, and the
        /// matching collection is selected, expanded and has its field checks set from those
        /// states.
        /// </summary>
        private void ProcessDroppedFiles(string[] aDroppedFileNames)
        {
            if (aDroppedFileNames.Length == 0)
            {
                return;
            }

            // With several files only the first is used, after a notice.
            if (aDroppedFileNames.Length > 1)
            {
                System.Windows.MessageBox.Show(this, "Drop only 1 file at a time..\nUsing only first file");
            }
    
            OutputFolder = Path.GetDirectoryName(aDroppedFileNames[0]);

            Dictionary<string, int> fieldsAndStates = null;
            // Defaults used when no language matches: for "Shape.Part.cs" the collection name is
            // "Shape" and the output file name "Shape.Part".
            var schemaCollectionName = Path.GetFileNameWithoutExtension(aDroppedFileNames[0]).Split('.')[0];
            var outputFileName = Path.GetFileNameWithoutExtension(aDroppedFileNames[0]);

            // parse and ignore any hashes/keys for now
            SelectedOutputLanguage = "";
            // Every language is tested and later matches overwrite earlier ones, so the last match
            // wins; with no match the language stays empty and fieldsAndStates null.
            foreach (var codeLang in OutputLanguages)
            {
                if (codeLang.Matches(aDroppedFileNames[0]))
                {
                    SelectedOutputLanguage = codeLang.Value;
                    fieldsAndStates = codeLang.ParseFields(aDroppedFileNames[0]);
                    schemaCollectionName = codeLang.SchemaNameFromFileName(aDroppedFileNames[0]);
                    outputFileName = codeLang.GenerateOutputFileNameFromFileName(aDroppedFileNames[0]);
                }
            }

            // find collection in schema, mark as selected, expand, apply fields and state from list
            foreach (var collection in Schema)
            {
                if (schemaCollectionName.Equals(collection.Name, StringComparison.OrdinalIgnoreCase))
                {
                    collection.IsSelected = true;
                    collection.IsExpanded = true;
                    // Stored even when null, replacing earlier cached states; GetFieldCheckState
                    // and AddExtraFields read it during generation.
                    collection.CachedFieldStates = fieldsAndStates;
                    foreach (var child in collection.Children)
                    {
                        // Fields absent from the parsed list stay null (unset); matched ones
                        // become true for a positive state and false otherwise, and take the
                        // file's spelling of the name, so "speed" in the file renames local field
                        // "Speed" to "speed".
                        child.Check = null;
                        if (fieldsAndStates != null)
                        {
                            foreach (var field in fieldsAndStates)
                            {
                                if (child.Name.Equals(field.Key, StringComparison.OrdinalIgnoreCase))
                                {
                                    child.Name = field.Key;
                                    child.Check = field.Value > 0;
                                    break;
                                }
                            }
                        }
                    }
                    break;
                }
            }
            
            GenerateOutputFileName = outputFileName;
        }

        /// <summary>
        /// Only an OK result with a non-blank path changes OutputFolder and saves it in settings.
        /// </summary>
        private void OutputFolder_button_click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.SelectedPath = OutputFolder;
                var result = folderBrowserDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
                {
                    OutputFolder = folderBrowserDialog.SelectedPath;
                    Properties.Settings.Default.OutputFolder = OutputFolder;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Writes every collection to a JSON file as name -&gt; JSONChildren in name order, loading
        /// any collection not loaded yet; Compare reads this format. With an empty list it warns
        /// and writes nothing.
        /// </summary>
        private void Button_Export_Click(object sender, RoutedEventArgs e)
        {
            if (Schema.Count > 0)
            {
                using (var saveFileDialog = new SaveFileDialog() { DefaultExt = ".json", OverwritePrompt = true })
                {
                    if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        var schemas = new JObject();
                        foreach (var collection in Schema.OrderBy(s=>s.Name))
                        {
                            if (!collection.Loaded)
                            {
                                collection.Load(fConnection);
                            }
                            schemas.Add(collection.Name, collection.JSONChildren);
                        }

                        File.WriteAllText(saveFileDialog.FileName, schemas.ToString());
                    }
                }
            }
            else
            {
                System.Windows.MessageBox.Show(this, "No schemas to export!", "No schemas", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Button_Compare_Click(object sender, RoutedEventArgs e)
        {
            Compare(false);
        }

        private void Button_Compare_PlusKey_Click(object sender, RoutedEventArgs e)
        {
            Compare(true);
        }

        /// <summary>
        /// Runs only while connected. Reads an exported JSON file and lists differences with the
        /// server: changed, added and removed fields of matching collections, collections only in
        /// the file as new schemas, and collections only on the server as removed. aIncludingKeys
        /// lets a key difference alone count as a change. The selected changes are counted and then
        /// applied on a background task.
        /// </summary>
        private void Compare(bool aIncludingKeys)
        {
            if (fConnection?.Connected ?? false)
            {
                using (var openFileDialog = new OpenFileDialog()
                {
                    DefaultExt = ".json",
                    CheckFileExists = true,
                    CheckPathExists = true
                })
                {
                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        var schemasOther = JObject.Parse(File.ReadAllText(openFileDialog.FileName));

                        // check all collections in the open file
                        // for each collection compare with the corresponding collection in the current connection
                        // upon differences add them as a change

                        var schemaSelectionDialog = new CompareSchemaWindow()
                        {
                            Owner = this,
                            Title = "Compare current with schema export from [" + openFileDialog.FileName + "]",
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            MigrateStoreData = UpdateDataStoreOnTypeChange
                        };
                        foreach (var complexOther in schemasOther)
                        {
                            // found starts true and is cleared when a current collection has the
                            // same name ignoring case; if it stays true the file's collection is
                            // listed as a new schema with its whole JSON.
                            var found = true;
                            foreach (var complex in Schema)
                            {
                                if (complexOther.Key.Equals(complex.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    found = false; // we will either add to the changes list an error status, or loop through it's children to find differences
                                    if (!complex.Loaded)
                                    {
                                        complex.Load(fConnection);
                                    }

                                    // check entry per entry
                                    foreach (var fieldOtherJT in complexOther.Value)
                                    {
                                        // find same name field in current
                                        if (fieldOtherJT is JProperty fieldOther)
                                        {
                                            // find the the field in current schema
                                            SchemaCollectionEntry field = null;
                                            // Fields are matched by name ignoring case.
                                            foreach (var f in complex.Children)
                                            {
                                                if (fieldOther.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    field = f;
                                                    break;
                                                }
                                            }

                                            var fieldOtherJTKey = fieldOther.Value["Key"];
                                            // A JSON null key becomes a null uint?.
                                            var fieldOtherKey = fieldOtherJTKey.Type != JTokenType.Null ? (uint?)fieldOtherJTKey : null;
                                            var fieldOtherType = (string)fieldOther.Value["Type"];
                                            var fieldOtherOptions = (string)fieldOther.Value["Options"];

                                            if (field != null)
                                            {
                                                // if key is unknown for the field, then set it to the key from the schema (which may be zero..)
                                                if (!fieldOtherKey.HasValue || fieldOtherKey == 0)
                                                {
                                                    // reset the wiretype to the default for the type (if the type is one of the standard ones, otherwise keep as is
                                                    fieldOtherKey = SELLEVEX.Schema.ResetWireTypeOfKeyOnWorldType(field.Key, fieldOtherType);
                                                }

                                                var keyDiffers = fieldOtherKey != field.Key;
                                                var typeDiffers = !fieldOtherType.Equals(field.Type, StringComparison.OrdinalIgnoreCase);
                                                // Type names compare ignoring case but options
                                                // compare exactly, so options differing only in case
                                                // count as a change.
                                                var optsDiffer = fieldOtherOptions != field.Options;
                                                // With aIncludingKeys false a key-only difference is
                                                // not listed, yet keyDiffers still sets NewKey on a
                                                // change listed for type or options.
                                                if (typeDiffers || optsDiffer || (aIncludingKeys && keyDiffers))
                                                {
                                                    var isDataMigrationSupported = SELLEVEX.Schema.IsDataMigrationSupported(field.Type, fieldOtherType);
                                                    schemaSelectionDialog.SchemaChanges.Add(new CompareSchemaEntry
                                                    {
                                                        Schema = complex.Name,
                                                        Field = field.Name,
                                                        Key = field.Key.ToString(),
                                                        Type = field.Type,
                                                        Options = field.Options,
                                                        Change = "changed" + (typeDiffers ? ", type -> " + fieldOtherType : "") + (optsDiffer ? ", options -> " + fieldOtherOptions : "") + (keyDiffers ? $", key -> {fieldOtherKey}" : ""),
                                                        ChangeColor = CompareSchemaEntry.Changed,
                                                        NewKey = keyDiffers ? fieldOtherKey : null,
                                                        NewType = typeDiffers ? fieldOtherType : null,
                                                        NewOptions = optsDiffer ? fieldOtherOptions : null,
                                                        MigrateStoreData = typeDiffers ? (isDataMigrationSupported ? "supported" : "NOT supported") : "not needed",
                                                        MigrateStoreDataColor = typeDiffers ? (isDataMigrationSupported ? CompareSchemaEntry.Supported : CompareSchemaEntry.Unsupported) : CompareSchemaEntry.NotNeeded,
                                                        MigrateStoreDataSupported = typeDiffers ? isDataMigrationSupported : null as bool?
                                                    });
                                                }
                                            }
                                            else
                                            {
                                                // Field only in the file: listed as an added entry
                                                // with the file's key, type and options; the key may
                                                // be null.
                                                schemaSelectionDialog.SchemaChanges.Add(new CompareSchemaEntry
                                                {
                                                    Schema = complex.Name,
                                                    Field = fieldOther.Name,
                                                    Key = fieldOtherKey.ToString(),
                                                    Type = fieldOtherType,
                                                    Options = fieldOtherOptions,
                                                    Change = "added schema entry",
                                                    ChangeColor = CompareSchemaEntry.Added,
                                                    NewSchemaEntry = true,
                                                    NewKey = fieldOtherKey,
                                                    NewType = fieldOtherType,
                                                    NewOptions = fieldOtherOptions
                                                });
                                            }
                                        }
                                    }
                                    // check for removed fields
                                    foreach (var field in complex.Children)
                                    {
                                        // found2 stays true when no property of the file's
                                        // collection has this field's name; such fields are listed
                                        // for removal.
                                        var found2 = true;
                                        foreach (var fieldOther in complexOther.Value)
                                        {
                                            if (fieldOther is JProperty fieldOtherJP && fieldOtherJP.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))
                                            {
                                                found2 = false;
                                                break;
                                            }
                                        }

                                        if (found2)
                                        {
                                            schemaSelectionDialog.SchemaChanges.Add(new CompareSchemaEntry
                                            {
                                                Schema = complex.Name,
                                                Field = field.Name,
                                                Change = "remove schema entry",
                                                ChangeColor = CompareSchemaEntry.Removed,
                                                RemoveSchemaEntry = true
                                            });
                                        }
                                    }
                                    break;
                                }
                            }

                            if (found)
                            {
                                schemaSelectionDialog.SchemaChanges.Add(new CompareSchemaEntry
                                {
                                    Schema = complexOther.Key,
                                    Change = "new schema",
                                    ChangeColor = CompareSchemaEntry.Added,
                                    NewSchemaJSON = complexOther.Value
                                });
                            }
                        }
                        // check for removed schema's
                        foreach (var complex in Schema)
                        {
                            // Collections on the server that the file lacks are listed for
                            // removal.
                            var found = true;
                            foreach (var complexOther in schemasOther)
                            {
                                if (complexOther.Key.Equals(complex.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    found = false;
                                    break;
                                }
                            }
                            if (found)
                            {
                                schemaSelectionDialog.SchemaChanges.Add(new CompareSchemaEntry 
                                { 
                                    Schema = complex.Name, 
                                    Change = "remove schema",
                                    ChangeColor = CompareSchemaEntry.Removed, 
                                    RemoveSchema = true 
                                });
                            }
                        }

                        // let the user select the changes to apply, then on [ok] apply all desired changes
                        if (schemaSelectionDialog.ShowDialog() == true)
                        {
                            // The compare dialog's migration choice becomes the remembered
                            // default.
                            UpdateDataStoreOnTypeChange = schemaSelectionDialog.MigrateStoreData;

                            // check if the import needs to continue, and if so the statistics
                            var newSchemas = 0;
                            var newSchemaEntries = 0;
                            var changedSchemaEntries = 0;
                            var changedSchemaEntriesKeys = 0;
                            var changedSchemaEntriesTypes = 0;
                            var changedSchemaEntriesOptions = 0;
                            var removeSchemas = 0;
                            var removeSchemaEntries = 0;
                            var total = 0;
                            // Counts selected changes by kind with the same order of tests as
                            // ApplySchemaUpdatesFromCompare, so each change lands in one kind; a
                            // field change can raise up to three of the key, type and options
                            // counters.
                            foreach (var schema in schemaSelectionDialog.SchemaChanges)
                            {
                                if (schema.Selected)
                                {
                                    if (schema.NewSchemaJSON != null)
                                    {
                                        newSchemas++;
                                    }
                                    else if (schema.NewSchemaEntry)
                                    {
                                        newSchemaEntries++;
                                    }
                                    else if (schema.RemoveSchemaEntry)
                                    {
                                        removeSchemaEntries++;
                                    }
                                    else if (schema.RemoveSchema)
                                    {
                                        removeSchemas++;
                                    }
                                    else
                                    {
                                        changedSchemaEntries++;
                                        if (schema.NewKey.HasValue)
                                            changedSchemaEntriesKeys++;
                                        if (schema.NewType != null)
                                            changedSchemaEntriesTypes++;
                                        if (schema.NewOptions != null)
                                            changedSchemaEntriesOptions++;
                                    }
                                    total++;
                                }
                            }
                            if (total > 0) // only continue if there are changes to apply, here..
                            {
                                var applyDialog = new ApplySchemaChangesWindow
                                {
                                    Owner = this,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    NewSchemas = newSchemas,
                                    NewSchemaEntries = newSchemaEntries,
                                    ChangedSchemaEntries = changedSchemaEntries,
                                    ChangedSchemaEntriesKeys = changedSchemaEntriesKeys,
                                    ChangedSchemaEntriesTypes = changedSchemaEntriesTypes,
                                    ChangedSchemaEntriesOptions = changedSchemaEntriesOptions,
                                    RemoveSchemas = removeSchemas,
                                    RemoveSchemaEntries = removeSchemaEntries
                                };
                                // Before starting, Cancel just closes the dialog. OnStart runs the
                                // apply on a pool task and switches Cancel to setting Cancelled,
                                // which the apply loop checks before each change; the apply
                                // switches it back to closing when done.
                                applyDialog.OnCancel = () => { applyDialog.Close(); };
                                applyDialog.OnStart = () => 
                                {
                                    System.Threading.Tasks.Task.Run(()=>
                                    {
                                        applyDialog.OnCancel = () => { applyDialog.Cancelled = true; };
                                        ApplySchemaUpdatesFromCompare(schemaSelectionDialog, applyDialog);
                                    });
                                };
                                applyDialog.ShowDialog();
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Sends each selected change as its own request in list order and ORs the return codes
        /// into error. Sent type changes that allow migration are grouped per schema into strings
        /// "schema|oldkey:oldtype-&gt;newkey:newtype|..." and sent to the store root after all
        /// schema changes. A log line reports the outcome, the button becomes Close and the list is
        /// reloaded.
        /// </summary>
        private void ApplySchemaUpdatesFromCompare(CompareSchemaWindow aSchemaSelectionDialog, ApplySchemaChangesWindow aApplyDialog)
        {
            var error = 0;
            var currentSchema = "";

            var changeDataTypes = new List<string>();
            var schemaDataTypesChanges = new List<string>(); // schema|oldkey:oldtype->newkey:newtype|[entries of same schema]

            var dataMigrationsOK = 0;
            var dataMigrationsFAIL = 0;

            // apply all changes in order, and abort any further changes on cancel (cannot rollback executed changes)
            foreach (var schema in aSchemaSelectionDialog.SchemaChanges)
            {
                if (aApplyDialog.Cancelled)
                    break;

                if (schema.Selected)
                {
                    if (schema.NewSchemaJSON != null)
                    {
                        // create schema with all entries from json
                        // first create all entries request message
                        var addSchema = new TByteBuffers();
                        foreach (var schemaEntryJT in schema.NewSchemaJSON)
                        {
                            if (schemaEntryJT is JProperty schemaEntry)
                            {
                                var field = schemaEntry.Name;
                                var keyJT = schemaEntry.Value["Key"];
                                uint? key = keyJT.Type != JTokenType.Null ? (uint?)keyJT : null;
                                var type = (string)schemaEntry.Value["Type"];
                                var options = (string)schemaEntry.Value["Options"];
                                addSchema.Add(SELLEVEX.Schema.AddSchemaEntryToBuffers(field, key, type, options, false));
                            }
                        }
                        // then send create schema event (implying all of it becomes an atomic event)
                        var r1 = SELLEVEX.Schema.SchemaEntryEvent(fConnection, schema.Schema).Request(addSchema.Join(), out int rc1);
                        // error is a bitwise OR of return codes: it is 0 only when every request
                        // returned 0, and its logged value is not a count.
                        error |= rc1;
                        // The dialog's counters count down as each change is sent.
                        aApplyDialog.NewSchemas--;
                    }
                    else if (schema.NewSchemaEntry)
                    {
                        var r1 = SELLEVEX.Schema.SchemaEntryEvent(fConnection, schema.Schema).Request(SELLEVEX.Schema.AddSchemaEntryToBuffers(schema.Field, schema.NewKey, schema.NewType, schema.NewOptions, false), out int rc1);
                        error |= rc1;
                        aApplyDialog.NewSchemaEntries--;
                    }
                    else if (schema.RemoveSchemaEntry)
                    {
                        var r1 = SELLEVEX.Schema.SchemaEntryEvent(fConnection, schema.Schema).Request(SELLEVEX.Schema.RemoveSchemaEntry(schema.Field), out int rc1);
                        error |= rc1;
                        aApplyDialog.RemoveSchemaEntries--;
                    }
                    else if (schema.RemoveSchema)
                    {
                        // Whole-schema removal goes to the schemas root event with the schema name
                        // as the entry to remove.
                        var r1 = SELLEVEX.Schema.SchemasRootEvent(fConnection).Request(SELLEVEX.Schema.RemoveSchemaEntry(schema.Schema), out int rc1);
                        error |= rc1;
                        aApplyDialog.RemoveSchemas--;
                    }
                    else
                    {
                        // create change key, type and/or options set message
                        int rc1 = -1;
                        // With a new key, missing type or options fall back to the current values
                        // and the last argument is true; without one the key is null and unchanged
                        // type or options stay null.
                        if (schema.NewKey.HasValue)
                        {
                            var r1 = SELLEVEX.Schema.SchemaEntryEvent(fConnection, schema.Schema).Request(SELLEVEX.Schema.AddSchemaEntryToBuffers(schema.Field, schema.NewKey, schema.NewType ?? schema.Type, schema.NewOptions ?? schema.Options, true), out rc1);
                            error |= rc1;
                            aApplyDialog.ChangedSchemaEntriesKeys--;
                        }
                        else
                        {
                            var r1 = SELLEVEX.Schema.SchemaEntryEvent(fConnection, schema.Schema).Request(SELLEVEX.Schema.AddSchemaEntryToBuffers(schema.Field, null, schema.NewType, schema.NewOptions, false), out rc1);
                            error |= rc1;
                            if (schema.NewType != null)
                                aApplyDialog.ChangedSchemaEntriesTypes--;
                            if (schema.NewOptions != null)
                                aApplyDialog.ChangedSchemaEntriesOptions--;
                        }

                        // register changes for data migration, grouped by schema. We need to pass info about key+type -> newkey+newtype
                        if (rc1 == 0)
                        {
                            // Only sent changes (rc1 == 0) with a new type, migration chosen in
                            // the compare dialog and a supported type pair are queued for
                            // migration.
                            if (aSchemaSelectionDialog.MigrateStoreData && schema.NewType != null && SELLEVEX.Schema.IsDataMigrationSupported(schema.Type, schema.NewType))
                            {
                                // Compare lists changes collection by collection, so a schema's
                                // changes arrive together and a different schema closes the
                                // previous group. Example: key 13 from single to double with no
                                // new key adds "13:single->:double", since a null NewKey prints as
                                // empty.
                                if (!currentSchema.Equals(schema.Schema, StringComparison.OrdinalIgnoreCase))
                                {
                                    // next schema, close previous one if also has changes..
                                    if (currentSchema.Length > 0 && changeDataTypes.Count > 0)
                                    {
                                        schemaDataTypesChanges.Add(currentSchema + "|" + String.Join("|", changeDataTypes));
                                    }
                                    // next schema
                                    currentSchema = schema.Schema;
                                    changeDataTypes.Clear();
                                }
                                changeDataTypes.Add($"{schema.Key}:{schema.Type}->{schema.NewKey}:{schema.NewType}");
                            }
                        }
                    }
                }
            }

            // Closes the last group, which no later schema flushed.
            if (currentSchema.Length > 0 && changeDataTypes.Count > 0)
            {
                schemaDataTypesChanges.Add(currentSchema + "|" + String.Join("|", changeDataTypes));
            }

            // request data migration per schema from the store
            if (schemaDataTypesChanges.Count > 0)
            {
                var storeRoot = SELLEVEX.Schema.StoreRootEvent(fConnection);
                // Each group is one request; its return code counts it as OK or failed.
                foreach (var schemaData in schemaDataTypesChanges)
                {
                    var response = storeRoot.Request(TByteBuffer.BB_key_string(122, schemaData), out var rc);
                    if (rc == 0)
                        dataMigrationsOK++;
                    else
                        dataMigrationsFAIL++;
                }
            }

            // show report
            if (error == 0)
            {
                // Migration counts are reported only when error is 0.
                if (schemaDataTypesChanges.Count > 0)
                {
                    if (dataMigrationsFAIL == 0)
                        aApplyDialog.Log.WriteLn("All schema changes and data migrations were applied successfully", LogLevel.llOK);
                    else
                        aApplyDialog.Log.WriteLn($"All schema changes were applied successfully, there were {dataMigrationsFAIL} failed and {dataMigrationsOK} successful data migrations", LogLevel.llWarning);
                }
                else
                    aApplyDialog.Log.WriteLn("All schema changes were applied successfully, no data migrations..", LogLevel.llOK);
            }
            else
                aApplyDialog.Log.WriteLn($"There were errors applying the schema changes ({error}){(aSchemaSelectionDialog.MigrateStoreData ? $", data migrations have been cancelled for {schemaDataTypesChanges.Count} schemas.." : "")}", LogLevel.llError);
            aApplyDialog.CancelButtonText = "Close";
            // Cancel now closes the dialog; the list refresh that follows is queued to the UI
            // dispatcher because this method runs on a pool task and InquireSchemaCollections
            // changes the bound Schema collection.
            aApplyDialog.OnCancel = () => { aApplyDialog.Close(); };

            // refresh schemas list
            Dispatcher.BeginInvoke(() => { InquireSchemaCollections(); });
        }

        /// <summary>
        /// Opens ExcelDataModelWindow as a modal dialog only while connected; otherwise the click
        /// does nothing.
        /// </summary>
        private void Button_Cleanup_Click(object sender, RoutedEventArgs e)
        {
            if (fConnection?.Connected ?? false)
            {
                new ExcelDataModelWindow(fConnection)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            }
        }

        /// <summary>
        /// Selecting a collection proposes its name as the output file name; selecting a field
        /// leaves the name unchanged.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Tree.SelectedItem is SchemaCollection collection)
            {
                GenerateOutputFileName = collection.Name;
            }
        }
    }
}
