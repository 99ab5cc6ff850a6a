/*
 * Holds one record of a model calculation instance. The record ties a node id and a setup id to a
 * bin, and carries supervisor and desired states, timing limits and a state group with its request
 * bits. Register gets or creates the TWD collection and registers thirteen fields, each with a
 * callback that copies incoming values onto the object and a key kept in a static property.
 * CombinedState and StateRequestedToString turn the numeric state values into short text. Created
 * is kept as an OLE Automation date number and converted to a DateTime when read.
 */
using System;
using System.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Combines node and setup from model calculation point of view.
    /// </summary>
    public class MCInstance
    {
        public Guid NodeID;
        public Guid SetupID;

        /// <summary>
        /// Desired state of instance. Used by supervisor.
        /// </summary>
        public int DesiredState;

        /// <summary>
        /// Combination of elements from SetupBasePath.
        /// </summary>
        public string Bin;

        /// <summary>
        /// Also used as the collection field name for StateGroup in Register.
        /// </summary>
        public const string PARAMETER_STATEMGR_STATE_GROUP = "StateGroup";

        public const double DEFAULT_STOP_AT_DURATION = 0.5;
        public const double DEFAULT_MAX_IDLE_TIME = 0.25;

        /// <summary>
        /// If this instance cannot finish the current calculation in this time it will terminate.  (expected) onclusion time of current calculation.
        /// </summary>
        public double StopAt = double.NaN;

        /// <summary>
        /// Once idle longer than this time the instance will terminate. Expressed as fraction of day.
        /// </summary>
        public double MaxIdleTime = double.NaN;

        /// <summary>
        /// State of instance according to supervisor.
        /// </summary>
        public int State = msInitializing;


        public string CreatedBy;

        /// <summary>
        /// The negative codes are states without a running calculation. CombinedState relies on
        /// this ordering, treating any value above msBusy as a raw number.
        /// </summary>
        public const int msCrashed = -4; // Supervisor has no connection with this instance. Maybe it crashed.
        public const int msTerminated = -3; // No connection with instance and it was supervisor requesting shutdown.
        public const int msStopping = -2; // Supervisor request shutdown.
        public const int msInitializing = -1; // Initial state. After init finishes it normally must become ready.
        public const int msReady = 0; // Thios instance is ready to do a calculation

        public const int msBusy = 1; // This instance is performing a calculation.


        /// <summary>
        /// A value of -1 means no group; CombinedState adds group and request text only when this
        /// is zero or more.
        /// </summary>
        public int StateGroup = -1;


        /// <summary>
        /// Idle, nothing
        /// </summary>
        public const int smsIdle = 0;

        /// <summary>
        /// Request calculation
        /// </summary>
        public const int smsRequestCalculation = 1;

        /// <summary>
        /// Request publishing
        /// </summary>
        public const int smsRequestPublishing = 1 << 2;

        /// <summary>
        /// A bit set of smsRequestCalculation (1) and smsRequestPublishing (4, bit 2). Bit value 2
        /// is not one of the known flags.
        /// </summary>
        public int StateRequested;


        public static string StateRequestedToString(int aStateRequested)
        {
            if (aStateRequested == smsIdle)
                return "idle";
            // Masks away the two known bits. Any leftover bit sends the value to the "##" branch,
            // for example 2 gives "## 2". A value of 5 gives "calc publ " with a trailing space.
            if ((aStateRequested & ~(smsRequestCalculation | smsRequestPublishing)) == 0)
            {
                string s = "";
                if ((aStateRequested & smsRequestCalculation) != 0)
                    s += "calc ";
                if ((aStateRequested & smsRequestPublishing) != 0)
                    s += "publ ";
                return s;
            }
            else
                return $"## {aStateRequested}";
        }


        /// <summary>
        /// Not registered in Register, so values from the collection never set it.
        /// </summary>
        public int CurrentCalculationToStateIndex;

        public bool AllowSchemaUpdates = false;



        public string ToolParameters;

        /// <summary>
        /// An unset Created (NaN) is returned as default(DateTime) rather than being converted.
        /// </summary>
        public DateTime CreatedDateTime
        {
            get
            {
                if (double.IsNaN(Created))
                    return default;
                else
                    return DateTime.FromOADate(Created);
            }
        }

        /// <summary>
        /// An OLE Automation date number; NaN means no value has been received.
        /// </summary>
        public double Created = double.NaN;

        /// <summary>
        /// Starts true and is not registered in Register, so only code working on the object
        /// changes it.
        /// </summary>
        public bool Connected = true;

        #region field keys

        public static uint KeyNodeID { get; private set; }
        public static uint KeySetupID { get; private set; }
        public static uint KeyState { get; private set; }
        public static uint KeyDesiredState { get; private set; }
        public static uint KeyBin { get; private set; }
        public static uint KeyCreated { get; private set; }
        public static uint KeyCreatedBy { get; private set; }
        public static uint KeyStopAt { get; private set; }
        public static uint KeyMaxIdleTime { get; private set; }

        public static uint KeyStateGroup { get; private set; }

        public static uint KeyStateRequested { get; private set; }

        public static uint KeyAllowSchemaUpdates { get; private set; }

        public static uint KeyToolParameters { get; private set; }
        #endregion


        /// <summary>
        /// Register class with database bin.
        /// </summary>
        /// <param name="aBin"></param>
        /// <returns>Collection MCInstance.</returns>
        public static TWDCollection<MCInstance> Register(TWDBin aBin, String aCollectionName = "MCInstances")
        {
            // The two size arguments evaluate to 81920 and 409600, as in the other collections.
            TWDCollection<MCInstance> result = aBin.GetCollection<MCInstance>(aCollectionName, "", true, 80 << 10, 400 << 10);

            KeyDesiredState = result.Register_field_int32("DesiredState", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.DesiredState = aValue;
            });

            KeyState = result.Register_field_int32("State", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.State = aValue;
            });

            KeyNodeID = result.Register_field_guid("NodeID", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.NodeID = aValue;
            });

            KeyBin = result.Register_field_string("Bin", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Bin = aValue;
            });

            KeySetupID = result.Register_field_guid("SetupID", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.SetupID = aValue;
            });

            KeyCreated = result.Register_field_double("Created", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Created = aValue;
            });

            KeyCreatedBy = result.Register_field_string("CreatedBy", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.CreatedBy = aValue;
            });

            KeyStopAt = result.Register_field_double("StopAt", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.StopAt = aValue;
            });

            KeyMaxIdleTime = result.Register_field_double("MaxIdleTime", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.MaxIdleTime = aValue;
            });

            // Registered under PARAMETER_STATEMGR_STATE_GROUP, i.e. the field name "StateGroup".
            KeyStateGroup = result.Register_field_int32(PARAMETER_STATEMGR_STATE_GROUP, (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.StateGroup = aValue;
            });

            KeyStateRequested = result.Register_field_int32("StateRequested", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.StateRequested = aValue;
            });

            KeyAllowSchemaUpdates = result.Register_field_bool("AllowSchemaUpdates", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.AllowSchemaUpdates = aValue;
            });

            KeyToolParameters = result.Register_field_string("ToolParameters", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.ToolParameters = aValue;
            });

            return result;
        }

        /// <summary>
        /// Builds text from three parts: the current state, an optional arrow to the desired state,
        /// and group information. Example: State 0, DesiredState -2, StateGroup 3 and
        /// StateRequested 5 give "Ready -&gt; Stop 3/cp".
        /// </summary>
        public string CombinedState()
        {
            string state;
            // Codes above msBusy have no name, so they are shown as their number.
            if (State > msBusy)
                state = State.ToString();
            else
                state = (State switch
                {
                    msCrashed => "?",
                    msTerminated => "X",
                    msStopping => "Stop",
                    msInitializing => "Init",
                    msReady => "Ready",
                    msBusy => "Busy",
                    _ => "## " + State.ToString(),
                });
            // The arrow is added only when the states differ and either the current state is at
            // most msReady or the desired one is negative. For example, Busy with DesiredState
            // Ready shows just "Busy". msCrashed has no desired-state case and would show "-> ##
            // -4".
            if (State != DesiredState)
                if (State <= msReady || DesiredState < 0)
                    state = state + (DesiredState switch
                    {
                        msTerminated => " -> X",
                        msStopping => " -> Stop",
                        msInitializing => " -> Init",
                        msReady => " -> Ready",
                        msBusy => " -> Busy",
                        _ => " -> ## " + DesiredState.ToString(),
                    });
            // With a group, requests print as "-" when idle, otherwise "c" and/or "p" for the
            // calculation and publishing bits.
            if (StateGroup >= 0)
            {
                string state2 = "";
                if (StateRequested == smsIdle)
                    state2 = "-";
                else
                {
                    if ((StateRequested & smsRequestCalculation) != 0)
                        state2 = state2 + "c";
                    if ((StateRequested & smsRequestPublishing) != 0)
                        state2 = state2 + "p";
                }
                state += $" {StateGroup}/{state2}";
            }

            return state;
        }


    }


}
