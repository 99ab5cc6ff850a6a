/*
 * Holds the shared state and behaviour of a hub node in a tree view. That state is the hub URI,
 * the selected bin, bin group and time limit, and the filter mode for running instances. The
 * constructor calls Setup, which reads a semicolon-separated config string through DecodeHubConfig
 * and applies it with SetOptions. HubConfig writes the same state back out in that format.
 * DefaultHubSetup builds the bin selection, setups, tools and instances child nodes, and their
 * callbacks write back into the shared fields before queueing RefreshFilteredInstances on the
 * dispatcher. Static helpers read setup parameters from a bin, let the user edit them in a dialog
 * and store them back in the bin.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using DotSpatial.Projections;
using Newtonsoft.Json;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using SELLEVEX;

namespace mccontrol {
    public abstract class TreeNodeHub : TreeNodeBase {

        protected const int MAX_BIN_LOG_ENTRIES = 1000;

        protected bool fConnected;
        protected BinSelectionNode fBinSelectionNode;

        protected TreeNodeBase fSetupsNode;
        protected TreeNodeBase fToolsNode;
        protected TreeNodeAllInstances fInstancesNode;

        /// <summary>
        /// Used to queue RefreshFilteredInstances asynchronously through BeginInvoke instead of
        /// running it inside a child node's change callback.
        /// </summary>
        protected readonly Dispatcher fDispatcher;

        private bool fFoundByLocator;
        protected bool fTimeLimited;

        protected string fSelectedBin = "";
        protected string fSelectedBinGroup = "";
        protected int fSelectedFilterMode;

        public const int FILTER_NONE = 0;
        public const int FILTER_GROUP = 1;
        public const int FILTER_BIN = 2;
        /// <summary>
        /// Indexed by the FILTER_NONE, FILTER_GROUP and FILTER_BIN values, so the order of these
        /// arrays must match those constants; both arrays are handed to the instances node in
        /// DefaultHubSetup.
        /// </summary>
        public readonly bool[] FILTER_MODES = new bool[] { false, false, false };
        public readonly string[] FILTER_NAMES = new string[] { "None", "Group", "Bin" };

        protected readonly Dictionary<string, bool> fEnabledBinLogging = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by instance ID and locked in ShowLog, so each instance keeps a single LogInstance
        /// and at most one log window across repeated calls.
        /// </summary>
        protected readonly Dictionary<Guid, LogInstance> fInstanceLogEntries = new Dictionary<Guid, LogInstance>();

        protected LogGUIHelper fCoreLogGUIHelper;
        /// <summary>
        /// Set by LinkCoreLog and cleared by UnlinkCoreLog, so it is null whenever no core log list
        /// is linked.
        /// </summary>
        protected Action<LogGUIHelper, Guid, string, string, uint> fShowLogLine;

        public TreeNodeHub(string aHubURI, Dispatcher aDispatcher, string aHubConfig, bool aDefaultTimeLimited, ObservableCollection<TreeNodeBase> aParentsChildren, int aMenuItems, bool aFoundByLocator, bool aConnected)
            : base(aParentsChildren, aMenuItems) {

            this.fDispatcher = aDispatcher;
            this.fFoundByLocator = aFoundByLocator;

            // Setup is virtual and is called from this constructor, so an override runs after the
            // derived class's field initializers but before its constructor body.
            this.Setup(aHubURI, aHubConfig, aDefaultTimeLimited, aConnected);
        }

        /// <summary>
        /// Derived types override this to change how the URI and config are applied. Note that the
        /// connected flag in the config string is not used here; only aConnected decides whether to
        /// connect.
        /// </summary>
        protected virtual void Setup(string aHubURI, string aHubConfig, bool aDefaultTimeLimited, bool aConnected) {
            fMinChildCountToShow = -1;
            if (!string.IsNullOrEmpty(aHubURI)) {
                if (aHubURI.EndsWith('/')) {
                    aHubURI = aHubURI.TrimEnd('/');
                }
                Name = aHubURI;
                var decoded = DecodeHubConfig(aHubConfig);
                // Item4 is the time limit stored in the config and aDefaultTimeLimited is only the
                // fallback. For example, config "1;G;G_1;;2" gives a null Item4, so the default is
                // used.
                SetOptions(decoded.Item2, decoded.Item3, decoded.Item4, aDefaultTimeLimited, decoded.Item5);
                if (aConnected) {
                    Connected = true;
                }
            }
            else {
                Name = "";
                // Goes through the property, so a hub that is already disconnected does nothing
                // here.
                Connected = false;
            }
        }

        /// <summary>
        /// A null argument leaves its value unchanged, while an empty string clears it. Each value
        /// is also pushed to the matching child node, but only if DefaultHubSetup has already
        /// created that node.
        /// </summary>
        public void SetOptions(string aSelectedBinGroup, string aSelectedBin, bool? aTimeLimited, bool? aDefaultTimeLimited, int? aSelectedFilterMode) {
            if (aSelectedBinGroup != null) {
                fSelectedBinGroup = aSelectedBinGroup;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.SelectedBinGroup = fSelectedBinGroup;
                }
            }
            if (aSelectedBin != null) {
                fSelectedBin = aSelectedBin;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.SelectedBin = fSelectedBin;
                }
            }
            if (aTimeLimited != null) {
                fTimeLimited = (bool)aTimeLimited;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.TimeLimited = fTimeLimited;
                }
            }
            else if (aDefaultTimeLimited != null) {
                fTimeLimited = (bool)aDefaultTimeLimited;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.TimeLimited = fTimeLimited;
                }
            }
            if (aSelectedFilterMode != null) {
                fSelectedFilterMode = (int)aSelectedFilterMode;
                if (fInstancesNode != null) {
                    fInstancesNode.SelectedFilterMode = fSelectedFilterMode;
                }
            }
        }

        public string HubURI {
            get => fName;
        }

        public virtual string HubConfig {
            // Produces the five fields that DecodeHubConfig reads back: connected, bin group, bin,
            // time limit and filter mode. For example, a connected hub on bin "G_1" in group "G",
            // time-limited, with FILTER_BIN gives "1;G;G_1;1;2". A group or bin containing ';'
            // would shift the fields on decode.
            get => $"{(Connected ? 1 : 0)};{SelectedBinGroup ?? ""};{SelectedBin ?? ""};{(TimeLimited ? 1 : 0)};{SelectedFilterMode}";
        }

        public bool Connected {
            get => fConnected;
            // The override is called only when the value changes. The setter itself does not
            // assign fConnected. Disconnecting also clears all child nodes after
            // HandleDisconnect(false).
            set {
                if (fConnected != value) {
                    if (value) {
                        HandleConnect();
                    }
                    else {
                        HandleDisconnect(false);
                        Children.Clear();
                    }
                }
            }
        }

        public TreeNodeAllInstances InstancesNode {
            get => fInstancesNode;
        }

        public bool FoundByLocator {
            get => fFoundByLocator;
            set {
                fFoundByLocator = value;
                NotifyPropertyChanged("FoundByLocator");
            }
        }

        public string SelectedBin {
            get => fSelectedBin;
        }

        public string SelectedBinGroup {
            get => fSelectedBinGroup;
        }

        public bool TimeLimited {
            get => fTimeLimited;
        }

        public int SelectedFilterMode {
            get => fSelectedFilterMode;
        }

        protected abstract void HandleConnect();
        protected abstract void HandleDisconnect(bool aError);

        public virtual void EnabledLogOnBin(string aBin) {
        }

        public abstract void RefreshFilteredInstances();

        public virtual void RetrieveRemoteLog(TreeNodeInstance aTreeNode, Window aOwner) {
        }

        public virtual void ConnectCoreLog() {
        }

        public virtual void DisconnectCoreLog() {
        }

        /// <summary>
        /// Unlike SetOptions, empty strings in the merged config do not overwrite the current group
        /// or bin. Only a "0" or "1" time limit and a numeric filter mode are applied, and the
        /// connected flag is ignored.
        /// </summary>
        public virtual void HubConfigMerge(string aHubConfig) {
            var decoded = DecodeHubConfig(aHubConfig);
            if (!string.IsNullOrEmpty(decoded.Item2)) {
                fSelectedBinGroup = decoded.Item2;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.SelectedBinGroup = fSelectedBinGroup;
                }
            }
            if (!string.IsNullOrEmpty(decoded.Item3)) {
                fSelectedBin = decoded.Item3;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.SelectedBin = fSelectedBin;
                }
            }
            if (decoded.Item4 != null) {
                fTimeLimited = (bool)decoded.Item4;
                if (fBinSelectionNode != null) {
                    fBinSelectionNode.TimeLimited = fTimeLimited;
                }
            }
            if (decoded.Item5 != null) {
                fSelectedFilterMode = (int)decoded.Item5;
                if (fInstancesNode != null) {
                    fInstancesNode.SelectedFilterMode = fSelectedFilterMode;
                }
            }
        }

        public abstract bool StartInstance(TreeNodeSetup aTreeNodeSetup, bool aShowParameters, double aStopAt, bool aEnableSchemaUpdates, Window aOwner);
        public abstract void StopInstance(TreeNodeInstance aTreeNodeInstance);
        public abstract void StopInstancesOnSetup(TreeNodeBase aTreeNode, Guid aSetupID);
        public abstract bool StopInstanceAfter(TreeNodeInstance aTreeNodeInstance, double aHoursToKeepRunning);
        public abstract void ClearStateEngine(TreeNodeInstance aTreeNodeInstance);

        /// <summary>
        /// In FILTER_GROUP mode the bin's group is compared without regard to case. In FILTER_BIN
        /// mode the bin name is compared the same way. In both modes an empty selection shows every
        /// instance. Any other mode value, including FILTER_NONE, shows everything.
        /// </summary>
        protected bool InstanceVisible(string aBin) {
            switch (fSelectedFilterMode) {
                case FILTER_GROUP:
                    return string.IsNullOrEmpty(fSelectedBinGroup) || fSelectedBinGroup.Equals(BinSelectionNode.Bin2BinGroup(aBin), StringComparison.OrdinalIgnoreCase);
                case FILTER_BIN:
                    return string.IsNullOrEmpty(fSelectedBin) || fSelectedBin.Equals(aBin, StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Fields are positional and may be missing. For example, "1;G;G_1;0;2" decodes to (true,
        /// "G", "G_1", false, 2, null), while "" decodes to (null, "", null, null, null, null).
        /// aHubConfig must not be null because Split is called on it directly.
        /// </summary>
        protected static Tuple<bool?, string, string, bool?, int?, string> DecodeHubConfig(string aHubConfig) {
            var decoded = aHubConfig.Split(';');
            return new Tuple<bool?, string, string, bool?, int?, string>(DecodeHubConfigBool(decoded, 0), DecodeHubConfigString(decoded, 1), DecodeHubConfigString(decoded, 2), DecodeHubConfigBool(decoded, 3), DecodeHubConfigInt(decoded, 4), DecodeHubConfigString(decoded, 5));
        }

        protected static bool? DecodeHubConfigBool(string[] aHubConfig, int aIndex) {
            if (aHubConfig.Length > aIndex) {
                // Only the exact strings "0" and "1" are recognised, so "true", " 1" or an empty
                // field all give null, which callers treat as unchanged.
                return aHubConfig[aIndex] switch {
                    "0" => false,
                    "1" => true,
                    _ => null,
                };
            }
            return null;
        }

        protected static string DecodeHubConfigString(string[] aHubConfig, int aIndex) {
            if (aHubConfig.Length > aIndex) {
                return aHubConfig[aIndex];
            }
            return null;
        }

        /// <summary>
        /// A missing or non-numeric field such as "x" gives null rather than 0, so callers keep
        /// their current filter mode.
        /// </summary>
        protected static int? DecodeHubConfigInt(string[] aHubConfig, int aIndex) {
            var s = DecodeHubConfigString(aHubConfig, aIndex);
            if (s != null && int.TryParse(s, out int r)) {
                return r;
            }
            return null;
        }

        /// <summary>
        /// Replaces all child nodes. Each child starts from the current shared fields, and its
        /// callbacks write user changes back into those fields.
        /// </summary>
        protected void DefaultHubSetup() {
            Children.Clear();

            fBinSelectionNode = new BinSelectionNode(this, 0) {
                SelectedBinGroup = SelectedBinGroup,
                SelectedBin = SelectedBin,
                TimeLimited = TimeLimited,
            };
            // A null argument means that value did not change. The refresh is queued after the
            // fields are updated, so RefreshFilteredInstances sees the new selection.
            fBinSelectionNode.OnChange += (string aBinGroup, string aBin, bool? aTimeLimted) => {
                if (aBinGroup != null) {
                    fSelectedBinGroup = aBinGroup;
                }
                if (aBin != null) {
                    fSelectedBin = aBin;
                }
                if (aTimeLimted != null) {
                    fTimeLimited = (bool)aTimeLimted;
                }
                fDispatcher.BeginInvoke(() => {
                    RefreshFilteredInstances();
                });
            };

            fSetupsNode = new TreeNodeSetups(this, 83) { Name = "Setups", FontStyle = FontStyles.Italic, SortingEnabled = true, };
            fToolsNode = new TreeNodeTools(this, 17) { Name = "Tools", FontStyle = FontStyles.Italic, SortingEnabled = true, };
            fInstancesNode = new TreeNodeAllInstances(this, 17) {
                Name = "Running modules on selected bin, filter:",
                FilterModes = FILTER_MODES, FilterNames = FILTER_NAMES, SelectedFilterMode = fSelectedFilterMode,
                FontStyle = FontStyles.Italic, SortingEnabled = true,
                OnSelectedFilterMode = (int aSelectedFilterMode) => {
                    fSelectedFilterMode = aSelectedFilterMode;
                    fDispatcher.BeginInvoke(() => {
                        RefreshFilteredInstances();
                    });
                }
            };
        }

        /// <summary>
        /// Works as a toggle. The first call creates and shows the log window. A later call closes
        /// the window if it is visible and not minimised or maximised; otherwise it restores and
        /// activates it.
        /// </summary>
        public void ShowLog(TreeNodeInstance aTreeNode, Window aOwner) {
            LogInstance log;

            // Only the dictionary lookup and insert are inside the lock; the window is created and
            // used outside it.
            lock(fInstanceLogEntries) {
                if(!fInstanceLogEntries.TryGetValue(aTreeNode.ID, out log)) {
                    log = new LogInstance() {
                        ID = aTreeNode.ID,
                    };
                    
                    fInstanceLogEntries[aTreeNode.ID] = log;
                }
            }
            
            if (log.Window == null) {
                log.Window = new ModelConsoleLogWindow() {
                    Owner = aOwner,
                    LogInstance = log,
                    Title = $"Model console log - {aTreeNode.Name} - {aTreeNode.Node} - {aTreeNode.Bin}",
                };
                log.Window.Show();
                // The window subscribes to OnUpdate only after it has been shown.
                log.OnUpdate += log.Window.AddLogEntryViaDispatcher;
                log.Window.Refresh();
            }
            else {
                if (log.Window.WindowState == WindowState.Normal && log.Window.IsVisible == true) {
                    log.Window.Close();
                    return;
                }
                log.Window.WindowState = WindowState.Normal;
                log.Window.BringIntoView();
                log.Window.Activate();
            }
        }

        /// <summary>
        /// Re-runs the connect logic to reload a connected hub, and does nothing when disconnected.
        /// </summary>
        public void Refresh() {
            if (Connected) {
                HandleConnect();
            }
        }

        /// <summary>
        /// When a helper already exists it is only cleared, so a new aLogList passed on a later
        /// call is ignored.
        /// </summary>
        public void LinkCoreLog(ListBox aLogList, Action<LogGUIHelper, Guid, string, string, uint> aShowLogLine) {
            fShowLogLine = aShowLogLine;
            if(fCoreLogGUIHelper == null) {
                fCoreLogGUIHelper = new LogGUIHelper(aLogList, 200);
            }
            else {
                fCoreLogGUIHelper.Clear();
            }
        }

        public void UnlinkCoreLog() {
            fShowLogLine = null;
            fCoreLogGUIHelper?.Clear();
            fCoreLogGUIHelper = null;
        }

        /// <summary>
        /// Builds the final parameter list in two layers. Values stored in the bin come first, and
        /// model-defined parameters are added only for names not already stored. Selection
        /// directives from the model are then applied to every parameter with a matching name.
        /// Returns false only if the user cancels the editor. With no parameters at all it returns
        /// true without showing a dialog.
        /// </summary>
        public static bool ConfirmParameters(TreeNodeSetup aSetupTreeNode, TConnection aConnection, string aBinName, Window aOwner) {
            string setupParametersName = string.IsNullOrEmpty(aSetupTreeNode.ParametersName) ? aSetupTreeNode.Name : aSetupTreeNode.ParametersName;
            // A config without a "parameters" entry gives an empty list; a config that is not
            // valid JSON makes JObject.Parse throw.
            List<JToken> modelDefinedParameters = JObject.Parse(aSetupTreeNode.Config)["parameters"]?.Children().ToList() ?? new List<JToken>();
            List<Parameter> parameters = new List<Parameter>();

            var data = new TWDData(aConnection, "data");
            try {
                // The data connection is opened before any work and is cleaned up in the finally
                // block on every return or exception.
                var bin = data.GetBin(aBinName, true);
                RequestParameters(setupParametersName, parameters, bin);
                foreach (var modelDefinedParameterJToken in modelDefinedParameters) {
                    var modelDefinedParamter = modelDefinedParameterJToken.ToObject<Parameter>(Parameter.Serializer());
                    // The model definition is copied into a new Parameter, so a stored value with
                    // the same name is never replaced by the model's default.
                    if (!parameters.Any(p => p.Name == modelDefinedParamter.Name)) {
                        var parameter = new Parameter();
                        modelDefinedParamter.CopyTo(parameter);
                        parameters.Add(parameter);
                    }
                    foreach (var parameter in parameters) {
                        if (parameter.Name == modelDefinedParamter.Name) {
                            foreach (var s in modelDefinedParamter.Selection) {
                                // A bracketed entry is a directive rather than a choice. Trim
                                // strips all surrounding brackets and the rest is split on '|'.
                                // For example, "[clear]" gives one part, while "[base|T|X]" gives
                                // three: the source bin, the table name and a column expression.
                                if (s.StartsWith('[') && s.EndsWith(']')) {
                                    var v = s.Trim(new char[] { '[', ']' }).Split('|');
                                    switch (v.Length) {
                                        case 1:
                                            // Because entries are handled in order, "[clear]"
                                            // followed by "A" leaves only "A" in the selection.
                                            if (v[0] == "clear") {
                                                parameter.Selection.Clear();
                                            }
                                            break;
                                        case 3:
                                            // "base" reads the table from the bin named by the
                                            // bin's group, and any other first part uses the
                                            // selected bin.
                                            var dataTable = new TWDDataTable(v[0] == "base" ? data.GetBin(BinSelectionNode.Bin2BinGroup(aBinName), true) : bin, v[1], 81920, 409600, true, false, false, null, null, true);
                                            // The expression is evaluated by a computed
                                            // DataColumn, so v[2] must follow System.Data
                                            // expression syntax. An expression containing '|'
                                            // splits into more than three parts and is skipped by
                                            // the default case.
                                            var col = new System.Data.DataColumn("result") { Expression = v[2] };
                                            dataTable.Columns.Add(col);
                                            foreach (var r in dataTable.Rows) {
                                                if (r is System.Data.DataRow dataRow) {
                                                    var newValue = dataRow[col].ToString();
                                                    // Empty results and duplicates are skipped, so each
                                                    // distinct value is added once.
                                                    if (newValue.Length > 0 && !parameter.Selection.Contains(newValue)) {
                                                        parameter.Selection.Add(newValue);
                                                    }
                                                }
                                            }
                                            // A value is filled in only when it is null or an
                                            // empty string; an existing choice is kept even if it
                                            // is not in the new selection.
                                            if (parameter.Selection.Count > 0) {
                                                if (parameter.Value == null) {
                                                    parameter.Value = parameter.Selection[0];
                                                }
                                                else if (parameter.Value is string s1 && s1.Length == 0) {
                                                    parameter.Value = parameter.Selection[0];
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else if (!parameter.Selection.Contains(s)) {
                                    parameter.Selection.Add(s);
                                }
                            }
                        }
                    }
                }
                if (parameters.Count > 0) {
                    var parameterEditorWindow = new SELLEVEX.ParameterEditorWindow() {
                        Owner = aOwner,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        TypeEditing = false,
                        OnError = SELLEVEX.MessageBoxes.ShowMessageBoxError,
                    };
                    foreach (var parameter in parameters) {
                        parameterEditorWindow.Parameters.Add(parameter);
                    }
                    // Only a confirmed dialog saves, and it saves the whole edited list back under
                    // the same name that was read.
                    if (parameterEditorWindow.ShowDialog() == true) {
                        foreach (var parameter in parameterEditorWindow.Parameters) {
                            parameter.Value = parameter.Value;
                        }
                        SaveParameters(setupParametersName, parameterEditorWindow.Parameters, bin);
                        return true;
                    }
                    else {
                        return false;
                    }
                }
                return true;
            }
            finally {
                data.Cleanup(false);
            }
        }

        /// <summary>
        /// Returns the edited tool parameters as compact JSON, or "" if the dialog is cancelled.
        /// The dialog is shown even when the config defines no tool parameters.
        /// </summary>
        public static string ConfirmToolParameters(TreeNodeSetup aSetupTreeNode, Window aOwner) {
            var parametersName = string.IsNullOrEmpty(aSetupTreeNode.ParametersName) ? aSetupTreeNode.Name : aSetupTreeNode.ParametersName;
            JObject modelToolParameters = JObject.Parse(aSetupTreeNode.Config);
            // A missing "ToolParameters" key gives an empty array, while a value that is not an
            // array makes the cast throw.
            var parameters = new MCParameters(modelToolParameters.ContainsKey("ToolParameters") ? (JArray)modelToolParameters["ToolParameters"] : new JArray(), false);
            var parameterEditorWindow = new ParameterEditorWindowV2() {
                Owner = aOwner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                TypeEditing = false,
                OnError = SELLEVEX.MessageBoxes.ShowMessageBoxError,
            };
            foreach (var parameter in parameters.Parameters.Values) {
                parameterEditorWindow.Parameters.Add(parameter);
            }
            if (parameterEditorWindow.ShowDialog() == true) {
                return new MCParameters(parameterEditorWindow.Parameters).JSON.ToString(Newtonsoft.Json.Formatting.None);
            }
            else {
                return "";
            }
        }

        /// <summary>
        /// Reads the JSON stored for aModelInstanceName in the bin's "parameters" key-value set and
        /// appends its items to aParameters. An absent or empty entry adds nothing.
        /// </summary>
        public static void RequestParameters(string aModelInstanceName, List<Parameter> aParameters, TWDBin aWDBin) {
            var modelsWithParameters = aWDBin.GetKeyValueSet("parameters");
            var instanceParametersString = modelsWithParameters.GetValue(aModelInstanceName, "");
            if (instanceParametersString != "") {
                var instanceParameters = JsonConvert.DeserializeObject<ICollection<Parameter>>(instanceParametersString, Parameter.SerializationSettings());
                foreach (var parameter in instanceParameters) {
                    aParameters.Add(parameter);
                }
            }
        }

        /// <summary>
        /// Replaces the entire stored entry with the serialized list, using the same serializer
        /// settings that RequestParameters reads with.
        /// </summary>
        private static void SaveParameters(string aModelInstanceName, ICollection<Parameter> aParameters, TWDBin aWDBin) {
            var modelsWithParameters = aWDBin.GetKeyValueSet("parameters");
            var instanceParametersString = JsonConvert.SerializeObject(aParameters, Newtonsoft.Json.Formatting.None, Parameter.SerializationSettings());
            modelsWithParameters.SetValue(aModelInstanceName, instanceParametersString);
        }
    }
}
