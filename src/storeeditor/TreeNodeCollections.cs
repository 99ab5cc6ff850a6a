/*
 * Holds the collection nodes of one bin under a single italic "collections" tree node. It passes
 * unlink, unload and expand calls down to each child. It also creates new collections from a
 * dialog that offers the hub's schema names in sorted order. Creation only works under a native
 * hub.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.CSharp.RuntimeBinder;

using SELLEVEX;
using storeeditor.ViewerEditor;
using System.Collections.ObjectModel;

namespace storeeditor
{
    public class TreeNodeCollections : TreeNodeBase
    {
        public ObservableCollection<TreeNodeCollection> Collections { get; set; } = [];

        public TreeNodeCollections(TreeNodeBin aParent, Dispatcher aDispatcher) : base(aDispatcher, "collections", aParent)
        {
            FontStyle = FontStyles.Italic;
        }

        public override void Unlink()
        {
            foreach (TreeNodeCollection collection in Collections)
            {
                collection.Unlink();
            }
            base.Unlink();
        }

        /// <summary>
        /// Each child is unloaded and unlinked before the list is cleared, so no child stays linked
        /// after removal.
        /// </summary>
        public void HandleUnload()
        {
            foreach (TreeNodeCollection collection in Collections)
            {
                collection.HandleUnload();
                collection.Unlink();
            }
            Collections.Clear();
        }

        protected override void ExpandChildren(bool aExpand)
        {
            foreach (TreeNodeCollection collection in Collections)
            {
                collection.ExpandAll(aExpand);
            }
        }

        public void MINewCollection()
        {
            if (Hub is TreeNodeHubNative node)
            {
                NewDataElementWindow ndew = new()
                {
                    ElementDataType = "Collection",
                    ElementName = "",
                };

                List<string> names = node.SchemaNames();
                names.Sort();
                foreach (var name in names)
                {
                    ndew.OptionalElementNames.Add(name);
                }

                bool? dialog_ok = ndew.ShowDialog();
                // A null dialog result counts as cancel; only an explicit true creates and opens
                // the new collection.
                if (dialog_ok != null && (bool)dialog_ok)
                {
                    TreeNodeCollection newNode = new(this, fDispatcher, ndew.ElementName);
                    Collections.Add(newNode);
                    newNode.MIOpen();
                }
            }
        }
    }
}
