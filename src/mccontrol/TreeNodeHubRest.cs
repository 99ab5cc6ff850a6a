/*
 * Connects a hub tree node to a hub over a REST API. It logs in, builds setup, tool and instance
 * nodes from the models response, and then polls the hub every five seconds. Each timer tick runs
 * its update on the UI dispatcher. fAllInstances holds every instance the hub reports;
 * RefreshFilteredInstances copies only the visible ones into the instances node. Starting,
 * stopping and log retrieval all use Connection, which is only set by HandleConnect and is cleared
 * on a failed login or a disconnect. HubConfig stores the connection state and the user name as a
 * semicolon-separated string, which Setup and HubConfigMerge read back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELLEVEX;

namespace mccontrol;

public class TreeNodeHubRest : TreeNodeHub
{
  /// <summary>
  /// Only the user name is written into HubConfig; the password is never saved there.
  /// </summary>
  private string fUserName;
  private string fPassword;
  public SELLEVEX.TRestApiV1 Connection;

  // hub domain stuff
  protected List<TreeNodeInstance> fAllInstances;

  // timer to update connected state and data
  protected System.Threading.Timer fTimer;

  // constructors

  // this is the constructor called when mccontrol is first started, and a new TreeNode object is made for a hub to which we wish to connect.
  // hence nothing to read in here except directly assigning it from the passed parameters.
  public TreeNodeHubRest(
    string aHubURI,
    Dispatcher aDispatcher,
    string aHubConfig,
    bool aDefaultTimeLimited,
    ObservableCollection<TreeNodeBase> aParentsChildren,
    int aMenuItems,
    string aPassword
  )
    : base(aHubURI, aDispatcher, aHubConfig, aDefaultTimeLimited, aParentsChildren, aMenuItems, false, false) {
    // Keeps any user name already assigned before this body runs; otherwise it starts empty.
    fUserName ??= "";
    fPassword = aPassword;

    // empty list of all instances on all bins
    fAllInstances = new List<TreeNodeInstance>();
  }

  // properties

  public string UserName {
    get => fUserName;
    set {
      fUserName = value;
      NotifyPropertyChanged();
    }
  }

  public string Password {
    get => fPassword;
    set {
      fPassword = value;
      NotifyPropertyChanged();
    }
  }

  public override string HubConfig {
    // Example: connected, bin group "g", bin "b", not time-limited, filter mode 2 and user "u"
    // give "1;g;b;0;2;u". An unset group or bin becomes an empty field, so the field count stays
    // the same.
    get => $"{(Connected ? 1 : 0)};{SelectedBinGroup ?? ""};{SelectedBin ?? ""};{(TimeLimited ? 1 : 0)};{SelectedFilterMode};{UserName}";
  }

  // protected methods

  protected override void Setup(string aHubURI, string aHubConfig, bool aDefaultTimeLimited, bool aConnected) {
    // Only the user-name field is used here; the other decoded fields are left to base.Setup,
    // which receives the whole string.
    var (cc, cbg, cb, ctl, csfm, cun) = DecodeHubConfig(aHubConfig);

    fUserName = cun;

    base.Setup(aHubURI, aHubConfig, aDefaultTimeLimited, aConnected);
  }

  protected override void HandleConnect() {

    // The client is created before the credentials check, so it exists even when the dialog below
    // is cancelled and no login happens.
    Connection = new SELLEVEX.TRestApiV1(SELLEVEX.TRestApiV1.ApiUriPostFix(Name, 1));

    // user and password not yet known, ask. this happens when a new hub is added to settings.json

    if (string.IsNullOrEmpty(Password)) {
      // The URI field is locked, so the dialog only collects the user name and password for this
      // hub.
      var lDialog = new DialogConnection {
        Owner = Application.Current.MainWindow,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        URIHistory = Properties.Settings.Default.URIHistory,
        URI = HubURI,
        UserName = UserName,
        URIEditable = false
      };
      // If the dialog is cancelled, Password stays empty and the login block below is skipped.
      if (lDialog.ShowDialog() == true) {
        UserName = lDialog.UserName;
        Password = lDialog.Password.Password;
      }
    }

    // user and password know

    if (!string.IsNullOrEmpty(Password)) {

      // Only an HTTP 200 counts as a successful login; any other status goes to the failure
      // branch.
      if (Connection.Login(UserName, Password) == System.Net.HttpStatusCode.OK) {
        fConnected = true;
        NotifyPropertyChanged(nameof(Connected));
        FontWeight = FontWeights.Bold;
        FontColor = SolidColorBrushes.SCB_Black;

        // setup defaults

        DefaultHubSetup();

        // query the hub

        JToken lJModelsGet = Connection.ModelsGet();

        // 1) setups
        if (lJModelsGet.SelectToken("models.setups") is JObject lJSetups) {
          // On connect, setups and instances are cleared and rebuilt from scratch. Timer ticks
          // diff against them instead.
          fSetupsNode.Children.Clear();
          UpdateSetups(lJSetups);
        }

        // 2) instances
        if (lJModelsGet.SelectToken("models.instances") is JObject lJInstances) {
          fAllInstances.Clear();
          UpdateInstances(lJInstances);
        }

        // 3) bins

        foreach (string lBinStr in Connection.BinsGet()) {
          // Bins are only read once, at connect; timer ticks do not refresh them.
          fBinSelectionNode.AddBin(lBinStr);
        }

        // let TimerCallback update data

        fTimer?.Dispose();
        // System.Threading.Timer fires on a thread-pool thread. The work is posted to the
        // dispatcher because it changes tree nodes that are bound to the UI. The first tick comes
        // after 5000 ms and then every 5000 ms.
        fTimer = new(aState => // use lambda to call method in the class
          {
            fDispatcher.BeginInvoke((Action)(() => {
              // A disconnect can clear Connection after a tick was queued but before it runs, so
              // the tick stops there.
              if (Connection == null) {
                return;
              }

              JToken lJModelsGetLocal = Connection.ModelsGet();

              // 1) setups
              if (lJModelsGetLocal.SelectToken("models.setups") is JObject lJSetupsLocal) {
                UpdateSetups(lJSetupsLocal);
              }

              // 2) instances
              if (lJModelsGetLocal.SelectToken("models.instances") is JObject lJInstances && UpdateInstances(lJInstances)) {
                RefreshFilteredInstances();
              }
            }));
          }
        , null, 5000, 5000);

      }
      else { // logged failed
        FontWeight = FontWeights.Normal;
        FontColor = SolidColorBrushes.SCB_Red;
        // Dropping the client and clearing the password makes the next connect attempt show the
        // credentials dialog again.
        Connection = null;
        fConnected = false;
        Password = "";
      }
    }
  }

  /// <summary>
  /// Merges a setups JSON object, keyed by setup GUID, into the setup and tool subtrees. It returns
  /// true when an existing setup changed or one was removed.
  /// </summary>
  private bool UpdateSetups(JObject aJSetups) {
    var lAllSetups = new Dictionary<Guid, bool>();
    bool lDidSomething = false;

    foreach (var lSetup in aJSetups) {
      string lID = lSetup.Key;
      // new Guid throws a FormatException on a key that is not a GUID.
      var lMySetupID = new Guid(lID);
      if (lSetup.Value is JObject lJSetup) {
        int lFlags = lJSetup.ContainsKey("flags") ? (int)lJSetup["flags"] : 0;
        string lName = (string)lJSetup["name"];
        // A setup without "parametersName" uses its own name for parameter lookups in
        // StartInstance.
        string lParametersName = lJSetup.ContainsKey("parametersName") ? (string)lJSetup["parametersName"] : (string)lJSetup["name"];
        string lVersion = (string)lJSetup["version"];
        string lTags = (string)lJSetup["tags"];
        string lConfig = lJSetup.ContainsKey("config") ? (string)lJSetup["config"] : "";

        var lJNode = lJSetup["node"] as JObject;
        string lNodeIDStr = (string)lJNode["id"];
        var lMyNodeID = new Guid(lNodeIDStr);
        string lNodeName = (string)lJNode["name"];
        string lNodeTags = (string)lJNode["tags"];

        // is it a node with a regular setup, or a tool, which has empty setup tags
        bool lIsSetup = (lFlags & (1 << 10)) == 0;
        lAllSetups.Add(lMySetupID, lIsSetup);

        // Setups with the same name share one combined parent node, so several versions of one
        // setup sit under a single entry.
        TreeNodeBase lParentNode = lIsSetup ? fSetupsNode.GetOrAddChildNode<TreeNodeSetupCombined>(lName, 117, false)
                                            : fToolsNode .GetOrAddChildNode<TreeNodeSetupCombined>(lName, 117, false);
        // Lookup is by setup ID inside that combined node, so a new version of the same name
        // becomes a separate child.
        TreeNodeBase lChildNode = lParentNode.FindChild(lMySetupID, false);

        if (lChildNode == null) {
          fSetupsNode.IsExpanded = true;
          // The new node is given its parent in the constructor, so the returned reference is
          // discarded.
          _ = new TreeNodeSetup(lMySetupID, lName, lParametersName, lVersion, lTags, lConfig, lMyNodeID, lNodeName, lParentNode, 84);
        }
        else if (lChildNode is TreeNodeSetup lSetupNode && lSetupNode.Update(lName, lParametersName, lVersion, lTags, lConfig, lMyNodeID, lNodeName)) {
          lDidSomething = true;
        }
      }
    }

    // remove all old setups

    var lRemoveSetups = new List<TreeNodeSetup>();
    foreach (TreeNodeBase lCombinedNode in fSetupsNode.Children) {
      foreach (TreeNodeBase lChildNode in lCombinedNode.Children) {
        if (lChildNode is TreeNodeSetup lSetupNode && !lAllSetups.ContainsKey(lSetupNode.ID)) {
          lRemoveSetups.Add(lSetupNode);
        }
      }
    }
    foreach (TreeNodeBase lCombinedNode in fToolsNode.Children) {
      foreach (TreeNodeBase lChildNode in lCombinedNode.Children) {
        if (lChildNode is TreeNodeSetup lSetupNode && !lAllSetups.ContainsKey(lSetupNode.ID)) {
          lRemoveSetups.Add(lSetupNode);
        }
      }
    }
    foreach (TreeNodeSetup lSetupNode in lRemoveSetups) {
      // The removal is tried under both roots, so a setup whose flags moved it between setups and
      // tools is still found.
      if (fSetupsNode.RemoveChild(lSetupNode.ID, true) > 0) {
        lDidSomething = true;
      }
      if (fToolsNode.RemoveChild(lSetupNode.ID, true) > 0) {
        lDidSomething = true;
      }
    }

    return lDidSomething;
  }

  /// <summary>
  /// Merges an instances JSON object, keyed by instance GUID, into fAllInstances. It returns true
  /// when an instance was added, changed or removed.
  /// </summary>
  private bool UpdateInstances(JObject aJInstances) {
    var lAllInstances = new HashSet<Guid>();
    bool lDidSomething = false;

    foreach (var lInstance in aJInstances) {
      string lID = lInstance.Key;
      var lMyInstanceID = new Guid(lID);
      // The ID is recorded before the JObject check, so an entry with a non-object value still
      // keeps its local instance from being removed.
      lAllInstances.Add(lMyInstanceID);
      if (lInstance.Value is JObject lJInstance) {
        string lBin = (string)lJInstance["bin"];
        int lState = (int)lJInstance["state"];
        int lDesiredState = (int)lJInstance["desiredState"];
        string lSuffix = lJInstance.ContainsKey("suffix") ? (string)lJInstance["suffix"] : "";
        double lCreated = (double)lJInstance["created"];
        string lCreatedBy = lJInstance.ContainsKey("createdBy") ? (string)lJInstance["createdBy"] : "";
        // Missing optional fields get fixed defaults: NaN for stopAt and maxIdleTime, -1 for
        // stateGroup and stateRequested, and true for connected.
        double lStopAt = lJInstance.ContainsKey("stopAt") ? (double)lJInstance["stopAt"] : double.NaN;
        double lMaxIdleTime = lJInstance.ContainsKey("maxIdleTime") ? (double)lJInstance["maxIdleTime"] : double.NaN;
        int lStateGroup = lJInstance.ContainsKey("stateGroup") ? (int)lJInstance["stateGroup"] : -1;
        int lStateRequested = lJInstance.ContainsKey("stateRequested") ? (int)lJInstance["stateRequested"] : -1;
        bool lConnected = lJInstance.ContainsKey("connected") ? (bool)lJInstance["connected"] : true;
        var lJSetup = lJInstance["setup"] as JObject;
        string lSetupIDStr = (string)lJSetup["id"];
        var lMySetupID = new Guid(lSetupIDStr);
        string lName = (string) lJSetup["name"];
        string lVersion = (string)lJSetup["version"];
        string lTags = lJSetup.ContainsKey("tags") ? (string)lJSetup["tags"] : "";

        var lNode = lJInstance["node"] as JObject;
        string lNodeIDStr = (string)lNode["id"];
        var lMyNodeID = new Guid(lNodeIDStr);
        string lNodeName = (string)lNode["name"];

        bool lAlreadyExists = false;
        // This is a linear search by ID for each incoming entry, so the cost grows with the
        // incoming count times the local count.
        foreach (var lLocalInstance in fAllInstances) {
          if (lLocalInstance.ID == lMyInstanceID) {
            lAlreadyExists = true;
            if (lLocalInstance.Update
              (
                lState, lDesiredState,
                lBin,
                lSuffix,
                lCreated, lCreatedBy,
                lStopAt, lMaxIdleTime,
                lStateGroup, lStateRequested,
                lConnected,
                lMySetupID, lName, lVersion, lTags,
                lMyNodeID, lNodeName
              )
            )
            {
              lDidSomething = true;
            }
          }
        }
        if (!lAlreadyExists) {
          // New instances are created with fInstancesNode as parent, but RefreshFilteredInstances
          // decides which of them stay shown.
          fAllInstances.Add(
            new TreeNodeInstance(
              lMyInstanceID,
              lState, lDesiredState,
              lBin,
              lSuffix,
              lCreated, lCreatedBy,
              lStopAt, lMaxIdleTime,
              lStateGroup, lStateRequested,
              lConnected,
              lMySetupID, lName, lVersion, lTags,
              lMyNodeID, lNodeName,
              fInstancesNode,
              8
            )
          );
          lDidSomething = true;
        }
      }
    }

    // remove all old instance

    var lRemoveInstances = new List<TreeNodeInstance>();
    foreach (var lLocalInstance in fAllInstances) {
      if (!lAllInstances.Contains(lLocalInstance.ID)) {
        lRemoveInstances.Add(lLocalInstance);
      }
    }
    // Removing an instance only takes it out of fAllInstances. It leaves the tree when
    // RefreshFilteredInstances runs next.
    foreach (var lInstance in lRemoveInstances) {
      fAllInstances.Remove(lInstance);
      lDidSomething = true;
    }

    return lDidSomething;
  }

  protected override void HandleDisconnect(bool aError) {

    // The timer is stopped before Connection is cleared, so no new tick is scheduled against a
    // client that is going away.
    fTimer?.Dispose();
    fTimer = null;
    FontWeight = FontWeights.UltraLight;
    FontColor = aError ? SolidColorBrushes.SCB_Red : SolidColorBrushes.SCB_Black;
    DisconnectCoreLog();
    Connection?.Logout();
    Connection = null;
    fConnected = false;
    NotifyPropertyChanged(nameof(Connected));
  }

  public override void RefreshFilteredInstances() {
    // The list is rebuilt from scratch in fAllInstances order, with InstanceVisible checking each
    // instance's bin. The node is expanded only when at least one instance is shown.
    fInstancesNode.Children.Clear();
    foreach (var lInstance in fAllInstances) {
      if (InstanceVisible(lInstance.Bin)) {
        fInstancesNode.IsExpanded = true;
        fInstancesNode.Children.Add(lInstance);
      }
    }
  }

  public override void HubConfigMerge(string aHubConfig) {
    var (_, _, _, _, _, cun) = DecodeHubConfig(aHubConfig);
    // An empty user name in the merged config leaves the current one unchanged.
    if (!string.IsNullOrEmpty(cun)) {
      fUserName = cun;
    }

    base.HubConfigMerge(aHubConfig);
  }

  public override bool StartInstance(TreeNodeSetup aTreeNodeSetup, bool aShowParameters, double aStopAt, bool aEnableSchemaUpdates, Window aOwner) {
    // Parameters are read for the currently selected bin and the setup's parameter name. A null
    // result becomes an empty parameter list.
    JArray lJSetupParameters = Connection.GetModelParameters(SelectedBin, aTreeNodeSetup.ParametersName);
    var lParameters = lJSetupParameters != null ? new MCParameters(lJSetupParameters, false) : new MCParameters("[]", false);
    bool lParametersCancelled = false;

    // The editor opens only when the caller asks for it and the setup has at least one parameter.
    // Otherwise the model starts with the stored values.
    if (aShowParameters && lJSetupParameters != null && lJSetupParameters.Count > 0) {
      var lEditor = new ParameterEditorWindowV2 {
        TypeEditing = false
      };
      foreach (var lParameter in lParameters.Parameters) {
        lEditor.Parameters.Add(lParameter.Value);
      }
      if (lEditor.ShowDialog() == true) {
        lParameters = new(lEditor.Parameters);
        lJSetupParameters = lParameters.JSON;
        // Edited parameters are saved to the hub before any start, so the new instances use them.
        Connection.SetModelParameters(SelectedBin, aTreeNodeSetup.ParametersName, lJSetupParameters);
      }
      else {
        // Cancelling the editor starts nothing, and the method returns false.
        lParametersCancelled = true;
      }
    }
    if (!lParametersCancelled) {
      // "MCSuffixes" lists the suffixes to start. For example, ["a","b"] starts two instances, one
      // per suffix, and an empty array starts one instance with a null suffix.
      var lSuffixes = lParameters.GetArrayString("MCSuffixes");
      if (lSuffixes.Length == 0) {
        Connection.ModelsStart(SelectedBin, aTreeNodeSetup.Name, aTreeNodeSetup.Version, aTreeNodeSetup.Node, null);
      }
      else {
        foreach (var lSuffix in lSuffixes) {
          Connection.ModelsStart(SelectedBin, aTreeNodeSetup.Name, aTreeNodeSetup.Version, aTreeNodeSetup.Node, lSuffix);
        }
      }
      // Returns true once the start calls have been made; the results of ModelsStart are not
      // checked.
      return true;
    }
    return false;
  }

  public override void StopInstance(TreeNodeInstance aTreeNodeInstance) {
    _ = Connection.ModelsStop(aTreeNodeInstance.ID, false);
  }

  public override void StopInstancesOnSetup(TreeNodeBase aTreeNode, Guid aSetupID) {
    // Matches on SetupID across all known instances, including those hidden by the bin filter.
    foreach (var lInstance in fAllInstances) { // would be simpler to write a single REST API to stop all instances using a setup, but for now, use the available API
      if (lInstance.SetupID == aSetupID) {
        StopInstance(lInstance);
      }
    }
  }

  public override bool StopInstanceAfter(TreeNodeInstance aTreeNodeInstance, double aHoursToKeepRunning) {
    return false;
  }

  public override void ClearStateEngine(TreeNodeInstance aTreeNodeInstance) {
    // not implemented yet
  }

  public override void RetrieveRemoteLog(TreeNodeInstance aTreeNode, Window aOwner) {
    LogInstance lLogInstance;
    // The lock covers only the lookup and insert, so each instance ID has a single LogInstance.
    lock (fInstanceLogEntries) {
      if (!fInstanceLogEntries.TryGetValue(aTreeNode.ID, out lLogInstance)) {
        lLogInstance = new LogInstance {
          ID = aTreeNode.ID
        };
        fInstanceLogEntries[aTreeNode.ID] = lLogInstance;
      }
    }
    // The log window is reused. If one is already open it is restored and brought forward, not
    // opened twice.
    if (lLogInstance.Window == null) {
      lLogInstance.Window = new ModelConsoleLogWindow {
        Owner = aOwner,
        LogInstance = lLogInstance,
        Title = $"Model console log - {aTreeNode.Name} - {aTreeNode.Node} - {aTreeNode.Bin}"
      };
      lLogInstance.Window.Show();
      // Subscribed after Show, so updates reach a window that already exists.
      lLogInstance.OnUpdate += lLogInstance.Window.AddLogEntryViaDispatcher;
      lLogInstance.Window.Refresh();
    }
    else {
      lLogInstance.Window.WindowState = WindowState.Normal;
      lLogInstance.Window.BringIntoView();
      lLogInstance.Window.Activate();
    }

    JObject lJInstanceLog = Connection.GetInstancesLog(aTreeNode.ID) as JObject;
    if (lJInstanceLog != null) {
      // The remote log comes back as one string in the "instances" field and is split into lines
      // on '\n'. Each line is stamped with the current local time, not the time it was logged.
      string[] lLines = ((string)lJInstanceLog["instances"]).Split('\n');
      lLogInstance.Window.AddConsoleLine(DateTime.Now, "REMOTE LOG START", ModelConsoleLogWindow.ConsoleWarning);
      foreach (string lLogStr in lLines) {
        lLogInstance.Window.AddConsoleLine(DateTime.Now, lLogStr, ModelConsoleLogWindow.ConsoleDefault);
      }
      lLogInstance.Window.AddConsoleLine(DateTime.Now, "REMOTE LOG END", ModelConsoleLogWindow.ConsoleWarning);
    }
    else {
      lLogInstance.Window.AddConsoleLine(DateTime.Now, "NO REMOTE LOG", ModelConsoleLogWindow.ConsoleError);
    }
  }

  public override void EnabledLogOnBin(string aBin) {
    // not available
  }

  public override void ConnectCoreLog() {
    // not available
  }

  public override void DisconnectCoreLog() {
    // not available
  }

}
