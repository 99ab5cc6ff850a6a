using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace storeeditor
{
    /// <summary>
    /// Node of a native hub that groups the bins whose names share the text before the first dot.
    /// </summary>
    public class TreeNodeBinGroup : TreeNodeBase
    {
        public ObservableCollection<TreeNodeBin> Bins { get; set; } = new ObservableCollection<TreeNodeBin>();

        public TreeNodeBinGroup(TreeNodeHubNative aParent, Dispatcher aDispatcher, string aBinsName)
            : base(aDispatcher, aBinsName, aParent)
        {
            FontStyle = System.Windows.FontStyles.Italic;
        }

        public override void Unlink()
        {
            foreach (TreeNodeBin bin in Bins)
                bin.Unlink();
            base.Unlink();
        }

        /// <summary>
        /// Returns the bin node of aBinID (matched ignoring case), added when not there yet, with
        /// its Loaded state set to aLoaded.
        /// </summary>
        public TreeNodeBin AddOrGetBinInUI(string aBinID, bool aLoaded)
        {
            TreeNodeBin? bin = Bins.FirstOrDefault(b => b.Header.Equals(aBinID, StringComparison.OrdinalIgnoreCase));
            if (bin == null)
            {
                bin = new TreeNodeBin(this, fDispatcher, aBinID);
                Bins.Add(bin);
            }
            bin.Loaded = aLoaded;
            return bin;
        }

        /// <summary>
        /// Offers the bins of this group for removal (the hub's RemoveGroup).
        /// </summary>
        public void MIRemove()
        {
            if (Hub is TreeNodeHubNative hub)
                hub.RemoveGroup(Header, Bins.Select(b => b.Header));
        }

        protected override void ExpandChildren(bool aExpand)
        {
            foreach (TreeNodeBin bin in Bins)
                bin.ExpandAll(aExpand);
        }
    }
}
