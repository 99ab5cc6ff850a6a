/*
 * Describes a setup record that a node uses. It holds the node id, name, version, flags, tags, a
 * JSON configuration text, the name of the parameters output and a Dynamic switch. Register gets
 * or creates the TWD collection and registers eight fields. Each field gets a callback that copies
 * the incoming value onto the object, and its returned key is stored in a static property,
 * overwritten on every Register call. Nothing else in the class acts on these values.
 */
using SELLEVEX;
using System;
using System.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Combines node and setup from model calculation point of view.
    /// </summary>
    public class MCSetup
    {
        /// <summary>
        /// Guid.Empty until a NodeID value arrives.
        /// </summary>
        public Guid NodeID;

        public String Name;
        public String Version;

        /// <summary>
        /// Do not dynamically create instances but restart node on change.
        /// </summary>
        public bool Dynamic = true;
        /// <summary>
        /// Kept as a plain int; no bit meanings are defined here.
        /// </summary>
        public int Flags;

        /// <summary>
        /// JSON.
        /// </summary>
        public String Config;

        public String Tags;

        /// <summary>
        /// Unique name of .json parameter output.
        /// </summary>
        public String ParametersName;

        #region field keys

        /// <summary>
        /// Keys are zero until Register runs.
        /// </summary>
        public static uint KeyNodeID { get; private set; }
        public static uint KeyName { get; private set; }
        public static uint KeyVersion { get; private set; }
        public static uint KeyFlags { get; private set; }
        public static uint KeyTags { get; private set; }
        public static uint KeyConfig { get; private set; }
        public static uint KeyParametersName { get; private set; }
        public static uint KeyDynamic { get; private set; }
        #endregion


        /// <summary>
        /// Register class with database bin.
        /// </summary>
        /// <param name="aBin"></param>
        /// <returns>Collection MCSetup.</returns>
        public static TWDCollection<MCSetup> Register(TWDBin aBin, String aCollectionName = "MCSetups")
        {
            // The two size arguments evaluate to 81920 and 409600, matching the other collections.
            TWDCollection<MCSetup> result = aBin.GetCollection<MCSetup>(aCollectionName, "", true, 80 << 10, 400 << 10);

            // Fields are registered in a different order from their declarations. Each key is tied
            // to its name string, not its position.
            KeyFlags = result.Register_field_int32("Flags", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Flags = aValue;
            });

            KeyTags = result.Register_field_string("Tags", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Tags = aValue;
            });

            KeyVersion = result.Register_field_string("Version", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Version = aValue;
            });

            KeyNodeID = result.Register_field_guid("NodeID", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.NodeID = aValue;
            });

            KeyConfig = result.Register_field_string("Config", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Config = aValue;
            });

            KeyParametersName = result.Register_field_string("ParametersName", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.ParametersName = aValue;
            });

            // The initializer makes Dynamic true; this callback replaces it whenever a stored
            // value is delivered.
            KeyDynamic = result.Register_field_bool("Dynamic", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Dynamic = aValue;
            });

            KeyName = result.Register_field_string("Name", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Name = aValue;
            });


            return result;
        }

    }


}
