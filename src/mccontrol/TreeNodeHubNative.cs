using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using Newtonsoft.Json;

using mccontrol;
using System.Linq;
using System.Windows.Media.Animation;

namespace mccontrol
{
	// TreeNodeHubNative -----------------------------------------------------------------------------------
	public class TreeNodeHubNative : TreeNodeHub
	{
		public SELLEVEX.TConnection Connection;
		public SELLEVEX.MCControl MCControl;
		public SELLEVEX.TWDData WDBins;

		// LogEvent
		protected SELLEVEX.TEventEntry fCoreLogEvent;

		// TreeNodeHubNative
		public TreeNodeHubNative(string aHubURI, Dispatcher aDispatcher, string aHubConfig, bool aDefaultTimeLimited, ObservableCollection<TreeNodeBase> aParentsChildren, int aMenuItems, bool aFoundByLocator, bool aConnected) : base(aHubURI, aDispatcher, aHubConfig, aDefaultTimeLimited, aParentsChildren, aMenuItems, aFoundByLocator, aConnected)
		{
		}

		// HandleConnect
		protected override void HandleConnect()
		{
			// Fiddle with connection
			Connection?.Disconnect();
			Connection = SELLEVEX.MCService.ConnectToIMBOnURI(new Uri(fName), mccontrol.Properties.Settings.Default.ModelName, SELLEVEX.V.VERSION, "world", "", false);
			if (Connection != null)
			{
				// Open connection to service on URI
				if (Connection.Connect(true, 0))
				{
					fConnected = true;
					NotifyPropertyChanged("Connected");

					// Set color
					FontWeight = FontWeights.Bold;
					FontColor = SELLEVEX.SolidColorBrushes.SCB_Black;

					// Create an MC object for fiddling with setups and instances
					MCControl = new SELLEVEX.MCControl(Connection, false, true);

					WDBins = new SELLEVEX.TWDData(Connection, "data");

					// Clear list of bins with console logging - reset in DefaultHubSetup
					fEnabledBinLogging.Clear();

					// Call default setup
					DefaultHubSetup();

					// Set up setups event
					MCControl.OnSetup += (SELLEVEX.MCControl aMCControl, Guid aID, SELLEVEX.MCSetup aSetup, bool aChanged) =>
					{
						// Setup events are raised off the UI thread, so tree changes are
						// marshalled to the dispatcher; BeginInvoke keeps the event thread from
						// blocking on the UI.
						_ = fDispatcher.BeginInvoke(() =>
						{
							// Changed?
							if ((aSetup != null) & aChanged)
							{
								// Look for a tools group or a setup group and add it if not found
								TreeNodeBase lSetupGroupChild = ((aSetup.Flags & 1024) == 0) ? fSetupsNode.GetOrAddChildNode<TreeNodeSetupCombined>(aSetup.Name, (int)TreeNodeImageList.SetupsGroup) :
									fToolsNode.GetOrAddChildNode<TreeNodeSetupCombined>(aSetup.Name, (int)TreeNodeImageList.SetupsGroup);

								// Find setup in list
								TreeNodeBase lFound = lSetupGroupChild.FindChild(aID);
								// Flag bit 1024 chose the tools group or the setups group above,
								// so the setup is looked up only under that group node.
								if (lFound == null)
								{
									fSetupsNode.IsExpanded = true;
									_ = new TreeNodeSetup(aID, aSetup, aMCControl, lSetupGroupChild, (int)TreeNodeImageList.Setup);
								}
								else
								{
									if (lFound is TreeNodeSetup lSetup)
									{
										lSetup.Update(aSetup, aMCControl);
									}
								}
							}
							else
							{
								// Remove from list
								_ = fSetupsNode.RemoveChild(aID, true);
								// Removal is tried on both the setups and the tools nodes because
								// a removed setup carries no flags to tell which group held it.
								_ = fToolsNode.RemoveChild(aID, true);
							}
						});
					};

					// Set up instance event
					MCControl.OnInstance += (SELLEVEX.MCControl aMCControl, Guid aID, SELLEVEX.MCInstance aInstance, bool aChanged) =>
					{
						_ = fDispatcher.BeginInvoke(() =>
						{
							// Changed
							if ((aInstance != null) & aChanged)
							{
								// Instances on bins hidden by the current filter get no tree node,
								// but logging on their bin is still enabled below so their errors
								// are kept.
								if (InstanceVisible(aInstance.Bin))
								{
									// Find instance in list
									TreeNodeBase lFound = fInstancesNode.FindChild(aID, true);
									if (lFound == null)
									{
										fInstancesNode.IsExpanded = true;
										_ = new TreeNodeInstance(aID, aInstance, aMCControl, fInstancesNode, (int)TreeNodeImageList.Instance);
									}
									else
									{
										if (lFound is TreeNodeInstance lInstance)
										{
											lInstance.Update(aInstance, aMCControl);
										}
									}
								}

								// Possibly turn on logging on bin - of course we might already have done this
								EnabledLogOnBin(aInstance.Bin);
							}
							else
							{
								// If instance did not generate errors (i.e. exit via error)
								if (!fInstanceLogEntries.TryGetValue(aID, out LogInstance lLogInstance) || !lLogInstance.ContainsErrors)
								{
									// An instance whose log holds errors keeps its node after it
									// ends, so the operator can still see the failed run and open
									// its log.
									_ = fInstancesNode.RemoveChild(aID, true);
								}
							}
						});
					};

					// Inquire current state
					MCControl.Inquire(15);

					// Set up bin event
					WDBins.OnBinState += (string aBinName, bool? aLoaded) =>
					{
						// Bin events arrive off the UI thread; tree nodes are only touched through
						// the dispatcher so the bound collections change on the UI thread.
						_ = fDispatcher.BeginInvoke(() =>
						{
							// 0 and 1 both keep the bin in the selection list, since only its
							// loaded state differs; -1 removes it. Any other value is ignored.
							switch (aLoaded == null ? -1 : aLoaded.Value ? 1 : 0)
							{
								case 0:
								case 1:
									// Unloaded or loaded
									// (in lower case, as BinStates gives the bins at connect: one bin, one node)
									fBinSelectionNode.AddBin(aBinName.ToLower());
									break;
								case -1:
									// Deleted
									fBinSelectionNode.RemoveBin(aBinName.ToLower());
									break;
							}
						});
					};

					// Bins already known at connect time raise no OnBinState event, so they are added
					// here directly under the collection lock.
					lock (WDBins.BinStates)
					{
						// Go through the list of bins as before
						foreach (KeyValuePair<string, bool> lPair in WDBins.BinStates)
						{
							// State == loaded (probably)
							fBinSelectionNode.AddBin(lPair.Key);
						}
					}

					// The core log subscription needs a live Connection, so it is made only after
					// a successful connect.
					ConnectCoreLog();

					IsExpanded = true;
				}
				else
				{
					FontWeight = FontWeights.Normal;
					FontColor = SELLEVEX.SolidColorBrushes.SCB_Red;
				}

				// Call all this on UI thread - avoid race conditions with Disconnect() in App.xaml on either disconnect or recover when we crash
				Connection.OnDisconnect += (SELLEVEX.TConnection aConnection) =>
				{
					_ = fDispatcher.BeginInvoke(() =>
					{
						// Disconnected with timeout
						HandleDisconnect(true);
					});

					// Signal it's handled
					return true;
				};

				// A recover rebuilds the whole connection through HandleConnect, which disconnects
				// the old one first and attaches fresh handlers.
				Connection.OnRecover += (SELLEVEX.TConnection aConnection, bool aQuick) =>
				{
					_ = fDispatcher.BeginInvoke(() =>
					{
						// Recover failed or quick
						_ = SELLEVEX.MCService.TestSchemaService(Connection, 10, true);
						_ = SELLEVEX.MCService.TestStoreService(Connection, 10, true);

						// Assume disconnected
						HandleConnect();
					});

					// NOTE: When THIS returns - we want to stop IMB.TConnection.DoRecover from acting further ...
					return true;
				};
			}
		}

		// HandleDisconnect
		protected override void HandleDisconnect(bool aError)
		{
			// Set visual state
			FontWeight = FontWeights.UltraLight;
			FontColor = aError ? SELLEVEX.SolidColorBrushes.SCB_Red : SELLEVEX.SolidColorBrushes.SCB_Black;

			// MCControl and WDBins are dropped so callers can test MCControl for null to see
			// whether a hub session exists.
			MCControl = null;
			WDBins = null;

			DisconnectCoreLog();
			Connection?.Disconnect();
			// The core log is unsubscribed before the connection goes, while its event entry can
			// still send the unsubscribe.
			Connection = null;           //Also used to determine private state in RCConnect properly
			fConnected = false;
			NotifyPropertyChanged("Connected");

		}

		public override void RefreshFilteredInstances()
		{
			// The instance tree is rebuilt from scratch: every known instance is replayed through
			// OnInstance, which applies the bin filter again.
			fInstancesNode.Children.Clear();

			if (MCControl is not null)
			{
				// NOTE: not calling helpers - because they also alter the lists
				lock (MCControl.Instances.Objects)
				{
					foreach (KeyValuePair<Guid, SELLEVEX.MCInstance> lPair in MCControl.Instances.Objects)
					{
						MCControl.OnInstance?.Invoke(MCControl, lPair.Key, lPair.Value, true);
					}
				}
			}
		}

		public override bool StartInstance(TreeNodeSetup aTreeNodeSetup, bool aShowParameters, double aStopAt, bool aEnableSchemaUpdates, Window aOwner)
		{
			SELLEVEX.MCSetup lSetup;

			// Setups are also changed by hub events on other threads, so the lookup runs under the
			// collection's lock.
			lock (MCControl.Setups.Objects)
			{
				if (!MCControl.Setups.Objects.TryGetValue(aTreeNodeSetup.ID, out lSetup))
				{
					lSetup = null;
				}
			}

			if (lSetup != null)
			{
				// depends whether it is a model or a tool					
				if (aTreeNodeSetup.FindParent<TreeNodeSetups>() != null)
				{
					// A model is started without asking when parameters are not to be shown; if
					// the dialog is cancelled, nothing starts and false is returned.
					if (aShowParameters == false ||
						TreeNodeHub.ConfirmParameters(aTreeNodeSetup, Connection, SelectedBin, aOwner))
					{
						// Possibly turn on logging on bin
						SELLEVEX.TWDData lData = new(Connection, "data");
						SELLEVEX.TWDBin lBin = lData.GetBin(SelectedBin);

						EnabledLogOnBin(SelectedBin);

						List<string> lMCSuffixes = GetParameterMCSuffixes(lSetup.ParametersName, lBin);

						// With no MCSuffixes one instance starts without a suffix; otherwise one
						// instance starts per suffix, for example two suffixes give two instances,
						// each with its own ID and bin log line. A null list skips the first
						// branch and reaches the foreach.
						if (lMCSuffixes?.Count == 0)
						{
							Guid lInstanceID = Guid.NewGuid();
							Tuple<Guid, SELLEVEX.MCInstance> lNewInstance = MCControl.StartInstance(aTreeNodeSetup.ID, lSetup, aStopAt, SelectedBin, lInstanceID, -1, -1, -1, 0, -1, 0.0, aEnableSchemaUpdates, "", "", "");
							// The new instance is pushed through OnInstance at once so its tree
							// node shows before the hub reports it.
							MCControl.OnInstance?.Invoke(MCControl, lNewInstance.Item1, lNewInstance.Item2, true);

							lBin.AddToBinLog("MCC", SELLEVEX.Log.UserName, $"Model start: {lSetup.Name} ({lSetup.Version})", SELLEVEX.LogLevel.llNormal);
						}
						else
						{
							foreach (string lMCSuffix in lMCSuffixes)
							{
								Guid lInstanceID = Guid.NewGuid();
								Tuple<Guid, SELLEVEX.MCInstance> lNewInstance = MCControl.StartInstance(aTreeNodeSetup.ID, lSetup, aStopAt, SelectedBin, lInstanceID, -1, -1, -1, 0, -1, 0.0, aEnableSchemaUpdates, "", lMCSuffix, "");
								MCControl.OnInstance?.Invoke(MCControl, lNewInstance.Item1, lNewInstance.Item2, true);

								lBin.AddToBinLog("MCC", SELLEVEX.Log.UserName, $"Model start: {lSetup.Name}.{lMCSuffix} ({lSetup.Version})", SELLEVEX.LogLevel.llNormal);
							}
						}

						lData.Cleanup();
						return true;
					}

					return false;
				}
				else
				{
					// TOOL
					// confirm tool run parameters or create a default
					string lToolRunParameterString = TreeNodeHub.ConfirmToolParameters(aTreeNodeSetup, aOwner);
					// An empty or null tool parameter string means the dialog was cancelled, so no
					// tool run is started.
					if (!string.IsNullOrEmpty(lToolRunParameterString))
					{
						// Possibly turn on logging on bin
						EnabledLogOnBin(SelectedBin);

						Guid lInstanceID = Guid.NewGuid();
						Tuple<Guid, SELLEVEX.MCInstance> lNewInstance = MCControl.StartInstance(aTreeNodeSetup.ID, lSetup, aStopAt, SelectedBin, lInstanceID, -1, -1, -1, 0, -1, 0.0, aEnableSchemaUpdates, lToolRunParameterString, "", "");
						MCControl.OnInstance?.Invoke(MCControl, lNewInstance.Item1, lNewInstance.Item2, true);

						// Write tool start to bin log
						SELLEVEX.TWDData lData = new(Connection, "data");
						lData.GetBin(SelectedBin).AddToBinLog("MCC", SELLEVEX.Log.UserName, $"Tool start: {lSetup.Name} ({lSetup.Version})", SELLEVEX.LogLevel.llNormal);

						lData.Cleanup();
						return true;
					}
					else
					{
						// User pressed cancel
						return false;
					}
				}
			}
			else
			{
				SELLEVEX.MessageBoxes.ShowMessageBoxError("Could not find setup in collection to start instance for", "Error starting instance");
			}
			return false;
		}

		// StopInstance
		public override void StopInstance(TreeNodeInstance aTreeNodeInstance)
		{
			lock (MCControl.Instances.Objects)
			{
				if (MCControl.Instances.Objects.TryGetValue(aTreeNodeInstance.ID, out SELLEVEX.MCInstance lInstance))
				{
					MCControl.StopInstance(aTreeNodeInstance.ID, lInstance, false);
					foreach (TreeNodeBase lTreeNodeBase in InstancesNode.FindChildren(aTreeNodeInstance.ID, true))
					{
						if (lTreeNodeBase is TreeNodeInstance lTreeNodeInstance)
						{
							lTreeNodeInstance.Update(lInstance, MCControl);
						}
					}

					// Get setup name - out of the MCSetup object
					SELLEVEX.MCSetup lSetup = null;
					lock (MCControl.Setups.Objects)
					{
						if (MCControl.Setups.Objects.TryGetValue(lInstance.SetupID, out lSetup))
						{
							// Only name and version are copied to a new object, so the dispatched
							// bin log write below does not read the shared setup after the lock is
							// released.
							lSetup = new SELLEVEX.MCSetup
							{
								Name = lSetup.Name,
								Version = lSetup.Version
							};
						}
					}

					// Write a bin log on any kind of stop ...
					_ = fDispatcher.BeginInvoke(() =>
					{
						SELLEVEX.TWDData lData = new(Connection, "data");
						SELLEVEX.TWDBin lBin = lData.GetBin(lInstance.Bin);
						lBin.AddToBinLog("MCC", SELLEVEX.Log.UserName, $"Model stop: {lSetup?.Name}", SELLEVEX.LogLevel.llNormal);

						lData.Cleanup();

					});
				}
				else
				{
					// "This" is the treenode instance that was the hook to start all this - i.e. the row in the monitor tree - remove it
					foreach (TreeNodeBase lTreeNodeBase in InstancesNode.FindChildren(aTreeNodeInstance.ID, true))
					{
						if (lTreeNodeBase is TreeNodeInstance lTreeNodeInstance)
						{
							_ = lTreeNodeInstance.Parent.Children.Remove(lTreeNodeBase);
						}
					}
				}
			}
		}

		// StopInstancesOnSetup
		public override void StopInstancesOnSetup(TreeNodeBase aTreeNode, Guid aSetupID)
		{
			// Have to model the changes to be made - on the hub itself (or at least an MCControl copy into which we've already inquired)
			lock (MCControl.Instances.Objects)
			{
				// Get instances for this setup and stop them
				foreach (KeyValuePair<Guid, SELLEVEX.MCInstance> lPair in MCControl.Instances.Objects)
				{
					if (lPair.Value.SetupID == aSetupID)
					{
						MCControl.StopInstance(lPair.Key, lPair.Value, false);
						foreach (TreeNodeBase lTreeNodeBase in InstancesNode.FindChildren(lPair.Key, true))
						{
							if (lTreeNodeBase is TreeNodeInstance lTreeNodeInstance)
							{
								lTreeNodeInstance.Update(lPair.Value, MCControl);
							}
						}
					}
				}
			}
		}

		// StopInstanceAfter
		public override bool StopInstanceAfter(TreeNodeInstance aTreeNodeInstance, double aHoursToKeepRunning)
		{
			lock (MCControl.Instances.Objects)
			{
				if (MCControl.Instances.Objects.TryGetValue(aTreeNodeInstance.ID, out SELLEVEX.MCInstance lInstance))
				{
					// Calculate the OA date to stop at (or nil) and set it on the instance - must use datetime for any db io
					double lNewStopAt = (aHoursToKeepRunning > 0) ? DateTime.UtcNow.ToOADate() + (aHoursToKeepRunning / 24) : 0;
					_ = MCControl.Instances.SetValue(aTreeNodeInstance.ID, SELLEVEX.MCInstance.KeyStopAt, ref lInstance.StopAt, lNewStopAt, double.NaN);
					MCControl.Instances.Commit();

					MCControl.OnInstance?.Invoke(MCControl, aTreeNodeInstance.ID, lInstance, true);
					return true;
				}
			}
			return false;
		}

		// ClearStateEngine
		public override void ClearStateEngine(TreeNodeInstance aTreeNodeInstance)
		{
			lock (MCControl.Instances.Objects)
			{
				if (MCControl.Instances.Objects.TryGetValue(aTreeNodeInstance.ID, out SELLEVEX.MCInstance lInstance))
				{
					// find group and clear it
					// NOTE: State group may currently not exist!
					Tuple<Guid, SELLEVEX.MCGroup> lGroupData = MCControl.FindGroup(lInstance.Bin, lInstance.StateGroup);
					// FindGroup returns null when the state group is not found, and then there is
					// nothing to clear.
					if (lGroupData != null)
					{
						_ = MCControl.SetGroupState(lGroupData.Item1, 0);
					}
				}
			}
		}

		// Enable logging on the named bin - but first check it is not already on!
		// NOTE: Has to subscribe to event even if the service is down - just waits for it to come up
		public override void EnabledLogOnBin(string aBin)
		{
			try
			{
				// Bin names are keyed in lower case, so "Data" and "data" share one subscription
				// and a second event on the same bin does not subscribe twice.
				if (!string.IsNullOrEmpty(aBin) && !fEnabledBinLogging.ContainsKey(aBin.ToLower()))
				{
					// The bin is marked before subscribing, so a call that reaches here again
					// while this one is still running finds it already marked.
					fEnabledBinLogging[aBin.ToLower()] = true;  // NOTE this method is called when an event on a different bin arrives!!

					if (Connection != null)
					{
						// NOTE: TIMELIMIT set to zero, otherwise we retrieve a snapshot of the recent past and then subscribe - gives us duplicates when combining log and view ...
						Connection.EventEntry("Log." + aBin, false, true).Subscribe().OnLog += (SELLEVEX.TEventEntry aEventEntry, Guid aSource, string aName, string aLine, uint aLevel) =>
						{
							LogEntry lLogEntry = new()
							{
								Timestamp = DateTime.Now,
								Line = aLine,
								Level = aLevel
							};

							LogInstance lLogInstance;
							// Log lines arrive off the UI thread and the same dictionary is used
							// by RetrieveRemoteLog, so both use this lock.
							lock (fInstanceLogEntries)
							{
								if (!fInstanceLogEntries.TryGetValue(aSource, out lLogInstance))
								{
									lLogInstance = new LogInstance { ID = aSource };
									fInstanceLogEntries[aSource] = lLogInstance;
								}

								lLogInstance.Add(lLogEntry);
								// Each instance log is capped at MAX_BIN_LOG_ENTRIES lines so a
								// long run cannot grow it without bound.
								lLogInstance.Limit(MAX_BIN_LOG_ENTRIES);
							}

							// OnUpdate is called outside the lock so a window handler cannot hold
							// up other log threads.
							lLogInstance.OnUpdate?.Invoke(lLogEntry);

							// Instance level errors?
							if (lLogInstance.ContainsErrors)
							{
								if (fInstancesNode.FindChild(aSource, true) is TreeNodeInstance lNode)
								{
									lNode.Error = true;
								}
							}
						};
					}
				}
			}
			catch (Exception lException)
			{
				SELLEVEX.MessageBoxes.ShowMessageBoxError($"## Exception starting logging on bin {aBin}: {lException.Message}", "Exception starting logging on bin");
			}
		}

		public override void RetrieveRemoteLog(TreeNodeInstance aTreeNode, Window aOwner)
		{
			TreeNodeHubNative lModelRoot = aTreeNode.FindParent<TreeNodeHubNative>();
			if (lModelRoot != null)
			{
				// Show/Create log window
				LogInstance lLogInstance;
				lock (fInstanceLogEntries)
				{
					if (!fInstanceLogEntries.TryGetValue(aTreeNode.ID, out lLogInstance))
					{
						lLogInstance = new LogInstance { ID = aTreeNode.ID };
						fInstanceLogEntries[aTreeNode.ID] = lLogInstance;
					}
				}

				// Make dialog
				if (lLogInstance.Window == null)
				{
					lLogInstance.Window = new ModelConsoleLogWindow
					{
						Owner = aOwner,
						LogInstance = lLogInstance,
						Title = "Model console log - " + $"{aTreeNode.Name} - {aTreeNode.Node} - {aTreeNode.Bin}"
					};
					lLogInstance.Window.Show();
					// The window subscribes to updates after it is shown, so lines that arrive
					// later go through its dispatcher method; Refresh then draws the entries
					// already stored.
					lLogInstance.OnUpdate += lLogInstance.Window.AddLogEntryViaDispatcher;

					lLogInstance.Window.Refresh();
				}
				else
				{
					lLogInstance.Window.WindowState = WindowState.Normal;
					lLogInstance.Window.BringIntoView();
					lLogInstance.Window.Activate();
				}

				// Ask the service for its saved log entries - as "INI format" string
				List<string> lEntries = lModelRoot.Connection.EventEntry($"Clients.{aTreeNode.ID.ToString("N").ToUpper()}.Private").RequestString();
				if (lEntries != null)
				{
					// Display
					lLogInstance.Window.AddConsoleLine(DateTime.Now, "REMOTE LOG START", ModelConsoleLogWindow.ConsoleWarning);
					foreach (string lLine in lEntries)
					{
						lLogInstance.Window.AddConsoleLine(DateTime.Now, lLine, ModelConsoleLogWindow.ConsoleDefault);
					}
					lLogInstance.Window.AddConsoleLine(DateTime.Now, "REMOTE LOG END", ModelConsoleLogWindow.ConsoleWarning);
				}
				else
				{
					lLogInstance.Window.AddConsoleLine(DateTime.Now, "NO REMOTE LOG", ModelConsoleLogWindow.ConsoleError);
				}
			}
		}

		// LogEvent
		public override void ConnectCoreLog()
		{
			DisconnectCoreLog();
			// Any earlier core log subscription is dropped first, so a reconnect does not show
			// each line twice.
			fCoreLogEvent = Connection.EventEntry("Log", false, true).Subscribe();

			// Attach callback
			fCoreLogEvent.OnLog += (SELLEVEX.TEventEntry aEventEntry, Guid aSource, string aName, string aLine, uint aLevel) =>
			{
				fShowLogLine(fCoreLogGUIHelper, aSource, aName, aLine, aLevel);
			};
		}

		public override void DisconnectCoreLog()
		{
			fCoreLogEvent?.UnSubscribe();
			fCoreLogEvent?.ClearAllEventHandlers();
			fCoreLogEvent = null;
		}

		// GetParameterMCSuffixes
		// MCSuffixes are an alternative to MCControl - basically the string to use after each "MC" if present (helps naming of treenodes, store entries support true child containers, naming of xml files created, names of parameter strings etc.
		public static List<string> GetParameterMCSuffixes(string aModelParametersName, SELLEVEX.TWDBin aBin)
		{
			SELLEVEX.MCParameters lModelParameters = new(aBin, aModelParametersName, false);
			// A missing MCSuffixes key must yield an empty list for a model to start with no
			// suffix.
			return lModelParameters.GetArrayString("MCSuffixes").ToList();
		}
	}
}
