using System;
using System.Collections.ObjectModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SELLEVEX;

namespace storeeditor
{
    /// <summary>
    /// Root node of one hub in the tree: a native IMB hub (TreeNodeHubNative) or a REST store
    /// (TreeNodeHubRest). It holds the hub's URI and credentials and the lists of the main window
    /// its nodes add tabs to.
    /// </summary>
    public abstract class TreeNodeHub : TreeNodeBase
    {
        /// <summary>
        /// Model name the store editor connects to a native hub under.
        /// </summary>
        public const string StoreEditorModelName = "StoreEditor";

        protected string fHubURI;
        protected string fUserName;
        protected SecureString fPassword;

        public ObservableCollection<DataSetBase> DataSets { get; }
        public ObservableCollection<TreeNodeHub> Hubs { get; }
        public TabControl DataSetsTabControl { get; }

        protected TreeNodeHub(ObservableCollection<DataSetBase> aDataSets, ObservableCollection<TreeNodeHub> aHubs,
                        TabControl aDataSetsTabControl, Dispatcher aDispatcher, string aHubURI, bool aConnected, string aUserName,
                        SecureString aPassword)
            : base(aDispatcher, aHubURI, null)
        {
            DataSets = aDataSets;
            Hubs = aHubs;
            DataSetsTabControl = aDataSetsTabControl;
            fHubURI = aHubURI;
            fUserName = aUserName;
            fPassword = aPassword;
        }

        /// <summary>
        /// What the main window saves of this hub in the Hubs setting; null is not saved.
        /// </summary>
        public abstract string? HubState();

        /// <summary>
        /// Adds a hub node for aURI to aHubs: a native hub for a tcp or tls URI, a REST store for
        /// any other. With aConnect the hub is opened at once.
        /// </summary>
        public static TreeNodeHub AddHub(string aURI, bool aConnect, string aUserName, SecureString? aPassword,
                        ObservableCollection<DataSetBase> aDataSets, ObservableCollection<TreeNodeHub> aHubs,
                        TabControl aDataSetsTabControl, Dispatcher aDispatcher)
        {
            TreeNodeHub hub;
            string scheme = new Uri(aURI).Scheme;
            if (scheme.Equals(TConnectionTCP.Scheme, StringComparison.OrdinalIgnoreCase) || scheme.Equals(TConnectionTLS.Scheme, StringComparison.OrdinalIgnoreCase))
                hub = new TreeNodeHubNative(aDataSets, aHubs, aDataSetsTabControl, aDispatcher, aURI, aConnect);
            else
            {
                TreeNodeHubRest hubRest = new TreeNodeHubRest(aDataSets, aHubs, aDataSetsTabControl, aDispatcher, aURI, aConnect, aUserName, aPassword);
                if (aConnect)
                    hubRest.MIOpen();
                hub = hubRest;
            }
            aHubs.Add(hub);
            return hub;
        }

        /// <summary>
        /// Asks for the hub's URI and credentials. With aReconnect the hub is closed and replaced,
        /// at its place in the tree, by a hub on the URI given, opened at once; without it only
        /// the user name and password are taken (the URI cannot be changed), for the next open.
        /// </summary>
        public void MIEdit(bool aReconnect)
        {
            DialogConnection dialog = new DialogConnection
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                URIHistory = Properties.Settings.Default.URIHistory,
                URI = fHubURI,
                UserName = fUserName ?? "",
                URIEditable = aReconnect
            };
            dialog.SetPassword(fPassword);
            if (dialog.ShowDialog() == true)
            {
                if (aReconnect)
                {
                    int index = Hubs.IndexOf(this);
                    MIClose();
                    Hubs.Remove(this);
                    AddHub(dialog.URI, true, dialog.UserName, dialog.Password.SecurePassword, DataSets, Hubs, DataSetsTabControl, fDispatcher);
                    if (index >= 0 && index < Hubs.Count - 1)
                        Hubs.Move(Hubs.Count - 1, index);
                }
                else
                {
                    fUserName = dialog.UserName;
                    fPassword = dialog.Password.SecurePassword;
                }
            }
        }

        /// <summary>
        /// Closes the hub and takes it out of the tree.
        /// </summary>
        public void MIRemove()
        {
            MIClose();
            Unlink();
            Hubs.Remove(this);
        }
    }
}
