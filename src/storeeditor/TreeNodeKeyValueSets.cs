/*
 * Groups the key/value set nodes under a bin in the tree, shown in italics under the fixed header
 * "key/value sets". Unlinking, unloading and expanding are passed down to each child set, and
 * MINewKeyValueSet asks for a name, then adds and opens a new set.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace storeeditor
{
    public class TreeNodeKeyValueSets : TreeNodeBase
    {
        public ObservableCollection<TreeNodeKeyValueSet> KeyValueSets { get; set; } = [];

        public TreeNodeKeyValueSets(TreeNodeBin aParent, Dispatcher aDispatcher) : base(aDispatcher, "key/value sets", aParent)
        {
            FontStyle = FontStyles.Italic;
        }
        public override void Unlink()
        {
            // Children are unlinked before the base node itself.
            foreach (TreeNodeKeyValueSet keyValueSet in KeyValueSets)
            {
                keyValueSet.Unlink();
            }
            base.Unlink();
        }
        /// <summary>
        /// Each child is unloaded and then unlinked, and the list is emptied afterwards, so the
        /// node shows no sets until new ones are added.
        /// </summary>
        public void HandleUnload()
        {
            foreach (TreeNodeKeyValueSet keyValueSet in KeyValueSets)
            {
                keyValueSet.HandleUnload();
                keyValueSet.Unlink();
            }
            KeyValueSets.Clear();
        }
        protected override void ExpandChildren(bool aExpand)
        {
            foreach (TreeNodeKeyValueSet keyValueSet in KeyValueSets)
            {
                keyValueSet.ExpandAll(aExpand);
            }
        }
        public void MINewKeyValueSet()
        {
            // create a new key value set
            storeeditor.ViewerEditor.NewDataElementWindow newElementWindow = new()
            {
                ElementDataType = "Key/value set",
                ElementName = ""
            };
            // The dialog offers parameters and indicatorsdefinitions as suggested names, and the
            // name field starts empty.
            newElementWindow.OptionalElementNames.Add("parameters");
            newElementWindow.OptionalElementNames.Add("indicatorsdefinitions");
            // ShowDialog returns a nullable bool, so only an explicit true creates the set;
            // cancelling or closing the dialog adds nothing.
            if (newElementWindow.ShowDialog() == true)
            {
                TreeNodeKeyValueSet nodeKeyValueSet = new(this, fDispatcher, newElementWindow.ElementName);
                KeyValueSets.Add(nodeKeyValueSet);
                // open automatically
                nodeKeyValueSet.MIOpen();
            }
        }
    }
}
