/*
 * A tree node holding a setup's name, parameters name, version, tags and config, plus the ID and
 * display name of the node the setup is assigned to; each of these string properties raises a
 * change notification when set. It is filled either from an MCSetup, resolving the node name from
 * the MCControl's node table, or from separate values that already include the node name. The
 * second form assigns only values that differ and reports whether any did.
 */
using SELLEVEX;
using System;


namespace mccontrol
{
    public class TreeNodeSetup : TreeNodeBase
    {
        #region Data members

        /// <summary>
        /// Starts as Guid.Empty. A first Update from an MCSetup whose NodeID is also empty
        /// therefore skips the lookup, and Node stays "".
        /// </summary>
        private Guid fNodeID;

        private string fParametersName = "";

        private string fVersion = "";

        private string fTags = "";

        private string fConfig = "";

        /// <summary>
        /// Display name of the assigned node, or "?" when the MCSetup path cannot find the ID in
        /// the node table.
        /// </summary>
        private string fNode = "";

        #endregion

        #region Constructors

        public TreeNodeSetup(Guid aID, SELLEVEX.MCSetup aSetup, SELLEVEX.MCControl aMCControl, TreeNodeBase aParent, int aMenuItems)
        : base(aParent, aMenuItems)
        {
            this.ID = aID;
            
            Update(aSetup, aMCControl);
        }

        public TreeNodeSetup(Guid aID, string aName, string aParametersName, string aVersion, string aTags, string aConfig, Guid aNodeID, string aNode, TreeNodeBase aParent, int aMenuItems)
        : base(aParent, aMenuItems)
        {
            this.ID = aID;

            Update(aName, aParametersName, aVersion, aTags, aConfig, aNodeID, aNode);
        }

        #endregion

        #region Properties

        public string ParametersName
        {
            get => fParametersName;
            set
            {
                fParametersName = value;

                NotifyPropertyChanged("ParametersName");
            }
        }

        public string Version
        {
            get => fVersion;
            set
            {
                fVersion = value;

                NotifyPropertyChanged("Version");
            }
        }

        public string Tags
        {
            get => fTags;
            set
            {
                fTags = value;

                NotifyPropertyChanged("Tags");
            }
        }

        public string Config
        {
            get => fConfig;
            set
            {
                fConfig = value;

                NotifyPropertyChanged("Config");
            }
        }

        public string Node
        {
            get => fNode;
            set
            {
                fNode = value;

                NotifyPropertyChanged("Node");
            }
        }

        /// <summary>
        /// Read-only from outside. It changes only through the Update methods and raises no change
        /// notification of its own.
        /// </summary>
        public Guid NodeID => fNodeID;

        #endregion

        #region Methods

        /// <summary>
        /// Assigns ParametersName, Version, Tags and Config unconditionally, so each of their
        /// setters notifies even when the value is unchanged.
        /// </summary>
        public void Update(SELLEVEX.MCSetup aSetup, SELLEVEX.MCControl aMCControl)
        {
            Name = aSetup.Name;
            ParametersName = aSetup.ParametersName;
            Version = aSetup.Version;
            Tags = aSetup.Tags;
            Config = aSetup.Config;

            // The node name is resolved only when the ID differs from the stored one; with the
            // same ID, Node keeps its earlier value.
            if (fNodeID != aSetup.NodeID)
            {
                fNodeID = aSetup.NodeID;
                // Reads the node table under a lock on its object collection; an ID not present
                // yields "?".
                lock (aMCControl.Nodes.Objects) Node = (aMCControl.Nodes.Objects.TryGetValue(fNodeID, out SELLEVEX.MCNode lMCNode)) ? lMCNode.Name : "?";
            }
        }

        /// <summary>
        /// Returns true if at least one value differed, and assigns only the changed ones, so
        /// notifications fire just for those. Example: if only Tags differs, one Tags notification
        /// is raised and the result is true.
        /// </summary>
        public bool Update(string aName, string aParametersName, string aVersion, string aTags, string aConfig, Guid aNodeID, string aNode)
        {

            bool lUpdated = false;

            if (Name != aName)
            {
                Name = aName;
                lUpdated = true;
            }

            if (ParametersName != aParametersName)
            {
                ParametersName = aParametersName;
                lUpdated = true;
            }

            if (Version != aVersion)
            {
                Version = aVersion;
                lUpdated = true;
            }

            if (Tags != aTags)
            {
                Tags = aTags;
                lUpdated = true;
            }

            if (Config != aConfig)
            {
                Config = aConfig;
                lUpdated = true;
            }


            // Assigning the field directly raises no notification. The node name is compared
            // separately below, so the ID and name can each change without the other.
            if (fNodeID != aNodeID)
            {
                fNodeID = aNodeID;
                lUpdated = true;
            }

            if (Node != aNode)
            {
                Node = aNode;
                lUpdated = true;
            }

            return lUpdated;
        }

        #endregion
    }
}
