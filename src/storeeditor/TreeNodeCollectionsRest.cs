/*
 * Keeps the child collection nodes of a tree node and passes unlink, unload and expand calls down
 * to each of them.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Microsoft.Win32;

using DotSpatial.Data;
using DotSpatial.Projections;

using Newtonsoft.Json;
using System.Reflection.Metadata.Ecma335;

namespace storeeditor
{
    public class TreeNodeCollectionsRest : TreeNodeBase
    {
        public ObservableCollection<TreeNodeCollectionRest> Collections
        {
            get;
            set;
        } = new ObservableCollection<TreeNodeCollectionRest>();

        public TreeNodeCollectionsRest(TreeNodeBinRest aParent, System.Windows.Threading.Dispatcher aDispatcher)
            : base(aDispatcher, "collections", aParent)
        {
            FontStyle = FontStyles.Italic;
        }

        /// <summary>
        /// Unlinks every child collection before unlinking this node itself.
        /// </summary>
        public override void Unlink()
        {
            foreach (var tnp in Collections)
            {
                tnp.Unlink();
            }
            base.Unlink();
        }

        /// <summary>
        /// Each child is unloaded and then unlinked, and the list is emptied so the node has no
        /// collections afterward.
        /// </summary>
        public void HandleUnload()
        {
            foreach (var tnp in Collections)
            {
                tnp.HandleUnload();
                tnp.Unlink();
            }
            Collections.Clear();
        }

        /// <summary>
        /// Expanding or collapsing applies to each child's whole subtree through ExpandAll.
        /// </summary>
        protected override void ExpandChildren(bool aExpand)
        {
            foreach (var tnp in Collections)
            {
                tnp.ExpandAll(aExpand);
            }
        }

        public void MINewCollection()
        {
        }
    }
}
