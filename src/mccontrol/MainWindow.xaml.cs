/*
 * Hosts the main window of a hub control tool. It builds a tree of hub nodes from saved settings,
 * command-line arguments and, optionally, a network locator. It then sends tree and context-menu
 * actions (start, stop, connect, bin switching) to the hub node that owns the clicked node.
 * Context-menu entries are shown or hidden by ANDing each item's integer Tag with the selected
 * node's MenuItems bit mask, using the MITC_* constants. The hub list and locator state are
 * written back to application settings on every structural change and on close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using mccontrol.Properties;
using SELLEVEX;
using Newtonsoft.Json.Linq;

namespace mccontrol;

public partial class MainWindow : Window, INotifyPropertyChanged
{
  /// <summary>
  /// Root collection bound to the tree view; it holds hub nodes at its top level, and FindRootNode,
  /// BuildHubsConfig and the move commands search only this level.
  /// </summary>
  public ObservableCollection<TreeNodeBase> Tree { get; } = new();

  /// <summary>
  /// These five flags decide which log levels ShowLogLine passes to the log list: errors (10),
  /// warnings (9), ok (11), normal (2) and remarks (0). Any other level is always dropped.
  /// </summary>
  public bool LogErrors { get; set; } = true;
  public bool LogWarnings { get; set; } = true;
  public bool LogOk { get; set; } = true;
  public bool LogNormal { get; set; }
  public bool LogRemarks { get; set; }

  /// <summary>
  /// Backing field of DefaultTimeLimited; every hub node created by AddNewHubNode receives its
  /// value at construction.
  /// </summary>
  public bool fDefaultTimeLimited = true;

  private bool fIsTreeEnabled = true;
  private bool fIsExpanded;
  private readonly TreeNodeBase fAddHubNode;
  /// <summary>
  /// Non-null exactly while the locator is enabled; SaveConfig stores this as the Locator setting
  /// and the toggle menu uses it to choose enable or disable.
  /// </summary>
  private TLocator fLocator;

  private readonly ManualResetEvent fLocatorEvent = new(false);
  private readonly Guid fLocatorID = Guid.NewGuid();

  /// <summary>
  /// Passed to every start call; it can be turned on only after the confirmation in
  /// MenuItem_AllowSchemaUpdates_Click, and affects only instances started afterwards.
  /// </summary>
  private bool fAllowSchemaUpdates;

  // Menu 'flags'
  public const int MITC_ExpandCollapse = 1;
  /// <summary>
  /// Single-bit flags, so a node's MenuItems mask can combine them; a menu item is visible when its
  /// Tag shares at least one bit with that mask.
  /// </summary>
  public const int MITC_ExpandCollapseAll = 2;
  public const int MITC_Start = 4;
  public const int MITC_Stop = 8;
  public const int MITC_StopAll = 16;
  public const int MITC_EditRemoveSetup = 32;  // this is an entry inside the combined node... 
  public const int MITC_AddSetup = 64;				  // you add a setup at the combined node
  public const int MITC_SaveCurrentSetToAutoStart = 128;
  public const int MITC_AddHub = 256;						// the 'Add new hub' node (standalone and below Hub)
  public const int MITC_Hub = 512;          // for a setup; usually by numer, not by hub...

  // special menu item...
  public const int MITC_Hub_Keep = 0x400;

  // standard values for 'Start after' etc  (3h, 6h, 12h, -)
  public const int MITC_Stop_AFTER_3H = 0x00100000;
  /// <summary>
  /// The stop-after flags use bits 20 to 24; MenuItem_StopAfter_Click masks with 0x1f00000, which
  /// covers exactly these five bits, to recover the hour count.
  /// </summary>
  public const int MITC_Stop_AFTER_6H = 0x00200000;
  public const int MITC_Stop_AFTER_12H = 0x00400000;
  public const int MITC_Stop_AFTER_24H = 0x00800000;
  public const int MITC_Stop_AFTER_NONE = 0x01000000;

  // these just reflect the things visible; not all 'menu context items'
  public const int MITC_TREE_NODE_ADD_HUB = MITC_AddHub;
  /// <summary>
  /// For example, a hub node's mask is 1|2|512 = 515, so only items tagged with expand/collapse or
  /// hub bits appear on it.
  /// </summary>
  public const int MITC_TREE_NODE_HUB = MITC_ExpandCollapse | MITC_ExpandCollapseAll | MITC_Hub;
  public const int MITC_TREE_NODE_ALL_SETUPS = MITC_ExpandCollapse | MITC_ExpandCollapseAll | MITC_AddSetup | MITC_StopAll;
  public const int MITC_TREE_NODE_COMBINED_SETUP = MITC_ExpandCollapse | MITC_Start | MITC_StopAll | MITC_EditRemoveSetup | MITC_AddSetup;
  public const int MITC_TREE_NODE_SETUP = MITC_Start | MITC_StopAll | MITC_AddSetup;
  public const int MITC_TREE_NODE_ALL_TOOLS = MITC_ExpandCollapse | MITC_StopAll;

  public const int MITC_TREE_NODE_ALL_INSTANCES = MITC_ExpandCollapse | MITC_StopAll;

  /// <summary>
  /// Instance nodes carry only the Stop bit, so the stop-after items below add MITC_Stop to their
  /// Tag to stay visible on instance nodes.
  /// </summary>
  public const int MITC_NODE_INSTANCE = MITC_Stop;

  // to be used for XAML 'Tag' properties (for convienience as ints)...
  public static int MIT_ExpandCollapse { get { return MITC_ExpandCollapse; } }
  public static int MIT_ExpandCollapseAll { get { return MITC_ExpandCollapseAll; } }
  public static int MIT_Start { get { return MITC_Start; } }
  public static int MIT_Stop { get { return MITC_Stop; } }
  public static int MIT_StopAll { get { return MITC_StopAll; } }
  public static int MIT_EditRemoveSetup { get { return MITC_EditRemoveSetup; } } // this is an entry inside the combined node... 
  public static int MIT_AddSetup { get { return MITC_AddSetup; } }
  public static int MIT_SaveCurrentSetToAutoStart { get { return MITC_SaveCurrentSetToAutoStart; } }
  public static int MIT_AddHub { get { return MITC_AddHub; } }       
  public static int MIT_Hub { get { return MITC_Hub; } }

  // special menu item...
  public static int MIT_Hub_Keep { get { return MITC_Hub_Keep; } }

  // standard values for 'Start after' etc  (3h, 6h, 12h, -)
  public static int MIT_Stop_AFTER_3H { get { return MITC_Stop_AFTER_3H | MITC_Stop; } }
  /// <summary>
  /// For example, this yields 0x00200000|8 = 0x00200008; masking with 0x1f00000 leaves 0x00200000,
  /// which maps to 6 hours.
  /// </summary>
  public static int MIT_Stop_AFTER_6H { get { return MITC_Stop_AFTER_6H | MITC_Stop; } }
  public static int MIT_Stop_AFTER_12H { get { return MITC_Stop_AFTER_12H | MITC_Stop; } }
  public static int MIT_Stop_AFTER_24H { get { return MITC_Stop_AFTER_24H | MITC_Stop; } }
  /// <summary>
  /// Masking leaves MITC_Stop_AFTER_NONE, which falls to the default arm and yields 0 hours.
  /// </summary>
  public static int MIT_Stop_AFTER_NONE { get { return MITC_Stop_AFTER_NONE | MITC_Stop; } }


  public bool IsTreeEnabled
  {
    get
    {
      return fIsTreeEnabled;
    }
    set
    {
      fIsTreeEnabled = value;
      NotifyPropertyChanged();
    }
  }

  public bool DefaultTimeLimited
  {
    get => fDefaultTimeLimited;
    set
    {
      fDefaultTimeLimited = value;
      NotifyPropertyChanged();
    }
  }

  /// <summary>
  /// An OLE Automation date counts days, so adding 0.5 gives a stop time 12 hours after the current
  /// UTC time. Start calls use it when the owning hub is time-limited and pass 0 otherwise.
  /// </summary>
  private static double DefaultStopAtTime {
    get {
      var now = DateTime.UtcNow;
      return now.ToOADate() + 0.5;
      }
  }


  public bool IsExpanded
  {
    get
    {
      return fIsExpanded;
    }
    set
    {
      fIsExpanded = value;
      NotifyPropertyChanged();
    }
  }


  public MainWindow()
  {
    // Fixing the thread culture before InitializeComponent makes number and date formatting
    // independent of the machine's regional settings.
    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

    InitializeComponent();

    DataContext = this;

    Title = "MC Control - version " + V.VERSION;

    // When HandleVersionFile returns true, the window closes at once and fAddHubNode stays null.
    // Window_Closed then skips saving.
    if (!MCService.HandleVersionFile(Settings.Default.ModelName, V.VERSION, 848ul, "", null, ""))
    {
      fAddHubNode = new TreeNodeBase(Tree, MITC_TREE_NODE_ADD_HUB)
      {
        Name = "Add new hub",
        FontStyle = FontStyles.Italic
      };

      string cli0 = App.CommandLineParameterSet ? App.CommandLineArguments[0] : "";
      string cli1 = App.CommandLineParameterSet && App.CommandLineArguments.Length > 1 ? App.CommandLineArguments[1] : "";
      string cli2 = App.CommandLineParameterSet && App.CommandLineArguments.Length > 2 ? App.CommandLineArguments[2] : "";

      if (!string.IsNullOrEmpty(cli0))
      {
        AddNewHubNode(cli0, "1;" + cli1 + ";" + cli2, false, true, null);
      }

      // first take the <with-locator> hubs (this reduces user input to 'extras'...

      string[] hubs = Settings.Default.Hubs.Split("|");
      foreach (string hub in hubs)
      {
        // Settings.Default.Hubs holds entries such as "uri=config|uri=config". The split is
        // limited to two parts, so a config may itself contain '=', and entries without '='
        // (including the empty string) are skipped.
        string[] hubInfo = hub.Split('=', 2);
        if (hubInfo.Length == 2)
        {
          var hubURI = hubInfo[0];
          var hubConfig = hubInfo[1];
          // A hub already added from the command line has its saved config merged rather than
          // being duplicated; the lookup compares node names case-insensitively.
          var hubNode = FindRootNode<TreeNodeHub>(hubURI);
          if (hubNode == null)
          {
            AddNewHubNode(hubURI, hubConfig, false, false, null);
          }
          else
          {
            hubNode.HubConfigMerge(hubConfig);
          }
        }
      }

      if (Settings.Default.Locator)
      {
        EnableLocator();
      }

      // start timers to refresh/update nodes frequently...
      Timers.Init();
    }
    else
    {
      Close();
    }
  }

  public event PropertyChangedEventHandler PropertyChanged;
  protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
  {
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }

  private void Window_Closed(object sender, EventArgs e)
  {
    // A window closed by the version-file start read no hub list, so it saves none.
    if (fAddHubNode == null) return;
    // Order matters here. The locator is stopped first so it cannot add or remove hubs, the config
    // is then saved from the current tree, and only after that are hubs disconnected.
    fLocator?.Terminate();
    SaveConfig();
    foreach (var treeNode in Tree)
    {
      if (treeNode is TreeNodeHub tn) tn.Connected = false;
    }
  }

  private void TreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
  {
    // Focusing the tree item under the cursor makes a right-click select that node, so the context
    // menu that follows acts on it rather than on the previous selection.
    var treeViewItem = DataSelect.VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);
    if (treeViewItem != null)
    {
      treeViewItem.Focus();
      e.Handled = true;
    }
  }

  private void TreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
  {
    if (sender is not TreeView tv) return;
    // Only double-clicks on the node's text act, so clicks on expanders or icons do nothing here.
    if (e.OriginalSource is not TextBlock) return; // if double clicked not on the '**name**' part of the node, then?

    if (tv.SelectedItem is not TreeNodeBase tn) return; // no node...

    // The add-hub node is recognised by its menu bit rather than by its type.
    if ((tn.MenuItems & MITC_AddHub) != 0)
    {
      AddNewHubDialog();
      return;
    }

    switch (tn)
    {
      case TreeNodeHub node:
        node.Connected = !node.Connected;
        break;
      case TreeNodeSetupCombined tree:
      {
        var th = tree.FindParent<TreeNodeHub>();  // for now, used as indication of primary node to start node on...
        // The combined node is not given an explicit start-parameters dialog (false); the setup to
        // start is chosen by rotation in StartInstanceFromAnySetup.
        tn.IsExpanded = !tn.IsExpanded;     // neater display after the start action ...
        if (th != null)
          StartInstanceFromAnySetup(tree, false, th.TimeLimited ? DefaultStopAtTime : 0, fAllowSchemaUpdates);
        break;
      }
      case TreeNodeSetup tree:
      {
        var th = tree.FindParent<TreeNodeHub>();
        if (th != null)
          StartInstance(tree, false, th.TimeLimited ? DefaultStopAtTime : 0, fAllowSchemaUpdates);
        break;
      }
      case TreeNodeInstance n:
        StopInstance(n);
        break;
    }
  }

  private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
  {
    if (sender is not TreeView tv)
    {
      e.Handled = true;
      return;
    }

    // The 'AddHubNode' is not part of the tree (or it will become part of a 'command line configuration...)
    TreeNodeBase tnb = (tv.SelectedItem as TreeNodeBase) ?? fAddHubNode;

    if (tnb == null)
    {
      e.Handled = true;
      return;
    }

    tv.ContextMenu.DataContext = tv.DataContext;
    // The Tag carries the target node to every click handler below, which read it back from the
    // ContextMenu they belong to.
    tv.ContextMenu.Tag = tnb;

    // Deterimine which menu items are applicable (visible) for it
    MenuItem visibleMenuItem = null;
    Separator visibleMenuSeperator = null;
    foreach (object o in tv.ContextMenu.Items)
    {
      if (o is MenuItem tvi)
      {
        // An item whose Tag is not an int counts as 0, so it is always collapsed.
        var tag = tvi.Tag as int? ?? 0;
        tvi.Visibility = (((tag) & tnb.MenuItems) == 0) ? Visibility.Collapsed : Visibility.Visible;
        if ((visibleMenuItem == null) && (tvi.Visibility == Visibility.Visible))
        {
          visibleMenuItem = tvi;
        }
      }
      else if (o is Separator tvs)
      {
        var tag = tvs.Tag as int? ?? 0;
        tvs.Visibility = (((tag) & tnb.MenuItems) == 0) ? Visibility.Collapsed : Visibility.Visible;
        if ((visibleMenuSeperator == null) && (tvs.Visibility == Visibility.Visible))
        {
          visibleMenuSeperator = tvs;
        }
      }

      // Only the first visible separator is tested. It is collapsed when the first visible item
      // comes after it, so the menu never opens with a separator. While no item is visible,
      // IndexOf(null) returns -1 and the test fails.
      if ((visibleMenuSeperator != null) && (tv.ContextMenu.Items.IndexOf(visibleMenuSeperator) < tv.ContextMenu.Items.IndexOf(visibleMenuItem)))
      {
        visibleMenuSeperator.Visibility = Visibility.Collapsed;
      }
    }

    // If no item is visible, marking the event handled keeps the empty menu from opening.
    if (visibleMenuItem == null) e.Handled = true;
  	}

  private void Text_Refresh_MouseDown(object sender, MouseButtonEventArgs e)
  {
    // The hub is found through the DataContext of the enclosing TreeViewItem, not the TextBlock's
    // own context.
    if (sender is TextBlock textBlock)
      (VisualUpwardSearch(textBlock).DataContext as TreeNodeHub)?.Refresh();
  }


// on selecting a line in the log, we might want to copy it all to the clipboard...
  private void LogList_KeyDown(object sender, KeyEventArgs e)
  {
    // Both Ctrl+C and Ctrl+Insert copy the text of the single selected log line; other selected
    // content is ignored.
    if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) && (e.Key == Key.C || e.Key == Key.Insert)) {
      if (sender is ListBox lb)
        if (lb.SelectedValue is TextBlock tb) Clipboard.SetText(tb.Text);
    }
  }

  private void Image_Console_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
    if (sender is Image image) {
      if (image.DataContext is TreeNodeInstance tni) {
        e.Handled = true;    // prevent triggering 'TreeView mouse-double-click...'
        tni.FindParent<TreeNodeHub>()?.ShowLog(tni, this);
      }
    }
  }
  private void MenuItem_Start_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    var th = tnb.FindParent<TreeNodeHub>();
    if (th == null) return;

    switch (tnb)
    {
      case TreeNodeSetup tree:
        StartInstance(tree, true, th.TimeLimited ? DefaultStopAtTime : 0, fAllowSchemaUpdates);
        break;
      case TreeNodeSetupCombined tree:
        StartInstanceFromAnySetup(tree, true, th.TimeLimited ? DefaultStopAtTime : 0, fAllowSchemaUpdates);
        break;
    }
  }

  private void MenuItem_Stop_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is TreeNodeInstance tnb) StopInstance(tnb);
  }

  private void MenuItem_Show_Log_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeInstance tni) return;
    tni.FindParent<TreeNodeHub>()?.ShowLog(tni, this);
  }

  private void MenuItem_Retrieve_Remote_Log_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeInstance tni) return;
    tni.FindParent<TreeNodeHub>()?.RetrieveRemoteLog(tni, this);
  }

  private void MenuItem_Switch_BinGroup_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeInstance tni) return;
    var th = tni.FindParent<TreeNodeHub>();
    if (th == null) return;

    // Selection mode 1 passes only the instance's bin group with an empty bin; the bin variant
    // below passes mode 2 with the bin itself. The filtered instance list is refreshed after each
    // change.
    th.SetOptions(BinSelectionNode.Bin2BinGroup(tni.Bin), "", null, null, 1);
    th.RefreshFilteredInstances();
  }

  private void MenuItem_Switch_Bin_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeInstance tni) return;
    var th = tni.FindParent<TreeNodeHub>();
    if (th == null) return;

    th.SetOptions(BinSelectionNode.Bin2BinGroup(tni.Bin), tni.Bin, null, null, 2);
    th.RefreshFilteredInstances();
  }

  private void MenuItem_StopAfter_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    // Stop-after items sit in a submenu, so the ContextMenu holding the target node is two parents
    // up.
    if (menuItem.Parent is not MenuItem menuSubMenu) return;
    if (menuSubMenu.Parent is not ContextMenu contextMenu) return;

    if (contextMenu.Tag is not TreeNodeInstance tni) return;

    var n = menuItem.Tag as int? ?? 0;

    // For example, a Tag of 0x00400008 masks to MITC_Stop_AFTER_12H, which gives 12 hours.
    double hoursToKeepRunning = (n & 0x1f00000) switch {
      MITC_Stop_AFTER_3H => 3,
      MITC_Stop_AFTER_6H => 6,
      MITC_Stop_AFTER_12H => 12,
      MITC_Stop_AFTER_24H => 24,
      _ => 0
    };

    StopInstanceAfter(tni, hoursToKeepRunning);
  }

  private void MenuItem_Stop_All_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    StopAllInstances(tnb);
  }

  private void MenuItem_ClearStateEngine_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not MenuItem menuSubMenu) return;
    if (menuSubMenu.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeInstance tni) return;
    ClearStateEngine(tni);
  }

  private void MenuItem_Save_As_AutoStart_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    SaveAsAutoStart(tnb);
  }

  private void MenuItem_Expand_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    tnb.SetExpanded(true);
  }

  private void MenuItem_Collapse_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    tnb.SetExpanded(false);
  }

  private void MenuItem_Expand_All_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    tnb.SetExpanded(true, true);
  }

  private void MenuItem_Collapse_All_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tnb) return;
    tnb.SetExpanded(false, true);
  }


  private void MenuItem_Add_Hub_Click(object sender, RoutedEventArgs e)
  {
    AddNewHubDialog();
  }

  private void MenuItem_Toggle_Locator_Click(object sender, RoutedEventArgs e)
  {
    // Enabling saves the config only if a new locator was actually created.
    if (fLocator == null)
    {
      if (EnableLocator())
      {
        SaveConfig();
        MessageBoxes.ShowMessageBoxInfo("The Hub locator has been enabled", "Locator enabled", this);
      }
    }
    else if (DisableLocator())
    {
      // first remove all nodes still flagged fFoundByLocator...
      List<TreeNodeHub> toRemove = new();
      foreach (var treeNode in Tree)
      {
        if (treeNode is TreeNodeHub tn && tn.FoundByLocator)
        {
          tn.UnlinkCoreLog();
          tn.Connected = false;
          toRemove.Add(tn);
        }
      }
      foreach (var treeNode in toRemove)
      {
        Tree.Remove(treeNode);
      }

      SaveConfig();
      MessageBoxes.ShowMessageBoxInfo("The Hub locator has been disabled", "Locator disabled", this);
    }
  }


  private void MenuItem_Connect_Hub_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tn) return;
    if (tn is not TreeNodeHub hN) return;

    hN.Connected = true;
    SaveConfig();

  }

  private void MenuItem_Edit_Hub_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tn) return;
    if (tn is not TreeNodeHub hN) return;

    // The hub is disconnected before editing so the new URI and credentials apply on reconnect.
    hN.Connected = false;

    var d = new DialogConnection
    {
      Owner = Application.Current.MainWindow,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      URIHistory = Settings.Default.URIHistory,
      URI = hN.HubURI,
      UserName = hN is TreeNodeHubRest thr ? thr.UserName : ""
    };
    if (hN is TreeNodeHubRest thr1 && thr1.Password != null) {
      d.Password.Password = thr1.Password;
    }
    if (d.ShowDialog() == true)
    {
      // On OK, the node's Name takes the new URI; REST hubs also get the new user name and
      // password.
      hN.Name = d.URI;

      if (hN is TreeNodeHubRest thrr)
      {
        thrr.UserName = d.UserName;
        thrr.Password = d.Password.Password;
      }

      hN.Connected = true;

      // Connected is read back after being set, so the config is saved only when the connection
      // actually came up.
      if (hN.Connected)
      {
        SaveConfig();
      }
    }
  }

  private void MenuItem_Disconnect_Hub_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tn) return;
    if (tn is not TreeNodeHub hN) return;

    hN.Connected = false;
    SaveConfig();
  }

  private void MenuItem_Remove_Hub_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tn) return;

    RemoveHubNode(tn);
  }

  private void MenuItem_Keep_Hub_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeBase tn) return;

    KeepHubNode(tn);
  }


  private void RadioButton_Filter_Checked(object sender, RoutedEventArgs e)
  {
    if (sender is not RadioButton rb) return;
    if (rb.DataContext is not TreeNodeAllInstances tn) return;
    tn.OnSelectedFilterMode?.Invoke(tn.SelectedFilterMode);
  }

  private void MenuItem_AllowSchemaUpdates_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (!fAllowSchemaUpdates)
    {
      // Turning the option on needs confirmation, while turning it off does not. The menu check
      // mark follows the field only when it changes.
      if (MessageBox.Show("Are you sure you want to allow schema updates to be made by instances started hereafter?",
        "Schema updates by instances", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
      {
        fAllowSchemaUpdates = true;
        menuItem.IsChecked = fAllowSchemaUpdates;
      }
    }
    else
    {
      fAllowSchemaUpdates = false;
      menuItem.IsChecked = fAllowSchemaUpdates;
    }
  }

  private void MenuItem_MoveUp_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeHub tnb) return;

    var pos = Tree.IndexOf(tnb);
    // A hub at index 1 is not moved to index 0, so the node at the first position keeps it.
    if (pos > 1)
      Tree.Move(pos, pos - 1);
  }

  private void MenuItem_MoveDown_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem) return;
    if (menuItem.Parent is not ContextMenu contextMenu) return;
    if (contextMenu.Tag is not TreeNodeHub tnb) return;

    var pos = Tree.IndexOf(tnb);
    // The last node in Tree cannot move further down.
    if (pos + 1 < Tree.Count)
      Tree.Move(pos, pos + 1);
  }

  private void Button_CopySetupToClipboard_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not Button btn) return;
    if (VisualUpwardSearch(btn).DataContext is not BinSelectionNode n) return;
    if (n.Parent is not TreeNodeHub hn) return;

    // Native hubs are named by their connection's remote URI, REST hubs by their node name, and
    // anything else by "?".
    string hname = n.Parent switch
    {
      TreeNodeHubNative hubNative => hubNative.Connection.RemoteURI().ToString(),
      TreeNodeHubRest hubRest => hubRest.Name,
      _ => "?"
    };

    // The snapshot is wrapped in a Markdown code fence, with a local timestamp, hub, group and
    // bin, followed by a table with left-aligned columns 25, 17, 13 and 4 characters wide.
    var str = $"```\n{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\nhub: {hname}\nGroup: {hn.SelectedBinGroup}\nBin: {hn.SelectedBin}";
    str += $"\n\n{"node",-25} {"Version",-17} {"State",-13} {"Grp",-4} {"Bin"}";
    foreach (var node in hn.InstancesNode.Children)
    {
      if (node is TreeNodeInstance tni)
      {
        str += $"\n{node.Name,-25} {tni.Version,-17} {tni.State,-13} {tni.StateGroup,-4} {tni.Bin}";
      }
      else
      {
        str += "\n" + node.Name;                        // should never happen..
      }
    }
    str += "\n```\n";

    Clipboard.SetText(str);
  }


  private void SaveConfig(string aURIHistory = null)
  {
    if (aURIHistory != null)
    {
      // URI history is overwritten only when a value is given; other callers leave it unchanged.
      Settings.Default.URIHistory = aURIHistory;
    }
    Settings.Default.Hubs = BuildHubsConfig();
    Settings.Default.Locator = fLocator != null;

    Settings.Default.Save();
  }

  private string BuildHubsConfig()
  {
    List<string> l = new();
    foreach (var tn in Tree)
    {
      if ((tn is TreeNodeHub hNode) && (!hNode.FoundByLocator))
      {
        l.Add(hNode.HubURI + "=" + hNode.HubConfig);
      }
    }

    return string.Join('|', l);
  }



  private void AddNewHubDialog()
  {
    var d = new DialogConnection
    {
      Owner = Application.Current.MainWindow,
      WindowStartupLocation = WindowStartupLocation.CenterOwner,
      URIHistory = Settings.Default.URIHistory
    };
    if (d.ShowDialog() == true)
    {
      // A duplicate is detected by a case-insensitive name match against existing root nodes, and
      // then nothing is added or saved.
      if (FindRootNode<TreeNodeHub>(d.URI) == null)
      {
        // The dialog's user name becomes the sixth ';'-separated field of the new hub's config,
        // after "1" and four empty fields.
        AddNewHubNode(d.URI, "1;;;;;"+d.UserName, false, true, d.Password.Password);
        SaveConfig(d.URIHistory);
      }
      else
      {
        MessageBox.Show("Hub " + d.URI + " already exists in the list.\nNo new hub node is added...", "Node already exists", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
  }

  private void AddNewHubNode(string aURI, string aHubConfig, bool aFoundByLocator, bool aConnected, string aPassword)
  {
    // The URI prefix alone selects the node type: "tcp" or "tls" gives a native hub, and anything
    // else a REST hub. Only locator-found hubs get the Keep menu bit. The native node receives the
    // locator and connected flags; the REST node receives the password instead.
    if (aURI.StartsWith("tcp", StringComparison.OrdinalIgnoreCase) ||   // start with 'tcp' or 'tls'
        aURI.StartsWith("tls", StringComparison.OrdinalIgnoreCase))
    {
      var n = new TreeNodeHubNative(aURI, Dispatcher, aHubConfig, DefaultTimeLimited,
        Tree, MITC_TREE_NODE_HUB | (aFoundByLocator ? MITC_Hub_Keep : 0), aFoundByLocator, aConnected);
      n.LinkCoreLog(LogList, ShowLogLine);
    }
    else // hopefully start wih 'http'...
    {
      var n = new TreeNodeHubRest(aURI, Dispatcher, aHubConfig, DefaultTimeLimited,
        Tree, MITC_TREE_NODE_HUB | (aFoundByLocator ? MITC_Hub_Keep : 0), aPassword);
      n.LinkCoreLog(LogList, ShowLogLine);
    }
  }

  private void RemoveHubNode(TreeNodeBase aTreeNode)
  {
    // Anything other than a hub, including the null a failed lookup returns, is ignored.
    if (aTreeNode is TreeNodeHub hN)
    {
      hN.UnlinkCoreLog();
      hN.Connected = false;
      Tree.Remove(aTreeNode);
      SaveConfig();
    }
  }

  private void KeepHubNode(TreeNodeBase aTreeNode)
  {
    if (aTreeNode is TreeNodeHub hN)
    {
      // Clearing FoundByLocator makes BuildHubsConfig include this hub, so it survives restarts
      // and locator shutdown.
      hN.FoundByLocator = false;
      SaveConfig();
    }
  }

  private bool StartInstance(TreeNodeSetup aTreeNodeSetup, bool aShowParameters, double aStopAt, bool aEnableSchemaUpdates)
  {
    var hubNode = aTreeNodeSetup.FindParent<TreeNodeHub>();
    if (hubNode != null)
    {
      // A start needs a selected bin on the owning hub; otherwise an error box is shown and false
      // is returned.
      if (!string.IsNullOrEmpty(hubNode.SelectedBin))
      {
        return hubNode.StartInstance(aTreeNodeSetup, aShowParameters, aStopAt, aEnableSchemaUpdates, this);
      }
      MessageBoxes.ShowMessageBoxError("No bin specified...", "Error starting instance");
      return false;
    }
    MessageBoxes.ShowMessageBoxError("## No hub found...", "Error starting instance");
    return false;
  }

  private void StartInstanceFromAnySetup(TreeNodeSetupCombined aTreeNodeSetupCombined, bool aShowParameters, double aStopAt, bool aEnableSchemaUpdates)
  {
    if (aTreeNodeSetupCombined.Children.Count > 0)
    {
      var pos = 0;

      // Combined nodes rotate through their setups. For example, with 3 children and the last
      // start at index 2, pos becomes 3 and wraps to 0. A LastStartedSetup not among the children
      // gives IndexOf -1, so pos is 0.
      if ((aTreeNodeSetupCombined.Children.Count > 1) && (aTreeNodeSetupCombined.LastStartedSetup != null))
      {
        pos = aTreeNodeSetupCombined.Children.IndexOf(aTreeNodeSetupCombined.LastStartedSetup) + 1;
        if (pos >= aTreeNodeSetupCombined.Children.Count)
        {
          pos = 0;
        }
      }

      if (aTreeNodeSetupCombined.Children[pos] is TreeNodeSetup tns)
      {
        StartInstance(tns, aShowParameters, aStopAt, aEnableSchemaUpdates);
      }
      else
      {
        MessageBoxes.ShowMessageBoxError($"Cannot start an instance for the chosen setup ({pos})", "Error starting instance");
      }
    }
    else
    {
      MessageBoxes.ShowMessageBoxError("No setups defined to start instance for", "Error starting instance");
    }
  }

  private static void StopInstanceAfter(TreeNodeInstance aTreeNodeInstance, double aHoursToKeepRunning)
  {
    var hubNode = aTreeNodeInstance.FindParent<TreeNodeHub>();
    if (hubNode != null)
    {
      hubNode.StopInstanceAfter(aTreeNodeInstance, aHoursToKeepRunning);
    }
  }

  private static void StopInstance(TreeNodeInstance aTreeNodeInstance)
  {
    var hubNode = aTreeNodeInstance.FindParent<TreeNodeHub>();
    if (hubNode != null)
    {
      hubNode.StopInstance(aTreeNodeInstance);
    }
  }

  private static void StopInstancesOnSetup(TreeNodeBase aTreeNode, Guid aSetupID)
  {
    var hubNode = aTreeNode.FindParent<TreeNodeHub>();
    if (hubNode != null)
    {
      hubNode.StopInstancesOnSetup(aTreeNode, aSetupID);
    }
  }

  /// <summary>
  /// Instances are stopped directly and setups are stopped by their ID through the hub. Any other
  /// node recurses into its children, so stopping a hub or group reaches every instance below it.
  /// </summary>
  private static void StopAllInstances(TreeNodeBase aTreeNode)
  {
    switch (aTreeNode)
    {
      case TreeNodeInstance node:
        StopInstance(node);
        break;
      case TreeNodeSetup setup:
        StopInstancesOnSetup(aTreeNode, setup.ID);
        break;
      default:
      {
        // A snapshot, since stopping an instance that has already ended removes its node.
        foreach (var node in aTreeNode.Children.ToList())
        {
          StopAllInstances(node);
        }

        break;
      }
    }
  }

  private static void ClearStateEngine(TreeNodeInstance tn)
  {
    tn.FindParent<TreeNodeHub>()?.ClearStateEngine(tn);
  }

  private static void SaveAsAutoStart(TreeNodeBase aTreeNode)
  {
    _ = aTreeNode.FindParent<TreeNodeHub>();
  }

  private void ShowLogLine(LogGUIHelper aLogGUIHelper, Guid aSource, string aName, string aLine, uint aLevel)
  {
    // The level filter runs on the calling thread, so filtered-out lines never reach the
    // dispatcher.
    bool DoShow()
    {
      return aLevel switch
      {
        10 => LogErrors,
        9 => LogWarnings,
        11 => LogOk,
        2 => LogNormal,
        0 => LogRemarks,
        _ => false
      };
    }

    if (DoShow())
      Dispatcher.BeginInvoke(new Action(() => {
        if (aName.Length == 0) aName = aSource.ToString();
        aLogGUIHelper.WriteLn(aName + ": " + aLine, (LogLevel)aLevel);
      }), new object[] { });
  }

  // Locator on
  private bool EnableLocator()
  {
    if (fLocator == null)
    {
      // The locator runs as a client on port 4005 over IPv4, using this window's event and a
      // per-window random ID.
      fLocator = new TLocator(fLocatorEvent, fLocatorID, TLocatorMode.lmClient, "", "", "", 4005, AddressFamily.InterNetwork);
      // A new entry creates a disconnected, locator-flagged hub unless a node with that URI
      // already exists. The Tree change is posted to the Dispatcher.
      fLocator.onEntryCommit += (aLocator, aID, aEntry, aNewEntry) =>
      {
        if (aNewEntry)
        {
          // Do not create one for a 'previously known' Hub, we assume it is still merged in 'hub config' somewhere
          // Notice the lookup now uses URI-search; for locator entries the ID is randomly generated...s
          if (FindRootNode<TreeNodeHub>(aEntry.Uri) == null)
          {
            Dispatcher.BeginInvoke(new Action(() =>
            {
              AddNewHubNode(aEntry.Uri, "", true, false, null);
            }), Array.Empty<object>());
          }
        }
      };
      // Removal looks the hub up by locator ID; when no root node has that ID, RemoveHubNode
      // receives null and does nothing.
      fLocator.onEntryRemove += (aLocator, aID) =>
      {
        Dispatcher.BeginInvoke(new Action(() =>
        {
          RemoveHubNode(FindRootNode<TreeNodeHub>(aID));
        }), Array.Empty<object>());
      };
      return true;
    }

    return false;
  }

  // Locator off
  private bool DisableLocator()
  {
    if (fLocator != null)
    {
      // Terminating and clearing the field lets a later EnableLocator create a fresh locator.
      fLocator.Terminate();
      fLocator = null;
      return true;
    }
    return false;
  }



  private T FindRootNode<T>(Guid aID) where T : TreeNodeBase
  {
    foreach (var treeNode in Tree)
    {
      if ((treeNode is T nodeOne) && (nodeOne.ID == aID))
      {
        return nodeOne;
      }
    }
    return null;
  }

  private T FindRootNode<T>(string aName) where T : TreeNodeBase
  {
    foreach (var treeNode in Tree)
    {
      if ((treeNode is T nodeOne) && (nodeOne.Name != null) && nodeOne.Name.Equals(aName, StringComparison.OrdinalIgnoreCase))
      {
        return nodeOne;
      }
    }
    return null;
  }


  private static TreeViewItem VisualUpwardSearch(DependencyObject source)
  {
    // Walks visual parents until a TreeViewItem is found, returning null if the top of the visual
    // tree is reached first.
    while (source != null && source is not TreeViewItem)
    {
      source = VisualTreeHelper.GetParent(source);
    }
    return source as TreeViewItem;
  }
}
