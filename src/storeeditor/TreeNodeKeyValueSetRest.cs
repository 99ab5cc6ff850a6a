/*
 * Represents one key/value set of a REST bin in the tree. Every server call goes through the hub's
 * Connection, using the bin header and the set header as the address, and acts only when Hub is a
 * TreeNodeHubRest. MIOpen builds a two-column DataSetKeyValueSetRest table keyed on name and fills
 * it from the server. It then registers the table with the hub and selects its tab, and links it
 * later on the dispatcher. ProcessResponseData applies a tagged byte stream to that table, while
 * Truncate, RemoveObject and UpdateObject send local changes to the server.
 */
using System.Collections.Generic;
using System.Data;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using SELLEVEX;
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;


namespace storeeditor
{
    public class TreeNodeKeyValueSetRest : TreeNodeBase
    {
        /// <summary>
        /// Backing field for Loaded.
        /// </summary>
        protected bool fLoaded;

        public bool RemoteUpdate = false;

        public TreeNodeKeyValueSetRest(TreeNodeKeyValueSetsRest aParent,
                                      System.Windows.Threading.Dispatcher aDispatcher,
                                      string aKeyValueSetName
            )
            : base(aDispatcher, aKeyValueSetName, aParent)
        {
        }
        ~TreeNodeKeyValueSetRest()
        {
        }

        public bool Loaded
        {
            get { return fLoaded; }
            // Going from true to false calls HandleUnload before the flag is cleared, which
            // removes the dataset from the hub; loaded nodes are shown in italics.
            set
            {
                if (fLoaded && (!value))
                    HandleUnload();
                fLoaded = value;
                this.FontStyle = fLoaded ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        public void HandleUnload()
        {
            Hub.DataSets.Remove(Dataset);
        }

        public void MICopy()
        {
        }

        /// <summary>
        /// Copies the set's pairs to a set of the name given in a bin of the hub chosen.
        /// </summary>
        public void MICopyToOtherBin()
        {
            // The error appears only when the copy fails; if the target prompt returns false,
            // nothing happens.
            if (Hub is TreeNodeHubRest hub && BinRest.AskCopyTarget(hub, "key/value set", Header, out string bin, out string name))
            {
                if (!CopyTo(hub, bin, name))
                    MessageBoxes.ShowMessageBoxError($"Could not copy key/value set {Header} to {name} in bin {bin}", "Could not copy key/value set");
            }
        }

        /// <summary>
        /// Copies the set, under its name, to each bin checked of the bins of its group (those with
        /// a dot in their name); with RemoveBeforeCopy the set there is removed first.
        /// </summary>
        public void MICopyToMultipleBins()
        {
            // The three callbacks test whether the target bin already lists this set's name,
            // remove the set there, and copy it under the same name.
            if (Hub is TreeNodeHubRest hub)
                BinRest.CopyToMultipleBins("key/value set", Header, "Copy key/value set to multiple bins",
                    (bin) => hub.Connection.BinGet(bin).Item2.Contains(Header),
                    (bin) => hub.Connection.KeyValueSetRemove(bin, Header),
                    (bin) => CopyTo(hub, bin, Header));
        }

        /// <summary>
        /// Sets the pairs of this set in set aName of bin aBin; false when they could not be read or
        /// set.
        /// </summary>
        private bool CopyTo(TreeNodeHubRest aHub, string aBin, string aName)
        {
            // Reads the pairs from this set's own bin; if the result is not a JObject, the &&
            // stops before anything is written and false is returned.
            return aHub.Connection.KeyValueSetGet(BinRest.Header, Header) is JObject values && aHub.Connection.KeyValueSetSet(aBin, aName, values);
        }

        public void MIRemove()
        {
            // Hub is checked only after the user confirms, and with a non-REST hub the confirmed
            // removal does nothing.
            if (MessageBoxes.ShowMessageBoxConfirm("Are you sure you want to remove key/value set " + this.Header + " ?",
                                               "Remove key/value set", 
                                               System.Windows.MessageBoxImage.Warning, MessageBoxResult.Cancel) && Hub is TreeNodeHubRest hub)
            {
                // The open dataset and the tree entry are removed only after the server reports
                // success.
                if (hub.Connection.KeyValueSetRemove(BinRest.Header, Header))
                {
                    if (Dataset != null)
                    {
                        // The reference is kept before Unlink so that the object removed from
                        // Hub.DataSets is the one that was open.
                        DataSetBase removeSet = Dataset;
                        Dataset.Unlink();
                        Hub.DataSets.Remove(removeSet);
                    }
                    (ParentNode as TreeNodeKeyValueSetsRest)?.KeyValueSets.Remove(this);
                }
                else
                    MessageBoxes.ShowMessageBoxError($"Could not remove key/value set {Header} from bin {BinRest.Header}", "Could not remove key/value set");
            }
        }

        public void MITruncate()
        {
            // Local rows are cleared before the server is asked to truncate, and they are cleared
            // even when Hub is not a REST hub.
            if (Dataset is DataSetKeyValueSetRest ds)
            {
                ds.Data.Clear();
            }
            Truncate();
        }

        internal void MIFingerprint()
        {
            if (Hub is TreeNodeHubRest hub)
            {
                // The fingerprint is put on the clipboard and also shown in a message.
                string fingerprint = hub.Connection.KeyValueSetFingerprint(BinRest.Header, Header);
                Clipboard.SetText(fingerprint);
                MessageBoxes.ShowMessageBoxInfo($"Finger print for key/value set '{Header}' in '{BinRest.Header}': {fingerprint}\na copy is put on the clipboard", "Key/value set fingerprint");
            }
        }

        public void MIOpen()
        {
            // The newline separates bin and set in the name that the parameters editor tests with
            // EndsWith.
            string datasetName = BinRest.Header + "\n" + Header;
            // Opening again discards any open dataset, so each set has at most one table
            // registered with the hub.
            if (Dataset != null)
            {
                DataSetBase removeSet = Dataset;
                Dataset.Unlink();
                Hub.DataSets.Remove(removeSet);
            }
            var keyValueSet = new DataSetKeyValueSetRest(fDispatcher) { TreeNode = this, Name = datasetName };
            Dataset = keyValueSet;
            var col1 = keyValueSet.Data.Columns.Add("name");
            // Making name the primary key lets ProcessResponseData look up rows with Rows.Find;
            // the server's JObject keys are unique, so the adds below cannot collide.
            keyValueSet.Data.PrimaryKey = new DataColumn[] { col1 };
            var col2 = keyValueSet.Data.Columns.Add("value");

            if (Hub is TreeNodeHubRest hub && hub.Connection.KeyValueSetGet(BinRest.Header, Header, true) is JObject content)
            {
                foreach (var item in content)
                {
                    DataRow row = Dataset.Data.NewRow();
                    row["name"] = item.Key;
                    // String values are stored as plain text; other values are stored as compact
                    // JSON text, so arrays stay parseable.
                    row["value"] = item.Value.Type == JTokenType.String ? (string)item.Value : item.Value.ToString(Formatting.None);
                    Dataset.Data.Rows.Add(row);
                }
            }
            // The table is filled before it is added and its tab selected.
            Hub.DataSets.Add(Dataset);
            Hub.DataSetsTabControl.SelectedValue = Dataset;
            // Link and UpdateProperties are queued with BeginInvoke, so they run after the current
            // dispatcher work, including the tab selection.
            this.fDispatcher.BeginInvoke(new Action(() =>
            {
                keyValueSet.Link(true);
                keyValueSet.UpdateProperties();
            }), System.Array.Empty<object>());
        }

        public override void MIClose()
        {
        }

        /// <summary>
        /// Reads a tag and then its field until the buffer is empty. A key that is not in the table
        /// starts a pending row, which is added only when the next key arrives or at the end, so a
        /// following value tag fills it first. For the tags 98 "a" (new), 26 "1", 98 "b", row a is
        /// added with value 1 when "b" is read. A value tag before any key has no row and is
        /// dropped.
        /// </summary>
        void ProcessResponseData(TEventEntry eventEntry, TByteBuffer responseData)
        {
            string keyName;
            // The stream ID read under keyStreamID applies to the stream header, body and end
            // events that follow; until one is read, Guid.Empty is passed.
            Guid guid = Guid.Empty;
            DataRow row = null;
            bool isNew = false;
            DataSetKeyValueSetRest ds = Dataset as DataSetKeyValueSetRest;
            while (responseData.Remaining > 0)
            {
                uint tag = responseData.BB_read_uint32();
                switch (tag)
                {
                    case 98:
                        keyName = responseData.BB_read_string();
                        if (isNew)
                        {
                            ds.Data.Rows.Add(row);
                            isNew = false;
                        }
                        // An existing row is updated in place, and a value tag sets its field
                        // directly.
                        row = ds.Data.Rows.Find(keyName);
                        if (row == null)
                        {
                            row = ds.Data.NewRow();
                            row["name"] = keyName;
                            isNew = true;
                        }
                        break;
                    case 26:
                        var value = responseData.BB_read_string();
                        if (row != null)
                        {
                            row.SetField("value", value);
                        }
                        break;
                    case TStreamCache.keyStreamHeader:
                        var streamName = responseData.BB_read_string();
                        eventEntry.HandleStreamHeader(guid, streamName, null);
                        break;
                    case TStreamCache.keyStreamBody:
                        var streamData = responseData.BB_read_bytes();
                        eventEntry.HandleStreamBody(guid, streamData);
                        break;
                    case TStreamCache.keyStreamEnd:
                        var streamError = responseData.BB_read_bool();
                        eventEntry.HandleStreamEnd(guid, streamError);
                        break;
                    case TStreamCache.keyStreamID:
                        guid = responseData.BB_read_guid();
                        break;
                    // Removes the row with that key, if there is one.
                    case 90:
                        keyName = responseData.BB_read_string();
                        DataRow remove = ds.Data.Rows.Find(keyName);
                        if (remove != null)
                        {
                            ds.Data.Rows.Remove(remove);
                        }
                        break;
                    // Skips this tag's field and empties the table.
                    case 34:
                        responseData.BB_read_skip(tag);
                        ds.Data.Rows.Clear();
                        break;
                    default:
                        responseData.BB_read_skip(tag);
                        break;
                }
                // Rearm is called after every tag, whatever its kind.
                ds.Rearm();
            }
            // Adds a new row whose key was the last one in the stream.
            if (isNew)
            {
                ds.Data.Rows.Add(row);
            }
        }

        #region ActionBase

        public override bool Default()
        {
            // The default action for this node opens the set, as a double-click would.
            MIOpen();
            return true;
        }

        internal void Truncate()
        {
            if (Hub is TreeNodeHubRest hub)
            {
                hub.Connection.KeyValueSetTruncate(BinRest.Header, Header);
            }
        }

        internal void RemoveObject(string aName)
        {
            if (Hub is TreeNodeHubRest hub)
            {
                // A null value removes the key.
                hub.Connection.KeyValueSetSet(BinRest.Header, Header, new JObject { [aName] = null });
            }
        }

        internal void UpdateObject(string aName, string aValue)
        {
            if (Hub is TreeNodeHubRest hub)
            {
                // The value is sent as a JSON string token in a one-key object, so only this key
                // is set on the server.
                JObject content = new();
                content[aName] = aValue;
                hub.Connection.KeyValueSetSet(BinRest.Header, Header,content);
            }
        }

        #endregion ActionBase
    }
}
