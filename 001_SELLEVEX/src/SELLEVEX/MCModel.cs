/*
 * Runs a model service that registers itself with MCControl, reads its JSON parameters and runs
 * the OnCalculate and OnPublish callbacks, either on an update timer or when its state-manager
 * group changes state. RunModel drives the whole lifetime: connect, Init, Start, wait, Stop, Exit,
 * disconnect. Start finds or creates this client's instance record (fInstance), and every Signal*
 * method writes state into that record and commits it. fCalculationState and the
 * fStateMgrInstanceStateRequested bit mask are shared by the timer callback, the group handler and
 * the background calculation tasks. Init must run before Start, and Stop before Exit.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace SELLEVEX
{
  public class MCModel : MCService
  {
    /// <summary>
    /// A negative group means no state manager is used; Start sets the group from the "StateGroup"
    /// parameter.
    /// </summary>
    public int StateMgrGroup = -1;
    /// <summary>
    /// The group handler updates this with the last seen group state, and Stop resets it to 0.
    /// </summary>
    public int StateMgrGroupState = -1;

    public MCModel() : base()
    {
    }

    /// <summary>
    /// Only stores settings and opens the data sets; registration, parameter reading and timers
    /// happen in Start. An existing MCControl is kept if none is passed in.
    /// </summary>
    public void Init(TConnection aConnection, string aBin, string aBaseBin, string aModelTags, int aModelFlags, bool aManualStart,
                      MCControl? aMCControl = null, string aParametersName = "")
    {
      Connection = aConnection;

      fBin = aBin;
      fBaseBin = aBaseBin;
      fModelTags = aModelTags;
      fModelFlags = aModelFlags;
      fManualStart = aManualStart;

      MCControl = aMCControl ?? MCControl ?? new MCControl(Connection, false, true);

      fWDData = new(Connection, "data");
      fWDBin = fWDData.GetBin(fBin, true);
      fWDBaseBin = fWDData.GetBin(fBaseBin, true);
      fWDNotStoredData = new(Connection, "notstoreddata");
      fWDNotStoredBin = fWDNotStoredData.GetBin(fBin, false);

      fParametersName = aParametersName;

      // These overwrite the field defaults of 2000 and 30000, so the timer created in Start uses
      // 1000 and 4000.
      fUpdateWaitTime = 1000;
      fUpdateMaxWaitTime = 4000;
    }

    public void Exit()
    {
      fWDData?.Cleanup(false);
    }

    protected virtual void ReadParameters()
    {
      // An empty parameters name falls back to the connection's model name as the key in the
      // "parameters" key-value set.
      string lParametersName = string.IsNullOrEmpty(fParametersName) ? Connection.ModelName : fParametersName;

      TWDKeyValueSet lParameters = fWDBin.GetKeyValueSet("parameters");
      try
      {
        // Without a stored value the default "[]" is parsed, which gives an empty list and logs a
        // warning.
        string lJson = lParameters.GetValue(lParametersName, fDefaultParameters);
        // Convert the string to a JSON array
        Log.WriteLn($"parameters json: {lJson}",LogLevel.llNormal);
        JArray lConfigParameters = JArray.Parse(lJson);
        Log.WriteLn($"config parameters ({lConfigParameters.Count}) for '{lParametersName}'",lConfigParameters.Count > 0 ? LogLevel.llOK:LogLevel.llWarning);
        // Each element is expected to hold "Name" and "Value". Add throws on a duplicate name; the
        // catch below then logs it, and the remaining elements and the StateGroup override are
        // skipped.
        foreach (JToken lConfigParameter in lConfigParameters)
        {
          string lTag = lConfigParameter.Value<string>("Name");
          string lValue = lConfigParameter["Value"].ToString(Formatting.None);
          Log.WriteLn($"{lTag}: {lValue}", LogLevel.llNormal, 1);
          fParameters.Add(lTag, lConfigParameter["Value"]);
        }
        // An ini "StateGroup" setting replaces any stored StateGroup parameter, which Start then
        // uses as the state manager group.
        if (StdIni.SettingExists("StateGroup"))
        {
          int lStateGroup = StdIni.GetSetting("StateGroup", -1);
          fParameters["StateGroup"] = new JValue(lStateGroup);
          Log.WriteLn($"override state manager group: {lStateGroup}", LogLevel.llWarning, 1);
        }
      }
      catch (Exception e)
      {
        Log.WriteLn($"Exception processing config parameters for '{lParametersName}': {e.Message}", LogLevel.llError);
      }
    }
    public bool ParameterExists(string aParameterName)
    {
      return fParameters.ContainsKey(aParameterName);
    }
    /// <summary>
    /// Returns the JSON token's text form, so a number or object parameter also comes back as a
    /// string.
    /// </summary>
    public string ParameterGetValueString(string aParameterName, string aDefaultValue = "")
    {
      if (fParameters.TryGetValue(aParameterName, out JToken lValue))
        return lValue.ToString();
      return aDefaultValue;
    }
    public int ParameterGetValueInt(string aParameterName, int aDefaultValue = 0)
    {
      if (fParameters.TryGetValue(aParameterName, out JToken lValue))
      {
        // Numbers and booleans convert directly; any other token is parsed from its text. For
        // example, "12" gives 12, while "abc" gives the default.
        return lValue.Type switch
        {
          JTokenType.Integer => (int)lValue,
          JTokenType.Float => (int)lValue,
          JTokenType.Boolean => (int)lValue,
          _ => int.TryParse(lValue.ToString(), out int lInt) ? lInt : aDefaultValue
        };
      }
      return aDefaultValue;
    }
    public double ParameterGetValueDouble(string aParameterName, double aDefaultValue = double.NaN)
    {
      if (fParameters.TryGetValue(aParameterName, out JToken lValue))
      {
        // Booleans become 0 or 1. Other token types are parsed from text and fall back to the
        // default, which is NaN unless the caller passes one.
        return lValue.Type switch
        {
          JTokenType.Integer => (double)lValue,
          JTokenType.Float => (double)lValue,
          JTokenType.Boolean => (int)lValue,
          _ => double.TryParse(lValue.ToString(), out double lDouble) ? lDouble : aDefaultValue
        };
      }
      return aDefaultValue;
    }
    public bool ParameterGetValueBool(string aParameterName, bool aDefaultValue = false)
    {
      if (fParameters.TryGetValue(aParameterName, out JToken lValue))
      {
        // For non-numeric tokens, "0", "-" and anything starting with f or F (such as "False")
        // give false; any other text, such as "yes", gives true.
        return lValue.Type switch
        {
          JTokenType.Integer => (int)lValue != 0,
          JTokenType.Float => (double)lValue != 0,
          JTokenType.Boolean => (bool)lValue,
          _ => lValue.ToString() != "0" && !lValue.ToString().StartsWith("f", StringComparison.OrdinalIgnoreCase) && lValue.ToString() != "-",
        };
      }
      return aDefaultValue;
    }
    /// <summary>
    /// The requested state is a bit mask, so setting one flag keeps the others; the whole mask is
    /// then sent, or mapped to a group state when no state manager is used.
    /// </summary>
    public void SetStateMgrInstanceState(int aState)
    {
      fStateMgrInstanceStateRequested |= aState;
      SignalStateMgrStateRequested(fStateMgrInstanceStateRequested);
    }
    /// <summary>
    /// Clears only the given bits. For example, with both ready flags set, resetting
    /// ready-for-calculation leaves ready-for-publish set.
    /// </summary>
    public void ResetStateMgrInstanceState(int aState)
    {
      fStateMgrInstanceStateRequested &= ~aState;
      SignalStateMgrStateRequested(fStateMgrInstanceStateRequested);
    }
    public bool TestStateMgrInstanceState(int aState)
    {
      return (fStateMgrInstanceStateRequested & aState) != 0;
    }
    public bool UsingStateMgr => StateMgrGroup >= 0;
    public bool TestStateMgrGroupState(int aGroupState)
    {
      // Without a state manager this always returns true, so callers need no separate check.
      return StateMgrGroup < 0 || StateMgrGroupState == aGroupState;
    }

    public void SetCalculationState(int aNewState)
    {
      // Once the state reaches csStopped, every later change is ignored, so Stop's csStopped is
      // final even if a running calculation tries to set idle afterwards.
      if (fCalculationState < csStopped) fCalculationState = aNewState;
    }
    public bool IsIdle => fCalculationState == csIdle;
    public bool IsCalculating => fCalculationState == csCalculating;
    /// <summary>
    /// True only for csCancelling (3) and csCancelled (4).
    /// </summary>
    public bool IsCancelled => (fCalculationState > csCalculating && fCalculationState < csStopped);
    public bool IsStopped => fCalculationState >= csStopped;

    public string CalculationStateAsStr => fCalculationState switch
    {
      csIdle => $"idle ({fCalculationState})",
      csInitCalculation => $"init calc ({fCalculationState})",
      csCalculating => $"calculating ({fCalculationState})",
      csCancelling => $"cancelling ({fCalculationState})",
      csCancelled => $"cancelled ({fCalculationState})",
      csStopped => $"stopped ({fCalculationState})",
      _ => $"#unknown-cs# ({fCalculationState})",
    };

    /// <summary>
    /// In manual start the node, setup and instance records are created here; otherwise the
    /// existing instance is looked up by this client's unique ID.
    /// </summary>
    public override void Start()
    {
      if (fManualStart)
      {
        RegisterManual(fModelTags, fModelFlags);
      }
      else
      {
        // Waits for MCControl's collections to be inquired before the lookup below.
        MCControl.Inquire(wait:15);
        bool lFound = false;
        lock (MCControl.Instances.Objects) { lFound = MCControl.Instances.Objects.TryGetValue(Connection.UniqueClientID, out fInstance); }
        if (lFound)
        {
          // The stored bin is updated only if it differs by more than letter case.
          if (!fInstance.Bin.Equals(fBin, StringComparison.OrdinalIgnoreCase))
          {
            MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyBin, ref fInstance.Bin, fBin);
            MCControl.Instances.Commit();
          }
          MCSetup? lSetup = null;
          lock (MCControl.Setups.Objects) { if (!MCControl.Setups.Objects.TryGetValue(fInstance.SetupID, out lSetup)) lSetup = null; }
          // Brings the setup's recorded version in line with the running code's version.
          if (lSetup != null && !lSetup.Version.Equals(V.VERSION))
          {
            MCControl.Setups.SetValue(fInstance.SetupID, MCSetup.KeyVersion, ref lSetup.Version, V.VERSION);
            MCControl.Setups.Commit();
            Log.WriteLn($"Updated our MC version to {lSetup.Version} for {fInstance.SetupID}", LogLevel.llWarning);
          }
        }
        else
        {
          Log.WriteLn("Could not find our instance in MCControl instances: no state updates", LogLevel.llError);
        }
      }
      // ReadParameters must come before SignalStateMgrGroup, which reads StateGroup, and that must
      // come before AddStateHandler, which adds the group handler only when a group is set.
      ReadParameters();
      SignalStateMgrGroup(ParameterGetValueInt("StateGroup", -1));
      AddStateHandler();
      Timers.Init();
      // The timer is only created here; it fires after ArmUpdateTimer arms it.
      fUpdateTimer = Timers.CreateTimer(TimerUpdate, false, false, fUpdateWaitTime, fUpdateMaxWaitTime);

      base.Start();

      OnStart?.Invoke(this);
      // A difference of 0 only raises the instance state to at least rsReady.
      SignalStateIncrement(0);
    }
    public override void Process()
    {
      base.Process();
      OnProcess?.Invoke(this);
    }

    public override void Stop()
    {
      Log.WriteLn("stopping");
      // Reports the stopping state first, then fixes the calculation state at csStopped so the
      // running task and handlers stop changing it.
      SignalStateSet(-2);
      SetCalculationState(csStopped);
      fUpdateTimer?.Cancel(); fUpdateTimer = null;
      ResetStateMgrInstanceState(MCService.csrReadyForCalculation | MCService.csrReadyForPublish);
      StateMgrGroupState = 0;
      // OnCancel's result is ignored here; it only gives the model a chance to abort a running
      // calculation before OnStop.
      OnCancel?.Invoke(this);
      OnStop?.Invoke(this);
      base.Stop();
      // Records created by RegisterManual are removed only after the base service has stopped.
      if (fManualStart)
      {
        UnRegisterManual();
      }
    }

    public void ArmUpdateTimer()
    {
      // Throws if Start has not created the timer yet.
      fUpdateTimer.Arm();
    }

    protected void TimerUpdate(Timer aTimer)
    {
      // The state is checked again inside the lock so that two timer ticks cannot both cancel the
      // same calculation.
      if (IsCalculating)
      {
        lock (fCancelLock)
        {
          if (IsCalculating && OnCancel != null)
          {
            SetCalculationState(csCancelling);
            if (OnCancel(this))
            {
              SetCalculationState(csCancelled);
              Log.WriteLn($"calculation was cancelled", LogLevel.llWarning);
            }
          }
        }
      }
      // With a state manager, a tick only requests ready-for-calculation; the calculation itself
      // starts when the group enters csgsCalculate.
      if (UsingStateMgr)
      {
        SetStateMgrInstanceState(MCService.csrReadyForCalculation);
      }
      else if (OnCalculate != null) // manual calculation
      {
        // Only an idle model starts a task; csInitCalculation is set before the task runs, so a
        // tick during a running calculation starts no second one.
        if (IsIdle)
        {
          SetCalculationState(csInitCalculation);
          _ = Task.Run(() => //this timer method needs to return immediately
          {
            lock (fCalculationLock)
            {
              StartOnCalculate();
              // Without a state manager, a calculation that returned true requests ready-for-publish.
              // Publishing therefore follows directly after a calculation that returned true.
              if (OnPublish != null && TestStateMgrInstanceState(MCService.csrReadyForPublish))
              {
                ResetStateMgrInstanceState(MCService.csrReadyForPublish);
                StartOnPublish();
              }
            }
          });
        }
      }
      else // read only
      {
        SetStateMgrInstanceState(MCService.csrReadyForCalculation);
      }
    }
    /// <summary>
    /// Runs on a background task under fCalculationLock.
    /// </summary>
    private void StartOnCalculate()
    {
      SignalStateSet(1);
      fCalculationCounter++;
      // The loop runs again while the state is cancelled. When OnCancel returns true during
      // OnCalculate, the state is csCancelled, the ready flag is kept and the state is not set to
      // idle, so OnCalculate is called again with csCalculating.
      do
      {
        SetCalculationState(csCalculating);
        if (OnCalculate != null)
        {
          var lReadyForPublish = OnCalculate(this);
          if (lReadyForPublish)
          {
            SetStateMgrInstanceState(MCService.csrReadyForPublish);
          }
          // False once a cancel or Stop changed the state during OnCalculate; the
          // ready-for-calculation flag is then kept.
          if (IsCalculating)
          {
            ResetStateMgrInstanceState(MCService.csrReadyForCalculation);
            // When publishing follows, the state is set to rsReady after OnPublish instead.
            if (!lReadyForPublish) SignalStateSet(MCInstance.rsReady);
          }
        }
        if (IsCalculating) SetCalculationState(csIdle);
      }
      while (IsCancelled);
    }
    private void StartOnPublish()
    {
      // The ready-for-publish flag is cleared and the ready state is reported even when no
      // OnPublish handler is set.
      OnPublish?.Invoke(this);
      ResetStateMgrInstanceState(MCService.csrReadyForPublish);
      SignalStateSet(MCInstance.rsReady);
    }

    protected void AddStateHandler()
    {
      // handle instance state changes (only end state is relevant here)
      MCControl.OnInstance += (MCControl aControl, Guid aInstanceID, MCInstance aInstance, bool aNewOrChanged) =>
      {
        if (Connection.UniqueClientID == aInstanceID)
        {
          if (aNewOrChanged)
          {
            // A desired state of -2 or -3 on this instance, or the removal of the record, makes
            // the service quit.
            if (aInstance.DesiredState == -2 || aInstance.DesiredState == -3)
            {
              this.Quit();
            }
          }
          else
          {
            this.Quit();
          }
        }
      };
      if (UsingStateMgr)
      {
        MCControl.OnGroup += (MCControl aControl, Guid aID, MCGroup aGroup, bool aNewOrChanged) =>
        {
          // Only events for this model's group and bin, in any letter case, are handled, and none
          // after the model stopped.
          if (!IsStopped && aGroup.Group == StateMgrGroup && aGroup.Bin.Equals(fBin, StringComparison.OrdinalIgnoreCase))
          {
            StateMgrGroupState = aGroup.State;
            switch (aGroup.State)
            {
              case csgsCalculate:
                // Each case starts its work only if this instance has requested it, and runs it on
                // a task so the event handler returns at once.
                if (OnCalculate != null && TestStateMgrInstanceState(csrReadyForCalculation))
                {
                  _ = Task.Run(() =>
                  {
                    lock (fCalculationLock)
                    {
                      StartOnCalculate();
                    }
                  });
                }
                break;
              case csgsPublish:
                if (OnPublish != null && TestStateMgrInstanceState(csrReadyForPublish))
                {
                  _ = Task.Run(() =>
                  {
                    lock (fPublishLock)
                    {
                      StartOnPublish();
                    }
                  });
                }
                break;
            }
          }
        };
      }
    }

    /// <summary>
    /// Holds the lock on the instance record while reading and changing the state, so concurrent
    /// increments are not lost. For example, a state of 3 with difference -5 becomes -2 and is then
    /// raised to rsReady when aReadyAsAMinimum is true.
    /// </summary>
    public void SignalStateIncrement(int aDifference, bool aReadyAsAMinimum = true)
    {
      if (fInstance != null)
      {
        lock (fInstance)
        {
          fInstance.State += aDifference;
          if (aReadyAsAMinimum && fInstance.State < MCInstance.rsReady)
            fInstance.State = MCInstance.rsReady;
        }
        MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyState, ref fInstance.State, fInstance.State);
        MCControl.Instances.Commit();
      }
    }
    /// <summary>
    /// Returns false and writes nothing while fInstance is null, which is the case until Start has
    /// found or registered it.
    /// </summary>
    internal bool SignalStateSet(int aState)
    {
      if (fInstance != null)
      {
        MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyState, ref fInstance.State, aState);
        MCControl.Instances.Commit();
        return true;
      }
      return false;
    }
    protected bool SignalStateMgrGroup(int aGroup)
    {
      // The group is stored locally even when no instance record exists to receive it.
      StateMgrGroup = aGroup;
      if (fInstance != null)
      {
        MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyStateGroup, ref fInstance.StateGroup, aGroup);
        MCControl.Instances.Commit();
        return true;
      }
      return false;
    }
    protected bool SignalStateMgrStateRequested(int aStateRequested)
    {
      if (UsingStateMgr)
      {
        if (fInstance != null)
        {
          MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyStateRequested, ref fInstance.StateRequested, aStateRequested);
          MCControl.Instances.Commit();
          return true;
        }
        return false;
      }
      // we ignore the request for changing the instance state if there is no manager active
      // but update the group's state accordingly
      switch (aStateRequested)
      {
        case MCService.csrReadyForCalculation: StateMgrGroupState = csgsCalculate; break;
        case MCService.csrReadyForPublish: StateMgrGroupState = csgsPublish; break;
      }
      return true;
    }
    public string Bin => fBin;
    public string BaseBin => fBaseBin;
    public TWDData WDData => fWDData;
    public TWDBin WDBin => fWDBin;
    public TWDBin WDBaseBin => fWDBaseBin;
    public TWDData WDNotStoredData => fWDNotStoredData;
    public TWDBin WDNotStoredBin => fWDNotStoredBin;
    public Dictionary<string, JToken> Parameters => fParameters;
    public string ModelTags => fModelTags;
    public int ModelFlags => fModelFlags;
    public bool ManualStart => fManualStart;

    /// <summary>
    /// Log sub-events are named after the bin.
    /// </summary>
    protected override string LogSubEventName => fBin;

    /// <summary>
    /// Creates this process's node, setup and instance records, all keyed by the unique client ID.
    /// Each gets an inquire handler that answers only for that ID, so other entries in the
    /// collections are not rebuilt by this process.
    /// </summary>
    protected void RegisterManual(string aTags, int aFlags)
    {
      MCControl.AddNode(Connection.UniqueClientID,Log.HostName +"*",aTags);
      MCControl.Nodes.OnInquireObject += (TWDCollection<MCNode> aCollection, Guid aID, MCNode aObject) =>
      {
        if (aID != Connection.UniqueClientID) return null;
        return MCControl.BuildNode(aID, aObject);
      };
      // The command JSON points at the executable. For example, an Exe.Name of "MyModel.exe" gives
      // the path "mymodel-portable/MyModel.exe" with "/usr/bin/dotnet" as prefix.
      MCControl.AddSetup(Connection.UniqueClientID, Connection.UniqueClientID,Connection.ModelName +"*",Connection.ModelVersion,aFlags,aTags,
        $"{{\"path\":\"{Path.GetFileNameWithoutExtension(Exe.Name).ToLower()}-portable/{Exe.Name}\", \"prefix\":\"/usr/bin/dotnet\", \"nocloseio\":true}}",
        fParametersName, true);
      MCControl.Setups.OnInquireObject += (TWDCollection<MCSetup> aCollection, Guid aID, MCSetup aObject) =>
      {
        if (aID != Connection.UniqueClientID) return null;
        return MCControl.BuildSetup(aID, aObject);
      };
      // The instance starts with state -1, and fInstance is set here so later Signal* calls reach
      // the store.
      fInstance = MCControl.AddInstance(Connection.UniqueClientID, Connection.UniqueClientID, Connection.UniqueClientID,rs:-1,bin:fBin);
      MCControl.Instances.OnInquireObject += (TWDCollection<MCInstance> aCollection, Guid aID, MCInstance aObject) =>
      {
        if (aID != Connection.UniqueClientID) return null;
        return MCControl.BuildInstance(aID, aObject);
      };
      MCControl.Inquire(wait:15);
    }
    /// <summary>
    /// Removes the records in reverse order of creation: instance, setup, node.
    /// </summary>
    protected void UnRegisterManual()
    {
      MCControl.Instances.SetNoObject(Connection.UniqueClientID);
      MCControl.Instances.Commit();
      MCControl.Setups.SetNoObject(Connection.UniqueClientID);
      MCControl.Setups.Commit();
      MCControl.Nodes.SetNoObject(Connection.UniqueClientID);
      MCControl.Nodes.Commit();
    }

    /// <summary>
    /// Returns 0 when a version file was handled or the service ended normally through
    /// WaitForTermination, and 1 otherwise, including on a failed connection.
    /// </summary>
    public static int RunModel<T>(string aModelName, string aModelVersion, string aPrefix,
                                  string aModelTags, JObject? aConfig = null,
                                  string aModelParametersName = "",
                                  string aEventNameFilter = "", bool aIsEventCounter = false) where T : MCModel, new()
    {
      int rError = 1;
      ulong lModelFlags = 840;

      // When a version file is handled, the model exits at once without connecting.
      if (MCService.HandleVersionFile(aModelName, aModelVersion, lModelFlags, aModelTags, aConfig, aModelParametersName)) return 0;

      // Without an "MC" ini setting the model runs standalone and registers itself in Start.
      bool lManualStart = !StdIni.SettingExists("MC");

      // An "ID" setting wins; otherwise a manual start gets a new random ID and a managed start
      // gets the empty GUID, which is logged as a warning below.
      Guid lID = new(StdIni.GetSetting("ID", lManualStart ? Guid.NewGuid().ToString("N") : Guid.Empty.ToString("N")));

      var (logConsole, logFile) = RunServiceLogging(false, false, lID);

      Log.WriteLn($"initializing model {aModelName} {aModelVersion}");

      AppDomain.CurrentDomain.UnhandledException += (aSender, aException) =>
      {
        if (aException.ExceptionObject is Exception lException)
          Log.WriteLn($"unhandled exception ({aException.IsTerminating}): {lException.Message}\nstack trace:\n{lException.StackTrace ?? "<not available>"}", LogLevel.llError);
        else
          Log.WriteLn($"unhandled unknown exception ({aException.IsTerminating})", LogLevel.llError);
      };
      Log.WriteLn($"linked global unhandled model exception logger");

      string lBin = StdIni.GetSetting("Bin", "");
      string lBaseBin = TWDBins.BinName2BaseBinName(lBin);

      TConnection lConnection = ConnectToIMB(aModelName, aModelVersion, aPrefix, aEventNameFilter, aIsEventCounter);
      if (lManualStart) Log.WriteLn("manual start", LogLevel.llWarning, 1);
      Log.WriteLn($"id: {lID:N}", lID == Guid.Empty ? LogLevel.llWarning : LogLevel.llOK, 1);
      Log.WriteLn($"bin: {lBin}", !string.IsNullOrEmpty(lBin) ? LogLevel.llOK : LogLevel.llCritical, 1);
      Log.WriteLn($"base bin: {lBaseBin}", !string.IsNullOrEmpty(lBaseBin) ? LogLevel.llOK : LogLevel.llCritical, 1);
      Log.WriteLn($"connecting to {lConnection.RemoteURI()}");
      lConnection.UniqueClientID = lID;

      // Connection waits up to 10 seconds; on failure nothing is initialized and the result stays
      // 1.
      if (lConnection.Connect(block: true, blockTimeOutSeconds: 10))
      {
        Log.WriteLn($"Connected {lConnection.ModelName} to {lConnection.RemoteURI()}",LogLevel.llOK);
        // Schema changes to the data collections are allowed only when the "AllowSchemaUpdates"
        // setting exists.
        TWDCollectionBase.SchemaUpdateAllowed = StdIni.SettingExists("AllowSchemaUpdates");
        if (TWDCollectionBase.SchemaUpdateAllowed)
        {
          Log.WriteLn("Schema updates are allowed", LogLevel.llWarning);
        }
        else
        {
          Log.WriteLn("Schema updates are NOT allowed", LogLevel.llNormal);
        }
        MCService.TestServices(lConnection);
        var lService = new T
        {
          LogConsole = logConsole,
          LogFile = logFile
        };

        MCModel lModelService = lService;
        lModelService.Init(lConnection, lBin, lBaseBin, aModelTags,(int)lModelFlags, lManualStart, aParametersName:aModelParametersName);
        lModelService.SignalStateSet(1);

        lModelService.Start();
        Log.WriteLn($"started");

        // Under a "Docker" setting the wait does not block.
        if (lModelService.WaitForTermination(block: !StdIni.SettingExists("Docker")))
          rError = 0;

        lModelService.Stop();
        Log.WriteLn($"stopped");

        lModelService.Exit();
        Log.WriteLn($"finished");

        lConnection.Disconnect();
        Log.WriteLn($"disconnected");
      }
      else
      {
        Log.WriteLn($"Could not connect {lConnection.ModelName} to {lConnection.RemoteURI()}", LogLevel.llError);
      }
      return rError;
    }
    public Action<MCModel>? OnStart;
    public Action<MCModel>? OnProcess;
    public Action<MCModel>? OnStop;
    /// <summary>
    /// Bit mask of the csr flags requested by this instance; read and changed from the timer, the
    /// group handler and the calculation tasks.
    /// </summary>
    protected int fStateMgrInstanceStateRequested;

    /// <summary>
    /// Returns true when the result should be published, which sets the ready-for-publish flag.
    /// </summary>
    public Func<MCModel, bool>? OnCalculate;
    /// <summary>
    /// Returns true when the running calculation was cancelled.
    /// </summary>
    public Func<MCModel, bool>? OnCancel;
    public Action<MCModel>? OnPublish;

    public const int csIdle = 0;
    public const int csInitCalculation = 1;
    public const int csCalculating = 2;
    public const int csCancelling = 3;
    public const int csCancelled = 4;
    /// <summary>
    /// SetCalculationState ignores every change once the state is at or above this value.
    /// </summary>
    public const int csStopped = 5; // all states after are stopped states
    protected int fCalculationState = csIdle;
    protected int fCalculationCounter = 0;

    /// <summary>
    /// Serializes calculations, including the publish that follows them without a state manager.
    /// </summary>
    protected object fCalculationLock = new();
    protected object fCancelLock = new();
    protected object fPublishLock = new();

    /// <summary>
    /// Null until Start finds or registers this instance; Signal* methods write nothing while it is
    /// null.
    /// </summary>
    protected MCInstance? fInstance;
    protected TWDData fWDData;
    protected TWDBin fWDBin;
    protected TWDBin fWDBaseBin;
    protected TWDData fWDNotStoredData;
    protected TWDBin fWDNotStoredBin;

    protected string fBin = "";
    protected string fBaseBin = "";
    protected int fModelFlags = 0;
    protected bool fManualStart = false;

    protected string fParametersName = "";
    protected Dictionary<string, JToken> fParameters = [];
    /// <summary>
    /// Parsed when no stored parameter value exists, giving no parameters.
    /// </summary>
    protected string fDefaultParameters = "[]";

    protected string fModelTags = "";

    protected int fUpdateWaitTime = 2000;
    protected int fUpdateMaxWaitTime = 30000;

    /// <summary>
    /// Null until Start creates it; Stop cancels it and sets it back to null.
    /// </summary>
    protected Timer? fUpdateTimer;
  }
}
