/*
 * Describes a setup by name, version, flags, tags, configuration and parameter-set name,
 * optionally tied to a node, and binds these members to a stored collection. Register maps each
 * named field to its member through a setter callback and stores the returned keys in static
 * properties for later reads and writes.
 */
using App;

namespace SELLEVEX
{
	public class MCSetup
	{
		public Guid NodeID; // for local setups
		
		public string Name;
		public string Version;
		public int Flags;

		/// <summary>
		/// Dynamic is the only member with a non-default start value; it stays true unless a stored
		/// Dynamic value of false arrives.
		/// </summary>
		public bool Dynamic = true;

		public string Config;
		public string Tags;

		public string ParametersName;

		//-------------------------------------------------------------------------------------------------------------
		// Keys

		public static uint KeyNodeID { get; private set; }
		public static uint KeyName { get; private set; }
		public static uint KeyVersion { get; private set; }
		public static uint KeyFlags { get; private set; }
		public static uint KeyTags { get; private set; }
		public static uint KeyConfig { get; private set; }
		public static uint KeyParametersName { get; private set; }
		public static uint KeyDynamic { get; private set; }

		//-------------------------------------------------------------------------------------------------------------
		// Register

		public static TWDCollection<MCSetup> Register(TWDBin aBin, string aCollectionName = "MCSetups")
		{
			// Each call pairs the stored field name with the member its lambda assigns, so
			// renaming a member does not change the stored name.
			TWDCollection<MCSetup> setups = aBin.GetCollection<MCSetup>(aCollectionName);
			KeyFlags = setups.Register_field_int32("Flags", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Flags = aValue);
			KeyTags = setups.Register_field_string("Tags", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Tags = aValue);
			KeyVersion = setups.Register_field_string("Version", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Version = aValue);
			KeyNodeID = setups.Register_field_guid("NodeID", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.NodeID = aValue);
			KeyConfig = setups.Register_field_string("Config", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Config = aValue);
			KeyParametersName = setups.Register_field_string("ParametersName", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.ParametersName = aValue);
			KeyDynamic = setups.Register_field_bool("Dynamic", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Dynamic = aValue);
			KeyName = setups.Register_field_string("Name", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Name = aValue);
			return setups;
		}
	}
}
