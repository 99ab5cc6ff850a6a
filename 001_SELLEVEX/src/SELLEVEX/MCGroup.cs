/*
 * Describes a record holding a bin name, a group number and a state code, stored in a TWD
 * collection, plus a short text label for each state code. Register gets or creates the collection
 * and registers three fields. Each field has a callback that copies an incoming value onto the
 * object, and the returned key is kept in a static property. Because those properties are static,
 * each Register call overwrites the keys from the previous call.
 */
using SELLEVEX;
using System;

namespace SELLEVEX
{
    public class MCGroup
    {

        /// <summary>
        /// Field keys set by Register; they stay zero until Register has run.
        /// </summary>
        public static uint KeyBin { get; private set; }
        public static uint KeyGroup { get; private set; }
        public static uint KeyState { get; private set; }

        public String Bin = "";
        public Int32 Group = -1;

        /// <summary>
        /// Hard coded locking
        /// </summary>

        public const Int32 gsLock = -2;

        /// <summary>
        /// Hard coded idle
        /// </summary>

        public const Int32 gsInit = -1;

        public const Int32 gsIdle = 0;

        public const Int32 gsCalculate = 1;

        public const Int32 gsPublish = 2;

        /// <summary>
        /// New objects start in gsInit (-1) until a State value arrives through the registered
        /// callback.
        /// </summary>
        public Int32 State = gsInit;

        public static TWDCollection<MCGroup> Register(TWDBin aBin, String aCollectionName = "MCGroups")
        {
            // The two size arguments evaluate to 81920 and 409600.
            TWDCollection<MCGroup> result = aBin.GetCollection<MCGroup>(aCollectionName, "", true, 80 << 10, 400 << 10);

            KeyBin = result.Register_field_string("Bin", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Bin = aValue;
            });

            KeyGroup = result.Register_field_int32("Group", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Group = aValue;
            });

            KeyState = result.Register_field_int32("State", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.State = aValue;
            });

            return result;
        }


        public static String StateToString(Int32 aState)
        {
            switch (aState)
            {
                case gsInit: return "init";
                case gsIdle: return "idle";
                case gsCalculate: return "calc";
                case gsPublish: return "publ";
                // gsLock (-2) has no case here, so it is shown as "##" like any unknown code.
                default: return "##";
            }
        }


    }

}
