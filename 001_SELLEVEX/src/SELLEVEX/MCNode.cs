using System;

namespace SELLEVEX
{
    /// <summary>
    /// Represents a model calculation node that calculations can run on.
    /// </summary>
    public class MCNode
    {

        /// <summary>
        /// Name and Tags are written only through the store handlers registered below.
        /// </summary>
        public String Name;

        public String Tags;

        #region field keys

        public static uint KeyName { get; private set; }
        public static uint KeyTags { get; private set; }
        #endregion

        /// <summary>
        /// Register class with database bin.
        /// </summary>
        /// <param name="aBin"></param>
        /// <returns>Collection MCNode.</returns>
        public static TWDCollection<MCNode> Register(TWDBin aBin, String aCollectionName = "MCNodes")
        {
            // The keys are static, so they reflect the last collection registered with this type.
            TWDCollection<MCNode> result = aBin.GetCollection<MCNode>(aCollectionName, "", true, 80 << 10, 400 << 10);

            KeyTags = result.Register_field_string("Tags", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Tags = aValue;
            });

            KeyName = result.Register_field_string("Name", (aID, aObject, aKey, aTimeStamp, aValue) =>
            {
                aObject.Name = aValue;
            });


            return result;
        }


    }


}
