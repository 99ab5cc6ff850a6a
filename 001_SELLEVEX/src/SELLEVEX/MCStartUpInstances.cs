/*
 * Keeps a list of instances to start at startup. The list lives in a collection named
 * "MCStartupInstances" inside the "startup" bin. Initialize must run first: it registers the
 * collection, stores it in the static Collection property, sets the field keys and calls Inquire.
 * Add and Find both use Collection and those keys. Add always writes a new record under a fresh
 * Guid and commits it. Find scans the records under a lock and returns the first one whose four
 * text fields all match case-insensitively, counting null and empty as equal.
 */
using System;

namespace SELLEVEX
{
    /// <summary>
    /// Instances that should be started at startup.
    /// </summary>
    public class MCStartUpInstances
    {
        public bool Restart;
        public String Bin;
        public String NodeName;
        public String SetupName;
        public String SetupVersion;


        #region field keys

        public static uint KeyBin { get; private set; }
        public static uint KeyNodeName { get; private set; }
        public static uint KeySetupName { get; private set; }
        public static uint KeySetupVersion { get; private set; }
        public static uint KeyRestart { get; private set; }

        #endregion



        public static void Initialize(TWDData aData)
        {
            // Register also sets the five static field keys that Add passes to SetValue.
            Collection = Register(aData.GetBin("startup", true), "MCStartupInstances");
            Collection.Inquire();
        }

        public static TWDCollection<MCStartUpInstances> Collection { get; private set; }


        /// <summary>
        /// Every call creates a new record with a new Guid, even when Find would already match the
        /// same values.
        /// </summary>
        public static void Add(bool aRestart, String aBin, String aSetupName, String aSetupVersion = "", String aNodeName = "")
        {
            Guid inst_id = Guid.NewGuid();

            MCStartUpInstances inst = Collection.SetObject(inst_id);
            // Each SetValue gets the record id, the field key and a ref to the object's field
            // together with the new value.
            Collection.SetValue(inst_id, KeyRestart, ref inst.Restart, aRestart);

            Collection.SetValue(inst_id, KeyBin, ref inst.Bin, aBin);
            Collection.SetValue(inst_id, KeySetupName, ref inst.SetupName, aSetupName);

            // An empty version or node name is not written and stays null. Find treats null like
            // empty, so such a record still matches a query that leaves those fields empty.
            if (!String.IsNullOrEmpty(aSetupVersion))
                Collection.SetValue(inst_id, KeySetupVersion, ref inst.SetupVersion, aSetupVersion);

            if (!String.IsNullOrEmpty(aNodeName))
                Collection.SetValue(inst_id, KeyNodeName, ref inst.NodeName, aNodeName);

            // Commit is called once, after all values of the new record are set.
            Collection.Commit();
        }


        /// <summary>
        /// Returns Guid.Empty when nothing matches. Empty arguments are not wildcards: Find("b",
        /// "s") does not match a record whose SetupVersion is "1.0".
        /// </summary>
        public static Guid Find(String aBin, String aSetupName, String aSetupVersion = "", String aNodeName = "")
        {
            // Collection.Objects stays locked for the whole scan, including the early return.
            lock (Collection.Objects)
            {
                foreach (var kvp in Collection.Objects)
                {
                    if (StringCompareWithNullCheck(aBin, kvp.Value.Bin)
                        && StringCompareWithNullCheck(aSetupName, kvp.Value.SetupName)
                        && StringCompareWithNullCheck(aSetupVersion, kvp.Value.SetupVersion)
                        && StringCompareWithNullCheck(aNodeName, kvp.Value.NodeName))
                    {
                        return kvp.Key;
                    }
                }
            }
            return Guid.Empty;
        }


        /// <summary>
        /// Examples: (null, "") is true, ("", "x") is false, and ("ABC", "abc") is true through the
        /// ordinal case-insensitive compare.
        /// </summary>
        protected static bool StringCompareWithNullCheck(String s1, String s2)
        {
            if (String.IsNullOrEmpty(s1) && String.IsNullOrEmpty(s2))
                return true;
            else if (String.IsNullOrEmpty(s1) || String.IsNullOrEmpty(s2))
                return false;
            else
                return s1.Equals(s2, StringComparison.OrdinalIgnoreCase);

        }


        /// <summary>
        /// Register class with database bin.  e.g. Register(Data.Bin, TWDData.SystemBin)
        /// </summary>
        /// <param name="aBin"></param>
        /// <param name="aCollectionName"></param>
        /// <returns></returns>
        protected static TWDCollection<MCStartUpInstances> Register(TWDBin aBin, String aCollectionName = "MCStartupInstances")
        {
            TWDCollection<MCStartUpInstances> result = aBin.GetCollection<MCStartUpInstances>(aCollectionName, "", true, 80 << 10, 400 << 10);

            RegisterFields(result);

            return result;
        }

        /// <summary>
        /// Assigns the five static keys from the registration results, so any later call replaces
        /// keys from an earlier collection.
        /// </summary>
        protected static void RegisterFields(TWDCollection<MCStartUpInstances> aCollection)
        {
            KeyRestart = aCollection.Register_field_bool("Restart", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Restart = aValue;
            });

            KeyBin = aCollection.Register_field_string("Bin", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Bin = aValue;
            });


            KeySetupName = aCollection.Register_field_string("SetupName", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.SetupName = aValue;
            });

            KeySetupVersion = aCollection.Register_field_string("SetupVersion", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.SetupVersion = aValue;
            });

            KeyNodeName = aCollection.Register_field_string("NodeName", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.NodeName = aValue;
            });
        }



    }

}
