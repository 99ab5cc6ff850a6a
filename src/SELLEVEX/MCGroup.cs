/*
 * Describes a group record with a bin name, group number and state, and binds those members to a
 * stored collection. Register maps each stored field onto its member through a setter callback and
 * keeps the returned keys in static properties, so they hold the values from the most recent
 * Register call. StateToString gives short labels for display.
 */
using App;

namespace SELLEVEX
{
	public class MCGroup
	{
		public const int gsLock = -2; // must be synchonized with IMB3CommonDefs.h
		public const int gsInit = -1;
		public const int gsIdle = 0;
		public const int gsCalculate = 1;
		public const int gsPublish = 2;

		public string Bin = "";
		public int Group = -1;
		/// <summary>
		/// New objects start in gsInit until a stored State value arrives through the setter.
		/// </summary>
		public int State = gsInit;

		//-------------------------------------------------------------------------------------------------------------
		// Keys

		public static uint KeyBin { get; private set; }
		public static uint KeyGroup { get; private set; }
		public static uint KeyState { get; private set; }

		//-------------------------------------------------------------------------------------------------------------
		// Register

		public static TWDCollection<MCGroup> Register(TWDBin aBin, string aCollectionName = "MCGroups")
		{
			TWDCollection<MCGroup> groups = aBin.GetCollection<MCGroup>(aCollectionName);
			KeyBin = groups.Register_field_string("Bin", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Bin = aValue);
			KeyGroup = groups.Register_field_int32("Group", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Group = aValue);
			KeyState = groups.Register_field_int32("State", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.State = aValue);
			return groups;
		}

		//-------------------------------------------------------------------------------------------------------------
		// State

		public static string StateToString(int aState)
		{
			// gsLock (-2) has no arm here and falls to "##" like any other unlisted value.
			return aState switch
			{
				gsInit => "init",
				gsIdle => "idle",
				gsCalculate => "calc",
				gsPublish => "publ",
				_ => "##"
			};
		}
	}
}
