/*
 * Models an instance record tied to a node and a setup by ID, with its state, desired state,
 * state-group membership and tool and special parameters. Register binds fields of a stored
 * collection to these members through setter callbacks and keeps the keys in static properties.
 * CombinedStateFrom and StateRequestedToString build compact display text from the state codes,
 * IsInGroup matches an instance to an MCGroup by group number and bin, and CreatedDateTime turns
 * the numeric creation stamp into a DateTime.
 */
using App;

namespace SELLEVEX
{
	public class MCInstance
	{
		//-------------------------------------------------------------------------------------------------------------
		// Properties:
		// (see also IMB3NodeDefs.h)

		public const string PARAMETER_STATEMGR_STATE_GROUP = "StateGroup";

		public const double DEFAULT_STOP_AT_DURATION = 0.5;
		public const double DEFAULT_MAX_IDLE_TIME = 0.25;

		public Guid NodeID;
		public Guid SetupID;

		// State:
		public const int msCrashed = -4; // must be synchonized with IMB3NodeDefs.h
		public const int msTerminated = -3;
		public const int msStopping = -2;
		public const int msInitializing = -1;
		public const int msReady = 0;
		public const int msBusy = 1;

		/// <summary>
		/// States run from msCrashed (-4) to msBusy (1); CombinedStateFrom prints any value above 1
		/// as its plain number.
		/// </summary>
		public int State = msInitializing;
		public int DesiredState;
		/// <summary>
		/// Created and StopAt stay NaN until stored values arrive; CreatedDateTimeFrom checks for
		/// that NaN.
		/// </summary>
		public double Created = Double.NaN;
		public double StopAt = Double.NaN;

		public bool Connected = true; // true iff there is a connection to the instance
			// connected values are not affected by sending updates to the server node
			// connected false for instances not running on any node
			// not stored in database

		public string Bin;
		public string CreatedBy;

		public double MaxIdleTime = Double.NaN;

		public int StateGroup = -1;
		public int StateGroupState = -1;

		// StateRequested:
		public const int smsIdle = 0;
		/// <summary>
		/// The request values are bit flags: 1 and 4 can be combined, so 5 requests both
		/// calculation and publishing.
		/// </summary>
		public const int smsRequestCalculation = 1;
		public const int smsRequestPublishing = 4;

		public int StateGroupRequested;

		// Schema Updates:
		public bool AllowSchemaUpdates;

		// Parameters:

		// Tool Parameter:
		public string ToolParameters;

		// Special Parameters:
		public string Suffix;
		public string CudaDevices;

		//-------------------------------------------------------------------------------------------------------------
		// Keys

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
		public static uint KeyStateGroupRequested { get; private set; }
		public static uint KeyStateGroupState { get; private set; }
		public static uint KeyAllowSchemaUpdates { get; private set; }
		public static uint KeyToolParameters { get; private set; }
		public static uint KeySuffix { get; private set; }
		public static uint KeyCudaDevices { get; private set; }

		//-------------------------------------------------------------------------------------------------------------
		// Register

		public static TWDCollection<MCInstance> Register(TWDBin aBin, string aCollectionName = "MCInstances")
		{
			TWDCollection<MCInstance> instances = aBin.GetCollection<MCInstance>(aCollectionName);
			KeyDesiredState = instances.Register_field_int32("DesiredState", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.DesiredState = aValue);
			KeyState = instances.Register_field_int32("State", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.State = aValue);
			KeyNodeID = instances.Register_field_guid("NodeID", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.NodeID = aValue);
			KeyBin = instances.Register_field_string("Bin", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Bin = aValue);
			KeySetupID = instances.Register_field_guid("SetupID", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.SetupID = aValue);
			KeyCreated = instances.Register_field_double("Created", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Created = aValue);
			KeyCreatedBy = instances.Register_field_string("CreatedBy", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.CreatedBy = aValue);
			KeyStopAt = instances.Register_field_double("StopAt", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.StopAt = aValue);
			KeyMaxIdleTime = instances.Register_field_double("MaxIdleTime", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.MaxIdleTime = aValue);
			KeyStateGroup = instances.Register_field_int32(PARAMETER_STATEMGR_STATE_GROUP, (aID, aObject, aKey, aTimeStamp, aValue) => aObject.StateGroup = aValue);
			// The stored field name is "StateRequested" while the member is StateGroupRequested;
			// anything that refers to the field by name must use the stored name.
			KeyStateGroupRequested = instances.Register_field_int32("StateRequested", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.StateGroupRequested = aValue);
			KeyStateGroupState = instances.Register_field_int32("StateGroupState", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.StateGroupState = aValue);
			KeyAllowSchemaUpdates = instances.Register_field_bool("AllowSchemaUpdates", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.AllowSchemaUpdates = aValue);
			KeyToolParameters = instances.Register_field_string("ToolParameters", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.ToolParameters = aValue);
			KeySuffix = instances.Register_field_string("Suffix", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Suffix = aValue);
			KeyCudaDevices = instances.Register_field_string("CudaDevices", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.CudaDevices = aValue);
			return instances;
		}

		//-------------------------------------------------------------------------------------------------------------
		// Combined State

		public static string CombinedStateFrom(int aState, int aDesiredState, int aStateGroup, int aStateGroupRequested)
		{
			string result = aState switch
			{
				msCrashed => "?",
				msTerminated => "X",
				msStopping => "Stop",
				msInitializing => "Init",
				msReady => "Ready",
				msBusy => "Busy",
				_ when aState > 1 => aState.ToString(),
				_ => "## " + aState
			};
			// The desired state is shown only when it differs and either the instance is Ready or
			// lower, or the target is below 0; so a Busy instance with desired Ready shows just
			// "Busy".
			if (aState != aDesiredState)
				if (aState <= msReady || aDesiredState < 0)
					result += aDesiredState switch
					{
						msTerminated => " -> X",
						msStopping => " -> Stop",
						msInitializing => " -> Init",
						msReady => " -> Ready",
						msBusy => " -> Busy",
						_ => " -> ## " + aDesiredState
					};
			// The group part is added only for a group of 0 or more. Example: state 0, desired 1,
			// group 3, requested 5 gives "Ready -> Busy 3/cp"; requested 0 gives "3/-", and a
			// value with neither flag, such as 2, leaves the letters empty, giving "3/".
			if (aStateGroup >= 0)
			{
				string requests = "";
				if(aStateGroupRequested == 0)
					requests = "-";
				else
				{ 
					if ((aStateGroupRequested & smsRequestCalculation) != 0)
						requests += "c";
					if ((aStateGroupRequested & smsRequestPublishing) != 0)
						requests += "p";
				}
				result += $" {aStateGroup}/{requests}";
			}
			return result;
		}
		
		public string CombinedState()
		{
			// Reads the current member values at call time, so it reflects the latest setter
			// updates.
			return CombinedStateFrom(State, DesiredState, StateGroup, StateGroupRequested);
		}

		public static string StateRequestedToString(int aStateRequested)
		{
			if (aStateRequested == smsIdle)
				return "idle";
			else if((aStateRequested & ~(smsRequestCalculation | smsRequestPublishing)) == 0)
			{
				// Each set flag appends a word with a trailing space, so 5 gives "calc publ ".
				string result = "";
				if ((aStateRequested & smsRequestCalculation) != 0)
					result += "calc ";
				if ((aStateRequested & smsRequestPublishing) != 0)
					result += "publ ";
				return result;
			}	
			return $"## {aStateRequested}";
		}

		//-------------------------------------------------------------------------------------------------------------
		// Group

        public static bool IsInGroup(int aGroupGroup, string aGroupBin, int aInstanceStateGroup, string aInstanceBin)
        {
            // Group numbers must match exactly while bins are compared ordinally, ignoring case;
            // aInstanceBin must not be null since Equals is called on it.
            return aInstanceStateGroup == aGroupGroup && aInstanceBin.Equals(aGroupBin, StringComparison.OrdinalIgnoreCase);
        }
		public bool IsInGroup(MCGroup aGroup)
		{
			// Same test as the static overload; Bin starts null until a stored value sets it, and
			// a null Bin would throw here.
			return StateGroup == aGroup.Group && Bin.Equals(aGroup.Bin, StringComparison.OrdinalIgnoreCase);
		}
		
		//-------------------------------------------------------------------------------------------------------------
		// CreatedDateTime

		public static DateTime CreatedDateTimeFrom(double aCreated)
		{
			// NaN, the starting value of Created, maps to default(DateTime); any other value is
			// read as an OLE Automation date.
			if(!double.IsNaN(aCreated))
				return DateTime.FromOADate(aCreated);
			return new();
		}

		public DateTime CreatedDateTime => CreatedDateTimeFrom(Created);
	}
}
