/*
 * A tree node for one model instance, holding its state, bin, suffix, timing, setup and node data.
 * It can be filled from an MCInstance, with setup and node names looked up in an MCControl, or
 * from raw values parsed from a REST response. Both constructors fill the node through the
 * matching Update overload. The raw-value overload returns whether a compared field changed, so a
 * caller can decide to rebuild its view. Setters raise property-change notifications. Created,
 * CreatedBy and StopAt also refresh ToolTip, and Connected and Error also recompute FontColor.
 */
using System;
using System.Windows;
using System.Windows.Media;
using SELLEVEX;

namespace mccontrol;

// belongs to TreeNodeAllInstances

public class TreeNodeInstance : TreeNodeBase
{
  // fields

  private string fNode = "##";
  private Guid fNodeID;
  private Guid fSetupID;
  /// <summary>
  /// -1 marks a state that has not been set yet; both Update overloads overwrite it.
  /// </summary>
  private int fState = -1;
  private int fDesiredState;
  private string fBin = "";
  /// <summary>
  /// NaN means "not known". ToolTip and IsStopAtSet check for NaN before converting it to a date.
  /// </summary>
  private double fCreated = double.NaN;
  private string fCreatedBy = "";
  private double fStopAt = double.NaN;
  private double fMaxIdleTime = double.NaN;
  private int fStateGroup = -1;
  private string fCombinedState = "";
  private string fStateRequestedStr = "";
  private int fStateRequested;
  private DateTime fCreatedDateTime;
  private string fVersion = "";
  private string fSuffix = "";
  private bool fConnected = true;
  private bool fError;
  private string fTags = "";
  private int fMaxLogLevel;

  public TreeNodeInstance(Guid aID, MCInstance aInstance, MCControl aMCControl, TreeNodeBase aParent, int aMenuItems)
    : base(aParent, aMenuItems) {
    ID = aID;
    Update(aInstance, aMCControl);
  }

  public TreeNodeInstance(
    Guid aID,
    int aState, int aDesiredState,
    string aBin,
    string aSuffix,
    double aCreated, string aCreatedBy,
    double aStopAt, double aMaxIdleTime,
    int aStateGroup, int aStateRequested,
    bool aConnected,
    Guid aSetupID, string aSetupName, string aSetupVersion, string aSetupTags,
    Guid aNodeID, string aNodeName,
    TreeNodeBase aParent,
    int aMenuItems)
    : base(aParent, aMenuItems)
  {
    ID = aID;
    Update(aState, aDesiredState,
      aBin,
      aSuffix,
      aCreated, aCreatedBy,
      aStopAt, aMaxIdleTime,
      aStateGroup, aStateRequested,
      aConnected,
      aSetupID, aSetupName, aSetupVersion, aSetupTags,
      aNodeID, aNodeName);
  }

  // id = guid in string

  public override string Name {
    // Adds the child count once the threshold in fMinChildCountToShow is reached, and appends the
    // suffix with a dot. For example, name "model", suffix "x", threshold 1 and 3 children give
    // "model.x (3)". A threshold of -1 and no suffix give "model".
    get => fMinChildCountToShow != -1 && Children.Count >= fMinChildCountToShow ? string.IsNullOrEmpty(fSuffix) ? $"{fName} ({Children.Count})" : $"{fName}.{fSuffix} ({Children.Count})"
                                                                                : string.IsNullOrEmpty(fSuffix) ? fName                          : $"{fName}.{fSuffix}";
    set {
      // The setter stores only the base name; the suffix and count are added when the name is
      // read.
      fName = value;
      NotifyPropertyChanged();
    }
  }

  // properties

  // from the full node
  public string Node {
    get => fNode;
    set {
      fNode = value;
      NotifyPropertyChanged();
    }
  }

  // from the full node
  public Guid NodeID => fNodeID;

  // from the full setup
  public Guid SetupID => fSetupID;

  public int State {
    get => fState;
    set {
      fState = value;
      NotifyPropertyChanged();
    }
  }

  public int DesiredState {
    get => fDesiredState;
    set {
      fDesiredState = value;
      NotifyPropertyChanged();
    }
  }

  public string Bin {
    get => fBin;
    set {
      fBin = value;
      NotifyPropertyChanged();
    }
  }

  public double Created {
    get => fCreated;
    set {
      fCreated = value;
      NotifyPropertyChanged();
      NotifyPropertyChanged(nameof(ToolTip));
    }
  }

  /// <summary>
  /// Created is an OLE Automation date (days since 1899-12-30). FromOADate gives an
  /// unspecified-kind DateTime, which ToLocalTime treats as UTC. A NaN value makes FromOADate
  /// throw, so callers check for NaN first.
  /// </summary>
  public DateTime CreatedLocalDateTime => DateTime.FromOADate(Created).ToLocalTime();

  public string CreatedBy {
    get => fCreatedBy;
    set {
      fCreatedBy = value;
      NotifyPropertyChanged();
      NotifyPropertyChanged(nameof(ToolTip));
    }
  }

  public double StopAt {
    get => fStopAt;
    set {
      fStopAt = value;
      NotifyPropertyChanged();
      NotifyPropertyChanged(nameof(ToolTip));
    }
  }

  /// <summary>
  /// Both 0 and NaN count as no stop time set.
  /// </summary>
  public bool IsStopAtSet => StopAt != 0 && !double.IsNaN(StopAt);

  public DateTime StopAtLocalDateTime => DateTime.FromOADate(StopAt).ToLocalTime();

  public double MaxIdleTime {
    get => fMaxIdleTime;
    set {
      fMaxIdleTime = value;
      NotifyPropertyChanged();
    }
  }

  public int StateGroup {
    get => fStateGroup;
    set {
      fStateGroup = value;
      NotifyPropertyChanged();
    }
  }

  public int StateRequested {
    get => fStateRequested;
    set {
      fStateRequested = value;
      NotifyPropertyChanged();
    }
  }

  public string CombinedState {
    get => fCombinedState;
    set {
      fCombinedState = value;
      NotifyPropertyChanged();
    }
  }

  public string StateRequestedStr {
    get => fStateRequestedStr;
    set {
      fStateRequestedStr = value;
      NotifyPropertyChanged();
    }
  }

  public DateTime CreatedDateTime {
    get => fCreatedDateTime;
    set {
      fCreatedDateTime = value;
      NotifyPropertyChanged();
    }
  }

  public string Version {
    get => fVersion;
    set {
      fVersion = value;
      NotifyPropertyChanged();
    }
  }

  public string Suffix {
    get => fSuffix;
    set {
      fSuffix = value;
      NotifyPropertyChanged();
    }
  }

  public bool Connected {
    get => fConnected;
    set {
      fConnected = value;
      NotifyPropertyChanged();
      FontColor = StateToColor;
    }
  }

  public bool Error {
    get => fError;
    set {
      fError = value;
      NotifyPropertyChanged();
      FontColor = StateToColor;
    }
  }

  /// <summary>
  /// Error takes priority and shows red. Otherwise a disconnected instance is gray and a connected
  /// one is black.
  /// </summary>
  public SolidColorBrush StateToColor => !Error ? !Connected ? SolidColorBrushes.SCB_Gray
                                                             : SolidColorBrushes.SCB_Black
                                                : SolidColorBrushes.SCB_Red;

  public string Tags {
    get => fTags;
    set {
      fTags = value;
      NotifyPropertyChanged();
    }
  }

  /// <summary>
  /// Each clause is added only when its data is present. For example, with no creator and no stop
  /// time the text is "open log, instance started @ &lt;local time&gt;".
  /// </summary>
  public string ToolTip
    => "open log" + (!double.IsNaN(Created) ? $", instance started @ {CreatedLocalDateTime:yyyy-MM-dd HH:mm}" : "")
                  + (!string.IsNullOrEmpty(CreatedBy) ? ", by " + CreatedBy : "") + (IsStopAtSet ? $", stopping @ {StopAtLocalDateTime:yyyy-MM-dd HH:mm}" : "");

  public int MaxLogLevel {
    get => fMaxLogLevel;
    set {
      fMaxLogLevel = value;
      NotifyPropertyChanged();
    }
  }

  // public methods

  public void Update(MCInstance aInstance, MCControl aMCControl) {

    // update state(s)

    State = aInstance.State;
    DesiredState = aInstance.DesiredState;
    Bin = aInstance.Bin;
    Suffix = aInstance.Suffix;
    Created = aInstance.Created;
    CreatedBy = aInstance.CreatedBy;
    StopAt = aInstance.StopAt;
    MaxIdleTime = aInstance.MaxIdleTime;
    StateGroup = aInstance.StateGroup;
    StateRequested = aInstance.StateGroupRequested;
    // The combined state and the requested-state text are derived from the same state fields, so
    // they are recomputed on every update.
    CombinedState = MCInstance.CombinedStateFrom(aInstance.State, aInstance.DesiredState, aInstance.StateGroup, aInstance.StateGroupRequested);
    StateRequestedStr = MCInstance.StateRequestedToString(aInstance.StateGroupRequested);
    CreatedDateTime = aInstance.CreatedDateTime;
    Connected = aInstance.Connected;

    // update setup

    if (fSetupID != aInstance.SetupID) { // the setup has changed for this instance (but the instance is the same)
      // Lookup and assignment happen under the lock on the setups dictionary, so the setup entry
      // can't be removed during the read.
      lock (aMCControl.Setups.Objects) {
        if (aMCControl.Setups.Objects.TryGetValue(aInstance.SetupID, out MCSetup? lNewSetup)) {
          Name = lNewSetup.Name;
          Version = lNewSetup.Version;
          Tags = lNewSetup.Tags;
        }
        else { // strange, setup doesn't exist anymore
          Name = "?";
          Version = "?";
          Tags = "?";
        }
        fSetupID = aInstance.SetupID;
      }
    }

    // update node

    if (fNodeID != aInstance.NodeID) { // the node has changed for this instance, perhaps this treenode has been reused
      fNodeID = aInstance.NodeID;
      // A node ID missing from MCControl's node table shows "?" as the node name.
      Node = aMCControl.Nodes.Objects.TryGetValue(fNodeID, out MCNode? lMCNode) ? lMCNode.Name : "?";
    }
  }

  public bool Update(
    int aState, int aDesiredState,
    string aBin,
    string aSuffix,
    double aCreated, string aCreatedBy,
    double aStopAt, double aMaxIdleTime,
    int aStateGroup, int aStateRequested,
    bool aConnected,
    Guid aSetupID, string aSetupName, string aSetupVersion, string aSetupTags,
    Guid aNodeID, string aNodeName)
  {
    // Set to true when any compared field differs. The caller uses this to decide whether to
    // rebuild the filtered instance list.
    bool lResult = false;

    // update state(s)
    if (State != aState) {
      State = aState;
      lResult = true;
    }
    if (DesiredState != aDesiredState) {
      DesiredState = aDesiredState;
      lResult = true;
    }
    if (Bin != aBin) {
      Bin = aBin;
      lResult = true;
    }
    if (Suffix != aSuffix) {
      Suffix = aSuffix;
      lResult = true;
    }
    if (Created != aCreated) {
      Created = aCreated;
      lResult = true;
    }
    if (CreatedBy != aCreatedBy) {
      CreatedBy = aCreatedBy;
      lResult = true;
    }
    if (StopAt != aStopAt) {
      StopAt = aStopAt;
      lResult = true;
    }
    if (MaxIdleTime != aMaxIdleTime) {
      MaxIdleTime = aMaxIdleTime;
      lResult = true;
    }
    if (StateGroup != aStateGroup) {
      StateGroup = aStateGroup;
      lResult = true;
    }
    if (StateRequested != aStateRequested) {
      StateRequested = aStateRequested;
      lResult = true;
    }
    // These derived values are reassigned on every call and do not change the result by
    // themselves.
    CombinedState = MCInstance.CombinedStateFrom(aState, aDesiredState, aStateGroup, aStateRequested);
    StateRequestedStr = MCInstance.StateRequestedToString(aStateRequested);
    CreatedDateTime = MCInstance.CreatedDateTimeFrom(aCreated);
    Connected = aConnected;

    // update setup
    if (fSetupID != aSetupID) { // the setup has changed for this instance (but the instance is the same)
      fSetupID = aSetupID;
      lResult = true;
    }
    // The Name setter stores only the base setup name; the getter adds the suffix and child count
    // on top.
    if (Name != aSetupName) {
      Name = aSetupName;
      lResult = true;
    }
    if (Version != aSetupVersion) {
      Version = aSetupVersion;
      lResult = true;
    }
    if (Tags != aSetupTags) {
      Tags = aSetupTags;
      lResult = true;
    }

    // update node
    if (fNodeID != aNodeID) { // the node has changed for this instance, perhaps this treenode has been reused
      fNodeID = aNodeID;
      lResult = true;
    }
    if (Node != aNodeName) {
      Node = aNodeName;
      lResult = true;
    }

    return lResult;
  }

}
