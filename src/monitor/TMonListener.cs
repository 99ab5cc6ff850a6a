/*
 * Represents one hub listener as a tree node under the hub's Listeners group, with name, state and
 * connect count updated by TMonHub.HandleMonitorEvent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace monitor;

internal class TMonListener : TMonBase
{
  /// <summary>
  /// Registers itself in Hub.Listeners by ID, replacing any entry with that ID, then builds its
  /// node.
  /// </summary>
  public TMonListener(TMonHub aHub, Guid aID, string aName = "")
  {
    Hub = aHub;
    ID = aID;
    Name = aName;
    State = "";
    Connects = 0;
    Hub.Listeners[ID] = this;
    CreateNode();
  }

  /// <summary>
  /// Skips the node while the hub is disabled, since tviListeners is then null; the header is bound
  /// to Name.
  /// </summary>
  private void CreateNode()
  {
    if (Hub.fOwner != null && Hub.tviListeners != null)
    {
      tvi = new TreeViewItem() { Header = Name, FontWeight = FontWeights.Normal, FontStyle = FontStyles.Normal, ToolTip = "Listener that listens for new connection requests", Style = Hub.fOwner.FindResource("TreeViewItemListener") as Style };
      tvi.SetBinding(HeaderedItemsControl.HeaderProperty, "Name");
      tvi.DataContext = this;
      tvi.Tag = this;
      Hub.tviListeners.Items.Add(tvi);
    }
  }

  public void RemoveNode()
  {
    // Only a node still attached to a parent is removed.
    if (tvi != null && tvi.Parent is TreeViewItem)
    {
      (tvi.Parent as TreeViewItem).Items.Remove(tvi);
      tvi = null;
    }
  }

  private TreeViewItem? tvi;

  public TMonHub Hub { get; set; }

  public Guid ID { get; set; }

  public string Name { get; set; }

  public string State { get; set; }
  public string StateToolTip { get { return "state of listener ie running, stopped..."; } }

  public int Connects { get; set; }
  public string ConnectsToolTip { get { return "number of connection requests handled by this listener"; } }
}
