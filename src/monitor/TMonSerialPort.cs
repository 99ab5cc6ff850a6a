/*
 * Represents one serial port known to a hub, keyed by its name, with the Guid of its listener
 * (empty at creation) and a friendly name. The constructor registers the object in the hub's
 * SerialPorts dictionary, replacing any earlier port of the same name. It also adds a node under
 * the hub's ports tree when an owner window and ports root exist. RemoveNode detaches that node.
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
    internal class TMonSerialPort: TMonBase
    {
        TreeViewItem tvi;

        public TMonSerialPort(TMonHub aHub, string aName, string aFriendlyName = "")
        {
            Hub = aHub;
            Name = aName;
            Listener = Guid.Empty;
            FriendlyName = aFriendlyName;
            Hub.SerialPorts[Name] = this;
            CreateNode();
        }

        private void CreateNode()
        {
            if (Hub.fOwner != null && Hub.tviPorts != null)
            {
                tvi = new TreeViewItem { Header = Name, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal,
                    Style = Hub.fOwner.FindResource("TreeViewItemSerialPort") as Style};
                // The binding replaces the header set above with the Name property of the
                // DataContext.
                tvi.SetBinding(TreeViewItem.HeaderProperty, "Name");
                tvi.DataContext = this; tvi.Tag = this;
                Hub.tviPorts.Items.Add(tvi);
            }
        }

        public void RemoveNode()
        {
            // The node is removed only when its parent is a tree item; otherwise tvi is kept.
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
}
