/*
 * Runs one calculation model under an external control service, keeping its instance, setup and
 * group records up to date. RunModel reads start settings, connects, then calls Init, Start,
 * waits, and calls Stop and Exit on a new model. Start finds or registers the instance record,
 * reads parameters from the main bin, subscribes to instance and group changes and creates an
 * update timer. Each timer tick either raises a ready bit for an external state manager or runs
 * OnCalculate directly on a task. The requested-state bits and fCalculationState link the timer,
 * the calculation and publish tasks, the group handler and Stop, and they decide which step comes
 * next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

using SELLEVEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Subclasses attach behaviour through the OnStart, OnProcess, OnStop, OnCalculate, OnCancel
    /// and OnPublish delegates; the base drives when each is called.
    /// </summary>
    public class MCModel : MCService
    {
        //misc settings
        protected string fBin = "";
        /// <summary>
        /// In RunModel this is the text before the first '.' of the bin name, and Init opens it as
        /// a second bin next to the main one.
        /// </summary>
        protected string fBaseBin = "";
        protected string fParametersName = "";
        /// <summary>
        /// Filled once by ReadParameters from a JSON array of {Name, Value} objects. The stored
        /// tokens are kept as they are, and the typed getters below convert them on each read.
        /// </summary>
        protected Dictionary<string, JToken> fParameters = new Dictionary<string, JToken>();
        /// <summary>
        /// Used when no parameter entry exists: it parses to an empty array, so no parameters are
        /// loaded and the count is logged as an error.
        /// </summary>
        protected string fDefaultParameters = "[]";
        protected string fModelTags = "";
        /// <summary>
        /// Init overwrites both waits with 1000 and 4000, and Start passes them to the update
        /// timer.
        /// </summary>
        protected int fUpdateWaitTime = 2000;
        protected int fUpdateMaxWaitTime = 30000;

        //state manager stuff
        public Action<MCModel> OnStart;
        /// <summary>
        /// Called from Process after the base processing step.
        /// </summary>
        public Action<MCModel> OnProcess;
        public Action<MCModel> OnStop;
        /// <summary>
        /// Bit set of requested states: bit 1 means ready to calculate and bit 4 means a result is
        /// waiting to be published. Every change is passed on through SignalStateMgrStateRequested.
        /// </summary>
        protected int fStateMgrInstanceStateRequested;
        /// <summary>
        /// A value below 0 means no state manager is used. Start sets it from the "StateGroup"
        /// parameter.
        /// </summary>
        public int StateMgrGroup = -1;
        public int StateMgrGroupState = -1;
        /// <summary>
        /// A true result marks a result to publish by setting bit 4. For OnCancel, a true result
        /// confirms that the running calculation was cancelled.
        /// </summary>
        public Func<MCModel, bool> OnCalculate;
        public Func<MCModel, bool> OnCancel;
        public Action<MCModel> OnPublish;

        //calculation state
        public const int csIdle = 0;
        /// <summary>
        /// The order of these values matters: IsCancelled and IsStopped test ranges, so a new state
        /// must keep cancelling and cancelled between calculating and stopped.
        /// </summary>
        public const int csInitCalculation = 1;
        public const int csCalculating = 2;
        public const int csCancelling = 3;
        public const int csCancelled = 4;
        public const int csStopped = 5;

        /// <summary>
        /// Written from timer callbacks, calculation tasks, the group handler and Stop.
        /// </summary>
        protected int fCalculationState = csIdle;
        protected int fCalculationCounter = 0;

        /// <summary>
        /// Only one StartOnCalculate runs at a time under this lock, whether it was started by the
        /// timer or by the group handler.
        /// </summary>
        protected object fCalculationLock = new object();
        /// <summary>
        /// Makes cancelling from timer ticks one at a time, so two ticks cannot both call OnCancel
        /// for the same calculation.
        /// </summary>
        protected object fCancelLock = new object();
        /// <summary>
        /// Makes publishing one at a time on the state manager path. It is separate from the
        /// calculation lock, so a publish can run while a calculation runs.
        /// </summary>
        protected object fPublishLock = new object();

        //mc stuff
        protected MCInstance fInstance = null;

        //data stuff (single bin now)
        protected TWDData fWDData;
        /// <summary>
        /// Main bin of the stored data, which also holds the "parameters" key-value set.
        /// </summary>
        protected TWDBin fWDBin;
        protected TWDBin fWDBaseBin;
        /// <summary>
        /// A separate "notstoreddata" data set, opened with the same bin name as the main bin.
        /// </summary>
        protected TWDData fWDNotStoredData;
        protected TWDBin fWDNotStoredBin;

        //model flags
        protected int fModelFlags = 0;

        protected bool fManualStart = false;

        /// <summary>
        /// Created in Start and cancelled and set to null in Stop. ArmUpdateTimer needs it to be
        /// set, so it may only be called between those two.
        /// </summary>
        protected Timer fUpdateTimer = null;

        /// <summary>
        /// Must run before Start, because Start uses the connection, the bins and MCControl set
        /// here. MCControl falls back from the argument to the one already assigned, and then to a
        /// new instance. The timer waits are fixed here at 1000 and 4000, whatever was assigned
        /// before.
        /// </summary>
        public void Init(TConnection aConnection, string aBin, string aBaseBin, string aModelTags, int aModelFlags,
            bool aManualStart, MCControl aMCControl = null, string aParametersName = "")
        {
            Connection = aConnection;
            fBin = aBin;
            fBaseBin = aBaseBin;
            fModelTags = aModelTags;
            fModelFlags = aModelFlags;
            fManualStart = aManualStart;
            MCControl = aMCControl ?? MCControl ?? (new MCControl(Connection, false, true));

            fWDData = new TWDData(Connection, "data");
            fWDBin = fWDData.GetBin(fBin, true);
            fWDBaseBin = fWDData.GetBin(fBaseBin, true);

            fWDNotStoredData = new TWDData(Connection, "notstoreddata");
            fWDNotStoredBin = fWDNotStoredData.GetBin(fBin, false);

            fParametersName = aParametersName;

            fUpdateWaitTime = 1000;
            fUpdateMaxWaitTime = 4000;
        }

        /// <summary>
        /// Cleans up only the stored data set; RunModel calls it after Stop.
        /// </summary>
        public void Exit()
        {
            fWDData?.Cleanup();
        }

        /// <summary>
        /// Looks up the parameter entry by fParametersName, or by the connection's model name when
        /// that is empty, in the main bin's "parameters" set. Each array element adds its "Value"
        /// token under its "Name". Any exception, such as bad JSON or a name that appears twice
        /// (Dictionary.Add throws), is logged and ends reading, so the parameters added before the
        /// failure stay in place.
        /// </summary>
        protected virtual void ReadParameters()
        {
            //read model parameters
            string lParametersName = string.IsNullOrEmpty(fParametersName) ? Connection.ModelName : fParametersName;
            TWDKeyValueSet lParametersSet = fWDBin.GetKeyValueSet("parameters");
            try
            {
                string lParametersJson = lParametersSet.GetValue(lParametersName, fDefaultParameters);
                Log.WriteLn("parameters json: " + lParametersJson);
                JArray lParameters = JArray.Parse(lParametersJson);
                Log.WriteLn("config parameters (" + lParameters.Count + ") for '" + lParametersName + "'", lParameters.Count == 0 ? LogLevel.llError : LogLevel.llNormal);
                foreach (JToken lParameter in lParameters)
                {
                    string lParameterName = lParameter.Value<string>("Name");
                    string lParameterValue = lParameter["Value"].ToString(Newtonsoft.Json.Formatting.None);
                    Log.WriteLn(lParameterName + ": " + lParameterValue, LogLevel.llNormal, 1);
                    fParameters.Add(lParameterName, lParameter["Value"]);
                }

                //easteregg: override config state manager group
                if (StdIni.SettingExists("StateGroup"))
                {
                    // This runs after the stored parameters are read, so the ini setting wins. The
                    // indexer replaces an existing entry, so it cannot throw as Add would.
                    int lStateGroup = StdIni.GetSetting("StateGroup", -1);
                    fParameters["StateGroup"] = new JValue(lStateGroup);
                    Log.WriteLn($"override state manager group: {lStateGroup}", LogLevel.llWarning, 1);
                }
            }
            catch (Exception e)
            {
                Log.WriteLn("Exception processing config parameters for '" + lParametersName + "': " + e.Message, LogLevel.llError);
            }
        }

        public bool ParameterExists(string aParameterName)
        {
            return fParameters.ContainsKey(aParameterName);
        }

        /// <summary>
        /// JToken.ToString returns the bare text of a string value, without quotes, and JSON text
        /// for objects and arrays.
        /// </summary>
        public string ParameterGetValueString(string aParameterName, string aDefaultValue = "")
        {
            if (!fParameters.TryGetValue(aParameterName, out JToken lValue))
            {
                return aDefaultValue;
            }
            return lValue.ToString();
        }

        /// <summary>
        /// Numbers and booleans are cast directly, with true giving 1. Any other token is parsed
        /// from its text, so a string "12" gives 12 and "abc" gives aDefaultValue.
        /// </summary>
        public int ParameterGetValueInt(string aParameterName, int aDefaultValue = 0)
        {
            if (fParameters.TryGetValue(aParameterName, out JToken lValue))
            {
                switch (lValue.Type)
                {
                    case JTokenType.Integer:
                        return (int)lValue;
                    case JTokenType.Float:
                        return (int)lValue;
                    case JTokenType.Boolean:
                        return (int)lValue;
                    default:
                        {
                            return int.TryParse(lValue.ToString(), out int lOut) ? lOut : aDefaultValue;
                        }
                }
            }
            return aDefaultValue;
        }

        /// <summary>
        /// Booleans give 0 or 1. Other tokens are parsed with double.TryParse, which follows the
        /// current culture's number format, and text that fails to parse gives aDefaultValue, which
        /// is NaN by default.
        /// </summary>
        public double ParameterGetValueDouble(string aParameterName, double aDefaultValue = double.NaN)
        {
            if (fParameters.TryGetValue(aParameterName, out JToken lValue))
            {
                switch (lValue.Type)
                {
                    case JTokenType.Integer:
                        return (double)lValue;
                    case JTokenType.Float:
                        return (double)lValue;
                    case JTokenType.Boolean:
                        return (int)lValue;
                    default:
                        {
                            return double.TryParse(lValue.ToString(), out double lOut) ? lOut : aDefaultValue;
                        }
                }
            }
            return aDefaultValue;
        }

        /// <summary>
        /// Numbers are true when not zero. For text, only "0", "-" and anything that starts with
        /// 'f' or 'F' count as false, so "false" and "F" give false while "no" gives true.
        /// </summary>
        public bool ParameterGetValueBool(string aParameterName, bool aDefaultValue = false)
        {
            if (fParameters.TryGetValue(aParameterName, out JToken lValue))
            {
                switch (lValue.Type)
                {
                    case JTokenType.Integer:
                        return (int)lValue != 0;
                    case JTokenType.Float:
                        return (double)lValue != 0d;
                    case JTokenType.Boolean:
                        return (bool)lValue;
                    default:
                        {
                            string lStrValue = lValue.ToString();
                            return ((lStrValue != "0") && !lStrValue.StartsWith("f", StringComparison.OrdinalIgnoreCase) && (lStrValue != "-"));
                        }
                }
            }
            return aDefaultValue;
        }

        /// <summary>
        /// Adds bits to the requested set and sends the whole set. Starting from 1,
        /// SetStateMgrInstanceState(4) gives 5, and a later ResetStateMgrInstanceState(1) leaves 4.
        /// </summary>
        public void SetStateMgrInstanceState(int aState)
        {
            fStateMgrInstanceStateRequested |= aState;
            SignalStateMgrStateRequested(fStateMgrInstanceStateRequested);
        }

        public void ResetStateMgrInstanceState(int aState)
        {
            fStateMgrInstanceStateRequested &= ~aState;
            SignalStateMgrStateRequested(fStateMgrInstanceStateRequested);
        }

        /// <summary>
        /// True when any of the given bits is set, so passing 5 tests bit 1 or bit 4.
        /// </summary>
        public bool TestStateMgrInstanceState(int aState)
        {
            return (fStateMgrInstanceStateRequested & aState) != 0;
        }

        public bool UsingStateMgr => StateMgrGroup >= 0;

        /// <summary>
        /// Without a state manager any group state is accepted.
        /// </summary>
        public bool TestStateMgrGroupState(int aGroupState)
        {
            return (StateMgrGroup < 0) || (StateMgrGroupState == aGroupState);
        }

        /// <summary>
        /// Once csStopped is set, no later call changes the state, so stopping is final even while
        /// calculation tasks are still running.
        /// </summary>
        public void SetCalculationState(int aNewState)
        {
            if (fCalculationState < csStopped) //check not stopped
            {
                fCalculationState = aNewState;
            }
        }

        public bool IsIdle => fCalculationState == csIdle;
        public bool IsCalculating => fCalculationState == csCalculating;
        /// <summary>
        /// True for both csCancelling and csCancelled; the loop in StartOnCalculate repeats on
        /// either.
        /// </summary>
        public bool IsCancelled => (fCalculationState > csCalculating) && (fCalculationState < csStopped);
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
        /// With a manual start the model registers its own node, setup and instance. Otherwise it
        /// looks up its instance by UniqueClientID and corrects its bin and setup version. The
        /// steps must stay in this order: parameters give the state group, the group decides
        /// whether AddStateHandler subscribes to group changes, and the timer exists before
        /// base.Start. The final SignalStateIncrement(0) commits the instance state, raised to 0 if
        /// it was below 0.
        /// </summary>
        public override void Start()
        {
            //start MC
            if (fManualStart)
            {
                RegisterManual(fModelTags, fModelFlags);
            }
            else
            {
                // Refreshes the instance and setup collections before looking up this client's
                // instance.
                MCControl.Inquire();
                bool lFoundInstance = false;
                // Reads the shared instance dictionary under its lock, as the setup lookup below
                // does.
                lock (MCControl.Instances.Objects)
                {
                    lFoundInstance = MCControl.Instances.Objects.TryGetValue(Connection.UniqueClientID, out fInstance);
                }
                if (lFoundInstance)
                {
                    //if bin set in ini file differs from one currently in MC instance then update MC instance with this bin
                    if (!fInstance.Bin.Equals(fBin, StringComparison.OrdinalIgnoreCase))
                    {
                        // The bin from the ini file takes precedence: the instance record is
                        // rewritten and committed when the bins differ, ignoring case.
                        MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyBin, ref fInstance.Bin, fBin);
                        MCControl.Instances.Commit();
                    }

                    //obey version updated only after startup (but not in case of manual start)
                    MCSetup lSetup = null;
                    lock (MCControl.Setups.Objects)
                    {
                        if (!MCControl.Setups.Objects.TryGetValue(fInstance.SetupID, out lSetup))
                        {
                            lSetup = null;
                        }
                    }
                    // Only the non-manual path reaches this; it stamps the running version onto
                    // the setup record when it differs.
                    if ((lSetup != null) && !lSetup.Version.Equals(V.VERSION))
                    {
                        MCControl.Setups.SetValue(fInstance.SetupID, MCSetup.KeyVersion, ref lSetup.Version, V.VERSION);
                        MCControl.Setups.Commit();
                        Log.WriteLn($"Updated our MC version to {lSetup.Version} for {fInstance.SetupID}", LogLevel.llWarning);
                    }
                }
                else
                {
                    // Without an instance, fInstance stays null and every Signal method here skips
                    // its commit.
                    Log.WriteLn($"Could not find our instance in MCControl instances: no state updates", LogLevel.llError);
                }
            }

            //read parameters
            ReadParameters();

            //using state manager?
            SignalStateMgrGroup(ParameterGetValueInt("StateGroup", -1));

            //add a state handler to take action on state changes received from MC
            AddStateHandler();

            //prepare timers
            Timers.Init();

            //create the main update timer
            fUpdateTimer = Timers.CreateTimer(TimerUpdate, false, false, fUpdateWaitTime, fUpdateMaxWaitTime);

            //start the base
            base.Start();

            //call eventhandler
            OnStart?.Invoke(this);

            //signal other to start, no matter what
            SignalStateIncrement(0);
        }

        public override void Process()
        {
            base.Process();
            OnProcess?.Invoke(this);
        }

        public override void Stop()
        {
            // Steps run in order: instance state -2, a final csStopped, timer cancelled, bits 1
            // and 4 cleared, group state 0, then OnCancel, OnStop, base.Stop and, for a manual
            // start, removal of the registered records.
            Log.WriteLn("stopping");

            //set instance state to stopping
            SignalStateSet(-2);

            //stop timer
            SetCalculationState(csStopped);
            // csStopped is set before this, so a tick that is still running cannot start a new
            // calculation or reset the state to idle.
            fUpdateTimer?.Cancel();
            fUpdateTimer = null;
            // 5 clears both the ready bit 1 and the publish bit 4.
            ResetStateMgrInstanceState(5);

            //reset group state
            StateMgrGroupState = 0;

            //cancel any business first
            OnCancel?.Invoke(this);

            //call eventhandler
            OnStop?.Invoke(this);

            //finish off base
            base.Stop();

            //un-register calcserv if manually started
            if (fManualStart)
            {
                UnRegisterManual();
            }
        }

        public void ArmUpdateTimer()
        {
            fUpdateTimer.Arm();
        }

        /// <summary>
        /// Each tick first tries to cancel a calculation that is still running, then either hands
        /// control to the state manager or starts a new calculation itself.
        /// </summary>
        protected void TimerUpdate(Timer aTimer)
        {
            //cancel earlier calculation attempt?
            if (IsCalculating)
            {
                lock (fCancelLock)
                {
                    // Checked again inside the lock, because the calculation may have ended
                    // between the first test and taking the lock.
                    if (IsCalculating && (OnCancel != null))
                    {
                        // If OnCancel returns false the state stays csCancelling. IsCancelled is
                        // still true then, so StartOnCalculate runs OnCalculate again once the
                        // current call returns.
                        SetCalculationState(csCancelling);
                        if (OnCancel(this))
                        {
                            SetCalculationState(csCancelled);
                            Log.WriteLn("calculation was cancelled", LogLevel.llWarning);
                        }
                    }
                }
            }

            //using a state manager?
            if (UsingStateMgr)
            {
                // With a state manager the tick only signals readiness; the calculation starts
                // when the group handler sees group state 1.
                SetStateMgrInstanceState(1);
                return;
            }

            //without using state manager
            if (OnCalculate != null)
            {
                // A tick starts a task only from idle. csInitCalculation is set before Task.Run,
                // so the next tick neither starts a second task nor tries to cancel.
                if (IsIdle)
                {
                    SetCalculationState(csInitCalculation);
                    Task.Run(() =>
                    {
                        lock (fCalculationLock)
                        {
                            // Without a state manager, bit 4 set by a true OnCalculate result
                            // leads straight to publishing in the same locked task.
                            StartOnCalculate();
                            // Without a state manager, a calculation that returned true sets
                            // flag 4, so publishing follows right after such a calculation only.
                            if ((OnPublish != null) && TestStateMgrInstanceState(4))
                            {
                                ResetStateMgrInstanceState(4);
                                StartOnPublish();
                            }
                        }
                    });
                }
            }
            else
            {
                // Without a calculation handler the tick only raises the ready bit. With no state
                // manager and all bits otherwise clear, that sets the internal group state to 1.
                SetStateMgrInstanceState(1);
            }
        }

        /// <summary>
        /// Marks the instance state 1 and counts the run, then calls OnCalculate until a pass ends
        /// without being cancelled. With a false result the instance state goes back to 0 here.
        /// With a true result it stays 1 until StartOnPublish sets it to 0.
        /// </summary>
        private void StartOnCalculate()
        {
            SignalStateSet(1);
            fCalculationCounter++;
            do
            {
                //try calculation 
                SetCalculationState(csCalculating);
                if (OnCalculate != null)
                {
                    bool lResult = OnCalculate(this);
                    if (lResult)
                    {
                        // Without a state manager, bits 1 and 4 together give 5, which changes no
                        // group state. Clearing bit 1 just below leaves 4, which sets the internal
                        // group state to 2.
                        SetStateMgrInstanceState(4);
                    }
                    //ok, my part is completed
                    if (IsCalculating)
                    {
                        // Runs only if no cancel came in during OnCalculate. After a cancel, bit 1
                        // stays set and the loop calculates again.
                        ResetStateMgrInstanceState(1);
                        if (!lResult)
                        {
                            SignalStateSet(0);
                        }
                    }
                }
                // A cancelled pass keeps its cancel state, so the while condition repeats the
                // calculation. A stop ends the loop, because IsCancelled is false for csStopped.
                if (IsCalculating)
                {
                    SetCalculationState(csIdle);
                }
            } while (IsCancelled);
        }

        /// <summary>
        /// Clears the publish bit and sets the instance state back to 0 after OnPublish. On the
        /// timer path bit 4 was already cleared before the call, so the reset here only sends the
        /// same bits again.
        /// </summary>
        private void StartOnPublish()
        {
            OnPublish?.Invoke(this);
            ResetStateMgrInstanceState(4);
            SignalStateSet(0);
        }

        protected void AddStateHandler()
        {
            // Handles only this client's instance: it quits when the desired state changes to -2
            // or -3, or when the instance record is removed, which arrives with aNewOrChanged
            // false.
            MCControl.OnInstance += (MCControl aControl, Guid aInstanceID, MCInstance aInstance, bool aNewOrChanged) =>
            {
                if (Connection.UniqueClientID == aInstanceID)
                {
                    if (aNewOrChanged)
                    {
                        if ((aInstance.DesiredState == -2) || (aInstance.DesiredState == -3))
                        {
                            Quit();
                        }
                    }
                    else
                    {
                        Quit();
                    }
                }
            };

            //including a state manager?
            if (UsingStateMgr)
            {
                //react on state manager states
                MCControl.OnGroup += (MCControl aControl, Guid aID, MCGroup aGroup, bool aNewOrChanged) =>
                {
                    //state updates are ignored if the model is about to or in the process of stopping
                    if (!IsStopped)
                    {
                        //state updates are only handled for this bin
                        if ((aGroup.Group == StateMgrGroup) && aGroup.Bin.Equals(fBin, StringComparison.OrdinalIgnoreCase))
                        {
                            //remember the group state
                            StateMgrGroupState = aGroup.State;

                            //state specific action
                            switch (aGroup.State)
                            {
                                // Group state 1 starts a calculation only when this model has
                                // raised its ready bit. The task runs under fCalculationLock, so
                                // it waits for any calculation still in progress.
                                case 1:
                                    {
                                        //model must be ready to start a calculation
                                        if ((OnCalculate != null) && TestStateMgrInstanceState(1))
                                        {
                                            Task.Run(() =>
                                            {
                                                lock (fCalculationLock)
                                                {
                                                    StartOnCalculate();
                                                }
                                            });
                                        }
                                    }
                                    break;
                                // Group state 2 publishes only when a calculation left bit 4 set.
                                case 2:
                                    {
                                        if ((OnPublish != null) && TestStateMgrInstanceState(4))
                                        {
                                            Task.Run(() =>
                                            {
                                                lock (fPublishLock)
                                                {
                                                    StartOnPublish();
                                                }
                                            });
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Changes the instance state by a difference under a lock on the instance and then commits
        /// it. With aReadyAsAMinimum the result is at least 0, so a state of 1 with a difference of
        /// -3 becomes 0 and not -2.
        /// </summary>
        public void SignalStateIncrement(int aDifference, bool aReadyAsAMinimum = true)
        {
            if (fInstance != null)
            {
                lock (fInstance)
                {
                    fInstance.State += aDifference;
                    if (aReadyAsAMinimum && (fInstance.State < 0))
                    {
                        fInstance.State = 0;
                    }
                }
                MCControl.Instances.SetValue(Connection.UniqueClientID, MCInstance.KeyState, ref fInstance.State, fInstance.State);
                MCControl.Instances.Commit();
            }
        }

        /// <summary>
        /// Writes an absolute instance state. It returns false and changes nothing when no instance
        /// is known.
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
        /// Stores the group locally even without an instance, so UsingStateMgr still reflects the
        /// parameter.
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
        /// With a state manager the requested bits are committed to the instance record. Without
        /// one, the group state is simulated: a set equal to 1 gives group state 1, and a set equal
        /// to 4 gives 2. Other sets, such as 0 or 5, leave the group state as it was.
        /// </summary>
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

            //manage group state internally (non MC)
            switch (aStateRequested)
            {
                case 1:
                    StateMgrGroupState = 1;
                    break;
                case 4:
                    StateMgrGroupState = 2;
                    break;
            }
            return true;
        }

        //derived properties and other stuff
        public string Bin
        {
            get
            {
                return fBin;
            }
        }

        public string BaseBin
        {
            get
            {
                return fBaseBin;
            }
        }

        public TWDData WDData
        {
            get
            {
                return fWDData;
            }
        }

        public TWDBin WDBin
        {
            get
            {
                return fWDBin;
            }
        }

        public TWDBin WDBaseBin
        {
            get
            {
                return fWDBaseBin;
            }
        }

        public TWDData WDNotStoredData
        {
            get
            {
                return fWDNotStoredData;
            }
        }

        public TWDBin WDNotStoredBin
        {
            get
            {
                return fWDNotStoredBin;
            }
        }

        public Dictionary<string, JToken> Parameters => fParameters;
        public string ModelTags => fModelTags;

        public int ModelFlags => fModelFlags;
        public bool ManualStart => fManualStart;

        /// <summary>
        /// Log sub-events are named after the bin.
        /// </summary>
        protected override string LogSubEventName => fBin;

        /// <summary>
        /// Registers a node, a setup and an instance, all keyed by this client's ID. Each gets an
        /// inquire handler that answers only for that ID and returns null for others. The launch
        /// JSON puts the lower-cased executable name before "-portable", so "Model.dll" gives
        /// "model-portable/Model.dll". The instance returned is kept in fInstance, so the Signal
        /// methods work without a control-service start.
        /// </summary>
        protected void RegisterManual(string aTags, int aFlags)
        {
            //register node
            MCControl.AddNode(Connection.UniqueClientID, Log.HostName + "*", aTags);
            MCControl.Nodes.OnInquireObject += (TWDCollection<MCNode> aCollection, Guid aID, MCNode aObject) =>
            {
                if (aID != Connection.UniqueClientID)
                {
                    return null;
                }
                return SELLEVEX.MCControl.BuildNode(aID, aObject);
            };

            //register setup
            MCControl.AddSetup(Connection.UniqueClientID, Connection.UniqueClientID, Connection.ModelName + "*", Connection.ModelVersion, aFlags, aTags,
                $"{{\"path\":\"{Path.GetFileNameWithoutExtension(Exe.Name).ToLower()}-portable/{Exe.Name}\", \"prefix\":\"/usr/bin/dotnet\", \"nocloseio\":true}}",
                fParametersName, true);
            // Same filter as for nodes: only this client's setup is built on inquire.
            MCControl.Setups.OnInquireObject += (TWDCollection<MCSetup> aCollection, Guid aID, MCSetup aObject) =>
            {
                if (aID != Connection.UniqueClientID)
                {
                    return null;
                }
                return SELLEVEX.MCControl.BuildSetup(aID, aObject);
            };

            //register instance
            fInstance = MCControl.AddInstance(Connection.UniqueClientID, Connection.UniqueClientID, Connection.UniqueClientID,
                -1, 0, 0, fBin, -1, 0, 0.0D, false, "");
            // Only this client's instance is built on inquire; the Inquire call after it fetches
            // the records just registered.
            MCControl.Instances.OnInquireObject += (TWDCollection<MCInstance> aCollection, Guid aID, MCInstance aObject) =>
            {
                if (aID != Connection.UniqueClientID)
                {
                    return null;
                }
                return SELLEVEX.MCControl.BuildInstance(aID, aObject);
            };

            //force inquire! (in case of fManualStart we could not have an instance from MC) 
            MCControl.Inquire();
        }

        /// <summary>
        /// Removes the records in the reverse order of RegisterManual, committing after each:
        /// instance, setup, then node.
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
        /// Returns 0 at once when HandleVersionFile handles the call. Otherwise it returns 1,
        /// unless the connection succeeds and WaitForTermination returns true. The fixed model
        /// flags are passed both to HandleVersionFile and, cast to int, to Init.
        /// </summary>
        public static int RunModel<T>(string aModelName, string aModelVersion, string aPrefix, string aModelTags, JObject aConfig = null, string aModelParametersName = "", Prepare aPrepare = null, string aEventNameFilter = "", bool aIsEventCounter = false) where T : MCModel, new()
        {
            //set default flags for the model as used in the CalcServ for instance
            ulong lModelFlags = 840;

            //handle version file instead of starting
            if (!HandleVersionFile(aModelName, aModelVersion, lModelFlags, aModelTags, aConfig, aModelParametersName))
            {
                //standard return code
                int lRetVal = 1;

                //start logging
                var logging = RunServiceLogging();
                Log.WriteLn("initializing model " + aModelName + " " + aModelVersion);

                //global exception handler
                AppDomain.CurrentDomain.UnhandledException += (aSender, aException) =>
                {
                    // Only logs; it does not stop a terminating exception from ending the process.
                    if (aException.ExceptionObject is System.Exception e)
                    {
                        Log.WriteLn($"unhandled exception ({aException.IsTerminating}): {e.Message}\nstack trace:\n{e.StackTrace ?? "<not available>"}", LogLevel.llError);
                    }
                    else
                    {
                        Log.WriteLn($"unhandled unknown exception ({aException.IsTerminating})", LogLevel.llError);
                    }
                };
                Log.WriteLn("linked global unhandled model exception logger");

                //no MC section? --> manual start!
                bool lManualStart = !StdIni.SettingExists("MC");

                //InstanceID
                Guid lInstanceID = new Guid(StdIni.GetSetting("ID", lManualStart ? Guid.NewGuid().ToString("N") : Guid.Empty.ToString("N")));

                //bin stuff
                string lBin = StdIni.GetSetting("Bin", "");
                // The base bin is the part before the first '.', so "city.plan" gives "city". A
                // bin without a dot is its own base bin.
                string lBaseBin = lBin.Split('.')[0];

                //connect to the model name (with possible name filter)
                TConnection lConnection = ConnectToIMB(aModelName, aModelVersion, aPrefix, aEventNameFilter, aIsEventCounter);

                //allow for advanced param processing
                if (aPrepare != null)
                {
                    // Prepare may replace any of these values, including the connection and the
                    // manual-start choice, before they are logged and used.
                    aPrepare(ref aModelName, ref aModelVersion, ref aPrefix, ref lBin, ref lBaseBin, ref lInstanceID, ref lConnection, ref lManualStart);
                }

                //log for manual start
                if (lManualStart)
                {
                    Log.WriteLn("manual start", LogLevel.llWarning, 1);
                }

                //log and assign unique client id
                Log.WriteLn("id: " + lInstanceID.ToString("N"), (lInstanceID == Guid.Empty) ? LogLevel.llError : LogLevel.llNormal, 1);
                // The ID was defaulted above: a manual start without an "ID" setting gets a new
                // random GUID. A non-manual start without one gets Guid.Empty, which is logged as
                // an error.
                Log.WriteLn("bin: " + lBin, (!string.IsNullOrEmpty(lBin) ? LogLevel.llNormal : LogLevel.llWarning), 1);
                Log.WriteLn("base bin: " + lBaseBin, (!string.IsNullOrEmpty(lBaseBin) ? LogLevel.llNormal : LogLevel.llWarning), 1);

                //connect to the remote imb and start running
                Log.WriteLn("connecting to " + lConnection.RemoteURI()?.ToString());
                // Set before Connect, because Start and the state handlers find this model's
                // records by this ID.
                lConnection.UniqueClientID = lInstanceID;
                if (lConnection.Connect(10))
                {
                    Log.WriteLn("Connected " + lConnection.ModelName + " to " + lConnection.RemoteURI()?.ToString(), LogLevel.llOK);

                    //global schema update allowed?
                    TWDCollectionBase.SchemaUpdateAllowed = StdIni.SettingExists("AllowSchemaUpdates");
                    // The flag is static, so it affects every collection in the process.
                    if (TWDCollectionBase.SchemaUpdateAllowed)
                    {
                        Log.WriteLn("Schema updates are allowed", LogLevel.llWarning);
                    }
                    else
                    {
                        Log.WriteLn("Schema updates are NOT allowed");
                    }

                    //check system status meaning check if wd and mc are running, if so return otherwise logit
                    TestServices(lConnection);

                    //run the model
                    T lModel = new T() { LogConsole = logging.Item1, LogFile = logging.Item2 };
                    lModel.Init(lConnection, lBin, lBaseBin, aModelTags, (int)lModelFlags, lManualStart, null, aModelParametersName);
                    lModel.SignalStateSet(1);

                    lModel.Start();
                    Log.WriteLn("started");

                    // Termination is waited on with true unless a "Docker" setting exists. Only a
                    // true result gives return code 0, and shutdown runs Stop, Exit and Disconnect
                    // in that order either way.
                    if (lModel.WaitForTermination(!StdIni.SettingExists("Docker")))
                    {
                        lRetVal = 0;
                    }

                    lModel.Stop();
                    Log.WriteLn("stopped");
                    lModel.Exit();
                    Log.WriteLn("finished");

                    lConnection.Disconnect();
                    Log.WriteLn("disconnected");
                }
                else
                {
                    Log.WriteLn("Could not connect " + lConnection.ModelName + " to " + lConnection.RemoteURI()?.ToString(), LogLevel.llError);
                }

                return lRetVal;
            }

            return 0;
        }
    }
}
