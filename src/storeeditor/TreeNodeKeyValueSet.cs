using System;
using System.Data;
using System.Windows;
using System.Windows.Threading;
using SELLEVEX;

namespace storeeditor
{
    /// <summary>
    /// Node of one key/value set in a bin of a native hub; opening it shows the set as a
    /// name/value table whose edits are sent to the store.
    /// </summary>
    public class TreeNodeKeyValueSet : TreeNodeBase
    {
        public bool RemoteUpdate = false;

        public TreeNodeKeyValueSet(TreeNodeKeyValueSets aParent, Dispatcher aDispatcher, string aKeyValueSetName)
            : base(aDispatcher, aKeyValueSetName, aParent)
        {
        }

        /// <summary>
        /// The event of this key/value set on the native hub.
        /// </summary>
        public TEventEntry? KeyValueSetEvent => (Hub as TreeNodeHubNative)?.Connection?.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets("data.bins." + Bin.Header, Header));

        public void HandleUnload()
        {
            Hub.DataSets.Remove(Dataset);
        }

        /// <summary>
        /// Shows the set's pairs, as the store answers them, in a new tab.
        /// </summary>
        public void MIOpen()
        {
            if (Dataset != null)
            {
                DataSetBase removeSet = Dataset;
                Dataset.Unlink();
                Hub.DataSets.Remove(removeSet);
            }
            DataSetKeyValueSet keyValueSet = new DataSetKeyValueSet(fDispatcher) { TreeNode = this, Name = Bin.Header + "\n" + Header };
            Dataset = keyValueSet;
            DataColumn nameColumn = keyValueSet.Data.Columns.Add("name");
            keyValueSet.Data.PrimaryKey = new DataColumn[] { nameColumn };
            keyValueSet.Data.Columns.Add("value");
            Bin.BinEvent?.Request(IMB5ProtocolWorld.OpenAlt(Header), out _);
            TByteBuffers? responses = KeyValueSetEvent?.Request(IMB5ProtocolWorld.Inquire(), out _);
            if (responses != null)
            {
                foreach (byte[] response in responses.Buffers)
                {
                    TByteBuffer buffer = new TByteBuffer(response);
                    string key = "";
                    while (buffer.Remaining > 0)
                    {
                        uint fieldKey = buffer.BB_read_uint32();
                        if (fieldKey == IMB5ProtocolWorld.keyKey)
                            key = buffer.BB_read_string();
                        else if (fieldKey == IMB5ProtocolWorld.keyValue)
                            keyValueSet.Data.LoadDataRow(new object[] { key, buffer.BB_read_string() }, true);
                        else
                            buffer.BB_read_skip(fieldKey);
                    }
                }
            }
            Hub.DataSets.Add(Dataset);
            Hub.DataSetsTabControl.SelectedValue = Dataset;
            fDispatcher.BeginInvoke(new Action(() =>
            {
                keyValueSet.Link(true);
                keyValueSet.UpdateProperties();
            }));
        }

        public void MIRemove()
        {
            if (MessageBoxes.ShowMessageBoxConfirm($"Are you sure you want to remove key/value set {Header} ?", "Remove key/value set", MessageBoxImage.Warning, MessageBoxResult.Cancel))
            {
                Bin.BinEvent?.Request(IMB5ProtocolWorld.RemoveAlt(Header), out _);
                if (ParentNode is TreeNodeKeyValueSets keyValueSets)
                    keyValueSets.KeyValueSets.Remove(this);
            }
        }

        public override bool Default()
        {
            MIOpen();
            return true;
        }

        /// <summary>
        /// Removes the pair aName from the set in the store.
        /// </summary>
        internal void RemoveObject(string aName)
        {
            KeyValueSetEvent?.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKeyRemoved, aName));
        }

        /// <summary>
        /// Sets the pair aName to aValue in the store.
        /// </summary>
        internal void UpdateObject(string aName, string aValue)
        {
            KeyValueSetEvent?.SignalEvent(TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, aName), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, aValue)));
        }
    }
}
