/*
 * Keeps four shared collections of nodes, setups, instances and groups in a bin on a TConnection,
 * and re-raises their commits and absences through the OnNode, OnSetup, OnInstance and OnGroup
 * delegates. The Add methods write each field through SetValue and then Commit, while the Find and
 * IsInstance methods scan a collection's Objects dictionary under a lock on that dictionary. The
 * constructor registers the collections unless told not to, and hooks the hub's removal, connect
 * and disconnect events. When the connection recovers, a background task saves the entries keyed
 * by this client's own UniqueClientID, rebuilds the data, bin and collections, and adds those
 * entries back. Nodes, Setups, Instances and Groups stay null until Register has run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SELLEVEX
{
  public class MCControl
  {
    /// <summary>
    /// The bool is true when an object was committed and false when the collection or the hub
    /// reports it absent; in the false case the object argument is null.
    /// </summary>
    public Action<MCControl, Guid, MCNode, bool>      OnNode;
    public Action<MCControl, Guid, MCSetup, bool>     OnSetup;
    public Action<MCControl, Guid, MCInstance, bool>  OnInstance;
    public Action<MCControl, Guid, MCGroup, bool>     OnGroup;

    /// <summary>
    /// With aNoCollections set, both the schema check and Register are skipped, so Register must be
    /// called before any method that reads Nodes, Setups, Instances or Groups.
    /// </summary>
    public            MCControl(TConnection aConnection, bool aNoCollections = false, bool aSchemaServiceCheck = true)
    {
      fConnection = aConnection;
      fData = new TWDData(aConnection, "mc");
      // The bin is built on fData, and recovery rebuilds both together so the bin always sits on
      // the current data store.
      fBin = new TWDBin(fData, aConnection, "control", "bins");
      if (!aNoCollections)
      {
        if (aSchemaServiceCheck) MCService.TestSchemaService(aConnection, 10, true);
        Register();
      }
      // Link and the three hub handlers are paired with UnLink and the handler removals in the
      // finalizer.
      MCHub.Link(aConnection);
      MCHub.OnRemoved    += HandleRemoveOfID;
      MCHub.OnConnect    += HandleConnectOfID;
      MCHub.OnDisconnect += HandleDisconnectOfID;
      // The handler returns true at once and leaves the rebuild to a thread-pool task; aQuick is
      // not used.
      aConnection.OnRecover += new Func<TConnection, bool, bool>((TConnection aConnection_, bool aQuick) => {
        fRecoverTask = Task.Run(() => {
          // Locking on this makes a second recovery wait until the first has finished its whole
          // rebuild.
          lock (this)
          {
            // Only entries stored under this client's UniqueClientID are saved and re-added;
            // groups and entries under other IDs are not carried over here.
            var lOldConfig = SaveConfig(aConnection.UniqueClientID);
            var lOldInstance = lOldConfig.Item1;
            var lOldSetup = lOldConfig.Item2;
            var lOldNode = lOldConfig.Item3;
            Unregister();
            // The old data store is cleaned up before the replacement is created, and fBin is
            // rebuilt over the new one.
            fData?.Cleanup(false);
            MCService.TestServices(aConnection_, 1, 60);
            fData = new TWDData(aConnection, "mc");
            fBin = new TWDBin(fData, aConnection, "control", "bins");
            // Register creates fresh collections on the new bin and hooks the delegates onto them,
            // so events keep flowing after recovery.
            Register();
            RestoreConfig(aConnection.UniqueClientID, lOldInstance, lOldSetup, lOldNode);
          }
        });
        return true;
      });
    }
    /// <summary>
    /// Runs on the finalizer thread and undoes the hub linking and event hooks made in the
    /// constructor.
    /// </summary>
    ~MCControl()
    {
      fRecoverTask?.Dispose(); fRecoverTask = null;
      Unregister();
      MCHub.OnRemoved -= HandleRemoveOfID;
      MCHub.OnConnect -= HandleConnectOfID;
      MCHub.OnDisconnect -= HandleDisconnectOfID;
      MCHub.UnLink(fConnection);
      fData?.Cleanup(false);
    }
    /// <summary>
    /// Each lookup yields null when its collection is still null or holds nothing under aID, so a
    /// snapshot taken before Register is all nulls.
    /// </summary>
    private (MCInstance, MCSetup, MCNode) SaveConfig(Guid aID)
    {
      if (Instances == null || !Instances.Objects.TryGetValue(aID, out MCInstance lInstance)) lInstance = null;
      if (Setups == null || !Setups.Objects.TryGetValue(aID, out MCSetup lSetup)) lSetup = null;
      if (Nodes == null || !Nodes.Objects.TryGetValue(aID, out MCNode lNode)) lNode = null;
      return (lInstance, lSetup, lNode);
    }
    /// <summary>
    /// The node is added first; because all three saved objects share the key aID, a saved node
    /// makes the setup's and instance's NodeID equal aID, and a saved setup makes the instance's
    /// SetupID equal aID. The saved objects are changed in place before their fields are passed on.
    /// AddInstance stamps fresh Created and CreatedBy values, so the saved ones are not kept.
    /// </summary>
    private void RestoreConfig(Guid aID, MCInstance aInstance, MCSetup aSetup, MCNode aNode)
    {
      if (aNode != null) AddNode(aID, aNode.Name, aNode.Tags);
      if (aSetup != null)
      {
        if (aNode != null) aSetup.NodeID = aID;
        AddSetup(aID, aSetup.NodeID, aSetup.Name, aSetup.Version, aSetup.Flags, aSetup.Tags,
                 aSetup.Config, aSetup.ParametersName, aSetup.Dynamic);
      }
      if (aInstance != null)
      {
        if (aNode != null) aInstance.NodeID = aID;
        if (aSetup != null) aInstance.SetupID = aID;
        AddInstance(aID, aInstance.NodeID, aInstance.SetupID, aInstance.State, aInstance.DesiredState,
                    aInstance.StopAt, aInstance.Bin, aInstance.StateGroup, aInstance.StateGroupRequested,
                    aInstance.StateGroupState, aInstance.MaxIdleTime, aInstance.AllowSchemaUpdates,
                    aInstance.ToolParameters, aInstance.Suffix, aInstance.CudaDevices);
      }
    }
    /// <summary>
    /// Inquires the collections in the order nodes, setups, instances, groups, each with an empty
    /// first argument, NaN for both numbers and the same timeout.
    /// </summary>
    public void       Inquire(int aRequestTimeout = 15)
    {
      Nodes.Inquire("", double.NaN, double.NaN, aRequestTimeout);
      Setups.Inquire("", double.NaN, double.NaN, aRequestTimeout);
      Instances.Inquire("", double.NaN, double.NaN, aRequestTimeout);
      Groups.Inquire("", double.NaN, double.NaN, aRequestTimeout);
    }

    /// <summary>
    /// TWDCollectionBase.SchemaUpdateAllowed is static, so it is forced to true only while the four
    /// collections register and then reset to its earlier value; other code reading it meanwhile
    /// sees true.
    /// </summary>
    public void       Register()
    {
      bool lSchemaUpdateAllowed = TWDCollectionBase.SchemaUpdateAllowed;
      TWDCollectionBase.SchemaUpdateAllowed = true;
      Nodes = MCNode.Register(fBin, "MCNodes");
      // aFieldChanged is ignored, so every commit is forwarded as present, whatever fields
      // changed.
      Nodes.OnObjectCommit += new Action<TWDCollection<MCNode>, Guid, MCNode, bool>((TWDCollection<MCNode> aCollection, Guid aID, MCNode aObject, bool aFieldChanged) => {
        OnNode?.Invoke(this, aID, aObject, true);
      });
      Nodes.OnNoObject += new Action<TWDCollection<MCNode>, Guid>((TWDCollection<MCNode> aCollection, Guid aID) => {
        OnNode?.Invoke(this, aID, null, false);
      });
      Setups = MCSetup.Register(fBin, "MCSetups");
      Setups.OnObjectCommit += new Action<TWDCollection<MCSetup>, Guid, MCSetup, bool>((TWDCollection<MCSetup> aCollection, Guid aID, MCSetup aObject, bool aFieldChanged) => {
        OnSetup?.Invoke(this, aID, aObject, true);
      });
      Setups.OnNoObject += new Action<TWDCollection<MCSetup>, Guid>((TWDCollection<MCSetup> aCollection, Guid aID) => {
        OnSetup?.Invoke(this, aID, null, false);
      });
      Instances = MCInstance.Register(fBin, "MCInstances");
      Instances.OnObjectCommit += new Action<TWDCollection<MCInstance>, Guid, MCInstance, bool>((TWDCollection<MCInstance> aCollection, Guid aID, MCInstance aObject, bool aFieldChanged) => {
        OnInstance?.Invoke(this, aID, aObject, true);
      });
      Instances.OnNoObject += new Action<TWDCollection<MCInstance>, Guid>((TWDCollection<MCInstance> aCollection, Guid aID) => {
        OnInstance?.Invoke(this, aID, null, false);
      });
      Groups = MCGroup.Register(fBin, "MCGroups");
      Groups.OnObjectCommit += new Action<TWDCollection<MCGroup>, Guid, MCGroup, bool>((TWDCollection<MCGroup> aCollection, Guid aID, MCGroup aObject, bool aFieldChanged) => {
        OnGroup?.Invoke(this, aID, aObject, true);
      });
      Groups.OnNoObject += new Action<TWDCollection<MCGroup>, Guid>((TWDCollection<MCGroup> aCollection, Guid aID) => {
        OnGroup?.Invoke(this, aID, null, false);
      });
      TWDCollectionBase.SchemaUpdateAllowed = lSchemaUpdateAllowed;
    }

    public void       Unregister()
    {
    }

    #region Properties
    /// <summary>
    /// Return codes of IsInstance(string, ...): -1 when no setup matches, 0 when a setup matches
    /// but no instance does, 1 when an instance is found.
    /// </summary>
    public    const int iiSetupNotFound = -1;
    public    const int iiInstanceNotFound = 0;
    public    const int iiInstanceFound = 1;

    public    TWDCollection<MCNode>   Nodes { get; private set; }
    public    TWDCollection<MCSetup>  Setups { get; private set; }
    public    TWDCollection<MCInstance> Instances { get; private set; }
    public    TWDCollection<MCGroup>  Groups { get; private set; }
    #endregion

    #region Maintenance
    /// <summary>
    /// Each Add method takes the object from SetObject, passes a ref to each field with its key and
    /// new value to SetValue, and publishes the changes with one Commit.
    /// </summary>
    public    MCNode     AddNode(Guid aID, string aName, string aTags)
    {
      MCNode  lRet = Nodes.SetObject(aID);
      Nodes.SetValue(aID, MCNode.KeyName, ref lRet.Name, aName);
      Nodes.SetValue(aID, MCNode.KeyTags, ref lRet.Tags, aTags);
      Nodes.Commit();
      return lRet;
    }
    public    MCSetup     AddSetup(Guid aID, Guid aNodeID, string aName, string aVersion, int aFlags, string aTags,
                                   string aConfig, string aParametersName, bool aDynamic = false)
    {
      MCSetup lRet = Setups.SetObject(aID);
      Setups.SetValue(aID, MCSetup.KeyNodeID, ref lRet.NodeID, aNodeID);
      Setups.SetValue(aID, MCSetup.KeyName, ref lRet.Name, aName);
      Setups.SetValue(aID, MCSetup.KeyVersion, ref lRet.Version, aVersion);
      Setups.SetValue(aID, MCSetup.KeyFlags, ref lRet.Flags, aFlags);
      Setups.SetValue(aID, MCSetup.KeyTags, ref lRet.Tags, aTags);
      Setups.SetValue(aID, MCSetup.KeyConfig, ref lRet.Config, aConfig);
      Setups.SetValue(aID, MCSetup.KeyParametersName, ref lRet.ParametersName, aParametersName);
      Setups.SetValue(aID, MCSetup.KeyDynamic, ref lRet.Dynamic, aDynamic);
      Setups.Commit();
      return lRet;
    }
    /// <summary>
    /// Created is set to the current UTC time as an OLE Automation date and CreatedBy to user@host
    /// from Log, so both come from the caller's process, not from parameters.
    /// </summary>
    public    MCInstance  AddInstance(Guid aID, Guid aNodeID, Guid aSetupID, int aState, int aDesiredState, double aStopAt,
                                      string aBin, int aStateGroup = -1, int aStateGroupRequested = 0, int aStateGroupState = -1,
                                      double aMaxIdleTime = 0, bool aAllowSchemaUpdates = false, string aToolParameters = "", string aSuffix = "",
                                      string aCudaDevices = "")
    {
      MCInstance lRet = Instances.SetObject(aID);
      Instances.SetValue(aID, MCInstance.KeyNodeID, ref lRet.NodeID, aNodeID);
      Instances.SetValue(aID, MCInstance.KeySetupID, ref lRet.SetupID, aSetupID);
      Instances.SetValue(aID, MCInstance.KeyState, ref lRet.State, aState);
      Instances.SetValue(aID, MCInstance.KeyBin, ref lRet.Bin, aBin);
      Instances.SetValue(aID, MCInstance.KeyDesiredState, ref lRet.DesiredState, aDesiredState);
      Instances.SetValue(aID, MCInstance.KeyCreated, ref lRet.Created, DateTime.UtcNow.ToOADate());
      Instances.SetValue(aID, MCInstance.KeyCreatedBy, ref lRet.CreatedBy, $"{Log.UserName}@{Log.HostName}");
      Instances.SetValue(aID, MCInstance.KeyStopAt, ref lRet.StopAt, aStopAt);
      Instances.SetValue(aID, MCInstance.KeyMaxIdleTime, ref lRet.MaxIdleTime, aMaxIdleTime);
      Instances.SetValue(aID, MCInstance.KeyStateGroup, ref lRet.StateGroup, aStateGroup);
      Instances.SetValue(aID, MCInstance.KeyStateGroupRequested, ref lRet.StateGroupRequested, aStateGroupRequested);
      Instances.SetValue(aID, MCInstance.KeyStateGroupState, ref lRet.StateGroupState, aStateGroupState);
      Instances.SetValue(aID, MCInstance.KeyAllowSchemaUpdates, ref lRet.AllowSchemaUpdates, aAllowSchemaUpdates);
      Instances.SetValue(aID, MCInstance.KeyToolParameters, ref lRet.ToolParameters, aToolParameters);
      Instances.SetValue(aID, MCInstance.KeySuffix, ref lRet.Suffix, aSuffix);
      Instances.SetValue(aID, MCInstance.KeyCudaDevices, ref lRet.CudaDevices, aCudaDevices);
      Instances.Commit();
      return lRet;
    }
    public    MCGroup     AddGroup(Guid aID, string aBin, int aGroup, int aState)
    {
      MCGroup lRet = Groups.SetObject(aID);
      Groups.SetValue(aID, MCGroup.KeyBin, ref lRet.Bin, aBin);
      Groups.SetValue(aID, MCGroup.KeyGroup, ref lRet.Group, aGroup);
      Groups.SetValue(aID, MCGroup.KeyState, ref lRet.State, aState);
      Groups.Commit();
      return lRet;
    }

    /// <summary>
    /// Each Build method joins key-tagged fields into one byte array and opens with the ID under
    /// the key 98 shared by all four; only the fields listed are encoded.
    /// </summary>
    public    static byte[] BuildNode(Guid aID, MCNode aNode)
    {
      return TByteBuffer.BB_join(new byte[][]
      {
        TByteBuffer.BB_key_guid(98u, aID),
        TByteBuffer.BB_key_string(MCNode.KeyName, aNode.Name),
        TByteBuffer.BB_key_string(MCNode.KeyTags, aNode.Tags)
      });
    }
    /// <summary>
    /// ParametersName and Dynamic are not part of this encoding.
    /// </summary>
    public    static byte[] BuildSetup(Guid aID, MCSetup aSetup)
    {
      return TByteBuffer.BB_join(new byte[][]
      {
        TByteBuffer.BB_key_guid(98u, aID),
        TByteBuffer.BB_key_guid(MCSetup.KeyNodeID, aSetup.NodeID),
        TByteBuffer.BB_key_string(MCSetup.KeyName, aSetup.Name),
        TByteBuffer.BB_key_string(MCSetup.KeyVersion, aSetup.Version),
        TByteBuffer.BB_key_string(MCSetup.KeyConfig, aSetup.Config),
        TByteBuffer.BB_key_int32(MCSetup.KeyFlags, aSetup.Flags),
        TByteBuffer.BB_key_string(MCSetup.KeyTags, aSetup.Tags)
      });
    }
    /// <summary>
    /// Suffix and CudaDevices are not part of this encoding.
    /// </summary>
    public    static byte[] BuildInstance(Guid aID, MCInstance aInstance)
    {
      return TByteBuffer.BB_join(new byte[][]
      {
        TByteBuffer.BB_key_guid(98u, aID),
        TByteBuffer.BB_key_guid(MCInstance.KeyNodeID, aInstance.NodeID),
        TByteBuffer.BB_key_guid(MCInstance.KeySetupID, aInstance.SetupID),
        TByteBuffer.BB_key_int32(MCInstance.KeyState, aInstance.State),
        TByteBuffer.BB_key_string(MCInstance.KeyBin, aInstance.Bin),
        TByteBuffer.BB_key_int32(MCInstance.KeyDesiredState, aInstance.DesiredState),
        TByteBuffer.BB_key_double(MCInstance.KeyCreated, aInstance.Created),
        TByteBuffer.BB_key_string(MCInstance.KeyCreatedBy, aInstance.CreatedBy),
        TByteBuffer.BB_key_double(MCInstance.KeyStopAt, aInstance.StopAt),
        TByteBuffer.BB_key_double(MCInstance.KeyMaxIdleTime, aInstance.MaxIdleTime),
        TByteBuffer.BB_key_int32(MCInstance.KeyStateGroup, aInstance.StateGroup),
        TByteBuffer.BB_key_int32(MCInstance.KeyStateGroupRequested, aInstance.StateGroupRequested),
        TByteBuffer.BB_key_int32(MCInstance.KeyStateGroupState, aInstance.StateGroupState),
        TByteBuffer.BB_key_bool(MCInstance.KeyAllowSchemaUpdates, aInstance.AllowSchemaUpdates),
        TByteBuffer.BB_key_string(MCInstance.KeyToolParameters, aInstance.ToolParameters)
      });
    }
    public    static byte[] BuildGroup(Guid aID, MCGroup aGroup)
    {
      return TByteBuffer.BB_join(new byte[][]
      {
        TByteBuffer.BB_key_guid(98u, aID),
        TByteBuffer.BB_key_string(MCGroup.KeyBin, aGroup.Bin),
        TByteBuffer.BB_key_int32(MCGroup.KeyGroup, aGroup.Group),
        TByteBuffer.BB_key_int32(MCGroup.KeyState, aGroup.State),
      });
    }
    #endregion

    #region Boxes
    /// <summary>
    /// Returns the first group whose number matches and whose bin matches ignoring case; with
    /// duplicates, which one comes first follows dictionary order.
    /// </summary>
    public    Tuple<Guid, MCGroup>  FindGroup(string aBin, int aGroup)
    {
      lock (Groups.Objects)
        foreach (KeyValuePair<Guid, MCGroup> lI in Groups.Objects)
          if (lI.Value.Group == aGroup && lI.Value.Bin.Equals(aBin, StringComparison.OrdinalIgnoreCase))
            return new Tuple<Guid, MCGroup>(lI.Key, lI.Value);
      return null;
    }
    public bool           IsGroup(Guid aGroupID)
    {
      lock (Groups.Objects) return Groups.Objects.ContainsKey(aGroupID);
    }
    /// <summary>
    /// Writes and commits only when the state differs, so repeating a call with the same state
    /// causes no commit.
    /// </summary>
    public    MCGroup     SetGroupState(Guid aID, int aState)
    {
      MCGroup lRet = Groups.SetObject(aID);
      if (lRet != null)
      {
        if (lRet.State != aState)
        {
          Groups.SetValue(aID, MCGroup.KeyState, ref lRet.State, aState);
          Groups.Commit();
        }
        return lRet;
      }
      return null;
    }
    #endregion

    #region Instances
    public    Tuple<Guid, MCInstance> StartInstance(Guid aSetupID, MCSetup aSetup, double aStopAt, string aBin, Guid aInstanceID,
                                                  int aState = -1, int aDesiredState = -1, int aStateGroup = -1, int aStateGroupRequested = 0,
                                                  int aStateGroupState = -1, double aMaxIdleTime = 0.0, bool aAllowSchemaUpdates = false,
                                                  string aToolParameters = "", string aSuffix = "", string aCudaDevices = "")
    {
      return new Tuple<Guid, MCInstance>(aInstanceID, AddInstance(aInstanceID, aSetup.NodeID, aSetupID, aState,
                                                                  aDesiredState, aStopAt, aBin, aStateGroup,
                                                                  aStateGroupRequested, aStateGroupState, aMaxIdleTime,
                                                                  aAllowSchemaUpdates, aToolParameters, aSuffix, aCudaDevices));
    }
    /// <summary>
    /// lBinSetup is used only for log text, such as "calc (1.2) on n1" when version and node are
    /// given.
    /// </summary>
    public    Tuple<Guid, MCInstance>
                            StartInstance(double aStopAt, string aBin, string aSetup, string aVersion = null, string aNode = null,
                                          Guid aInstanceID = default(Guid), bool aReUseRunningInstance = true, int aWaitForSetupSeconds = 10,
                                          int aState = -1, int aDesiredState = -1, int aStateGroup = -1, int aStateGroupRequested = 0,
                                          int aStateGroupState = -1, double aMaxIdleTime = 0.0, bool aAllowSchemaUpdates = false,
                                          string aToolParameters = "", string aSuffix = "", string aCudaDevices = "")
    {
      string lBinSetup = $"{aSetup}{(aVersion != null ? " (" + aVersion + ")" : "")}" +
                         $"{(aNode != null ? " on " + aNode : "")}";
      // Polls FindSetup once per second: with aWaitForSetupSeconds 10 there are up to ten lookups
      // and about ten seconds of sleep; with 0 or less there are none, and the method logs an
      // error and returns null.
      for (Tuple<Guid, MCSetup> lI = null; lI == null && aWaitForSetupSeconds > 0; aWaitForSetupSeconds--)
      {
        lI = FindSetup(aSetup, aVersion, aNode);
        if (lI != null)
        {
          // With reuse on, any existing instance of that setup on the bin is returned, whatever
          // its state, and aInstanceID is then ignored.
          var lRet = aReUseRunningInstance ? FindInstance(lI.Item1, aBin) : null;
          if (lRet == null)
          {
            // A default aInstanceID is replaced by a new Guid, so the caller learns the ID only
            // from the returned tuple.
            lRet = StartInstance(lI.Item1, lI.Item2, aStopAt, aBin,
                                 aInstanceID != default(Guid) ? aInstanceID : Guid.NewGuid(), aState, aDesiredState,
                                 aStateGroup, aStateGroupRequested, aStateGroupState, aMaxIdleTime, aAllowSchemaUpdates,
                                 aToolParameters, aSuffix, aCudaDevices);
            Log.WriteLn($"Started new {lBinSetup}, instance {lRet.Item1}");
          }
          else
          {
            Log.WriteLn($"Re-using running {lBinSetup}, instance {lRet.Item1}", LogLevel.llWarning);
          }
          return lRet;
        }
        Thread.Sleep(1000);
      }
      Log.WriteLn($"Could not find setup {lBinSetup} to start an instance", LogLevel.llError);
      return null;
    }
    /// <summary>
    /// An unknown node name returns null without scanning setups. If several nodes or setups match,
    /// the last one in dictionary order wins. Versions match by prefix ignoring case, so "1.2"
    /// matches both "1.2.3" and "1.20".
    /// </summary>
    public    Tuple<Guid, MCSetup>  FindSetup(string aSetup, string aVersion = null, string aNode = null)
    {
      Guid lNodeID = Guid.Empty;
      if (!string.IsNullOrEmpty(aNode))
        lock (Nodes.Objects)
          foreach (KeyValuePair<Guid, MCNode> lJ in Nodes.Objects)
            if (lJ.Value.Name.Equals(aNode, StringComparison.OrdinalIgnoreCase)) lNodeID = lJ.Key;
      if (string.IsNullOrEmpty(aNode) || lNodeID != Guid.Empty)
      {
        Guid    lRetID = Guid.Empty;
        MCSetup lRet = null;
        lock (Setups.Objects)
          foreach (KeyValuePair<Guid, MCSetup> lJ in Setups.Objects)
            if (string.IsNullOrEmpty(aNode) || lJ.Value.NodeID == lNodeID)
              if (lJ.Value.Name.Equals(aSetup, StringComparison.OrdinalIgnoreCase))
                if (string.IsNullOrEmpty(aVersion) || lJ.Value.Version.StartsWith(aVersion, StringComparison.OrdinalIgnoreCase))
                {
                  lRetID = lJ.Key;
                  lRet = lJ.Value;
                }
        if (lRet != null) return new Tuple<Guid, MCSetup>(lRetID, lRet);
      }
      return null;
    }
    public    Tuple<Guid, MCNode>   FindNode(Guid aNodeID)
    {
      lock (Nodes.Objects)
        foreach (KeyValuePair<Guid, MCNode> lI in Nodes.Objects)
          if (lI.Key == aNodeID) return new Tuple<Guid, MCNode>(lI.Key, lI.Value);
      return null;
    }
    /// <summary>
    /// A null aBin matches any bin; the first instance of the setup found in dictionary order is
    /// returned.
    /// </summary>
    public    Tuple<Guid, MCInstance>   FindInstance(Guid aSetupID, string aBin)
    {
      lock (Instances.Objects)
        foreach (KeyValuePair<Guid, MCInstance> lI in Instances.Objects)
          if (lI.Value.SetupID.Equals(aSetupID))
            if (aBin == null || string.Equals(lI.Value.Bin, aBin, StringComparison.OrdinalIgnoreCase))
              return new Tuple<Guid, MCInstance>(lI.Key, lI.Value);
      return null;
    }
    public bool           IsInstance(Guid aInstanceID)
    {
      lock (Instances.Objects) return Instances.Objects.ContainsKey(aInstanceID);
    }
    /// <summary>
    /// Unlike FindSetup, the version must match exactly, ignoring case, and the node scan stops at
    /// the first matching name. An unknown node name leaves lLocNode empty, so setups on every node
    /// are then considered.
    /// </summary>
    public int            IsInstance(string aBin, string aSetup, string aVersion, string aNode)
    {
      Guid lLocNode = Guid.Empty;
      if (!string.IsNullOrEmpty(aNode))
        lock (Nodes.Objects)
          foreach (KeyValuePair<Guid, MCNode> lJ in Nodes.Objects)
            if (aNode.Equals(lJ.Value.Name, StringComparison.OrdinalIgnoreCase))
            {
              lLocNode = lJ.Key;
              break;
            }
      List<Guid>  lLocSetup = new List<Guid>();
      // An empty aSetup leaves the list empty, giving iiSetupNotFound.
      if (!string.IsNullOrEmpty(aSetup))
        lock (Setups.Objects)
          foreach (KeyValuePair<Guid, MCSetup> lJ in Setups.Objects)
            if (aSetup.Equals(lJ.Value.Name, StringComparison.OrdinalIgnoreCase))
              if (string.IsNullOrEmpty(aVersion) || aVersion.Equals(lJ.Value.Version, StringComparison.OrdinalIgnoreCase))
                if (lLocNode == Guid.Empty || lLocNode == lJ.Value.NodeID)
                  lLocSetup.Add(lJ.Key);
      if (lLocSetup.Count > 0)
      {
        lock (Instances.Objects)
          foreach (KeyValuePair<Guid, MCInstance> lJ in Instances.Objects)
            foreach (Guid lK in lLocSetup)
              if (lK == lJ.Value.SetupID && aBin.Equals(lJ.Value.Bin, StringComparison.OrdinalIgnoreCase))
                if (lLocNode == Guid.Empty || lLocNode == lJ.Value.NodeID)
                  return iiInstanceFound;
        return iiInstanceNotFound;
      }
      return iiSetupNotFound;
    }
    /// <summary>
    /// aForce skips the existence check. DesiredState becomes -2 when it is above -2 and State is
    /// not -3, otherwise -3: with DesiredState 0 and State 1 the first call sets -2 and a second
    /// call sets -3.
    /// </summary>
    public void           StopInstance(Guid aInstanceID, MCInstance aInstance, bool aForce = false)
    {
      if (aForce || IsInstance(aInstanceID))
      {
        Instances.SetValue(aInstanceID, MCInstance.KeyDesiredState, ref aInstance.DesiredState, aInstance.DesiredState > -2 && aInstance.State != -3 ? -2 : -3);
        Instances.Commit();
      }
    }
    /// <summary>
    /// Counts instances on the bin, ignoring case, whose State is at least aMinimumState; with
    /// aMinimumState 0, instances with negative states are left out.
    /// </summary>
    public int            CountInstancesOnBin(string aBin, int aMinimumState)
    {
      int lRet = 0;
      lock (Instances.Objects)
        foreach (KeyValuePair<Guid, MCInstance> lI in Instances.Objects)
          if (string.Equals(lI.Value.Bin, aBin, StringComparison.OrdinalIgnoreCase))
            if (lI.Value.State >= aMinimumState)
              lRet++;
      return lRet;
    }
    /// <summary>
    /// Applies the same -2 or -3 rule as StopInstance to every instance on the bin, then commits
    /// once while still holding the lock. The count is the number of matching instances, even those
    /// whose value did not change.
    /// </summary>
    public    int         StopInstancesOnBin(string aBin)
    {
      int lRet = 0;
      lock (Instances.Objects)
      {
        foreach (var lI in Instances.Objects)
          if (string.Equals(lI.Value.Bin, aBin, StringComparison.OrdinalIgnoreCase))
          {
            Instances.SetValue(lI.Key, MCInstance.KeyDesiredState, ref lI.Value.DesiredState, lI.Value.DesiredState > -2 && lI.Value.State != -3 ? -2 : -3);
            lRet += 1;
          }
        Instances.Commit();
      }
      return lRet;
    }
    #endregion

    #region Removal
    /// <summary>
    /// Fires all three delegates as absent for the ID, whether or not any collection holds it, then
    /// removes the ID straight from each dictionary without SetValue or Commit. Groups are left
    /// untouched.
    /// </summary>
    private void HandleRemoveOfID(Guid aID)
    {
      OnInstance?.Invoke(this, aID, null, false);
      OnSetup?.Invoke(this, aID, null, false);
      OnNode?.Invoke(this, aID, null, false);
      if (Instances != null)
        lock (Instances.Objects) Instances.Objects.Remove(aID);
      if (Setups != null)
        lock (Setups.Objects) Setups.Objects.Remove(aID);
      if (Nodes != null)
        lock (Nodes.Objects) Nodes.Objects.Remove(aID);
    }
    /// <summary>
    /// Only the local object's Connected flag changes; OnInstance fires while the lock on
    /// Instances.Objects is held, so handlers run under that lock.
    /// </summary>
    private void HandleConnectOfID(Guid aID)
    {
      if (Instances != null)
        lock (Instances.Objects)
          if (Instances.Objects.TryGetValue(aID, out MCInstance lObject))
          {
            lObject.Connected = true;
            OnInstance?.Invoke(this, aID, lObject, true);
          }
    }
    private void HandleDisconnectOfID(Guid aID)
    {
      if (Instances != null)
        lock (Instances.Objects)
          if (Instances.Objects.TryGetValue(aID, out MCInstance lObject))
          {
            lObject.Connected = false;
            OnInstance?.Invoke(this, aID, lObject, true);
          }
    }
    #endregion

    /// <summary>
    /// Uses the setup's name, or aDefaultName when the setup is unknown, then appends "." and the
    /// suffix: setup "calc" with suffix "2" gives "calc.2", and an unknown setup with no suffix
    /// gives "##".
    /// </summary>
    public    string NameOfInstance(MCInstance aInstance, string aDefaultName="##")
    {
      string  lRet = aDefaultName;
      lock (Setups.Objects)
        if (Setups.Objects.TryGetValue(aInstance.SetupID, out MCSetup lSetup))
          lRet = lSetup.Name;
      if (!string.IsNullOrEmpty(aInstance.Suffix)) lRet += "." + aInstance.Suffix;
      return lRet;
    }

    #region Properties
    public TConnection  Connection => fConnection;
    /// <summary>
    /// Recovery replaces fBin, so a reference taken earlier keeps pointing at the old bin.
    /// </summary>
    public TWDBin       Bin => fBin;
    #endregion

    private   readonly  TConnection fConnection;
    /// <summary>
    /// Holds only the latest recovery task; each recovery overwrites it.
    /// </summary>
    private   Task                  fRecoverTask;
    private   TWDData               fData;
    private   TWDBin                fBin;
  }
}
