/*
 * Runs a model process that connects to IMB, finds or creates its own instance record in
 * MCControl, reads JSON parameters from its bin and drives a calculate, cancel and publish cycle
 * through delegate fields the model assigns. RunModel<T> is the entry point: it connects, then
 * calls Init, Start, waits for termination, and calls Stop and Exit in that order. Start reads the
 * parameters, picks the state-manager group, subscribes to instance changes and creates the update
 * timer whose ticks start calculations. Without a state manager the timer runs calculate and then
 * publish itself; with one, a calculation or publish starts only when the instance's group state
 * changes to Calculate or Publish. Progress is reported by writing state fields of the own
 * MCInstance record and committing them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
  public class MCModel : MCService
  {
    // Model can let IMB call custom procedures
    public Action<MCModel> OnStart = null;
    /// <summary>
    /// Invoked after base.Process on every Process call.
    /// </summary>
    public Action<MCModel> OnProcess = null;
    public Action<MCModel> OnStop = null;   // called even if NoExit in Start, OnProcess, or OnExit means IMB did NOT call these procedures

    // Model itself can call custom procedures
    protected int fStateMgrInstanceStateRequested; // most NOT be set to publish too early
    /// <summary>
    /// Returning true sets the Calculated bit, which leads to a publish; returning false signals
    /// StateReady at once, and this run triggers no publish.
    /// </summary>
    public Func<MCModel, bool> OnCalculate = null;   // called when state is about to get to Calculated (or maybe 0)
    /// <summary>
    /// Returning true moves a cancelling calculation to csCancelled; false leaves it in
    /// csCancelling. Stop also invokes it and ignores the result.
    /// </summary>
    public Func<MCModel, bool> OnCancel = null;   // called when state is about to get from Calculate to Published or back to Idle
    /// <summary>
    /// Runs from StartOnPublish, after which the Calculated bit is cleared and StateReady is
    /// signalled.
    /// </summary>
    public Action<MCModel> OnPublish = null;   // called when state is about to get to Published (only when really calculated) and not Idle == not cancelled

    // Our states
    public const int csIdle = 0;
    public const int csInitCalculation = 1;
    public const int csCalculating = 2;
    public const int csCancelling = 3;
    public const int csCancelled = 4;
    public const int csStopped = 5;

    /// <summary>
    /// Holds one of the cs* constants; it is written from timer callbacks and from background
    /// tasks.
    /// </summary>
    protected int fCalculationState;
    /// <summary>
    /// Counts calls to StartOnCalculate; a rerun inside its loop after a cancel is not counted
    /// again.
    /// </summary>
    protected int fCalculationCounter;

    /// <summary>
    /// Set in Start by lookup or by RegisterManual; while it is null the Signal* methods write
    /// nothing to the shared record.
    /// </summary>
    protected MCInstance fInstance; // The instance for this model in MCControl
    /// <summary>
    /// -1 means no state manager, as tested by UsingStateMgr and TestStateMgrGroupState; Start sets
    /// it from the StateGroup parameter.
    /// </summary>
    public int StateMgrGroup = -1; // The state mgr group this instance belongs to (0 (Ready), 1 (Calculate), 2 (Publish))
    /// <summary>
    /// Last group state seen; the instance handler acts only when an incoming value differs, and
    /// without a state manager SignalStateMgrStateRequested sets it locally.
    /// </summary>
    public int StateMgrGroupState = -1; // The state mgr group state the for instance (0 (Ready), 1 (Calculate), 2 (Publish))

    // Our WD
    protected TWDData fWDData;
    protected TWDBin fWDBin;
    protected TWDBin fWDBaseBin;

    // OK, to keep it simple, we create all of it
    protected TWDData fWDNotStoredData;
    protected TWDBin fWDNotStoredBin;
    protected TWDBin fWDNotStoredBaseBin;

    // Our basic data
    protected string fBin = "";
    protected string fBaseBin = "";

    // Our parameters
    protected string fParametersName = "";
    /// <summary>
    /// Keys ignore case, so lookups match any casing and the Add in ReadParameters rejects two
    /// names that differ only in case.
    /// </summary>
    protected Dictionary<string, JToken> fParameters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used when the bin has no entry for the parameters name: an empty array, giving zero
    /// parameters and a warning in the log.
    /// </summary>
    protected string fDefaultParameters = "[]";

    // Our tags
    protected string fModelTags = "";

    // Our flags
    protected int fModelFlags;

    // Of we need to start ourselves
    protected bool fManualStart;

    // Our MC setup
    protected string fMCSuffix = "";
    protected TWDCollection<TWDSUFFIXES> fSuffixes; // suffixes we support
    protected int fSuffixOffset;

    // Calculation
    protected object fCalculationLock = new();
    protected object fCancelLock = new();
    protected object fPublishLock = new();

    /// <summary>
    /// Init replaces these defaults with 1000 and 4000 before Start passes them to the update
    /// timer.
    /// </summary>
    protected int fUpdateWaitTime = 2000;
    protected int fUpdateMaxWaitTime = 30000;
    protected Timer fUpdateTimer;

    /// <summary>
    /// Must run before Start: it stores the configuration and opens the WD stores that Start and
    /// ReadParameters use. A passed MCControl is kept; otherwise any one already set, otherwise a
    /// new one on the connection.
    /// </summary>
    public void Init(TConnection aConnection, string aBin, string aBaseBin, string aModelTags, int aModelFlags, bool aManualStart, MCControl aMCControl = null, string aParametersName = "")
    {
      this.Connection = aConnection;
      fBin = aBin;
      fBaseBin = aBaseBin;
      fModelTags = aModelTags;
      fModelFlags = aModelFlags;
      fManualStart = aManualStart;

      this.MCControl = aMCControl ?? this.MCControl ?? new MCControl(this.Connection);

      fWDData = new TWDData(this.Connection, "data");
      fWDBin = fWDData.GetBin(fBin);
      fWDBaseBin = fWDData.GetBin(fBaseBin);

      fWDNotStoredData = new TWDData(this.Connection, "notstoreddata");
      fWDNotStoredBin = fWDNotStoredData.GetBin(fBin, aCreateIfNotExists: false);
      fWDNotStoredBaseBin = fWDNotStoredData.GetBin(fBaseBin, aCreateIfNotExists: false);

      fParametersName = aParametersName;

      // The timer receives these values in Start, so changing them later does not affect the
      // existing timer.
      fUpdateWaitTime = 1000;
      fUpdateMaxWaitTime = 4000;
    }

    /// <summary>
    /// Cleans up only the "data" store; RunModel calls it after Stop.
    /// </summary>
    public void Exit()
    {
      fWDData?.Cleanup(false);
    }

    /// <summary>
    /// Loads the JSON array stored under the parameters name in the bin's "parameters" key-value
    /// set into fParameters. Each element needs a Name and a Value, for example
    /// [{"Name":"StateGroup","Value":1}] yields the key StateGroup with value 1.
    /// </summary>
    protected virtual void ReadParameters()
    {
      // An empty parameters name falls back to the connection's model name.
      string lName = string.IsNullOrEmpty(fParametersName) ? Connection.ModelName : fParametersName;
      TWDKeyValueSet lKeyValueSet = fWDBin.GetKeyValueSet("parameters");
      try
      {
        string lParametersJSON = lKeyValueSet.GetValue(lName, fDefaultParameters);
        Log.WriteLn("parameters json: " + lParametersJSON, LogLevel.llNormal, 0, true);
        JArray lParametersJA = JArray.Parse(lParametersJSON);
        Log.WriteLn("config parameters (" + lParametersJA.Count.ToString() + ") for '" + lName + "'", lParametersJA.Count > 0 ? LogLevel.llOK : LogLevel.llWarning, 0);
        foreach (JToken lParameter in lParametersJA)
        {
          string lParameterName = lParameter.Value<string>("Name");
          string lParameterValueJSON = lParameter["Value"].ToString(Formatting.None);
          Log.WriteLn(lParameterName + ": " + lParameterValueJSON, LogLevel.llNormal, 1, true);
          // Add throws on a repeated name (case ignored); the catch then logs it, the remaining
          // elements and the StateGroup override are skipped, and the entries already added stay.
          fParameters.Add(lParameterName, lParameter["Value"]);
        }

        // An ini StateGroup setting replaces any parameter of that name; Start reads StateGroup to
        // choose the state-manager group.
        if (StdIni.SettingExists("StateGroup"))
        {
          int lGroup = StdIni.GetSetting("StateGroup", -1);
          fParameters["StateGroup"] = new JValue(lGroup);
          Log.WriteLn($"override state manager group: {lGroup}", LogLevel.llWarning, 1);
        }
      }
      catch (System.Exception lException)
      {
        Log.WriteLn("Exception processing config parameters for '" + lName + "': " + lException.Message, LogLevel.llError, 0);
      }
    }

    public bool ParameterExists(string aParameterName)
    {
      return fParameters.ContainsKey(aParameterName);
    }
    /// <summary>
    /// String values come back as their text without JSON quotes; other tokens come back as JSON
    /// text.
    /// </summary>
    public string ParameterGetValueString(string aParameterName, string aDefaultValue = "")
    {
      if (fParameters.TryGetValue(aParameterName, out JToken value))
        return value.ToString();
      else
        return aDefaultValue;
    }
    /// <summary>
    /// Numbers go through the JToken int cast and booleans give 1 or 0; any other token is parsed
    /// from its text, so "42" gives 42 and "abc" gives aDefaultValue.
    /// </summary>
    public int ParameterGetValueInt(string aParameterName, int aDefaultValue = 0)
    {
      if (fParameters.TryGetValue(aParameterName, out JToken value))
      {
        switch (value.Type)
        {
          case Newtonsoft.Json.Linq.JTokenType.Integer: return (int) value;
          case Newtonsoft.Json.Linq.JTokenType.Float: return (int) value;
          case Newtonsoft.Json.Linq.JTokenType.Boolean: return (int) value;
          default: return int.TryParse(value.ToString(), out int n) ? n : aDefaultValue;
        }
      }
      else
        return aDefaultValue;
    }
    /// <summary>
    /// Uses the same dispatch as ParameterGetValueInt; a boolean yields 1.0 or 0.0, and the NaN
    /// default lets callers detect a missing or unparsable value with double.IsNaN.
    /// </summary>
    public double ParameterGetValueDouble(string aParameterName, double aDefaultValue = double.NaN)
    {
      if (fParameters.TryGetValue(aParameterName, out JToken value))
      {
        switch (value.Type)
        {
          case Newtonsoft.Json.Linq.JTokenType.Integer: return (double) value;
          case Newtonsoft.Json.Linq.JTokenType.Float: return (double) value;
          case Newtonsoft.Json.Linq.JTokenType.Boolean: return (int) value;
          default: return double.TryParse(value.ToString(), out double n) ? n : aDefaultValue;
        }
      }
      else
        return aDefaultValue;
    }
    /// <summary>
    /// Numbers are true when nonzero. Text is false when it is "0" or "-", or when it starts with f
    /// or F, as "false" does; any other text, for example "yes" or "1", is true.
    /// </summary>
    public bool ParameterGetValueBool(string aParameterName, bool aDefaultValue = false)
    {
      if (fParameters.TryGetValue(aParameterName, out JToken value))
      {
        switch (value.Type)
        {
          case Newtonsoft.Json.Linq.JTokenType.Integer: return (int) value != 0;
          case Newtonsoft.Json.Linq.JTokenType.Float: return (double) value != 0;
          case Newtonsoft.Json.Linq.JTokenType.Boolean: return (bool) value;
          default: return value.ToString() != "0" && !value.ToString().StartsWith("f", StringComparison.OrdinalIgnoreCase) && value.ToString() != "-";
        }
      }
      else
        return aDefaultValue;
    }

    /// <summary>
    /// Sets bits in the requested mask and sends the whole mask, not just the new bits: with Ready
    /// already set, setting Calculated sends Ready|Calculated.
    /// </summary>
    public void SetStateMgrInstanceState(int aState)
    {
      fStateMgrInstanceStateRequested |= aState;
      this.SignalStateMgrStateRequested(fStateMgrInstanceStateRequested);
    }
    /// <summary>
    /// Clears bits and sends the remaining mask; the mask is sent even if the bits were already
    /// clear.
    /// </summary>
    public void ResetStateMgrInstanceState(int aState)
    {
      fStateMgrInstanceStateRequested &= ~aState;
      this.SignalStateMgrStateRequested(fStateMgrInstanceStateRequested);
    }
    /// <summary>
    /// True when any bit of aState is set.
    /// </summary>
    public bool TestStateMgrInstanceState(int aState) { return (fStateMgrInstanceStateRequested & aState) != 0; }

    public bool UsingStateMgr { get { return StateMgrGroup >= 0; } }
    /// <summary>
    /// Always true without a state manager, so callers can use it as a gate in both modes.
    /// </summary>
    public bool TestStateMgrGroupState(int aGroupState) { return StateMgrGroup < 0 || this.StateMgrGroupState == aGroupState; }

    /// <summary>
    /// Once csStopped is reached every later call is ignored, so background tasks that finish after
    /// Stop cannot move the model out of csStopped.
    /// </summary>
    public void SetCalculationState(int aNewState) { if (fCalculationState < csStopped) fCalculationState = aNewState; }
    public bool IsIdle { get { return fCalculationState == csIdle; } }
    public bool IsCalculating { get { return fCalculationState == csCalculating; } }
    /// <summary>
    /// Covers csCancelling and csCancelled; StartOnCalculate keeps looping while this is true.
    /// </summary>
    public bool IsCancelled { get { return fCalculationState > csCalculating && fCalculationState < csStopped; } }
    public bool IsStopped { get { return fCalculationState >= csStopped; } }
    public string CalculationStateAsStr
    {
      get
      {
        switch (fCalculationState)
        {
          case csIdle: return $"idle ({fCalculationState})";
          case csInitCalculation: return $"init calc ({fCalculationState})";
          case csCalculating: return $"calculating ({fCalculationState})";
          case csCancelling: return $"cancelling ({fCalculationState})";
          case csCancelled: return $"cancelled ({fCalculationState})";
          case csStopped: return $"stopped ({fCalculationState})";
          default: return $"#unknown-cs# ({fCalculationState})";
        }
      }
    }

    /// <summary>
    /// The order matters: the instance must be known before SignalStateMgrGroup writes the group to
    /// its record, and the group must be set before the timer and handler run, because it selects
    /// their mode. A manual start registers its own node, setup and instance; otherwise the
    /// instance is looked up in MCControl by the connection's unique client ID.
    /// </summary>
    public override void Start() 
    { 
      // A non-empty MCSuffix from the ini is kept; an empty one may be filled from the found
      // instance below.
      fMCSuffix = StdIni.GetSetting("MCSuffix", "");
      fSuffixes = TWDSUFFIXES.Create(fWDBaseBin);
      fSuffixOffset = !string.IsNullOrEmpty(fMCSuffix) ? TWDSUFFIXES.GetOffset(fSuffixes, fMCSuffix) : 0;

      if (fManualStart)
        this.RegisterManual(fModelTags, fModelFlags);
      else
      {
        MCControl.Inquire();
        bool lInstanceFound;
        lock (MCControl.Instances.Objects)
        {
          lInstanceFound = MCControl.Instances.Objects.TryGetValue(Connection.UniqueClientID, out fInstance);

          // Fix missing suffix for instance
          if (lInstanceFound && string.IsNullOrEmpty(fMCSuffix) && !string.IsNullOrEmpty(fInstance.Suffix))
            fMCSuffix = fInstance.Suffix;
        }

        if (lInstanceFound)
        {
          // Fix wrong model bin
          if (!fInstance.Bin.Equals(fBin, StringComparison.OrdinalIgnoreCase))
          {
            MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyBin, ref fInstance.Bin, fBin);
            MCControl.Instances.Commit();
          }
          // Fix wrong version in setup
          MCSetup lSetup = null;
          lock(MCControl.Setups.Objects)
          {
            if (!MCControl.Setups.Objects.TryGetValue(fInstance.SetupID, out lSetup))
              lSetup = null;
          }
          // The setup record's version is set to V.VERSION when it differs; a missing setup is
          // skipped.
          if (lSetup != null && !lSetup.Version.Equals(V.VERSION))
          {
            MCControl.Setups.SetValue(fInstance.SetupID, MCSetup.KeyVersion, ref lSetup.Version, V.VERSION);
            MCControl.Setups.Commit();
            Log.WriteLn($"Updated our MC version to {lSetup.Version} for {fInstance.SetupID}", LogLevel.llWarning);
          }
        }
        else
          Log.WriteLn("Could not find our instance in MCControl instances: no state updates", LogLevel.llError);
      }

      this.ReadParameters();
      // Defaults to -1 when the parameter is absent, which keeps the model out of state-manager
      // mode.
      this.SignalStateMgrGroup(ParameterGetValueInt("StateGroup", -1));
      this.AddStateHandler();

      Timers.Init();
      // Ticks of this timer run TimerUpdate; model code arms it through ArmUpdateTimer.
      fUpdateTimer = Timers.CreateTimer(this.TimerUpdate, false, false, fUpdateWaitTime, fUpdateMaxWaitTime);

      base.Start();

      OnStart?.Invoke(this); // allow the model to do something

      // A zero increment writes the current state back, clamped to at least 0, so the record
      // reflects this model after start.
      this.SignalStateIncrement(0);
    }

    public override void Process() 
    {
      base.Process();

      OnProcess?.Invoke(this); // allow the model to do something
    }

    /// <summary>
    /// csStopped is set before the callbacks so that the timer and the calculation loop stop
    /// starting or repeating work. The timer is then cancelled and dropped, the Done bit is cleared
    /// and the group state is reset to Ready.
    /// </summary>
    public override void Stop()
    {
      Log.WriteLn("stopping", LogLevel.llNormal);

      this.SignalStateSet(Connection.StateOutOfSync);
      this.SetCalculationState(csStopped);
      
      fUpdateTimer?.Cancel();
      fUpdateTimer = null;

      this.ResetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siDone);
      StateMgrGroupState = TMCStateMgrGroupState.mc_sgsReady;

      OnCancel?.Invoke(this); // allow model to do something
      OnStop?.Invoke(this); // allow model to do something

      base.Stop();

      // Manual records are removed after base.Stop, in reverse of the order used by
      // RegisterManual.
      if (fManualStart)
        this.UnRegisterManual();
    }

    /// <summary>
    /// Valid only between Start and Stop, since fUpdateTimer is created in Start and set to null in
    /// Stop.
    /// </summary>
    public void ArmUpdateTimer()
    {
      fUpdateTimer.Arm();
    }

    /// <summary>
    /// Each tick first tries to cancel a running calculation, then requests work. With a state
    /// manager it only requests Ready and leaves the start to the group-state handler; without one
    /// it starts a calculation when idle.
    /// </summary>
    protected void TimerUpdate(Timer aTimer)
    {
      // Also handle when we are preciously Cancelling
      if (IsCalculating)
      {
        lock (fCancelLock)
        {
          // Checked again inside the lock because the calculation may have finished between the
          // first test and taking the lock.
          if (IsCalculating && OnCancel != null)
          {
            // First change state: could have moved to NaN (all reasons for calculating inactive)
            SetCalculationState(csCancelling);
            // A false result leaves csCancelling, which StartOnCalculate still counts as
            // cancelled, so it runs the calculation again.
            if (OnCancel(this)) // if true then idle
            {
              SetCalculationState(csCancelled);
              Log.WriteLn("calculation was cancelled", LogLevel.llWarning);
            }
          }
        }
      }

      if (UsingStateMgr)
      {
        this.SetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siReady);
        return;
      }

      if (OnCalculate != null)
      {
        // Only an idle model starts a new run; while calculating or cancelled, the loop in
        // StartOnCalculate already handles the rerun.
        if (IsIdle)
        {
          // Setting csInitCalculation before Task.Run keeps a second tick from starting another
          // task before the first one sets csCalculating.
          this.SetCalculationState(csInitCalculation);
          // Perform calculate in a separate thread so this callback can return and is not blocked meanwhile
          Task.Run(() =>
          {
            lock (fCalculationLock)
            {
              this.StartOnCalculate();
              // Without a state manager a calculation that returned true sets the Calculated flag,
              // so publishing follows only such a calculation, within the same lock.
              if (OnPublish != null && this.TestStateMgrInstanceState(TMCStateMgrInstanceState.mc_siCalculated))
              {
                this.ResetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siCalculated);
                this.StartOnPublish();
              }
            }
          });
        }
      }
      else // Model does not calculate: we are never cancelled
      {
        // Ready is requested on each tick; without a state manager this sets StateMgrGroupState to
        // Calculate locally when the mask is exactly Ready.
        this.SetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siReady);
      }
    }

    /// <summary>
    /// Callers hold fCalculationLock. Trace: a tick during OnCalculate moves the state to
    /// csCancelling, and to csCancelled if OnCancel returns true. After OnCalculate returns,
    /// IsCalculating is false, so neither Ready nor idle is set; IsCancelled is true, so
    /// OnCalculate runs again. After Stop the state stays csStopped and the loop ends.
    /// </summary>
    private void StartOnCalculate()
    {
      this.SignalStateSet(Connection.StateNotReady);
      fCalculationCounter++;
      do
      {
        this.SetCalculationState(csCalculating);
        if (OnCalculate != null)
        {
          bool lCalculatedAndCancelled = OnCalculate(this);
          if (lCalculatedAndCancelled)
            this.SetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siCalculated); // for the case OnPublish == null
          // Only a pass that was not cancelled clears the Ready request from TimerUpdate; a false
          // result signals StateReady at once, while a true result leaves StateReady to
          // StartOnPublish.
          if (IsCalculating)
          {
            this.ResetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siReady);
            if (!lCalculatedAndCancelled)
              this.SignalStateSet(Connection.StateReady);
          }
        }

        if (IsCalculating) // Can have"be Cancelled" since check...
        {
          this.SetCalculationState(csIdle);
        }
        // loop here if we already went from cancelling to cancelled during calculate (yep, probably only occurs in tests)
      } while (IsCancelled);
    }

    /// <summary>
    /// Used in both modes; it clears the Calculated bit even when OnPublish is null.
    /// </summary>
    private void StartOnPublish()
    {
      OnPublish?.Invoke(this);
      this.ResetStateMgrInstanceState(TMCStateMgrInstanceState.mc_siCalculated);
      this.SignalStateSet(Connection.StateReady);
    }

    /// <summary>
    /// Each call adds one more subscriber to MCControl.OnInstance; Start calls it once.
    /// </summary>
    protected void AddStateHandler()
    {
      this.MCControl.OnInstance += (MCControl aControl, Guid aInstanceID, MCInstance aInstance, bool aNewOrChanged) =>
      {
        // Handle our state
        if (this.Connection.UniqueClientID == aInstanceID)
        {
          if (aNewOrChanged)
          {
            // Handle desired state
            if (aInstance.DesiredState == TMCDesiredState.mc_dsStop || aInstance.DesiredState == TMCDesiredState.mc_dsKill)
            {
              this.Quit();
            }
            else // desired state Start (atm) so check group state
            {
              // Acts only on a changed group state, so repeated notifications with the same value
              // start nothing; without a state manager the record's group state is ignored.
              if (UsingStateMgr && StateMgrGroupState != aInstance.StateGroupState)
              {
                StateMgrGroupState = aInstance.StateGroupState;

                switch (StateMgrGroupState)
                {
                  case TMCStateMgrGroupState.mc_sgsReady: break;
                  case TMCStateMgrGroupState.mc_sgsCalculate:
                    // Calculates only if Ready was requested; publishing is not chained here but
                    // waits for the Publish group state.
                    if (OnCalculate != null && TestStateMgrInstanceState(TMCStateMgrInstanceState.mc_siReady))
                    {
                      Task.Run(() =>
                      {
                        lock (fCalculationLock)
                        {
                          this.StartOnCalculate();
                        }
                      });
                    }
                    break;

                  case TMCStateMgrGroupState.mc_sgsPublish:
                    // Publishes only if the last calculation set the Calculated bit; this runs
                    // under fPublishLock, so it does not wait for fCalculationLock.
                    if (OnPublish != null && TestStateMgrInstanceState(TMCStateMgrInstanceState.mc_siCalculated))
                    {
                      Task.Run(() =>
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
            }
            return;
          }
          else
          {
            // Disconnected
            this.Quit();
            return;
          }
        }
      };
    }
    
    /// <summary>
    /// Adjusts the shared state count under a lock on the instance, then writes and commits it.
    /// Example: State 2 with aDifference -3 gives -1, clamped to 0 when aReadyAsAMinimum is true.
    /// Does nothing without an instance.
    /// </summary>
    public void SignalStateIncrement(int aDifference, bool aReadyAsAMinimum = true)
    {
      if (fInstance != null)
      {
        lock (fInstance)
        {
          fInstance.State += aDifference;
          if (aReadyAsAMinimum && fInstance.State < 0)
            fInstance.State = 0;
        }
        MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyState, ref fInstance.State, fInstance.State);
        MCControl.Instances.Commit();
      }
    }

    /// <summary>
    /// Overwrites the state with aState and commits; without an instance it writes nothing and
    /// returns false.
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

    /// <summary>
    /// The local StateMgrGroup is set even without an instance, so the mode holds either way; only
    /// the record write depends on fInstance.
    /// </summary>
    protected bool SignalStateMgrGroup(int aGroup)
    {
      StateMgrGroup = aGroup;
      if (fInstance != null)
      {
        MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyStateGroup, ref fInstance.StateGroup, aGroup);
        MCControl.Instances.Commit();
        return true;
      }
      return false;
    }

    /// <summary>
    /// With a state manager the full mask goes to the instance's requested-state field. Without one
    /// the manager is emulated locally: a mask exactly equal to Ready sets the group state to
    /// Calculate, exactly Calculated sets Publish, and any other mask, such as both bits, leaves it
    /// unchanged.
    /// </summary>
    protected bool SignalStateMgrStateRequested(int aStateRequested)
    {
      if (UsingStateMgr)
      {
        if (fInstance != null)
        {
          MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyStateGroupRequested, ref fInstance.StateGroupRequested, aStateRequested);
          MCControl.Instances.Commit();
          return true;
        }
        return false;
      }
      else
      { 
        switch (aStateRequested)
        {
          case TMCStateMgrInstanceState.mc_siReady: StateMgrGroupState = TMCStateMgrGroupState.mc_sgsCalculate; break;
          case TMCStateMgrInstanceState.mc_siCalculated: StateMgrGroupState = TMCStateMgrGroupState.mc_sgsPublish; break;
        }

        return true; // without WD update!
      }
    }

    // Accessors for the model
    public string Bin { get { return fBin; } }
    public string BaseBin { get { return fBaseBin; } }
    public TWDData WDData { get { return fWDData; } }
    public TWDBin WDBin { get { return fWDBin; } }
    public TWDBin WDBaseBin { get { return fWDBaseBin; } }
    
    public TWDData WDNotStoredData { get { return fWDNotStoredData; } }
    public TWDBin WDNotStoredBin { get { return fWDNotStoredBin; } }
    public TWDBin WDNotStoredBaseBin { get { return fWDNotStoredBaseBin; } }

    public Dictionary<string, JToken> Parameters { get { return fParameters; } }

    // Configuration
    public string ModelTags { get { return fModelTags; } }
    public int ModelFlags { get { return fModelFlags; } }

    public bool ManualStart { get { return fManualStart; } }

    // Logging
    protected override string LogSubEventName { get { return fBin; } }

    // Not registered in DB
    protected void RegisterManual(string aTags, int aFlags)
    {
      this.MCControl.AddNode(this.Connection.UniqueClientID, Log.HostName + "*", aTags);
      this.MCControl.Nodes.OnInquireObject += (TWDCollection<MCNode> aCollection, Guid aID, MCNode aObject) =>
      {
        if (aID != this.Connection.UniqueClientID)
          return null;

        return SELLEVEX.MCControl.BuildNode(aID, aObject);
      };

      // The launch descriptor is JSON built by string formatting; for an Exe.Name of Model.dll the
      // path becomes model-portable/Model.dll.
      this.MCControl.AddSetup(this.Connection.UniqueClientID, this.Connection.UniqueClientID, this.Connection.ModelName + "*", this.Connection.ModelVersion, aFlags, aTags,
        $"{{\"path\":\"{Path.GetFileNameWithoutExtension(Exe.Name).ToLower()}-portable/{Exe.Name}\", \"prefix\":\"/usr/bin/dotnet\", \"nocloseio\":true}}", fParametersName);
      this.MCControl.Setups.OnInquireObject += (TWDCollection<MCSetup> aCollection, Guid aID, MCSetup aObject) =>
      {
        if (aID != this.Connection.UniqueClientID)
          return null;

        return SELLEVEX.MCControl.BuildSetup(aID, aObject);
      };

      // The returned record becomes fInstance, so later Signal* calls write to it; it starts in
      // the no-state-manager group state.
      fInstance = this.MCControl.AddInstance(this.Connection.UniqueClientID, this.Connection.UniqueClientID, this.Connection.UniqueClientID, TMCSetupState.mc_sssToBeDefined_deprecated, (int)0, 0d, fBin, TMCInstanceState.mc_isAsClientDemands_deprecated, 0,
        TMCStateMgrGroupState.mc_sgsNoStateMgr, 0, false, "", "", "");
      this.MCControl.Instances.OnInquireObject += (TWDCollection<MCInstance> aCollection, Guid aID, MCInstance aObject) =>
      {
        if (aID != this.Connection.UniqueClientID)
          return null;

        return SELLEVEX.MCControl.BuildInstance(aID, aObject);
      };
      
      this.MCControl.Inquire(); 
    }
    /// <summary>
    /// Deletes the instance, setup and node records, committing each before the next.
    /// </summary>
    protected void UnRegisterManual()
    {
      this.MCControl.Instances.SetNoObject(this.Connection.UniqueClientID);
      this.MCControl.Instances.Commit();

      this.MCControl.Setups.SetNoObject(this.Connection.UniqueClientID);
      this.MCControl.Setups.Commit();

      this.MCControl.Nodes.SetNoObject(this.Connection.UniqueClientID);
      this.MCControl.Nodes.Commit();
    }

    /// <summary>
    /// Returns 0 when HandleVersionFile returns true, in which case the model is not run, or when
    /// WaitForTermination returns true; otherwise it returns 1, which includes a failed connect.
    /// </summary>
    public static int RunModel<T>(string aModelName, string aModelVersion, string aPrefix, string aModelTags, JObject aConfig = null, string aModelParametersName = "", string aEventNameFilter = "", bool aIsEventCounter = false) where T : MCModel, new()
    {
      ulong lModelFlags = 840;
      if (!MCService.HandleVersionFile(aModelName, aModelVersion, lModelFlags, aModelTags, aConfig, aModelParametersName))
      {
        int lResult = 1;

        // A missing MC ini setting means a manual start, which gets a fresh random ID when no ID
        // is configured; an MC start without an ID gets Guid.Empty, which is logged as a warning.
        bool lManualModelStart = !StdIni.SettingExists("MC");
        Guid lID = new(StdIni.GetSetting("ID", lManualModelStart ? Guid.NewGuid().ToString("N") : Guid.Empty.ToString("N")));
        (LogConsole lLogConsole, LogFile lLogFile) = RunServiceLogging(false, false, lID);

        Log.WriteLn("initializing model " + aModelName + " " + aModelVersion, LogLevel.llNormal);

        AppDomain.CurrentDomain.UnhandledException +=
          (aSender, aException) =>
          {
            if (aException.ExceptionObject is Exception lException)
              Log.WriteLn($"unhandled exception ({aException.IsTerminating}): {lException.Message}\nstack trace:\n{lException.StackTrace ?? "<not available>"}", LogLevel.llError);
            else
              Log.WriteLn($"unhandled unknown exception ({aException.IsTerminating})", LogLevel.llError);
          };
            
        Log.WriteLn("linked global unhandled model exception logger", LogLevel.llNormal);

        string lBin = StdIni.GetSetting("Bin", "");
        string lBaseBin = TWDData.BinName2BaseBinName(lBin);

        TConnection lConnection = ConnectToIMB(aModelName, aModelVersion, aPrefix, aEventNameFilter, aIsEventCounter);

        if (lManualModelStart)
          Log.WriteLn("manual start", LogLevel.llWarning, 1);

        Log.WriteLn("id: " + lID.ToString("N"), lID != Guid.Empty ? LogLevel.llOK : LogLevel.llWarning, 1);

        Log.WriteLn("bin: " + lBin, !string.IsNullOrEmpty(lBin)  ? LogLevel.llOK : LogLevel.llFatal, 1);
        Log.WriteLn("base bin: " + lBaseBin, !string.IsNullOrEmpty(lBaseBin) ? LogLevel.llOK : LogLevel.llFatal, 1);

        Log.WriteLn("connecting to " + lConnection.RemoteURI()?.ToString(), LogLevel.llNormal);
        lConnection.UniqueClientID = lID;
        // The model is built and run only if Connect(true, 10) returns true; otherwise only an
        // error is logged.
        if (lConnection.Connect(true, 10))
        {
          Log.WriteLn("Connected " + lConnection.ModelName + " to " + lConnection.RemoteURI()?.ToString(), LogLevel.llOK);

          TWDCollectionBase.SchemaUpdateAllowed = StdIni.SettingExists("AllowSchemaUpdates");
          if (TWDCollectionBase.SchemaUpdateAllowed)
            Log.WriteLn("Schema updates are allowed", LogLevel.llWarning);
          else
            Log.WriteLn("Schema updates are NOT allowed", LogLevel.llNormal);
          TestServices(lConnection, 3, 10);

          T lInstance = new();
          lInstance.LogConsole = lLogConsole;
          lInstance.LogFile = lLogFile;

          // T is constrained to MCModel, so this cast always yields the same object.
          MCModel lMod = lInstance as MCModel;
          lMod.Init(lConnection, lBin, lBaseBin, aModelTags, (int)lModelFlags, lManualModelStart, null, aModelParametersName);
          lMod.SignalStateSet(lMod.Connection.StateNotReady);
          lInstance.Start();
          Log.WriteLn("started", LogLevel.llNormal);

          // The Docker ini setting flips the argument to WaitForTermination; a true result sets
          // the exit code to 0.
          if (lInstance.WaitForTermination(!StdIni.SettingExists("Docker")))
            lResult = 0;

          // Shutdown runs Stop, then Exit to clean up the data store, then Disconnect.
          lInstance.Stop();
          Log.WriteLn("stopped", LogLevel.llNormal);

          lMod.Exit();
          Log.WriteLn("finished", LogLevel.llNormal);
          lConnection.Disconnect();
          Log.WriteLn("disconnected", LogLevel.llNormal);
        }
        else
          Log.WriteLn("Could not connect " + lConnection.ModelName + " to " + lConnection.RemoteURI()?.ToString(), LogLevel.llError);

        return lResult;
      }

      return 0;
    }
  }
}
