/*
 * Holds one hub client's connection details and counters for the monitor and mirrors them in a
 * tree item under the hub's connections node. Construction fills defaults, builds the item with a
 * details child, and registers the object in the hub's Connections. UpdateConnection redraws
 * header, tooltip and colour, UpdateLoad appends a read/write bar and rebinds, and RemoveNode
 * detaches the item. The string properties at the end turn the counters into compact text.
 */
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
    /// <summary>
    /// Class holding the data known when a connection has been made to the hub
    /// </summary>
    internal class TMonConnection: TMonBaseWithLoad
    {
        public TreeViewItem tvi;
        
        /// <summary>
        /// Starts with empty names, zero counters and Connected true; registering under
        /// UniqueClientID replaces any earlier entry for that ID.
        /// </summary>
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
            Hub.Connections[UniqueClientID] = this;
        }

        private void CreateNode()
        {
            // Without an owner window or connections node no item is built and tvi stays null,
            // which UpdateConnection and RemoveNode check. Until UpdateConnection runs, the header
            // reads " ()".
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
                // The colour is gray when disconnected; otherwise it is black for Blocking 0 or 1,
                // gold for 2 to 5 and red above 5.
                tvi.Foreground = new SolidColorBrush(Connected ? (Blocking > 1 ? (Blocking > 5 ? Colors.Red : Colors.Gold) : Colors.Black) : Colors.Gray );
            }
        }

        public void RemoveNode()
        {
            // Only an item under a TreeViewItem parent is removed, and clearing tvi makes later
            // updates skip it.
            if (tvi != null && tvi.Parent is TreeViewItem pTVI)
            {
                pTVI.Items.Remove(tvi);
                tvi = null;
            }
        }

        /// <summary>
        /// Each bar part is log10(delta + 99) / 2, truncated and clamped to 0..15, one step per
        /// factor 100: a delta of 0 bytes gives 0, 1 gives 1, 9901 gives 2. AddLoad does not notify
        /// here; setting DataContext to null and back makes every binding of the item read again,
        /// Loads included.
        /// </summary>
        public void UpdateLoad()
        {
            // Update load indicator
            // Use logarithmic conversion so high range can be handled
            AddLoad((int)Math.Min(Math.Max(Math.Log10(BytesRead - BytesReadPrev + 99) / 2, 0), 15), Colors.Green,
                    (int)Math.Min(Math.Max(Math.Log10(BytesWritten - BytesWrittenPrev + 99) / 2, 0), 15), Colors.Red, false);

            tvi.DataContext = null; // refresh treeview
            tvi.DataContext = this;
        }

        readonly string[] byteUnits = new string[] { "Bytes", "kB", "MB", "GB", "TB" };
        private string BytesToStr(double aBytes)
        {
            int lIndex = 0;
            // Divides by 1024 per unit, and the decimals drop as the number grows: 1536 gives 1.50
            // kB, 20480 gives 20.0 kB, 204800 gives 200 kB; plain bytes get none.
            while (aBytes >= 1024 && lIndex < byteUnits.Length) { aBytes /= 1024; lIndex++; }
            return ((aBytes > 10 || lIndex == 0) ? ((aBytes > 100 || lIndex == 0) ? aBytes.ToString("f0") : aBytes.ToString("f1")) : aBytes.ToString("f2")) + " " + byteUnits[lIndex];
        }
        private static string ConnectionStateToStr(uint aState)
        {
            // The letters follow FlagsToolTip: Uninitialized, Initialized, Client, Hub, Ended,
            // Gateway; other codes show as # and the number.
            switch (aState)
            {
                case 0: return "U";
                case 1: return "I";
                case 2: return "C";
                case 3: return "H";
                case 4: return "E";
                case 100: return "G";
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
        /// <summary>
        /// The Prev values hold an earlier sample; UpdateLoad draws the difference from the current
        /// count.
        /// </summary>
        public UInt64 BytesReadPrev { get; set; }
        public UInt64 BytesRead { get; set; }
        public UInt64 BytesWrittenPrev { get; set; }
        public UInt64 BytesWritten { get; set; }
        public int Blocking { get; set; }        
        
        // derived properties
        public string Bytes { get { return "(r/w) " + BytesToStr(BytesRead) + "/" + BytesToStr(BytesWritten); } }
        public string BytesToolTip { get { return "Bytes into hub/Bytes out of hub"; } }
        /// <summary>
        /// Letter case marks each flag, inverted for NoDelay, where a lowercase d means on.
        /// Example: reconnectable, no delay, not buffering, state 2 gives Rdb/C.
        /// </summary>
        public string Flags { get { return (Reconnectable ? "R" : "r") + (NoDelay ? "d" : "D") + (Buffering ? "B" : "b") + "/" + ConnectionStateToStr(State); } }
        public string FlagsToolTip { get { return "Reconnectable_noDelay_Buffering/state[Uninitialized/Initialized/Client/Hub/Ended/Gateway]"; } }
        public string AllEvents { get { return "(c/-/h/b) " + Packets.ToString() + "/" + PacketsDropped.ToString() + "/" + Heartbeats.ToString() + "/" + Blocking.ToString(); } }
        public string AllEventsToolTip { get { return "commands/dropped/heartbeats/blocking"; } }
    }
}
