using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using IMBMonitor;

namespace monitor
{
    internal class TMonSerialPort: TMonBase
    {
        TreeViewItem tvi;

        public TMonSerialPort(TMonHub aHub, string aName, string aFriendlyName = "")
        {
            Hub = aHub;
            Name = aName;
            Listener = Guid.Empty;
            FriendlyName = aFriendlyName;
            // Registering by Name replaces any earlier port entry with the same name.
            Hub.SerialPorts[Name] = this;
            CreateNode();
        }

        private void CreateNode()
        {
            // Without an owner window or ports root the object is tracked but has no tree node,
            // and RemoveNode then does nothing.
            if (Hub.fOwner != null && Hub.tviPorts != null)
            {
                // Header is first set directly, then bound to Name so later renames show up in the
                // tree.
                tvi = new TreeViewItem { Header = Name, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
                    Style = Hub.fOwner.FindResource("TreeViewItemSerialPort") as Style};
                tvi.SetBinding(TreeViewItem.HeaderProperty, "Name");
                tvi.DataContext = this; tvi.Tag = this;
                Hub.tviPorts.Items.Add(tvi);
            }
        }

        public void RemoveNode()
        {
            if (tvi != null && tvi.Parent is TreeViewItem pTVI)
            {
                pTVI.Items.Remove(tvi);
                tvi = null;
            }
        }

        public TMonHub Hub { get; set; }
        public string Name { get; set; }
        public Guid Listener { get; set; }
        public string FriendlyName { get; set; }
    }

    /// <summary>
    /// Class holding the data known when a connection has been made to the hub
    /// </summary>
    internal class TMonConnection: TMonBaseWithLoad
    {
        public TreeViewItem tvi;
        
        public TMonConnection(TMonHub aHub, Guid aUniqueClientID)
        {
            Hub = aHub;
            UniqueClientID = aUniqueClientID;
            Listener = Guid.Empty;
            ModelName = "";
            ModelVersion = "";
            Reconnectable = false;
            RemoteAddr = "";
            State = 0;
            NoDelay = false;
            Buffering = false;
            EventNameFilter = "";
            PrevEventsIn = 0;
            EventsIn = 0;
            PrevEventsOut = 0;
            EventsOut = 0;
            PacketsDropped = 0;
            Packets = 0;
            Heartbeats = 0;
            BytesReadPrev = 0;
            BytesRead = 0;
            BytesWrittenPrev = 0;
            BytesWritten = 0;
            Blocking = 0;
            Connected = true;
            CreateNode();
            // The node is created before registering, so the entry exists in Connections only
            // after any tree work has finished.
            Hub.Connections[UniqueClientID] = this;
        }

        private void CreateNode()
        {
            if (Hub.fOwner != null && Hub.tviConnections != null)
            {
                tvi = new TreeViewItem { Header = ModelName+" ("+ModelVersion+")", DataContext = this, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
                    ToolTip = RemoteAddr, Style = Hub.fOwner.FindResource("TreeViewItemWithLoad") as Style, Tag = this};
                Hub.tviConnections.Items.Add(tvi);

                TreeViewItem tviDetails = new TreeViewItem { DataContext = this, Style = Hub.fOwner.FindResource("TreeViewItemConnectionDetails") as Style, Tag = this };
                tvi.Items.Add(tviDetails);
            }
        }

        public void UpdateConnection()
        {
            if (tvi != null)
            {
                tvi.Header = ModelName + " (" + ModelVersion + ")";
                tvi.ToolTip = RemoteAddr;
                // Gray when disconnected; otherwise black, gold for a Blocking count of 2 to 5,
                // and red above 5.
                tvi.Foreground = new SolidColorBrush(Connected ? (Blocking > 1 ? (Blocking > 5 ? Colors.Red : Colors.Gold) : Colors.Black) : Colors.Gray );
            }
        }

        public void RemoveNode()
        {
            if (tvi != null && tvi.Parent is TreeViewItem pTVI)
            {
                pTVI.Items.Remove(tvi);
                tvi = null;
            }
        }

        public void UpdateLoad()
        {
            // Update load indicator
            // Use logarithmic conversion so high range can be handled
            AddLoad((int)Math.Min(Math.Max(Math.Log10(BytesRead - BytesReadPrev + 99) / 2, 0), 15), Colors.Green,
                    (int)Math.Min(Math.Max(Math.Log10(BytesWritten - BytesWrittenPrev + 99) / 2, 0), 15), Colors.Red, false);

            // Clearing and resetting DataContext forces the bindings to re-read the derived string
            // properties, which raise no change notifications; tvi must be non-null here, so call
            // this only while the node exists.
            tvi.DataContext = null; // refresh treeview
            tvi.DataContext = this;
        }

        readonly string[] byteUnits = new string[] { "Bytes", "kB", "MB", "GB", "TB" };
        private string BytesToStr(double aBytes)
        {
            int lIndex = 0;
            // Divides by 1024 per unit step; lIndex can reach byteUnits.Length and index past the
            // last unit only for values of 1024 TB or more.
            while (aBytes >= 1024 && lIndex < byteUnits.Length) { aBytes /= 1024; lIndex++; }
            // Plain bytes are never shown with decimals; larger units get 0, 1 or 2 decimals for
            // values above 100, above 10, or up to 10, e.g. 1536 bytes gives "1.50 kB".
            return ((aBytes > 10 || lIndex == 0) ? ((aBytes > 100 || lIndex == 0) ? aBytes.ToString("f0") : aBytes.ToString("f1")) : aBytes.ToString("f2")) + " " + byteUnits[lIndex];
        }
        private static string ConnectionStateToStr(uint aState)
        {
            switch (aState)
            {
                case 0: return "U";
                case 1: return "I";
                case 2: return "C";
                case 3: return "H";
                case 4: return "E";
                case 100: return "G";
                // Unknown state codes are shown as "#" plus the number so they remain visible in
                // the flags column.
                default: return "#" + aState.ToString();
            }
        }

        public TMonHub Hub { get; set; }

        public Guid UniqueClientID { get; set; }

        public Guid Listener { get; set; }

        public string ModelName { get; set; }
        public string ModelVersion { get; set; }

        public bool Reconnectable { get; set; }
        public string RemoteAddr { get; set; }
        public uint State { get; set; }
        public bool NoDelay { get; set; }
        public bool Buffering { get; set; }
        public string EventNameFilter { get; set; }
        public bool Connected { get; set; }

        public int PrevEventsIn { get; set; }
        public int EventsIn { get; set; }
        public string EventsInToolTip { get { return "Events into hub"; } }
        public int PrevEventsOut { get; set; }
        public int EventsOut { get; set; }
        public string EventsOutToolTip { get { return "Events out of hub"; } }

        public int PacketsDropped { get; set; }
        public int Packets { get; set; }
        public int Heartbeats { get; set; }
        public UInt64 BytesReadPrev { get; set; }
        public UInt64 BytesRead { get; set; }
        public UInt64 BytesWrittenPrev { get; set; }
        public UInt64 BytesWritten { get; set; }
        public int Blocking { get; set; }        
        
        // derived properties
        public string Bytes { get { return "(r/w) " + BytesToStr(BytesRead) + "/" + BytesToStr(BytesWritten); } }
        public string BytesToolTip { get { return "Bytes into hub/Bytes out of hub"; } }
        public string Flags { get { return (Reconnectable ? "R" : "r") + (NoDelay ? "d" : "D") + (Buffering ? "B" : "b") + "/" + ConnectionStateToStr(State); } }
        public string FlagsToolTip { get { return "Reconnectable_noDelay_Buffering/state[Uninitialized/Initialized/Client/Hub/Ended/Gateway]"; } }
        public string AllEvents { get { return "(c/-/h/b) " + Packets.ToString() + "/" + PacketsDropped.ToString() + "/" + Heartbeats.ToString() + "/" + Blocking.ToString(); } }
        public string AllEventsToolTip { get { return "commands/dropped/heartbeats/blocking"; } }
    }

    /// <summary>
    /// Class holding the data known about an event
    /// </summary>
    internal class TMonEvent: TMonBaseWithLoad
    {
        public TreeViewItem tvi;
        public TreeViewItem tviDetails;
        
        public TMonEvent(TMonHub aHub, uint aID)
        {
            Hub = aHub;
            ID = aID;
            Name = "";
            Subscribers = new HashSet<Guid>();
            Publishers = new HashSet<Guid>();
            Responders = new HashSet<Guid>();
            Registrants = new HashSet<Guid>();
            // uint.MaxValue marks an event with no parent.
            Parent = uint.MaxValue;
            PrevEventsIn = 0;
            EventsIn = 0;
            PrevEventsOut = 0;
            EventsOut = 0;
            PrevRequestsIn = 0;
            RequestsIn = 0;
            // Registering in EventEntries replaces any previous entry with the same ID; the tree
            // node is not created here, CreateNode must be called once Name is known.
            Hub.EventEntries[ID] = this;
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread at an unspecified time, so nothing here may
        /// depend on when the sets are cleared.
        /// </summary>
        ~TMonEvent()
        {
            Subscribers.Clear();
            Publishers.Clear();
        }
        
        public void CreateNode()
        {
            if (Hub.fOwner != null && Hub.tviEvents != null)
            {
                // Event names are split on dots into a path of nodes; intermediate nodes are
                // italic and have no Style, which is how RemoveNode tells them apart from event
                // nodes.
                tvi = FindOrCreatePath(Hub.tviEvents, Name, "");
                tvi.FontWeight = FontWeights.Normal; tvi.FontStyle = FontStyles.Normal;
                tvi.Style = Hub.fOwner.FindResource("TreeViewItemWithLoad") as Style; tvi.DataContext = this; tvi.Tag = this;
                tvi.ToolTip = ID.ToString() + ": " + Name;
                if (tvi.Items.Count > 0)
                {
                    // reuse an existing details item (one without header)
                    tviDetails = null;
                    foreach (var item in tvi.Items)
                    {
                        if (item is TreeViewItem lItem && (!lItem.HasHeader || (string)lItem.Header == ""))
                        {
                            tviDetails = lItem;
                            break;
                        }
                    }
                    if (tviDetails == null)
                    {
                        tviDetails = new TreeViewItem();
                        // A new details item goes first so it appears above any child path nodes.
                        tvi.Items.Insert(0, tviDetails);
                    }
                }
                else
                { 
                    tviDetails = new TreeViewItem();
                    tvi.Items.Add(tviDetails);
                }
                tviDetails.Style = Hub.fOwner.FindResource("TreeViewItemEventDetails") as Style; tviDetails.DataContext = this; tviDetails.Tag = this;
            }
        }

        public void RemoveNode()
        {
            if (tvi != null && tvi.Parent is TreeViewItem pTVI)
            {
                tvi.Items.Remove(tviDetails);
                tviDetails = null;
                // Only when no child events remain is the node itself removed; otherwise it stays
                // as a plain path node with its Style cleared.
                if (tvi.Items.Count == 0)
                {
                    pTVI.Items.Remove(tvi);
                    tvi = null;
                    // remove empty path nodes up the tree
                    while (pTVI != null && pTVI.Style == null && pTVI.Items.Count == 0)
                    {
                        if (pTVI.Parent is TreeViewItem lGrandParent)
                        {
                            lGrandParent.Items.Remove(pTVI);
                            pTVI = lGrandParent;
                        }
                        else
                        {
                            pTVI = null;
                        }
                    }
                }
                else
                {
                    tvi.Style = null;
                    tvi = null;
                }
            }
        }

        private static TreeViewItem FindOrCreatePath(TreeViewItem aParent, string aPathToprocess, string aParentPath)
        {
            int lDotPos = aPathToprocess.IndexOf('.');
            string lToProcess = lDotPos >= 0 ? aPathToprocess.Substring(0, lDotPos) : aPathToprocess;
            string lFullPath = aParentPath != "" ? aParentPath + "." + lToProcess : lToProcess;
            TreeViewItem lTVChild = null;
            foreach (var item in aParent.Items)
            {
                // Segments match case-insensitively, so names differing only in case share tree
                // nodes.
                if (item is  TreeViewItem && (item as TreeViewItem).Header != null && (string.Compare((item as TreeViewItem).Header.ToString(), lToProcess, true) == 0))
                {
                    lTVChild = item as TreeViewItem;
                    break;
                }
            }
            if (lTVChild == null)
            {
                lTVChild = new TreeViewItem { Header = lToProcess, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Italic,
                    ToolTip = lFullPath };
                aParent.Items.Add(lTVChild);
            }
            if (lDotPos >= 0)
            {
                // Recurses on the remainder after the first dot; an empty segment from ".." or a
                // trailing dot still creates a node with an empty header.
                return FindOrCreatePath(lTVChild, aPathToprocess.Substring(lDotPos + 1, aPathToprocess.Length - lDotPos - 1), lFullPath);
            }
            else
            {
                return lTVChild;
            }
        }

        public TMonHub Hub { get; set; }

        public void UpdateLoad()
        {
            // Update load indicator
            // Use logarithmic conversion so high range can be handled
            AddLoad((int)Math.Min(Math.Max(Math.Log10(EventsIn - PrevEventsIn + 3) * 2, 0), 15), Colors.Green,
                    (int)Math.Min(Math.Max(Math.Log10(EventsOut - PrevEventsOut + 3) * 2, 0), 15), Colors.Red, false);

            tvi.DataContext = null; // refresh treeview
            tvi.DataContext = this;
        }
        
        public UInt32 ID { get; set; }
        
        public string Name { get; set; }

        public HashSet<Guid> Subscribers { get; set; }
        public HashSet<Guid> Publishers { get; set; }
        public HashSet<Guid> Responders { get; set; }
        public HashSet<Guid> Registrants { get; set; }

        public UInt32 Parent { get; set; }
        
        public int PrevEventsIn { get; set; }
        public int EventsIn { get; set; }
        public string EventsInToolTip { get { return "event into hub"; } }
        public int PrevEventsOut { get; set; }
        public int EventsOut { get; set; }
        public string EventsOutToolTip { get { return "events out of hub"; } }
        public int PrevRequestsIn { get; set; }
        public int RequestsIn { get; set; }
        public string RequestsInToolTip { get { return "request into hub"; } }

        // derived properties
        public string SubPubReq { get { return "(p/s/r/g) " + Publishers.Count.ToString() + "/" + Subscribers.Count.ToString() + "/" + Responders.Count.ToString() + "/" + Registrants.Count.ToString(); } }
        public string SubPubReqToolTip { get { return "publishers/subscribers/responders/registrants"; } }
    }
}
