/*
 * A REST-backed hub node for the store editor tree that connects through a TRestApiV1 client and
 * shows the server's bins grouped by name prefix. HandleConnect logs in with a SHA-256 hash of the
 * stored password and then calls InquireBins to rebuild BinGroups. HandleDisconnect logs out and
 * clears that state. The popup menu methods, Default and RemoveGroup drive these steps:
 * RemoveGroup deletes bins on a worker thread and then refreshes the tree on the UI dispatcher.
 * BinGroups, BinsRead and the connection token are the shared state these paths read and reset.
 */
namespace storeeditor
{
    using SELLEVEX;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using System.Security;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    public class TreeNodeHubRest : TreeNodeHub
    {
        private SELLEVEX.TRestApiV1 fConnection;

        /// <summary>
        /// Holds one entry per bin-name prefix, rebuilt by InquireBins and emptied on disconnect.
        /// </summary>
        public ObservableCollection<TreeNodeBinGroupRest> BinGroups { get; set; } = new ObservableCollection<TreeNodeBinGroupRest>();

        /// <summary>
        /// Set true only after a successful bin listing with a valid token, and reset to false by
        /// HandleDisconnect.
        /// </summary>
        public bool BinsRead;

        public TreeNodeHubRest(ObservableCollection<DataSetBase> aDataSets, ObservableCollection<TreeNodeHub> aHubs,
                        TabControl aDataSetsTabControl, Dispatcher aDispatcher, string aHubURI, bool aConnected, string aUserName,
                        SecureString aPassword)
            : base(aDataSets, aHubs, aDataSetsTabControl, aDispatcher, aHubURI, aConnected, aUserName, aPassword)
        {
            // The client is created once per hub, from the hub URI and a version number of 1;
            // log-in and log-out later reuse the same instance.
            this.fConnection = new SELLEVEX.TRestApiV1(SELLEVEX.TRestApiV1.ApiUriPostFix(aHubURI, 1));
        }

        public override string HubState()
        {
           return  fHubURI + "="+ fUserName;
        }

        public SELLEVEX.TRestApiV1 Connection
        {
            get
            {
                return fConnection;
            }
        }

        public bool IsOpen
        {
            // A hub counts as open only while the client holds a valid token, and false when there
            // is no client.
            get { return Connection?.IsValidToken ?? false; }
        }

        public void RemoveGroup(string aGroupName, IEnumerable<string> aBinNames)
        {
            SelectBinsToCleanupWindow dialog = new SelectBinsToCleanupWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Title = "Remove bins of group " + aGroupName
            };
            // Bins are listed in ordinal name order, and all start as selected, so confirming the
            // dialog unchanged removes the whole group.
            foreach (var binName in aBinNames.OrderBy(b => b))
                dialog.Bins.Add(new CleanupWindowBin() { Name = binName, Selected = true});
            if (dialog.ShowDialog() == true)
            {
                // The progress dialog is created on the calling thread before the work moves to
                // the pool thread.
                SELLEVEX.ProgressDialog progress = SELLEVEX.ProgressDialog.Create(Application.Current.MainWindow, dialog.Title, "initialising", WindowStartupLocation.CenterOwner);
                Task.Run(() =>
                {
                    int countError = 0;
                    int countProcessed = 0;
                    progress.ProgressAction = $"Removing {dialog.Bins.Count} bins";
                    foreach (var bin in dialog.Bins)
                    {
                        if (bin.Selected)
                        {
                            if (!Connection.BinRemove(bin.Name))
                            {
                                ++countError;
                                progress.ProgressError = true;
                            }
                        }
                        ++countProcessed;
                        // countProcessed also counts unselected bins, so the bar reflects progress
                        // through the list: with 4 bins, the value after each step is 25, 50, 75,
                        // 100.
                        progress.ProgressValuePercent = 100 * countProcessed / dialog.Bins.Count;
                        // Cancelling stops before the next bin; bins already removed stay removed.
                        if (progress.IsCancelled)
                            break;
                    }
                    if (progress.ProgressError)
                        progress.ProgressAction = $"Could not remove {countError} bins!";
                    progress.DispatchCheckedClose();
                    // The refresh is sent back through the dispatcher because InquireBins changes
                    // BinGroups, which the tree view is bound to; BeginInvoke does not wait for
                    // it.
                    fDispatcher.BeginInvoke(() =>
                    {
                        InquireBins();
                    });
                });
            }
        }

        private void HandleConnect()
        {
            // Existing child links are dropped first so that a reconnect starts from a clean tree.
            Unlink();
            if( fPassword==null)
            {
                // With no stored password, the edit action runs first; the password is checked
                // again afterwards because it may still be null, in which case nothing is
                // attempted.
                MIEdit(false);
            }
            if (fPassword != null )
            {
                // The SecureString is read as plain text through NetworkCredential only to hash
                // it; the server receives the hash, not the password.
                String pwsha256 = TRest.SHA256HashPassword(new NetworkCredential(string.Empty, fPassword).Password);
                if (Connection?.Login(fUserName, pwsha256) == System.Net.HttpStatusCode.Unauthorized)
                {
                    FontColor = BrushRed;
                    // Clearing the password means the next open goes through MIEdit again instead
                    // of retrying rejected credentials.
                    fPassword = null;
                    return;
                }
                else
                {
                    if (Connection.IsValidToken)
                    {
                        FontWeight = FontWeights.Bold;
                        FontColor = BrushBlack;
                        InquireBins();
                        IsExpanded = true;
                    }
                    else
                    {
                        // The login was not refused but gave no valid token, which is treated the
                        // same as a rejected login.
                        FontColor = BrushRed;
                        fPassword = null;
                    }
                }
            }
        }

        public void InquireBins()
        {            
            // Groups are cleared even when the hub is not connected, so a closed hub shows no
            // stale bins.
            BinGroups.Clear();
            if (Connection!=null && Connection.IsValidToken)
            {
                string[]  binNames = Connection.BinsGet();
                foreach (var binName in binNames)
                {
                    // The group is the text before the first dot, so "sales.q1.x" goes in "sales",
                    // and a name with no dot is its own group.
                    string groupName = binName.Split('.')[0];
                    bool found = false;
                    foreach(TreeNodeBinGroupRest group  in BinGroups)
                    {
                        // Matching ignores case, so "Sales.a" and "sales.b" share one group whose
                        // header is the spelling seen first.
                        if ( groupName.Equals(group.Header,StringComparison.OrdinalIgnoreCase))
                        {
                            group.AddOrGetBinInUI(binName, false);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        TreeNodeBinGroupRest newGroup = new TreeNodeBinGroupRest(this, fDispatcher, groupName);
                        BinGroups.Add(newGroup);
                        newGroup.AddOrGetBinInUI(binName, false);
                    }
                }
                BinsRead = true;
            }
        }

        protected void HandleDisconnect( bool aError)
        {
            FontWeight = FontWeights.UltraLight;
            FontColor = aError ? BrushRed : BrushBlack;
            // Logout is sent only while the token is valid, so closing a hub that never connected
            // makes no server call.
            if ( Connection != null && Connection.IsValidToken)
                Connection.Logout();
            // Unlink runs before BinGroups is cleared because Unlink walks the groups to unlink
            // each one.
            Unlink();
            BinGroups.Clear();
            BinsRead =false;
        }

        #region Unlink and Remove ----------------------------------------------------------

        public override void Unlink()
        {
            foreach( TreeNodeBinGroupRest group in BinGroups)
            {
                group.Unlink();
            }
            base.Unlink();
        }

        #endregion Unlink and Remove -------------------------------------------------------

        #region PopUp Menu event handlers --------------------------------------------------
        public override void MIClose()
        {
            // Iterates over a copy because the loop removes entries from DataSets, which would
            // break enumeration of the live collection.
            foreach (DataSetBase dataset in DataSets.ToArray())
            {
                // Only data sets opened from this hub are closed; data sets from other hubs stay
                // open.
                if (dataset.TreeNode == this)
                {
                    dataset.Unlink();
                    this.DataSets.Remove(dataset);
                }
            }
            HandleDisconnect(false);
        }

        public void MIOpen()
        {
            HandleConnect();
        }

        #endregion PopUp Menu event handlers -------------------------------------------

        protected static void AddToTreeSorted(ObservableCollection<ViewerEditor.LocalArchiveContentsElement> aCollection, ViewerEditor.LocalArchiveContentsElement aElementToInsert)
        {
            int index = 0;
            // Assumes the collection is already sorted, ignoring case: inserting "B" into [a, c]
            // stops at "c" and goes to index 1.
            foreach (ViewerEditor.LocalArchiveContentsElement element in aCollection)
            {
                // Only a strictly greater name stops the scan, so an equal name is placed after
                // the existing ones, and if no name is greater the element is appended.
                if (String.Compare(aElementToInsert.Name, element.Name, true) < 0)
                {
                    aCollection.Insert(index, aElementToInsert);
                    return;
                }
                index++;
            }
            aCollection.Add(aElementToInsert);
        }

        protected override void ExpandChildren(bool aExpand)
        {
            foreach (TreeNodeBinGroupRest group in BinGroups)
            {
                group.ExpandAll(aExpand);
            }
        }


        /// <summary>
        /// The default action toggles the connection: an open hub is closed, a closed one is
        /// opened.
        /// </summary>
        public override bool Default()
        {
            if (this.IsOpen)
                this.MIClose();
            else
                this.MIOpen();
            return true;
        }

        public bool OpenBin( string aBinName)
        {
            return true;
        }

        public void RemoveEmptyGroups()
        {
            // Empty groups are gathered first and removed afterwards, because removing from
            // BinGroups while enumerating it is not allowed.
            List<TreeNodeBinGroupRest>  emptyGroups = new List<TreeNodeBinGroupRest>();
            foreach (TreeNodeBinGroupRest group in BinGroups)
            {
                if (group.Bins.Count == 0)
                {
                    emptyGroups.Add(group);
                }
            }
            foreach (TreeNodeBinGroupRest group in emptyGroups)
            {
                BinGroups.Remove(group);
            }
        }

    }
}
