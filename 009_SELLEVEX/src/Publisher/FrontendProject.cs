/*
 * Defines the records that a TWDSimpleCollection keeps for frontend projects and frontend clients:
 * public fields, each paired with a numeric key. RegisterFields gives the collection one setter
 * per key. Each setter writes the field only when the incoming value differs, returns whether it
 * changed anything, and for State, StopClaimedModels and OpenProjectClaimModels then calls the
 * matching callback. Serialize goes the other way: it calls SetObject with the project id and then
 * writes the project's fields under their keys. A field added to FrontendProject needs its key in
 * both methods to travel both ways.
 */
using SELLEVEX;
using System;

namespace Publisher
{
    /// <summary>
    /// Fields are public and the registered setters write them directly. Assigning a field in code
    /// skips the change callbacks, since only the setters fire them.
    /// </summary>
    public class FrontendProject : TWDSimpleObject
    {

        public const string imbEventNameProjectsRoot = "Web.Projects";

        // values for ProjectState
        public const int ppsDisabled = 0; //Project beschikbaar maar niet zichtbaar in Html Frontend
        public const int ppsUnlocked = 1; // Project beschikbaar on Html ok vrijgegeven voor spreiden van klanten
        public const int ppsLocked = 2; //Project disabled from starting new connections

        public const int pomView = 0; // option to restrict this project to only view mode
        public const int pomEdit = 1; // option to restrict this project to edit mode

        /// <summary>
        /// ProjectType codes start at 1, so a ProjectType left at its int default of 0 matches
        /// neither constant.
        /// </summary>
        public const int ptWebClient = 1;
        public const int ptWebClient3D = 2;


        /// <summary>
        /// Each field is followed by the key under which RegisterFields and Serialize carry it. All
        /// keys within this class are distinct, and a new field needs a key not already listed.
        /// </summary>
        public Guid Source;
        public const uint keySource = 162;


        public string ClientsEventName;
        public const uint keyClientsEventName = 170;

        public string Group;
        public const uint keyGroup = 178;

        public string Name;
        public const uint keyName = 186;

        public string Description;
        public const uint keyDescription = 194;

        /// <summary>
        /// The setter compares arrays with !=, which for byte[] is a reference check. A new array
        /// holding the same bytes therefore counts as a change and replaces the stored one.
        /// </summary>
        public byte[] Icon;
        public const uint keyIcon = 202;

        public string ACL;
        public const uint keyACL = 210;

        public string URL;
        public const uint keyURL = 218;

        public int State; // this field is used within selectors to create a certain frontend
        public const uint keyState = 224;
        /// <summary>
        /// Called by the keyState setter after State already holds the new value, and only when
        /// that value differed; a direct assignment to State does not call it.
        /// </summary>
        public Action<FrontendProject> onStateChange;

        /// <summary>
        /// Starts false, and Serialize writes it even when unchanged, so an untouched project still
        /// sends false under keyViewOnly.
        /// </summary>
        public bool ViewOnly = false;
        public const uint keyViewOnly = 232;


        public string RedirectURL; //If Set and nonempty, the user is redirected to that URL instead of opening this project
        public const uint keyRedirectURL = 242;

        public string ProjectID; //Optional field referering to models in Runtime.PdoTable that must be claimed when this project starts
        public const uint keyProjectID = 250;
        

        /// <summary>
        /// Both counters start at 0 and are written by Serialize on every call, including when they
        /// are 0.
        /// </summary>
        public int ViewClientCount = 0; //Number of view clients currently run
        public const uint keyViewClientCount = 256;

        public int EditClientCount = 0; //Number of edit clients currently run
        public const uint keyEditClientCount = 264;

        public bool StopClaimedModels = false; //should the server stop the domlets if we leave the project (because they might not be claimed anymore)
        public const uint keyStopClaimedModels = 272; 
        /// <summary>
        /// Called by the keyStopClaimedModels setter, after the field is updated, only when the
        /// flag actually flips.
        /// </summary>
        public Action<FrontendProject> onStopClaimedModelsChange;

        public string SubGroup1; //optional
        public const uint keySubGroup1 = 282;

        public string SubGroup2; //optional
        public const uint keySubGroup2 = 290;

        //scenario info
        public string ProjectScenarios; //list of scenario's to start
        public const uint keyProjectScenarios = 298;
        

        public int StartScenarioID; //index into ProjectScenarios if the project uses multiple starting scenarios
        public const uint keyStartScenarioID = 304;
        

        public string OpenProjectClaimModelsList; //comma seperated list of domlets that need to be claimed when opening project if
        public const uint keyOpenProjectClaimModelsList = 314;
        
        public bool OpenProjectClaimModels=false; //restricts the ClientsProjects to know when a project with the property StopClaimedModels is openend to claim models
        public const uint keyOpenProjectClaimModels = 320;
        /// <summary>
        /// Called by the keyOpenProjectClaimModels setter once the new flag value is stored, and
        /// only on a real change from true to false or back.
        /// </summary>
        public Action<FrontendProject> onOpenProjectClaimModels;

        public int ProjectType;
        public const uint keyProjectType = 328;

        public string ProjectBin;
        public const uint keyProjectBin = 338;

        public string URL3D;
        public const uint keyURL3D = 346;

        /// <summary>
        /// Each lambda returns false for a null object. Otherwise it assigns the value and returns
        /// true only when it differs from the current one, so resending an equal value changes
        /// nothing and fires no callback. Strings compare by content with !=, so equal text in a
        /// different string instance is not a change, while null versus empty string is.
        /// </summary>
        public static void RegisterFields(TWDSimpleCollection<FrontendProject> aCollection)
        {
            aCollection.RegisterField(keySource, (FrontendProject aObj, Guid aValue) => { if (aObj != null && (aObj.Source != aValue)) { aObj.Source = aValue; return true; } else return false; });
            aCollection.RegisterField(keyClientsEventName, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.ClientsEventName != aValue)) { aObj.ClientsEventName = aValue; return true; } else return false; });
            aCollection.RegisterField(keyGroup, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.Group != aValue)) { aObj.Group = aValue; return true; } else return false; });
            aCollection.RegisterField(keyName, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.Name != aValue)) { aObj.Name = aValue; return true; } else return false; });
            aCollection.RegisterField(keyDescription, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.Description != aValue)) { aObj.Description = aValue; return true; } else return false; });
            aCollection.RegisterField(keyIcon, (FrontendProject aObj, byte[] aValue) => { if (aObj != null && (aObj.Icon != aValue)) { aObj.Icon = aValue; return true; } else return false; });
            aCollection.RegisterField(keyACL, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.ACL != aValue)) { aObj.ACL = aValue; return true; } else return false; });
            aCollection.RegisterField(keyURL, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.URL != aValue)) { aObj.URL = aValue; return true; } else return false; });
            // The field is assigned before the callback runs, and ?. skips the call when no
            // handler is attached.
            aCollection.RegisterField(keyState, (FrontendProject aObj, int aValue) => { if (aObj != null && (aObj.State != aValue)) { aObj.State = aValue; aObj.onStateChange?.Invoke(aObj); return true; } else return false; });
            aCollection.RegisterField(keyViewOnly, (FrontendProject aObj, bool aValue) => { if (aObj != null && (aObj.ViewOnly != aValue)) { aObj.ViewOnly = aValue; return true; } else return false; });


            aCollection.RegisterField(keyRedirectURL, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.RedirectURL != aValue)) { aObj.RedirectURL = aValue; return true; } else return false; });

            aCollection.RegisterField(keyProjectID, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.ProjectID != aValue)) { aObj.ProjectID = aValue; return true; } else return false; });
           
            
            aCollection.RegisterField(keyViewClientCount, (FrontendProject aObj, int aValue) => { if (aObj != null && (aObj.ViewClientCount != aValue)) { aObj.ViewClientCount = aValue; return true; } else return false; });
            aCollection.RegisterField(keyEditClientCount, (FrontendProject aObj, int aValue) => { if (aObj != null && (aObj.EditClientCount != aValue)) { aObj.EditClientCount = aValue; return true; } else return false; });
            // Same order as for State: the flag is stored first, then onStopClaimedModelsChange is
            // invoked if set.
            aCollection.RegisterField(keyStopClaimedModels, (FrontendProject aObj, bool aValue) => { if (aObj != null && (aObj.StopClaimedModels != aValue)) { aObj.StopClaimedModels = aValue; aObj.onStopClaimedModelsChange?.Invoke(aObj); return true; } else return false; });

            aCollection.RegisterField(keySubGroup1, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.SubGroup1 != aValue)) { aObj.SubGroup1 = aValue; return true; } else return false; });
            aCollection.RegisterField(keySubGroup2, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.SubGroup2 != aValue)) { aObj.SubGroup2 = aValue; return true; } else return false; });
            
            aCollection.RegisterField(keyProjectScenarios, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.ProjectScenarios != aValue)) { aObj.ProjectScenarios = aValue; return true; } else return false; });
            aCollection.RegisterField(keyStartScenarioID, (FrontendProject aObj, int aValue) => { if (aObj != null && (aObj.StartScenarioID != aValue)) { aObj.StartScenarioID = aValue; return true; } else return false; });
            aCollection.RegisterField(keyOpenProjectClaimModelsList, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.OpenProjectClaimModelsList != aValue)) { aObj.OpenProjectClaimModelsList = aValue; return true; } else return false; });
            // onOpenProjectClaimModels sees the updated flag because the assignment precedes the
            // invoke.
            aCollection.RegisterField(keyOpenProjectClaimModels, (FrontendProject aObj, bool aValue) => { if (aObj != null && (aObj.OpenProjectClaimModels != aValue)) { aObj.OpenProjectClaimModels = aValue; aObj.onOpenProjectClaimModels?.Invoke(aObj); return true; } else return false; });

            aCollection.RegisterField(keyProjectType, (FrontendProject aObj, int aValue) => { if (aObj != null && (aObj.ProjectType != aValue)) { aObj.ProjectType = aValue; return true; } else return false; });
            aCollection.RegisterField(keyProjectBin, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.ProjectBin != aValue)) { aObj.ProjectBin = aValue; return true; } else return false; });

            aCollection.RegisterField(keyURL3D, (FrontendProject aObj, string aValue) => { if (aObj != null && (aObj.URL3D != aValue)) { aObj.URL3D = aValue; return true; } else return false; });
        }


        /// <summary>
        /// Writes aProject as the object named aID. SetObject comes first, and the SetValue calls
        /// that follow pass no id of their own, so they depend on it. aBuffers is handed unchanged
        /// to every call. aProject is read without a null check, so it must not be null.
        /// </summary>
        public static void Serialize(TWDSimpleCollection<FrontendProject> aCollection, string aID, FrontendProject aProject, TByteBuffers aBuffers = null)
        {
            aCollection.SetObject(aID, aBuffers);

            // Value-type fields such as Source, State, ViewOnly and the counters are written on
            // every call, default values included.
            aCollection.SetValue(keySource, aProject.Source, aBuffers);
            aCollection.SetValue(keyClientsEventName, aProject.ClientsEventName, aBuffers);
            aCollection.SetValue(keyGroup, aProject.Group, aBuffers);
            aCollection.SetValue(keyName, aProject.Name, aBuffers);
            aCollection.SetValue(keyDescription, aProject.Description, aBuffers);
            aCollection.SetValue(keyIcon, aProject.Icon, aBuffers);
            aCollection.SetValue(keyACL, aProject.ACL, aBuffers);
            aCollection.SetValue(keyState, aProject.State, aBuffers);
            aCollection.SetValue(keyViewOnly, aProject.ViewOnly, aBuffers);

            // The list skips URL, URL3D and RedirectURL here; they are written conditionally at
            // the end.
            aCollection.SetValue(keyProjectID, aProject.ProjectID, aBuffers);
            aCollection.SetValue(keyViewClientCount, aProject.ViewClientCount, aBuffers);
            aCollection.SetValue(keyEditClientCount, aProject.EditClientCount, aBuffers);
            aCollection.SetValue(keyStopClaimedModels, aProject.StopClaimedModels, aBuffers);
            
            aCollection.SetValue(keySubGroup1, aProject.SubGroup1, aBuffers);
            aCollection.SetValue(keySubGroup2, aProject.SubGroup2, aBuffers);
            aCollection.SetValue(keyProjectScenarios, aProject.ProjectScenarios, aBuffers);
            aCollection.SetValue(keyStartScenarioID, aProject.StartScenarioID, aBuffers);
            aCollection.SetValue(keyOpenProjectClaimModelsList, aProject.OpenProjectClaimModelsList, aBuffers);
            aCollection.SetValue(keyOpenProjectClaimModels, aProject.OpenProjectClaimModels, aBuffers);

            // ProjectType is written as stored, so an unset project sends 0, which is neither
            // ptWebClient nor ptWebClient3D.
            aCollection.SetValue(keyProjectType, aProject.ProjectType, aBuffers);
            aCollection.SetValue(keyProjectBin, aProject.ProjectBin, aBuffers);

            // URL, URL3D and RedirectURL are written only when non-empty. Setting one of them to
            // null or "" and serializing therefore sends nothing for its key, unlike the other
            // string fields, which are passed through as they are.
            if (!string.IsNullOrEmpty(aProject.URL))
                aCollection.SetValue(keyURL, aProject.URL, aBuffers);

            if (!string.IsNullOrEmpty(aProject.URL3D))
                aCollection.SetValue(keyURL3D, aProject.URL3D, aBuffers);

            if (!string.IsNullOrEmpty(aProject.RedirectURL))
                aCollection.SetValue(keyRedirectURL, aProject.RedirectURL, aBuffers);
        }

    }

    /// <summary>
    /// Holds only an event name; this class has RegisterFields but no Serialize.
    /// </summary>
    public class FrontendClient : TWDSimpleObject
    {

        public string eventName;
        /// <summary>
        /// Same value as FrontendProject.keySource; the two classes register into collections of
        /// different element types.
        /// </summary>
        public const uint keyEventName = 162;

        public static void RegisterFields(TWDSimpleCollection<FrontendClient> aCollection)
        {
            // Same pattern as FrontendProject: ignore a null object, store and return true only on
            // a changed value, with no callback.
            aCollection.RegisterField(keyEventName, (FrontendClient aObj, string aValue) => { if (aObj != null && (aObj.eventName != aValue)) { aObj.eventName = aValue; return true; } else return false; });
        }
    }
}
