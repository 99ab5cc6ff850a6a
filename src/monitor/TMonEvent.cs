/*
 * Tracks one hub event by its numeric ID (its dotted name, the Guid sets of its publishers,
 * subscribers, responders and registrants, and its in/out counters) and shows it as a node in the
 * hub's events tree. The constructor registers the object in the hub's EventEntries. CreateNode
 * then places it at the end of a chain of path nodes built from the dot-separated name, with a
 * details child bound to the same object. RemoveNode undoes this and prunes path nodes left empty.
 * UpdateLoad turns counter differences into load bar heights and needs the node made by
 * CreateNode.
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
    /// Class holding the data known about an event
    /// </summary>
    internal class TMonEvent: TMonBaseWithLoad
    {
        /// <summary>
        /// Leaf node of the name path; null until CreateNode succeeds and again after RemoveNode.
        /// </summary>
        public TreeViewItem tvi;
        /// <summary>
        /// Child of tvi styled as the event details panel; null under the same conditions as tvi.
        /// </summary>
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
            Parent = uint.MaxValue;
            PrevEventsIn = 0;
            EventsIn = 0;
            PrevEventsOut = 0;
            EventsOut = 0;
            PrevRequestsIn = 0;
            RequestsIn = 0;
            // Registers under ID, replacing any entry already held for the same ID.
            Hub.EventEntries[ID] = this;
        }

        ~TMonEvent()
        {
            Subscribers.Clear();
            Publishers.Clear();
        }
        
        public void CreateNode()
        {
            // Without an owner window or an events root there is nothing to attach to, and tvi
            // stays null.
            if (Hub.fOwner != null && Hub.tviEvents != null)
            {
                // For the name "a.b.c" this finds or makes "a", then "b" under it, then returns
                // "c".
                tvi = FindOrCreatePath(Hub.tviEvents, Name, "");
                // Path nodes are created italic; the leaf is set upright to show it is a real
                // event.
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
                        // Insert at the front so the details item comes before any nested event
                        // nodes.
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
                // The leaf stays while it still holds nested events whose names extend this one.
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
                    // Clearing the style turns the kept node back into a plain path node, which
                    // makes it removable by a later prune.
                    tvi.Style = null;
                    tvi = null;
                }
            }
        }

        /// <summary>
        /// Recursion handles one dot-separated segment per level. Headers are compared
        /// case-insensitively, so "A.b" reuses a node made for "a.b".
        /// </summary>
        private static TreeViewItem FindOrCreatePath(TreeViewItem aParent, string aPathToprocess, string aParentPath)
        {
            int lDotPos = aPathToprocess.IndexOf('.');
            string lToProcess = lDotPos >= 0 ? aPathToprocess.Substring(0, lDotPos) : aPathToprocess;
            string lFullPath = aParentPath != "" ? aParentPath + "." + lToProcess : lToProcess;
            TreeViewItem lTVChild = null;
            foreach (var item in aParent.Items)
            {
                if (item is  TreeViewItem && (item as TreeViewItem).Header != null && (string.Compare((item as TreeViewItem).Header.ToString(), lToProcess, true) == 0))
                {
                    lTVChild = item as TreeViewItem;
                    break;
                }
            }
            if (lTVChild == null)
            {
                // aParentPath is the full dotted name of the segment, used as the node's tool tip.
                lTVChild = new TreeViewItem { Header = lToProcess, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Italic,
                    ToolTip = lFullPath };
                aParent.Items.Add(lTVChild);
            }
            if (lDotPos >= 0)
            {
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

            // Setting the context to null and then back makes the bindings read the properties
            // again.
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
        /// <summary>
        /// Labels follow the order of the counts in SubPubReq.
        /// </summary>
        public string SubPubReqToolTip { get { return "publishers/subscribers/responders/registrants"; } }
    }
}
