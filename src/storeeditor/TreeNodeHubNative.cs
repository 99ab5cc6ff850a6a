/*
 * Shows one hub connection as a tree node whose children are bin groups, and runs the hub-level
 * menu actions on it. The constructor connects. Each time the connection comes up, HandleConnect
 * subscribes to the "data" event, asks for the current bins and checks that the schema has
 * entries. Bin replies and later data events are parsed by ProcessDataEvent, which files each bin
 * under a group named by the text before its first dot. Store presence arrives through the MCHub
 * callbacks and is kept in Stores. The first store to appear triggers a bin inquiry, and the last
 * one to leave swaps the tree for a placeholder. Connection callbacks are moved onto the
 * dispatcher before they touch BinGroups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SELLEVEX;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using storeeditor.ViewerEditor;

namespace storeeditor
{
    public class TreeNodeHubNative : TreeNodeHub
    {
        /// <summary>
        /// Key whose entries in a schema reply are counted as schema entries. SchemaNames reads
        /// each of them as a string name.
        /// </summary>
        private const uint SchemaEntryKey = 98;
        /// <summary>
        /// Bit tested in the result code of the bin inquiry. When it is set, the placeholder group
        /// is shown instead of bins.
        /// </summary>
        private const int NotServedFlag = 16;

        /// <summary>
        /// Top-level children of this node: one group per bin prefix, or the single placeholder
        /// group when no store answers.
        /// </summary>
        public ObservableCollection<TreeNodeBinGroup> BinGroups { get; set; } = new ObservableCollection<TreeNodeBinGroup>();
        /// <summary>
        /// The "data" event entry. It is assigned in HandleConnect and used for every bin request,
        /// so it stays null until the first successful connect.
        /// </summary>
        public TEventEntry DataEvent;
        /// <summary>
        /// True once a bin inquiry has succeeded. While it is false, a store id seen in a data
        /// event queues a new inquiry.
        /// </summary>
        public bool BinsRead;
        /// <summary>
        /// Ids of the stores currently known. Every access in this class locks the set, because the
        /// MCHub callbacks and the dispatcher work both change it.
        /// </summary>
        public HashSet<Guid> Stores = new HashSet<Guid>();

        public TreeNodeHubNative(
            ObservableCollection<DataSetBase> aDataSets,
            ObservableCollection<TreeNodeHub> aHubs,
            TabControl aDataSetsTabControl,
            Dispatcher aDispatcher,
            string aHubURI,
            bool aConnected)
        : base(aDataSets, aHubs, aDataSetsTabControl, aDispatcher, aHubURI, aConnected, null, null)
        {
            if (fHubURI != null)
            {
                // The connection is made with the "world" prefix and the version constant.
                // ConnectToIMBOnURI returns null for an unknown scheme, and in that case no
                // handlers are attached.
                Connection = ConnectToIMBOnURI(new Uri(fHubURI), StoreEditorModelName, V.VERSION, "world");
                if (Connection != null)
                {
                    Connection.OnDisconnect += (thecon) =>
                    {
                        // Disconnects are reported off the UI thread, so HandleDisconnect is
                        // queued on the dispatcher. Passing true marks the node red as an error.
                        aDispatcher.BeginInvoke(new Action(() => { HandleDisconnect(true); }));
                        return true;
                    };
                    Connection.OnRecover += (thecon, aQuick) =>
                    {
                        // After recovery, both services are tested before HandleConnect rebuilds
                        // subscriptions and the bin tree.
                        aDispatcher.BeginInvoke(new Action(() =>
                        {
                            MCService.TestSchemaService(Connection);
                            MCService.TestStoreService(Connection);
                            HandleConnect();
                        }));
                        return true;
                    };
                    // Connected is read back after the assignment, so HandleConnect runs only when
                    // the connection reports itself connected.
                    Connection.Connected = aConnected;
                    if (Connection.Connected)
                        HandleConnect();
                }
            }
            else Connection = null;
        }

        /// <summary>
        /// Called by MCHub when a store is added or connects. Only the transition from no stores to
        /// one store triggers a bin inquiry; later stores are just recorded.
        /// </summary>
        private void OnStore(Guid aID)
        {
            lock (Stores)
            {
                if (Stores.Count == 0)
                {
                    Stores.Add(aID);
                    // The inquiry is queued on the dispatcher rather than run here, so the lock is
                    // not held during the request. It also lets InquireBins clear BinGroups on the
                    // UI thread.
                    fDispatcher.BeginInvoke(new Action(() =>
                    {
                        InquireBins();
                    }));
                }
                else
                {
                    Stores.Add(aID);
                }
            }
        }

        /// <summary>
        /// Called when a store disconnects or is removed. Ids that are not in the set leave its
        /// count unchanged. When the set is already empty, nothing happens.
        /// </summary>
        private void OnNoStore(Guid aID)
        {
            lock (Stores)
            {
                if (Stores.Count > 0)
                {
                    Stores.Remove(aID);
                    // Only removing the last known store resets the tree. The groups are replaced
                    // by the placeholder, and BinsRead is cleared so the next store id triggers a
                    // new inquiry.
                    if (Stores.Count == 0)
                    {
                        fDispatcher.BeginInvoke(new Action(() =>
                        {
                            BinGroups.Clear();
                            AddStoreNoRunningBin();
                            BinsRead = false;
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Null when the hub URI was null or its scheme is not recognised.
        /// </summary>
        public TConnection Connection { get; private set; }

        /// <summary>
        /// Removes bins of one group after the user confirms them in a dialog where every bin
        /// starts selected. The removal runs on a background task with a progress dialog.
        /// </summary>
        public void RemoveGroup(string aGroupName, IEnumerable<string> aBinNames)
        {
            SelectBinsToCleanupWindow d = new SelectBinsToCleanupWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Remove bins of group " + aGroupName
            };
            foreach (string b in aBinNames.OrderBy(b => b))
            {
                d.Bins.Add(new CleanupWindowBin()
                {
                    Name = b,
                    Selected = true
                });
            }
            if (d.ShowDialog() ?? false)
            {
                ProgressDialog progress = ProgressDialog.Create(
                    Application.Current.MainWindow,
                    d.Title,
                    "initialising",
                    WindowStartupLocation.CenterOwner,
                    0);
                // Each removal request blocks, so the loop runs off the UI thread. The progress
                // dialog is updated from here.
                Task.Run(() =>
                {
                    int errcnt = 0;
                    int cnt = 0;
                    progress.ProgressAction = $"Removing {d.Bins.Count} bins";
                    foreach (CleanupWindowBin b in d.Bins)
                    {
                        if (b.Selected)
                        {
                            // A non-zero result counts as a failure for that bin. The loop carries
                            // on with the remaining bins.
                            DataEvent.Request(IMB5ProtocolWorld.Remove(b.Name), out int res);
                            if (res != 0)
                            {
                                ++errcnt;
                                progress.ProgressError = true;
                            }
                        }
                        ++cnt;
                        // Progress counts every listed bin, selected or not. The multiplication
                        // happens before the integer division: with 3 bins this gives 33, 66 and
                        // then 100, where 100 / 3 first would give 33 times cnt and end at 99.
                        progress.ProgressValuePercent = (100 * cnt) / d.Bins.Count;
                        // Cancellation is checked only after a bin's request has returned, so the
                        // bin in progress is always finished.
                        if (progress.IsCancelled)
                            break;
                    }
                    if (progress.ProgressError)
                        progress.ProgressAction = $"Could not remove {errcnt} bins!";
                    progress.DispatchCheckedClose();
                });
            }
        }

        /// <summary>
        /// Rebuilds the node for a live connection. The order matters: DataEvent must be assigned
        /// before InquireBins, which sends its request through it.
        /// </summary>
        private void HandleConnect()
        {
            // Bold black marks the hub as connected; HandleDisconnect switches to ultra-light.
            FontWeight = FontWeights.Bold;
            FontColor = BrushBlack;
            // Drops links held by the old bin groups before InquireBins clears and refills
            // BinGroups.
            Unlink();
            Connection.StartHeartbeat();
            DataEvent = Connection.EventEntry("data");
            InquireBins();
            // Incoming data events are handled through HandleDataEvent, which defers parsing to
            // the dispatcher.
            DataEvent.Subscribe().OnEvent += (aEventEntry, aBuffer) => HandleDataEvent(aEventEntry, aBuffer);
            MCHub.Link(Connection);
            // These four handlers are removed again in HandleDisconnect.
            MCHub.OnAdded += OnStore;
            MCHub.OnConnect += OnStore;
            MCHub.OnDisconnect += OnNoStore;
            MCHub.OnRemoved += OnNoStore;
            IsExpanded = true;
            // The schema is inquired with an empty name, and the third argument bounds the wait. A
            // non-zero result is reported as a schema service that is not running.
            TByteBuffers schema = Connection.EventEntry("schema").Request(
                IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN),
                out int res,
                15);
            if (res == 0)
            {
                bool found = false;
                foreach (byte[] buffer in schema.Buffers)
                {
                    TByteBuffer buf = new TByteBuffer(buffer);
                    // Walks the key/value entries of each reply buffer. Any entry with
                    // SchemaEntryKey counts as found. break leaves only the inner loop, but found
                    // stays true.
                    while (buf.Remaining > 0)
                    {
                        uint aKey = buf.BB_read_uint32();
                        if (aKey == SchemaEntryKey)
                        {
                            found = true;
                            break;
                        }
                        else buf.BB_read_skip(aKey);
                    }
                }
                if (!found)
                {
                    // An empty schema is only reported. The default schema is loaded when the user
                    // confirms; Cancel is the default answer.
                    if (MessageBoxes.ShowMessageBoxConfirm(
                        "The schema seems to be empty.\nDo you want to load the default schema?",
                        "Empty schema",
                        MessageBoxImage.Warning,
                        MessageBoxResult.Cancel))
                        MILoadDefaultSchema();
                }
            }
            else MessageBoxes.ShowMessageBoxWarning(
                "Schema service seems not to be running..",
                "No response from schema service");
        }

        /// <summary>
        /// Rebuilds the bin tree from a fresh inquiry. Stores and BinGroups are emptied first. Any
        /// store ids in the reply are added back by ProcessDataEvent.
        /// </summary>
        private void InquireBins()
        {
            lock (Stores) Stores.Clear();
            BinGroups.Clear();
            // binsBuffer is nullable, and only the success branch reads its buffers.
            TByteBuffers? binsBuffer = DataEvent.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int res, 15);
            if (res == 0)
            {
                foreach (byte[] buffer in binsBuffer.Buffers)
                {
                    TByteBuffer buf = new TByteBuffer(buffer);
                    ProcessDataEvent(buf);
                }
                // Other non-zero results that lack NotServedFlag leave BinGroups empty and
                // BinsRead unchanged.
                BinsRead = true;
            }
            else if ((res & NotServedFlag) != 0)
            {
                AddStoreNoRunningBin();
                BinsRead = false;
            }
            binsBuffer?.Clear();
        }

        /// <summary>
        /// The placeholder is an ordinary bin group whose header carries the message.
        /// </summary>
        private void AddStoreNoRunningBin()
        {
            BinGroups.Add(new TreeNodeBinGroup(
                this,
                fDispatcher,
                "No running store found (yet)"));
        }

        /// <summary>
        /// Runs on the connection's callback. The buffer is copied before it is queued, so the
        /// dispatcher reads from its own buffer after this handler has returned.
        /// </summary>
        protected void HandleDataEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            TByteBuffer buf = aBuffer.Copy();
            fDispatcher.BeginInvoke(new Action(() =>
            {
                ProcessDataEvent(buf);
            }));
        }

        /// <summary>
        /// Parses a sequence of key/value entries and updates the tree for each bin entry. The
        /// method serves both inquiry replies and pushed events.
        /// </summary>
        protected void ProcessDataEvent(TByteBuffer aBuffer)
        {
            string binid;
            // The loaded flag starts false for each buffer and applies to every bin after it in
            // the same buffer. For entries BIN a, LOADED true, BIN b, bin a is added as not loaded
            // and bin b as loaded.
            bool loaded = false;
            while (aBuffer.Remaining > 0)
            {
                uint key = aBuffer.BB_read_uint32();
                switch (key)
                {
                    case IMB5ProtocolWorld.IMB5_BIN:
                        binid = aBuffer.BB_read_string();
                        AddOrGetBinInUI(binid, loaded);
                        break;

                    case IMB5ProtocolWorld.IMB5_REMOVEBIN:
                        binid = aBuffer.BB_read_string();
                        RemoveBinFromUI(binid);
                        break;

                    case IMB5ProtocolWorld.IMB5_LOADED:
                        loaded = aBuffer.BB_read_bool();
                        break;

                    // A store id marks a live store. If the bins have not been read yet, this
                    // queues an inquiry.
                    case TMCStore.IMB5_STORE_ID:
                        Guid id = aBuffer.BB_read_guid();
                        lock (Stores) Stores.Add(id);
                        if (!BinsRead)
                        {
                            fDispatcher.BeginInvoke(new Action(() =>
                            {
                                InquireBins();
                            }));
                        }
                        break;

                    default:
                        // Entries with other keys are skipped, so unknown content does not stop
                        // parsing of the remaining entries.
                        aBuffer.BB_read_skip(key);
                        break;
                }
            }
        }

        /// <summary>
        /// Clears all hub state. aError chooses red for an unexpected disconnect and black for a
        /// user close.
        /// </summary>
        protected void HandleDisconnect(bool aError)
        {
            FontWeight = FontWeights.UltraLight;
            FontColor = aError ? BrushRed : BrushBlack;
            // These removals mirror the handlers added in HandleConnect. Without them, store
            // callbacks would keep changing this node after disconnect.
            MCHub.OnAdded -= OnStore;
            MCHub.OnConnect -= OnStore;
            MCHub.OnDisconnect -= OnNoStore;
            MCHub.OnRemoved -= OnNoStore;
            // Connection can be null when construction did not connect.
            if (Connection != null)
            {
                MCHub.UnLink(Connection);
                Connection.StopHeartbeat();
            }
            Unlink();
            lock (Stores) Stores.Clear();
            BinGroups.Clear();
            BinsRead = false;
        }

        /// <summary>
        /// Every group is unlinked before the base node does its own unlinking.
        /// </summary>
        public override void Unlink()
        {
            foreach (TreeNodeBinGroup binGroup in BinGroups)
                binGroup.Unlink();
            base.Unlink();
        }

        /// <summary>
        /// Looks up the "schema" entry on each access. The result is null while Connection is null.
        /// </summary>
        public TEventEntry? SchemasRootEvent { get => Connection?.EventEntry("schema"); }

        /// <summary>
        /// Returns the names of all schema entries found in the inquiry reply. It returns an empty
        /// list when the request fails.
        /// </summary>
        public List<string> SchemaNames()
        {
            List<string> names = new List<string>();
            TByteBuffers buffers = SchemasRootEvent.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int res);
            if (res == 0)
            {
                foreach (byte[] buffer in buffers.Buffers)
                {
                    TByteBuffer buf = new TByteBuffer(buffer);
                    while (buf.Remaining > 0)
                    {
                        uint key = buf.BB_read_uint32();
                        if (key == SchemaEntryKey)
                        {
                            names.Add(buf.BB_read_string());
                        }
                        else buf.BB_read_skip(key);
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// Closes the hub. Data sets tied to this node are unlinked and removed. The array snapshot
        /// lets DataSets be changed inside the loop.
        /// </summary>
        public override void MIClose()
        {
            foreach (DataSetBase i in DataSets.ToArray())
                if (i.TreeNode == this)
                {
                    i.Unlink();
                    DataSets.Remove(i);
                }
            if (Connection != null)
                Connection.Connected = false;
            // false keeps the node black instead of the error red.
            HandleDisconnect(false);
        }

        /// <summary>
        /// Reopens the connection. HandleConnect runs only if Connected reads back true.
        /// </summary>
        public void MIOpen()
        {
            Connection.Connected = true;
            if (Connection.Connected) HandleConnect();
        }

        /// <summary>
        /// Requests store statistics with an empty name through DataEvent. A null reply is shown as
        /// an error rather than an empty window.
        /// </summary>
        public void MIStatistics(Window aOwner, bool aDetails)
        {
            JObject json = TWDData.RequestStatistics(DataEvent, "");
            if (json != null)
            {
                // The detailed and summary views differ only in the last two arguments passed to
                // the formatter.
                string text = aDetails ? TWDData.StatisticsToHumanReadable(
                    json,
                    "", 0, false) : TWDData.StatisticsToHumanReadable(
                    json,
                    "", 2, true);
                StatisticsWindow window = new StatisticsWindow()
                {
                    Owner = aOwner,
                    Text = text
                };
                window.Show();
            }
            else MessageBoxes.ShowMessageBoxError("Could not get statistics for " + Header, "Could not get statistics");
        }

        public void MIStatisticsDev(Window aOwner)
        {
            JObject json = TWDData.RequestStatistics(DataEvent, "");
            if (json != null)
            {
                string text = TWDData.StatisticsToDev(json);
                StatisticsWindow window = new StatisticsWindow()
                {
                    Owner = aOwner,
                    Text = text
                };
                window.Show();
            }
            else MessageBoxes.ShowMessageBoxError("Could not get statistics for " + Header, "Could not get statistics");
        }

        public void MIStatisticsLoaded(Window aOwner)
        {
            JObject json = TWDData.RequestStatistics(DataEvent, "");
            if (json != null)
            {
                string text = TWDData.StatisticsToOnlyLoaded(json);
                StatisticsWindow window = new StatisticsWindow()
                {
                    Owner = aOwner,
                    Text = text
                };
                window.Show();
            }
            else MessageBoxes.ShowMessageBoxError("Could not get statistics for " + Header, "Could not get statistics");
        }

        /// <summary>
        /// Sends a commit request keyed IMB5_COMMIT. A result of 0 is shown as sent; any other code
        /// appears in the error text.
        /// </summary>
        public void MICommitStore()
        {
            DataEvent.Request(
                TByteBuffer.BB_key_bool(IMB5ProtocolWorld.IMB5_COMMIT, false),
                out int res,
                0);
            if (res == 0)
                MessageBoxes.ShowMessageBoxOK(
                    "Sent commit to store",
                    "Store commit");
            else MessageBoxes.ShowMessageBoxError(
                $"Could not request commit off store: {res}",
                "Store commit");
        }

        /// <summary>
        /// Restores a chosen subset of a zip archive into the store. The user picks a file, checks
        /// bins and their contents in a tree, and the restore runs on a background task.
        /// </summary>
        public void MIRestoreLocallyFromZip(Window aOwner)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                InitialDirectory = "",
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = ".zip",
                Filter = "Zip file (*.zip)|*.zip|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() ?? false)
            {
                System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(dialog.FileName);
                // The archive contents are scanned into bins. Each bin holds up to three element
                // lists: collections, key/value sets and matrices.
                List<Archive.ArchiveContentsBin> contents = Archive.ScanArchive(archive);
                ViewerEditor.LocalArchiveContentsWindow thedialog = new ViewerEditor.LocalArchiveContentsWindow()
                {
                    Owner = aOwner,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                foreach (Archive.ArchiveContentsBin thebin in contents)
                {
                    LocalArchiveContentsBin bin = new LocalArchiveContentsBin()
                    {
                        Name = thebin.Name,
                        IsExpanded = false,
                        IsChecked = true,
                        Parent = null
                    };
                    // Bins and elements are inserted alphabetically. The set nodes below a bin are
                    // appended in a fixed order: collections, then key/value sets, then matrices.
                    AddToTreeSorted(thedialog.Tree, bin);
                    // A set node is created only when its list is non-empty, so a bin can have
                    // zero to three children.
                    if (thebin.Collections.Count > 0)
                    {
                        LocalArchiveContentsSet set = new LocalArchiveContentsSet()
                        {
                            Name = "collections",
                            Folder = "collections",
                            Parent = bin
                        };
                        bin.Children.Add(set);
                        // Each element shows its original size, then its compressed size,
                        // separated by a slash.
                        foreach (Archive.ArchiveContentElement thecollection in thebin.Collections)
                        {
                            LocalArchiveContentsCollection collection = new LocalArchiveContentsCollection()
                            {
                                Name = thecollection.Name,
                                IsExpanded = false,
                                IsChecked = true,
                                Parent = set,
                                Size = $"{thecollection.OriginalSize.BytesToStr()} / {thecollection.CompressedSize.BytesToStr()}"
                            };
                            AddToTreeSorted(set.Children, collection);
                        }
                    }
                    if (thebin.KeyValueSets.Count > 0)
                    {
                        LocalArchiveContentsSet set = new LocalArchiveContentsSet()
                        {
                            Name = "key/value sets",
                            Folder = "keyvalues",
                            Parent = bin
                        };
                        bin.Children.Add(set);
                        foreach (Archive.ArchiveContentElement thekeyvalueset in thebin.KeyValueSets)
                        {
                            LocalArchiveContentsKeyValueSet keyvalueset = new LocalArchiveContentsKeyValueSet()
                            {
                                Name = thekeyvalueset.Name,
                                IsExpanded = false,
                                IsChecked = true,
                                Parent = set,
                                Size = $"{thekeyvalueset.OriginalSize.BytesToStr()} / {thekeyvalueset.CompressedSize.BytesToStr()}"
                            };
                            AddToTreeSorted(set.Children, keyvalueset);
                        }
                    }
                    if (thebin.Matrices.Count > 0)
                    {
                        LocalArchiveContentsSet set = new LocalArchiveContentsSet()
                        {
                            Name = "matrices",
                            Folder = "matrices",
                            Parent = bin
                        };
                        bin.Children.Add(set);
                        foreach (Archive.ArchiveContentElement thematrix in thebin.Matrices)
                        {
                            LocalArchiveContentsMatrix matrix = new LocalArchiveContentsMatrix()
                            {
                                Name = thematrix.Name,
                                IsExpanded = false,
                                IsChecked = true,
                                Parent = set,
                                Size = $"{thematrix.OriginalSize.BytesToStr()} / {thematrix.CompressedSize.BytesToStr()}"
                            };
                            AddToTreeSorted(set.Children, matrix);
                        }
                    }
                }
                if (thedialog.ShowDialog() ?? false)
                {
                    List<string> paths = new List<string>();
                    // Bin and set nodes with an indeterminate (null) check still pass, because
                    // some of their children may be checked. Element nodes must be checked exactly
                    // true and must be data elements for their path to be restored.
                    foreach (LocalArchiveContentsElement bin in thedialog.Tree)
                    {
                        if (bin.IsChecked ?? true) // true or indeterminate
                            foreach (LocalArchiveContentsElement set in bin.Children)
                            {
                                if (set.IsChecked ?? true) // true or indeterminate
                                    foreach (LocalArchiveContentsElement element in set.Children)
                                    {
                                        if (
                                            (element.IsChecked ?? false) &&
                                            element is LocalArchiveContentsDataElement)
                                        {
                                            paths.Add(element.Path);
                                        }
                                    }
                            }
                    }

                    ProgressDialog progress = ProgressDialog.Create(
                        Application.Current.MainWindow,
                        "Import local archive",
                        "initialising",
                        WindowStartupLocation.CenterOwner,
                        0);
                    Task.Run(() =>
                    {
                        // The restore writes through its own "data" wrapper on the same
                        // connection. Cleanup runs after the restore, even when the result is
                        // non-zero.
                        TWDData data = new TWDData(Connection, "data");
                        progress.ProgressAction = $"restoring";
                        // Progress is measured against every zip entry, not just the chosen paths.
                        // With 50 entries and i equal to 10, the bar shows 20 percent.
                        int res = Archive.RestoreArchive(
                            archive,
                            data,
                            paths,
                            (i) => progress.ProgressValuePercent = 100 * i / archive.Entries.Count,
                            progress.CancellationTokenSource,
                            true);
                        progress.ProgressAction = "cleaning up";
                        data.Cleanup(false);
                        if (res != 0)
                            progress.ProgressError = true;
                        progress.DispatchCheckedClose();
                    });
                }
            }
        }

        /// <summary>
        /// Works like the zip restore, except the archive is a folder on disk.
        /// </summary>
        public void MIRestoreLocallyFromFolder(Window aOwner)
        {
            OpenFolderDialog dialog = new OpenFolderDialog()
            {
                InitialDirectory = ""
            };
            if (dialog.ShowDialog() ?? false)
            {
                // The folder version builds the same bin, set and element tree as the zip version.
                List<Archive.ArchiveContentsBin> contents = Archive.ScanArchive(dialog.FolderName);
                LocalArchiveContentsWindow thedialog = new LocalArchiveContentsWindow()
                {
                    Owner = aOwner,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                foreach (Archive.ArchiveContentsBin thebin in contents)
                {
                    LocalArchiveContentsBin bin = new LocalArchiveContentsBin()
                    {
                        Name = thebin.Name,
                        IsExpanded = false,
                        IsChecked = true,
                        Parent = null
                    };
                    AddToTreeSorted(thedialog.Tree, bin);
                    if (thebin.Collections.Count > 0)
                    {
                        LocalArchiveContentsSet set = new LocalArchiveContentsSet()
                        {
                            Name = "collections",
                            Folder = "collections",
                            Parent = bin
                        };
                        bin.Children.Add(set);
                        foreach (Archive.ArchiveContentElement thecollection in thebin.Collections)
                        {
                            LocalArchiveContentsCollection collection = new LocalArchiveContentsCollection()
                            {
                                Name = thecollection.Name,
                                IsExpanded = false,
                                IsChecked = true,
                                Parent = set,
                                Size = $"{thecollection.OriginalSize.BytesToStr()} / {thecollection.CompressedSize.BytesToStr()}"
                            };
                            AddToTreeSorted(set.Children, collection);
                        }
                    }
                    if (thebin.KeyValueSets.Count > 0)
                    {
                        LocalArchiveContentsSet set = new LocalArchiveContentsSet()
                        {
                            Name = "key/value sets",
                            Folder = "keyvalues",
                            Parent = bin
                        };
                        bin.Children.Add(set);
                        foreach (Archive.ArchiveContentElement thekeyvalueset in thebin.KeyValueSets)
                        {
                            LocalArchiveContentsKeyValueSet keyvalueset = new LocalArchiveContentsKeyValueSet()
                            {
                                Name = thekeyvalueset.Name,
                                IsExpanded = false,
                                IsChecked = true,
                                Parent = set,
                                Size = $"{thekeyvalueset.OriginalSize.BytesToStr()} / {thekeyvalueset.CompressedSize.BytesToStr()}"
                            };
                            AddToTreeSorted(set.Children, keyvalueset);
                        }
                    }
                    if (thebin.Matrices.Count > 0)
                    {
                        LocalArchiveContentsSet set = new LocalArchiveContentsSet()
                        {
                            Name = "matrices",
                            Folder = "matrices",
                            Parent = bin
                        };
                        bin.Children.Add(set);
                        foreach (Archive.ArchiveContentElement thematrix in thebin.Matrices)
                        {
                            LocalArchiveContentsMatrix matrix = new LocalArchiveContentsMatrix()
                            {
                                Name = thematrix.Name,
                                IsExpanded = false,
                                IsChecked = true,
                                Parent = set,
                                Size = $"{thematrix.OriginalSize.BytesToStr()} / {thematrix.CompressedSize.BytesToStr()}"
                            };
                            AddToTreeSorted(set.Children, matrix);
                        }
                    }
                }
                if (thedialog.ShowDialog() ?? false)
                {
                    // The same selection rule as the zip restore: an indeterminate bin or set is
                    // included, but an element must be checked true.
                    List<string> paths = new List<string>();
                    foreach (LocalArchiveContentsElement bin in thedialog.Tree)
                    {
                        if (bin.IsChecked ?? true) // true or indeterminate
                            foreach (LocalArchiveContentsElement set in bin.Children)
                            {
                                if (set.IsChecked ?? true) // true or indeterminate
                                    foreach (LocalArchiveContentsElement element in set.Children)
                                    {
                                        if (
                                            (element.IsChecked ?? false) &&
                                            element is LocalArchiveContentsDataElement)
                                        {
                                            paths.Add(element.Path);
                                        }
                                    }
                            }
                    }

                    ProgressDialog progress = ProgressDialog.Create(
                        Application.Current.MainWindow,
                        "Import local archive",
                        "initialising",
                        WindowStartupLocation.CenterOwner,
                        0);
                    Task.Run(() =>
                    {
                        TWDData data = new TWDData(Connection, "data");
                        progress.ProgressAction = $"restoring";
                        // Progress is measured against the chosen paths here. With 4 paths and i
                        // equal to 1, the bar shows 25 percent.
                        int res = Archive.RestoreArchive(
                            dialog.FolderName,
                            data,
                            paths,
                            (i) => progress.ProgressValuePercent = 100 * i / paths.Count,
                            progress.CancellationTokenSource);
                        progress.ProgressAction = "cleaning up";
                        data.Cleanup(false);
                        if (res != 0)
                            progress.ProgressError = true;
                        progress.DispatchCheckedClose();
                    });
                }
            }
        }

        /// <summary>
        /// Inserts before the first element whose name sorts after the new one, comparing without
        /// case. Inserting "beta" into Alpha, Gamma places it at index 1. An equal name lands after
        /// existing ones, because only a strictly smaller result inserts.
        /// </summary>
        static protected void AddToTreeSorted(
            ObservableCollection<LocalArchiveContentsElement> aCollection,
            LocalArchiveContentsElement aElementToInsert)
        {
            int index = 0;
            foreach (LocalArchiveContentsElement e in aCollection)
            {
                if (String.Compare(
                    aElementToInsert.Name,
                    e.Name,
                    true) < 0)
                {
                    aCollection.Insert(index, aElementToInsert);
                    return;
                }
                ++index;
            }
            // Reached when no existing name sorts after the new one, including an empty
            // collection.
            aCollection.Add(aElementToInsert);
        }

        protected override void ExpandChildren(bool aExpand)
        {
            foreach (TreeNodeBinGroup group in BinGroups)
                group.ExpandAll(aExpand);
        }

        /// <summary>
        /// The default action toggles the connection: close when connected, open otherwise. It
        /// always reports that it handled the action.
        /// </summary>
        public override bool Default()
        {
            if (Connection.Connected) MIClose();
            else MIOpen();
            return true;
        }

        /// <summary>
        /// Asks the store to open a bin and reports whether the result code was 0.
        /// </summary>
        public bool OpenBin(string aBinName)
        {
            DataEvent.Request(IMB5ProtocolWorld.Open(aBinName), out int res);
            return res == 0;
        }

        /// <summary>
        /// Chooses the connection type from the URI scheme, compared without case. Host and port
        /// come from the URI. Any scheme other than the two handled here returns null.
        /// </summary>
        public static TConnection ConnectToIMBOnURI(
            Uri aURI,
            string aModelName,
            string aModelVersion,
            string aPrefix,
            string aEventNameFilter = "")
        {
            if (aURI.Scheme.Equals(TConnectionTLS.Scheme, StringComparison.InvariantCultureIgnoreCase))
            {
                // The certificate file, its key and the root certificate are read from ini
                // settings, each with a fallback value. The strict check is off by default.
                return new TConnectionTLS(
                StdIni.GetSetting("ConnectionCertificate", "client.pfx"),
                StdIni.GetSetting("ConnectionCertificateKey", "<certificate-password>"),
                StdIni.GetSetting("RootCertificate", "root-ca-imb.crt"),
                StdIni.GetSetting("StrictCertificateCheck", false),
                aModelName, aModelVersion, aPrefix, aEventNameFilter,
                aURI.Host, aURI.Port);
            }
            else if (aURI.Scheme.Equals(TConnectionTCP.Scheme, StringComparison.InvariantCultureIgnoreCase))
            {
                return new TConnectionTCP(
                aModelName, aModelVersion, aPrefix, aEventNameFilter,
                aURI.Host, aURI.Port);
            }
            return null;
        }

        /// <summary>
        /// Produces "uri=1" when connected and "uri=0" otherwise, for saving and restoring the hub
        /// state.
        /// </summary>
        public override string? HubState()
        {
            return $"{fHubURI}={(Connection.Connected ? "1" : "0")}";
        }

        /// <summary>
        /// Finds or creates the group for a bin and delegates to it. The group key is the text
        /// before the first dot: "city.roads" goes to group "city", and an id without a dot becomes
        /// its own group name.
        /// </summary>
        protected TreeNodeBin AddOrGetBinInUI(string aBinID, bool aLoaded)
        {
            string binPrefix = aBinID.Split(".")[0];
            // Group headers are matched without case, and the first match is used.
            List<TreeNodeBinGroup>? bins = BinGroups.Where(bin => bin.Header.Equals(binPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            if (bins.Count == 0)
            {
                TreeNodeBinGroup newgroup = new TreeNodeBinGroup(this, fDispatcher, binPrefix);
                BinGroups.Add(newgroup);
                return newgroup.AddOrGetBinInUI(aBinID, aLoaded);
            }
            else
                return bins[0].AddOrGetBinInUI(aBinID, aLoaded);
        }

        /// <summary>
        /// Removes every bin whose header equals the id exactly. Only groups matched on the prefix
        /// without case are searched. Returns whether anything was removed.
        /// </summary>
        protected bool RemoveBinFromUI(string aBinID)
        {
            bool found = false;
            string binPrefix = aBinID.Split(".")[0];
            foreach (TreeNodeBinGroup g in BinGroups
                .Where(bin => bin.Header.Equals(binPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                // Matching bins are copied to an array first, because removing from g.Bins while
                // enumerating it would break the enumeration.
                foreach (TreeNodeBin b in g.Bins
                    .Where(bin => bin.Header.Equals(aBinID))
                    .ToArray())
                {
                    g.Bins.Remove(b);
                    found = true;
                }
            }
            // A group left empty by the removal is dropped here.
            RemoveEmptyGroups();
            return found;
        }

        /// <summary>
        /// Offers every bin in the tree, sorted by group and then by name, with nothing
        /// preselected. Selected bins are removed after a second confirmation that shows the count.
        /// </summary>
        internal void MICleanupBins()
        {
            SelectBinsToCleanupWindow d = new SelectBinsToCleanupWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            foreach (TreeNodeBinGroup g in BinGroups.OrderBy(b => b.Header))
            {
                foreach (TreeNodeBin b in g.Bins.OrderBy(b => b.Header))
                {
                    d.Bins.Add(new CleanupWindowBin()
                    {
                        Name = b.Header,
                        Selected = false
                    });
                }
            }
            if (d.ShowDialog() ?? false)
            {
                if (MessageBoxes.ShowMessageBoxConfirm(
                    $"Remove the {d.Bins.Count(b => b.Selected)} selected bins?",
                    "Remove selected bins",
                    MessageBoxImage.Warning,
                    MessageBoxResult.Cancel))
                {
                    foreach (CleanupWindowBin b in d.Bins)
                    {
                        if (b.Selected)
                        {
                            // These requests run synchronously on the UI thread. Each failure
                            // shows its own message and does not stop the loop.
                            DataEvent.Request(IMB5ProtocolWorld.Remove(b.Name), out int res);
                            if (res != 0)
                                MessageBoxes.ShowMessageBoxError("Could not remove bin " + b.Name, "Could not remove bin");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the SQL window on a second connection to the same hub. It uses the same model
        /// name, version and prefix, with an empty event filter, so the window does not share this
        /// node's connection.
        /// </summary>
        internal void MISQL(MainWindow aWindow)
        {
            if (Connection?.Connected ?? false)
            {
                TConnection con = MCService.ConnectToIMBOnURI(
                    Connection.RemoteURI(),
                    Connection.ModelName,
                    Connection.ModelVersion,
                    Connection.Prefix,
                    "",
                    false);
                if (con.Connect(true))
                {
                    new SQLWindow(con)
                    {
                        Owner = aWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    }.Show();
                }
                else
                {
                    MessageBoxes.ShowMessageBoxError(
                        $"## Cannot connect to hub {Connection.RemoteURI()}!",
                        "Cannot connect");
                }
            }
            else MessageBoxes.ShowMessageBoxError(
                "## Cannot open SQL window because connection is not open!",
                "Connection not open");
        }

        /// <summary>
        /// Loads default-schema.json from the current directory into the schema service. Any
        /// exception ends the load with a message; entries already sent before the exception stay
        /// sent.
        /// </summary>
        internal void MILoadDefaultSchema()
        {
            if (File.Exists("default-schema.json"))
            {
                try
                {
                    JObject loadedschema = JObject.Parse(File.ReadAllText("default-schema.json"));
                    // The file is an object keyed by prefix. Each value is an object whose
                    // properties are class names carrying Key, Type and Options. Tokens that are
                    // not properties are skipped.
                    foreach (KeyValuePair<string, JToken> prefixschema in loadedschema)
                    {
                        string prefix = prefixschema.Key;
                        foreach (JToken theclass in prefixschema.Value)
                        {
                            JProperty? classproperty = theclass as JProperty;
                            if (classproperty != null)
                            {
                                // A class entry with no Key property yields null here. Reading its
                                // Type then throws, which ends the load through the catch below.
                                JToken key = classproperty.Value["Key"];
                                string classname = classproperty.Name;
                                // A null Key becomes 0. The wire type then comes from the Type
                                // text instead of the key, and the tag is taken from key 0.
                                uint aKey = key.Type != JTokenType.Null ? (uint)key : 0u;
                                string aType = (string)classproperty.Value["Type"];
                                string aOptions = (string)classproperty.Value["Options"];
                                uint wiretype = aKey > 0 ? TByteBuffer.KeyToWireType(aKey) : IMB5ProtocolWorld.WorldTypeToWireType(aType);
                                IMB5ProtocolWorld.SchemaReadKeyOnName(
                                    Connection,
                                    prefix,
                                    classname,
                                    wiretype,
                                    aType,
                                    aOptions,
                                    TByteBuffer.KeyToTag(aKey));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBoxes.ShowMessageBoxError("Exception loading the default schema from default-schema.json: " + e.Message, "Exception loading default schema");
                }
            }
            else MessageBoxes.ShowMessageBoxError("The default schema (default-schema.json) not found!", "Default schema file not found");
        }

        /// <summary>
        /// Opens the connection if needed, then shows the uploader with this hub's URI as the
        /// destination. The window is closed unshown when no sources are selected.
        /// </summary>
        internal void MIUploadFromIMB()
        {
            if (!Connection.Connected)
                MIOpen();

            UploaderStatusWindow window = new UploaderStatusWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                DestinationUri = Connection.RemoteURI().ToString()
            };
            if (window.SelectSources())
                window.Show();
            else
                window.Close();
        }

        /// <summary>
        /// Collects empty groups first and removes them afterwards, because BinGroups cannot be
        /// changed while it is being enumerated.
        /// </summary>
        public void RemoveEmptyGroups()
        {
            List<TreeNodeBinGroup> toremove = new List<TreeNodeBinGroup>();
            foreach (TreeNodeBinGroup bg in BinGroups)
                if (bg.Bins.Count == 0)
                    toremove.Add(bg);
            foreach (TreeNodeBinGroup bg in toremove)
                BinGroups.Remove(bg);
        }
    }
}
