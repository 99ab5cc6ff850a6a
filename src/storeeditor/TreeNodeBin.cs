/*
 * A tree node for one bin on a native hub, owning three group nodes (collections, key/value sets
 * and matrices) that Groups holds for display and for passing unlink and expand-all down. On
 * expand it opens the bin through the hub, asks over the bin event for its item names, clears the
 * groups and refills them sorted by name. Setting Loaded from true to false clears the groups and
 * collapses the node. Remove and rename send requests on the hub's data event and show an error on
 * a nonzero result, while the matrix copy and remove ignore their result.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SELLEVEX;

namespace storeeditor
{
    /// <summary>
    /// Node of one bin on a native hub, with its collections, key/value sets and matrices; they
    /// are inquired from the store when the node is expanded.
    /// </summary>
    public class TreeNodeBin : TreeNodeBase
    {
        /// <summary>
        /// Holds exactly the three group nodes added by the constructor, in the order collections,
        /// key/value sets, matrices; Unlink and ExpandChildren walk this list.
        /// </summary>
        public ObservableCollection<TreeNodeBase> Groups { get; set; } = new ObservableCollection<TreeNodeBase>();

        protected bool fLoaded = false;

        public string SrcEPSG = "";
        public string DstEPSG = "";

        public TreeNodeBin(TreeNodeBinGroup aParent, Dispatcher aDispatcher, string aBinName)
            : base(aDispatcher, aBinName, aParent)
        {
            Collections = new TreeNodeCollections(this, aDispatcher);
            Groups.Add(Collections);
            KeyValueSets = new TreeNodeKeyValueSets(this, aDispatcher);
            Groups.Add(KeyValueSets);
            Matrices = new TreeNodeMatrices(this, aDispatcher);
            Groups.Add(Matrices);
        }

        public TreeNodeCollections Collections { get; private set; }
        public TreeNodeKeyValueSets KeyValueSets { get; private set; }
        public TreeNodeMatrices Matrices { get; private set; }

        public TreeNodeBinGroup BinGroup => ParentNode as TreeNodeBinGroup;

        /// <summary>
        /// The event of this bin on the native hub ("data.bins." and the bin name).
        /// </summary>
        public TEventEntry? BinEvent => (Hub as TreeNodeHubNative)?.Connection?.EventEntry("data.bins." + Header);

        public bool Loaded
        {
            get => fLoaded;
            set
            {
                // Only a change from true to false clears the children; setting the same value
                // again just refreshes the font.
                if (fLoaded && !value)
                    HandleUnload();
                fLoaded = value;
                // Italic marks a loaded bin in the tree.
                FontStyle = fLoaded ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        public void HandleUnload()
        {
            Collections.HandleUnload();
            KeyValueSets.HandleUnload();
            Matrices.HandleUnload();
            // Collapsing means the next expand goes through HandleExpand again and lists the items
            // anew.
            IsExpanded = false;
        }

        public override void Unlink()
        {
            // Children are unlinked before the node itself.
            foreach (TreeNodeBase node in Groups)
                node.Unlink();
            base.Unlink();
        }

        protected override void ExpandChildren(bool aExpand)
        {
            foreach (TreeNodeBase node in Groups)
                node.ExpandAll(aExpand);
        }

        /// <summary>
        /// On expand the bin is opened and its items are listed anew.
        /// </summary>
        public override void HandleExpand(bool aIsExpanded)
        {
            // Collapsing, a hub that is not native, or OpenBin returning false leaves the current
            // children as they are.
            if (aIsExpanded && Hub is TreeNodeHubNative hub && hub.OpenBin(Header))
            {
                var (collections, keyValueSets, matrices) = IMB5ProtocolWorld.InquireBin(BinEvent);
                // The groups are cleared before refilling, so expanding twice does not add the
                // same names twice.
                Collections.HandleUnload();
                KeyValueSets.HandleUnload();
                Matrices.HandleUnload();
                // Names are sorted with the default string order, so the tree order does not
                // depend on the order the store returns them in.
                foreach (string collection in collections.OrderBy(c => c))
                    Collections.Collections.Add(new TreeNodeCollection(Collections, fDispatcher, collection));
                foreach (string keyValueSet in keyValueSets.OrderBy(k => k))
                    KeyValueSets.KeyValueSets.Add(new TreeNodeKeyValueSet(KeyValueSets, fDispatcher, keyValueSet));
                foreach (string matrix in matrices.OrderBy(m => m))
                {
                    // Each matrix is checked on the hub connection; any matrix not reported as
                    // float gets a double node.
                    if (TreeNodeMatrices.IsFloatMatrix(hub.Connection, matrix))
                        Matrices.Matrices.Add(new TreeNodeMatrixFloat(Matrices, fDispatcher, matrix));
                    else
                        Matrices.Matrices.Add(new TreeNodeMatrixDouble(Matrices, fDispatcher, matrix));
                }
            }
        }

        /// <summary>
        /// The EPSG code of the project's coordinates, used when the bin has no DstEPSG.
        /// </summary>
        public string FindBaseProjectEPSG()
        {
            // Always returns the same fixed code, whatever the bin.
            return $"EPSG:{28992}";
        }

        public void MIRemove()
        {
            // The confirm box defaults to Cancel; nothing is sent unless the user confirms and the
            // hub is native.
            if (Hub is TreeNodeHubNative hub && MessageBoxes.ShowMessageBoxConfirm($"Are you sure you want to remove bin {Header} ?", "Remove bin", MessageBoxImage.Warning, MessageBoxResult.Cancel))
            {
                hub.DataEvent.Request(IMB5ProtocolWorld.Remove(Header), out int result);
                if (result != 0)
                    MessageBoxes.ShowMessageBoxError($"Could not remove bin {Header}", "Could not remove bin");
            }
        }

        public void MIRename()
        {
            OneQuestionDialog dialog = new OneQuestionDialog
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = "Rename bin",
                DialogQuestion = "How should the bin be renamed",
                DialogAnswer = Header
            };
            // No request is sent on cancel or when the new name equals the old one ignoring case,
            // so renaming "Roads" to "roads" does nothing.
            if (Hub is TreeNodeHubNative hub && dialog.ShowDialog() == true && !dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase))
            {
                // Old and new names travel as two keyed strings joined into one buffer.
                hub.DataEvent.Request(TByteBuffer.BB_join(
                    TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyRenameBinOld, Header),
                    TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyRenameBinNew, dialog.DialogAnswer)), out int result);
                if (result != 0)
                    MessageBoxes.ShowMessageBoxError($"Could not rename bin {Header} to {dialog.DialogAnswer}", "Could not rename bin");
            }
        }

        /// <summary>
        /// Copies matrix aFrom of this bin to aTo in the same bin.
        /// </summary>
        public void CopyMatrix(string aFrom, string aTo)
        {
            // The request goes to the matrix's own event, named from the bin event name and aFrom;
            // on a non-native hub nothing is sent.
            if (Hub is TreeNodeHubNative hub)
                hub.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix("data.bins." + Header, aFrom)).Request(
                    TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, aTo), out _);
        }

        public void RemoveMatrix(string aName)
        {
            // When BinEvent is null no request is sent; the result code is discarded either way.
            BinEvent?.Request(IMB5ProtocolWorld.RemoveMatrix(aName), out _);
        }
    }
}
