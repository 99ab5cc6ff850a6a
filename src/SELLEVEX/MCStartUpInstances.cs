/*
 * Keeps persistent startup-instance entries, each identified by bin, setup name, optional version
 * and optional node name, plus a restart flag. Initialize opens the collection in the "startup"
 * bin, registers its fields and inquires it, and must run before Add or Find because both use the
 * static Collection. Add writes a new entry under a fresh Guid and commits it; Find scans existing
 * entries for one whose four strings all match, treating null and empty as equal.
 */
using App;

namespace SELLEVEX
{
	public class MCStartUpInstances
	{
		// Properties:
		public string   Bin;
		public string   NodeName;
		public string   SetupName;
		public string	SetupVersion;
		public bool		Restart;

		//-------------------------------------------------------------------------------------------------------------
		// Keys

		public static uint KeyBin { get; private set; }
		public static uint KeyNodeName { get; private set; }
		public static uint KeySetupName { get; private set; }
		public static uint KeySetupVersion { get; private set; }
		public static uint KeyRestart { get; private set; }

		//-------------------------------------------------------------------------------------------------------------
		// Initialize

		public static void Initialize(TWDData aData)
		{
			Collection = Register(aData.GetBin("startup", true), "MCStartupInstances");
			Collection.Inquire("", double.NaN, double.NaN, 0);
		}

		//-------------------------------------------------------------------------------------------------------------
		// Collection

		public static TWDCollection<MCStartUpInstances> Collection { get; private set; }

		//-------------------------------------------------------------------------------------------------------------
		// Register

		protected static TWDCollection<MCStartUpInstances> Register(TWDBin aBin, string aCollectionName = "MCStartupInstances")
		{
			TWDCollection<MCStartUpInstances> aCollection = aBin.GetCollection<MCStartUpInstances>(aCollectionName);
			RegisterFields(aCollection);
			return aCollection;
		}
		
		protected static void RegisterFields(TWDCollection<MCStartUpInstances> aCollection)
		{
			KeyRestart = aCollection.Register_field_bool("Restart", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Restart = aValue);
			KeyBin = aCollection.Register_field_string("Bin", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Bin = aValue);
			KeySetupName = aCollection.Register_field_string("SetupName", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.SetupName = aValue);
			KeySetupVersion = aCollection.Register_field_string("SetupVersion", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.SetupVersion = aValue);
			KeyNodeName = aCollection.Register_field_string("NodeName", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.NodeName = aValue);
		}

		//-------------------------------------------------------------------------------------------------------------
		// GUID

		public static void Add(bool aRestart, string aBin, string aSetupName, string aSetupVersion = "", string aNodeName = "")
		{
			// A new Guid is made on every call, so adding the same combination twice stores two
			// entries, and Find then returns whichever it meets first.
			Guid id = Guid.NewGuid();
			MCStartUpInstances newObject = Collection.SetObject(id);

			// set parameters
			Collection.SetValue(id, KeyRestart, ref newObject.Restart, aRestart);
			Collection.SetValue(id, KeyBin, ref newObject.Bin, aBin);
			Collection.SetValue(id, KeySetupName, ref newObject.SetupName, aSetupName);
			// An empty version or node name is not written and the member stays null, which Find
			// treats the same as an empty string.
			if (!string.IsNullOrEmpty(aSetupVersion))
				Collection.SetValue(id, KeySetupVersion, ref newObject.SetupVersion, aSetupVersion);
			if (!string.IsNullOrEmpty(aNodeName))
				Collection.SetValue(id, KeyNodeName, ref newObject.NodeName, aNodeName);
			// save to disk
			Collection.Commit();
		}

		public static Guid Find(string aBin, string aSetupName, string aSetupVersion = "", string aNodeName = "")
		{
			// Empty criteria are not wildcards: Find("b", "s") matches an entry with no version or
			// node, but not one whose SetupVersion is "1.0"; no match returns Guid.Empty.
			lock (Collection.Objects)
				foreach (KeyValuePair<Guid, MCStartUpInstances> kvp in Collection.Objects)
					if (StringCompareWithNullCheck(aBin, kvp.Value.Bin)
						&& StringCompareWithNullCheck(aSetupName, kvp.Value.SetupName)
						&& StringCompareWithNullCheck(aSetupVersion, kvp.Value.SetupVersion)
						&& StringCompareWithNullCheck(aNodeName, kvp.Value.NodeName))
				{
					return kvp.Key;
				}
			return Guid.Empty;
		}
		protected static bool StringCompareWithNullCheck(string s1, string s2)
		{
			// Null and empty count as the same value; otherwise strings are compared ordinally,
			// ignoring case, e.g. "Main" matches "main".
			if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
				return true;
			if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
				return false;
			return s1.Equals(s2, StringComparison.OrdinalIgnoreCase);
		}

	}
}
