/*
 * Backs the store editor's tree node for one collection in a bin, and runs its menu actions. It
 * registers a schema event and a collection event on the hub connection. The MI* methods show
 * dialogs and then send requests or signals over those events or through the bin's event: copy,
 * split by dimension, remove, compact, truncate, import, export, reproject, geometry repair and
 * timestamp handling. MIOpen builds a DataSetCollection and starts LoadCollectionTask. That task
 * makes table columns from the schema read in MIOpen, and ProcessResponseData decodes the
 * key-tagged byte buffers into rows, both for the first inquire and for later events through
 * OnEvent. UpdateObject, RemoveObject and Truncate send local edits back in the same encoding.
 * Import and export run on a worker task behind a ProgressDialog and reach the UI again only
 * through fDispatcher.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DotSpatial.Data;
using DotSpatial.Projections;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Proj4Net.Core;
using SELLEVEX;
using SELLEVEX.usercontrols.dialogs;
using storeeditor.ViewerEditor;
using geometry = NetTopologySuite.Geometries.Geometry;
using point = NetTopologySuite.Geometries.Point;
using coordinate = NetTopologySuite.Geometries.Coordinate;
using lineString = NetTopologySuite.Geometries.LineString;
using polygon = NetTopologySuite.Geometries.Polygon;
using multiPoint = NetTopologySuite.Geometries.MultiPoint;
using multiLineString = NetTopologySuite.Geometries.MultiLineString;
using multiPolygon = NetTopologySuite.Geometries.MultiPolygon;

namespace storeeditor
{
	/// <summary>
	/// Node for a single collection. The code uses Header as the collection name, Bin as the owning
	/// bin node and Hub as the connection node, all taken from TreeNodeBase. Dataset is set only
	/// while the collection is opened in the editor.
	/// </summary>
	public class TreeNodeCollection : TreeNodeBase
	{
		/// <summary>
		/// Backing field of Loaded; only the Loaded setter changes it, so the unload side effect
		/// always runs.
		/// </summary>
		protected bool fLoaded;
		/// <summary>
		/// First dot-separated segment of the collection name: "roads.AM" gives "roads", and a name
		/// with no dot is kept whole. LoadCollectionTask compares it with "traf_odmatrix_3" to pick
		/// the decimal id columns.
		/// </summary>
		public string SchemaName;
		/// <summary>
		/// Event for the schema; it stays null when the hub is not a TreeNodeHubNative, and the
		/// methods that dereference it then fail.
		/// </summary>
		public TEventEntry SchemaEvent;
		/// <summary>
		/// Event for the collection's data, the channel for every copy request, edit signal and
		/// inquire in this class; null under the same condition as SchemaEvent.
		/// </summary>
		public TEventEntry CollectionEvent;

		/// <summary>
		/// Largest distance, in the geometry's own coordinate units, at which two part endpoints
		/// count as touching when road parts are merged.
		/// </summary>
		private const double MAX_PART_MERGE_DISTANCE = 0.1;

		public TreeNodeCollection(TreeNodeCollections aParent, Dispatcher aDispatcher, string aCollectionName) :
			base(aDispatcher, aCollectionName, aParent)
		{
			// Split on "." with index 0 never fails: a name without a dot is returned unchanged.
			SchemaName = aCollectionName.Split(".")[0];
			// Only a native hub exposes a Connection, so for other hubs both events stay null.
			if (Hub is TreeNodeHubNative hub)
			{
				// The schema event is named after the first segment of the collection name, so
				// "roads.AM" and "roads.PM" register the same schema event name.
				SchemaEvent = hub.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection("schema", SchemaName), create: true, register: true).RegisterEvent();
				// The data event name contains the bin header as well as the full collection name,
				// so equal collection names in different bins get separate events.
				CollectionEvent = hub.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection("data.bins." + Bin.Header, aCollectionName), create: true, register: true).RegisterEvent();
			}
		}

		/// <summary>
		/// The finalizer unregisters the events that the constructor registered. Events that were
		/// never created, because the hub is not native, are skipped.
		/// </summary>
		~TreeNodeCollection()
		{
			SchemaEvent?.UnRegisterEvent();
			CollectionEvent?.UnRegisterEvent();
		}

		/// <summary>
		/// Loaded switches the node font to italic while true; turning it off after it was on also
		/// removes the dataset from the hub.
		/// </summary>
		public bool Loaded
		{
			get => fLoaded;
			set
			{
				// Only the change from true to false unloads; setting false when already false, or
				// true at any time, does not touch the hub's datasets.
				if (fLoaded && !value)
					HandleUnload();
				fLoaded = value;
				FontStyle = fLoaded ? FontStyles.Italic : FontStyles.Normal;
			}
		}

		/// <summary>
		/// Removes the current Dataset from the hub's list; the Dataset property itself is left as
		/// it is.
		/// </summary>
		public void HandleUnload()
		{
			Hub.DataSets.Remove(Dataset);
		}
		
		/// <summary>
		/// Copies the collection inside its own bin under a name the user types; the store does the
		/// copy in answer to a copy request on this collection's event.
		/// </summary>
		public void MICopy()
		{
			OneQuestionDialog dialog = new OneQuestionDialog
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Title = $"Copy collection",
				DialogQuestion = $"How should the copy of the collection {Header} in bin {Bin!.Header} be named",
				DialogAnswer = Header
			};
			if (dialog.ShowDialog() == true)
			{
				// The comparison ignores case, so "Roads" typed for collection "roads" counts as a
				// copy to itself and is refused.
				if (!dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase))
				{
					// The bin is asked to open the collection before the copy request goes out on
					// its event; the reason returned by that open is not checked.
					OpenInStore();
					CollectionEvent.Request(TByteBuffer.BB_join(
						TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, dialog.DialogAnswer!)
						), out int reason);
					// A reason of 0 means the request succeeded; any other value is shown to the
					// user inside the message.
					if (reason != 0)
						MessageBoxes.ShowMessageBoxError($"Could not copy collection {Header} to {dialog.DialogAnswer} ({reason})", "Could not copy collection");
				}
				else
					MessageBoxes.ShowMessageBoxError($"Cannot copy collection to itself", "Cannot not copy collection");
			}
		}

		/// <summary>
		/// Copies the collection to any bin of any bin group, optionally under a new name, by
		/// sending a copy request whose target is "bin/collection".
		/// </summary>
		public void MICopyToOtherBin()
		{
			if (Hub is TreeNodeHubNative hubNative)
			{
				TwoQuestionDialogWithCombo dialog = new TwoQuestionDialogWithCombo
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					Title = $"Copy collection to other bin",
					DialogQuestion = $"Select the destination bin and specify how the copy of collection {Header} from bin {Bin!.Header} should be named",
					DialogAnswer = Header
				};
				// Offers every bin of the hub, sorted by group header and then by bin header; a
				// bin header that occurs in two groups is listed twice.
				foreach (var binGroup in hubNative.BinGroups.OrderBy(b => b.Header))
				{
					foreach (var bin in binGroup.Bins.OrderBy(b => b.Header))
					{
						dialog.ComboOptions.Add(bin.Header);
					}
				}
				// The current bin is preselected, so accepting the defaults without change ends in
				// the "copy to itself" error.
				var binOption = Bin.Header;
				dialog.SelectedComboOption = binOption;
				var migratingCollection = Header;
				
				if (dialog.ShowDialog() == true)
				{					
					// The name is compared ignoring case, the bin exactly: the same name to
					// another bin is allowed, and "Roads" to "roads" in the same bin is not.
					if (!dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase) || !dialog.SelectedComboOption.Equals(binOption))
					{						
						var selectedBinName = dialog.SelectedComboOption;
						var selectedColectionName = dialog.DialogAnswer;						
						OpenInStore();
						// The destination is encoded as "<bin>/<name>", for example "base/roads2";
						// the request goes to the source collection's event.
						CollectionEvent.Request(TByteBuffer.BB_join(
							TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, $"{selectedBinName}/{selectedColectionName}")
							), out int reason);
						if (reason != 0) {
							MessageBoxes.ShowMessageBoxError($"Could not copy collection {migratingCollection} to {selectedColectionName} in bin {selectedBinName} ({reason})", "Could not copy collection");							
						}
					}
					else
						MessageBoxes.ShowMessageBoxError($"Cannot copy collection to itself", "Cannot not copy collection");
				}
			}
		}

		/// <summary>
		/// Copies the collection, under its own name, to sibling bins of the same bin group that
		/// the user ticks, optionally removing an existing copy first.
		/// </summary>
		public void MICopyToMultipleBins()
		{
			if (Hub is TreeNodeHubNative hubNative)
			{
				var collectionName = Header;
				var dialog = new CopyCollectionToMultipleBinsWindow
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					Header = $"Copy collection {collectionName} from bin {Bin.Header} to the selected bins"
				};
				
				// Only bins of the current group are offered, without the current bin and without
				// bins whose header has no dot.
				foreach (var bin in Bin.BinGroup.Bins.OrderBy(b => b.Header))
				{
					if (bin != Bin && bin.Header.Contains('.'))
						dialog.Bins.Add(new BinSelected { IsChecked = false, Name = bin.Header });
				}

				if (dialog.ShowDialog() == true)
				{
					OpenInStore();
					int copyCount = 0, errorCount = 0;
                    // One TWDData on the hub connection serves all removals in the loop and is
                    // released once after it.
                    TWDData data = new TWDData(hubNative.Connection, "data");
					
					foreach (BinSelected bin in dialog.Bins)
					{
						if (bin.IsChecked)
						{
							copyCount++;
							var fullDestinationBinName = bin.Name;

							// With RemoveBeforeCopy a destination collection with the same name is
							// removed before the copy; a destination without that collection is
							// left alone.
							if (dialog.RemoveBeforeCopy)
							{
								TWDBin destinationBin = data.GetBin(fullDestinationBinName, true);
                                if (destinationBin.CollectionExists(collectionName))
                                {
                                    destinationBin.RemoveCollection(collectionName);                                    
                                }
							}
							
							// The copy request keeps the collection name and targets
							// "<bin>/<name>" for each ticked bin in turn.
							CollectionEvent.Request(TByteBuffer.BB_join(
								TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, $"{fullDestinationBinName}/{collectionName}")
							), out int reason);
							
							// Each failed bin gets its own error box and the loop goes on with the
							// next bin, so one failure does not stop the others.
							if (reason != 0) {
								errorCount++;
								MessageBoxes.ShowMessageBoxError($"Could not copy collection {collectionName} to bin {fullDestinationBinName} ({reason})", "Could not copy collection");
							}
								
						}
					}

                    // Releases the bins that GetBin loaded; it runs after the loop and is not
                    // guarded by a finally.
                    data.Cleanup(false);
					// The summary appears only when nothing failed, so copyCount then equals the
					// number of bins copied.
					if (errorCount == 0)
						MessageBoxes.ShowMessageBoxInfo($"Copied collection to {copyCount} bins", "Copied collection");
				}
			}
		}
		
		/// <summary>
		/// Splits the collection by DIMENSION_ID: each distinct dimension d gets a full copy named
		/// "&lt;name&gt;.d&lt;d&gt;", and then every copy has the objects of all other dimensions
		/// removed. With objects of dimensions 1 and 2, "trips.d1" ends up holding only the
		/// dimension 1 objects and "trips.d2" only the dimension 2 objects.
		/// </summary>
		public void MISplitIntoDimensions()
		{
			if (Hub is TreeNodeHubNative hubNative)
			{
				TWDData data = new TWDData(hubNative.Connection, "data");
				TWDBin sourceBin = data.GetBin(Bin.Header, true);
				var objectsToRemoveForDimension = new Dictionary<int, RemoveObjects>();

				var sourceCollectionName = Header;
				// Registers a view on the source collection whose Objects map each object key to a
				// value that carries its DIMENSION_ID.
				var dimensionCollection = TWDCollection_Dimension_Only.Register(sourceBin, sourceCollectionName);
				try
				{
					// Inquire fills Objects from the store; both passes below read it while
					// holding its lock.
					dimensionCollection.Inquire();
					lock (dimensionCollection.Objects)
					{
						foreach (var obj in dimensionCollection.Objects)
						{
							var dimensionID = obj.Value.DIMENSION_ID;
							// Only the first object of each dimension starts a copy; later objects
							// of that dimension find the key already present.
							if (!objectsToRemoveForDimension.ContainsKey(dimensionID))
							{
								var destinationCollectionName = $"{sourceCollectionName}.d{dimensionID}";
								// The copy request goes to this collection's event with the new
								// name; no OpenInStore is called in this method before it.
								CollectionEvent.Request(TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, destinationCollectionName), out int reason);
								if (reason != 0)
								{
									MessageBoxes.ShowMessageBoxError($"Could not copy collection {sourceCollectionName} to {destinationCollectionName} ({reason})",
										"Could not copy collection");
									// A failed copy ends only the first pass: dimensions already
									// copied are still pruned and committed below.
									break;
								}
								else 
								{
									// RemoveObjects collects the ids to delete from one
									// destination collection, and the bin is asked to open that
									// collection.
									objectsToRemoveForDimension.Add(dimensionID, new RemoveObjects(sourceBin, destinationCollectionName));
									Bin.BinEvent.Request(IMB5ProtocolWorld.Open(destinationCollectionName), out _);
								}
							}
						}
					}
					// Second pass: each object is queued for removal in every copy except the one
					// for its own dimension. With 3 dimensions, each object is queued in 2 copies.
					lock (dimensionCollection.Objects)
					{
						foreach (var obj in dimensionCollection.Objects)
						{
							var collectionEntryID = obj.Key;
							var dimensionID = obj.Value.DIMENSION_ID;
							
							foreach (var entry in objectsToRemoveForDimension)
							{
								if (entry.Key != dimensionID)
								{
									entry.Value.RemoveObject(collectionEntryID);
								}
							}
						}
					}
				}
				finally
				{
					// The dimension view is cleaned up even when a copy request or a removal
					// throws.
					dimensionCollection.Cleanup();
				}
                
				// Commit sends the queued removals of one copy, then Cleanup releases it; this
				// runs after the finally and only when no exception escaped.
				foreach (var entry in objectsToRemoveForDimension)
				{
					entry.Value.Commit();
					entry.Value.Cleanup();
				}
                data.Cleanup(false);
			}
		}
		
		/// <summary>
		/// Copies the collection once for each suffix the user enters: the default "AM,IP,PM,OM"
		/// creates "&lt;name&gt;.AM", "&lt;name&gt;.IP", "&lt;name&gt;.PM" and "&lt;name&gt;.OM".
		/// </summary>
		public void MICopyToSuffixes()
		{
			var dialog = new OneQuestionDialog
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Title = $"Copy matrix to suffixes",
				DialogQuestion = "What are the suffixes to copy the matrix to (separate by ; or ,)",
				DialogAnswer = "AM,IP,PM,OM"
			};
			if (dialog.ShowDialog() == true)
			{
				var collectionName = Header;
				OpenInStore();
				// SplitStr breaks the answer into suffixes at the separators the question names.
				foreach (var suffix in MCParameter.SplitStr(dialog.DialogAnswer))
				{
					var destinationCollectionName = collectionName + "." + suffix;
					CollectionEvent.Request(TByteBuffer.BB_join(
						TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, destinationCollectionName)
					), out int reason);
					// The first failed copy stops the loop, so suffixes after it are not tried;
					// copies already made stay.
					if (reason != 0)
					{
						MessageBoxes.ShowMessageBoxError($"Could not copy collection {collectionName} to {destinationCollectionName} ({reason})",
							"Could not copy collection");
						break;
					}
				}
			}
		}

		/// <summary>
		/// Combines MISplitIntoDimensions and MICopyToSuffixes: the result names are
		/// "&lt;name&gt;.d&lt;dim&gt;.&lt;suffix&gt;", for example "trips.d2.PM", and the
		/// per-dimension collections "&lt;name&gt;.d&lt;dim&gt;" stay as well.
		/// </summary>
		public void MISplitIntoDimensionsAndCopyToSuffixes()
		{
			var dialog = new OneQuestionDialog
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Title = $"Copy matrix to suffixes",
				DialogQuestion = "What are the suffixes to copy the matrix to (separate by ; or ,)",
				DialogAnswer = "AM,IP,PM,OM"
			};
			if (dialog.ShowDialog() == true)
			{
				// The suffixes are read before the hub check, so for a non-native hub the dialog
				// is shown and nothing follows.
				string[] suffixes = MCParameter.SplitStr(dialog.DialogAnswer!);

				if (Hub is TreeNodeHubNative hubNative)
				{
					TWDData data = new TWDData(hubNative.Connection, "data");
					TWDBin sourceBin = data.GetBin(Bin.Header, true);
					var objectsToRemoveForDimension = new Dictionary<int, RemoveObjects>();

					var sourceCollectionName = Header;
					// Same dimension view as in MISplitIntoDimensions, but here it is used without
					// a try/finally around it.
					var dimensionCollection = TWDCollection_Dimension_Only.Register(sourceBin, sourceCollectionName);
					dimensionCollection.Inquire();

					lock (dimensionCollection.Objects)
					{
						foreach (var obj in dimensionCollection.Objects)
						{
							var dimensionID = obj.Value.DIMENSION_ID;
							if (!objectsToRemoveForDimension.ContainsKey(dimensionID))
							{
								var destinationCollectionName = $"{sourceCollectionName}.d{dimensionID}";
								CollectionEvent.Request(TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, destinationCollectionName), out int reason);
								if (reason != 0)
								{
									MessageBoxes.ShowMessageBoxError($"Could not copy collection {sourceCollectionName} to {destinationCollectionName} ({reason})",
										"Could not copy collection");
									// A failed dimension copy stops the first pass; the dimensions
									// copied before it are still pruned and get suffix copies.
									break;
								}
								else 
								{
									objectsToRemoveForDimension.Add(dimensionID, new RemoveObjects(sourceBin, destinationCollectionName));
									Bin.BinEvent.Request(IMB5ProtocolWorld.Open(destinationCollectionName), out _);
								}
							}
						}
					}

					// Each object is queued for removal from every copy except its own
					// dimension's, as in MISplitIntoDimensions.
					lock (dimensionCollection.Objects)
					{
						foreach (var obj in dimensionCollection.Objects)
						{
							var collectionEntryID = obj.Key;
							var dimensionID = obj.Value.DIMENSION_ID;
							
							foreach (var entry in objectsToRemoveForDimension)
							{
								if (entry.Key != dimensionID)
								{
									entry.Value.RemoveObject(collectionEntryID);
								}
							}
						}
					}
					
					// Every removal is committed before any suffix copy is made, so each suffix
					// copy starts from an already pruned dimension collection.
					foreach (var entry in objectsToRemoveForDimension)
					{
						entry.Value.Commit();				
					}
					
					foreach (var entry in objectsToRemoveForDimension)
					{
						// Collectionname is the per-dimension collection, so the suffix is
						// appended to "<name>.d<dim>".
						var dimensionCollectionName = entry.Value.Collectionname;
						foreach (var suffix in suffixes)
						{
							var destinationCollectionName = dimensionCollectionName + "." + suffix;
							// The copy request goes out on the dimension collection's own event,
							// not on this node's CollectionEvent.
							entry.Value.CollectionEventData.Request(TByteBuffer.BB_join(
								TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, destinationCollectionName)
							), out int reason);
							if (reason != 0)
							{
								MessageBoxes.ShowMessageBoxError($"Could not copy collection {entry.Value.Collectionname} to {destinationCollectionName} ({reason})",
									"Could not copy collection");
								// A failure stops the remaining suffixes of this dimension only;
								// the outer loop goes on with the next dimension.
								break;
							}
						}
					}
					// Cleanup runs only after all suffix copies, because the copy requests above
					// use each RemoveObjects' event.
					foreach (var entry in objectsToRemoveForDimension)
					{
						entry.Value.Cleanup();
					}
					
					data.Cleanup(false);
				}
			}
		}
		
		/// <summary>
		/// Removes every collection in the same bin whose name starts with "&lt;name&gt;." ignoring
		/// case. For "roads" this matches "roads.AM" and "roads.d1.PM" but not "roadsX" or "roads"
		/// itself.
		/// </summary>
		public void MIRemoveAllDerived()
		{
			var derivedCollections = new List<string>();
			string collectionToSkip = Header + ".";
			
			foreach (var collection in Bin.Collections.Collections)
			{
				if (collection.Header.StartsWith(collectionToSkip, StringComparison.OrdinalIgnoreCase))
				{
					derivedCollections.Add(collection.Header);
				}       
			}        
			
			// The confirmation shows the count and defaults to No; with zero matches it still
			// asks, and confirming then sends nothing.
			if (MessageBoxes.ShowMessageBoxConfirm($"Remove {derivedCollections.Count} collections that derive from collection {Header}?",
				    "Remove derived collections", MessageBoxImage.Warning, MessageBoxResult.No))
			{
				foreach(var collection in derivedCollections)
				{
					// Sends on the bin event the same removal request that MIRemove uses, once per
					// derived collection; each reason is ignored.
					Bin.BinEvent.Request(TByteBuffer.BB_key_string(90, collection), out _);
				}
			}
		}

		/// <summary>
		/// Copies objects to new dimensions: for each offset, an object of dimension d is written
		/// again with dimension d+offset. Its id gets Data2 replaced by the new dimension. Offsets
		/// "1,2" applied to dimension 3 create copies in dimensions 4 and 5. Only objects of the
		/// selected dimensions are copied.
		/// </summary>
		public void MICopyDimensions()
		{
			var dialog = new CopyDimensions
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,				
			};
			
			// GetDimensions runs its own inquire on the store before the dialog opens; the sorted
			// list shows dimensions in ascending order.
			var uniqueValues = GetDimensions();
			uniqueValues.Sort();
			foreach (var value in uniqueValues)
			{
				dialog.Dimensions.Add(new DimensionSelected {IsChecked = false, Dimension = value, Name = value.ToString()});    
			}

			if (dialog.ShowDialog() == true)
			{
				if (Hub is TreeNodeHubNative hubNative)
				{
					// With no dimension ticked the loop copies nothing, but the table is still
					// loaded and committed.
					var selectedDimensions = dialog.Dimensions.Where(d => d.IsChecked).Select(d => d.Dimension).ToHashSet();
					// Offsets must be integers separated by commas. Any other token is reported
					// before any data is touched.
					var offsets = new List<int>();
					// Empty tokens and surrounding spaces are dropped, so " 1, ,2 " gives offsets
					// 1 and 2.
					foreach (var entry in dialog.DimensionOffsets.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					{
						if (!int.TryParse(entry, out int offset))
						{
							MessageBoxes.ShowMessageBoxError("Offset " + entry + " is not a whole number", "Could not copy dimensions");
							return;
						}
						offsets.Add(offset);
					}
					TWDData data = new TWDData(hubNative.Connection, "data");
					TWDBin bin = data.GetBin(Bin.Header, true);
					// Loads the whole collection into a TWDDataTable keyed on the object id; the
					// numeric arguments are passed as in the other loads in this class.
					TWDDataTable table = new TWDDataTable(bin, Header, 81920, 409600, true, false, false, null, null, true);
					
					DataColumn dimensionColumn = table.Columns["DIMENSION_ID"];

					foreach (var rowObj in table.Rows)
					{
						if (rowObj is DataRow row)
						{
							Guid id;
							// Rows whose key is not a Guid are skipped.
							object value = row[table.PrimaryKey[0]];
							if (value is Guid guid)
							{
								id = guid;
							}
							else continue;
							
							// GuidMembers exposes the id's parts so that only Data2 changes for
							// the new copy.
							GuidMembers idMembers = new GuidMembers(id);
							
							value = row[dimensionColumn];
							// A DIMENSION_ID that is not a boxed int becomes -1 and the row is not
							// copied.
							int dimension = value is int intValue ? intValue : -1;

							if (dimension >= 0 && selectedDimensions.Contains(dimension))
							{
								foreach (var offset in offsets) 
								{
									// Example: dimension 3 and offsets "1,-2" write copies at 4
									// and 1. The cast to ushort keeps only the low 16 bits of the
									// new dimension.
									var newDimension = dimension + offset;
									idMembers.Data2 = (ushort)newDimension;
									// The same DataRow is reused for each offset with its
									// DIMENSION_ID overwritten, and SetAllValuesFromRow writes all
									// its values under the new id.
									row[dimensionColumn] = newDimension;
									table.SetAllValuesFromRow(idMembers.ToGuid(), row);
								}
							}
						}
					}
					// Commit sends the new objects to the store in one go.
					table.Commit();
				}
			}
		}

		/// <summary>
		/// Deletes from the store every object whose DIMENSION_ID is ticked, by marking it with
		/// SetNoObject and committing.
		/// </summary>
		public void MIRemoveDimensions()
		{
			var dialog = new RemoveDimensions
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,				
			};
			
			var uniqueValues = GetDimensions();
			uniqueValues.Sort();
			foreach (var value in uniqueValues)
			{
				dialog.Dimensions.Add(new DimensionSelected {IsChecked = false, Dimension = value, Name = value.ToString()});    
			}

			if (dialog.ShowDialog() == true)
			{
				if (Hub is TreeNodeHubNative hubNative)
				{
					var selectedDimensions = dialog.Dimensions.Where(d => d.IsChecked).Select(d => d.Dimension).ToHashSet();

					TWDData data = new TWDData(hubNative.Connection, "data");
					TWDBin bin = data.GetBin(Bin.Header, true);
					TWDDataTable table = new TWDDataTable(bin, Header, 81920, 409600, true, false, false, null, null, true);
					
					DataColumn dimensionColumn = table.Columns["DIMENSION_ID"];

					foreach (var rowObj in table.Rows)
					{
						if (rowObj is DataRow row)
						{
							Guid id;
							object value = row[table.PrimaryKey[0]];
							if (value is Guid guid)
							{
								id = guid;
							}
							else continue;

							value = row[dimensionColumn];
							// A non-int dimension becomes -1 and stays only if -1 was among the
							// ticked values.
							int dimension = value is int intValue ? intValue : -1;

							if (selectedDimensions.Contains(dimension)) 
							{
								// SetNoObject only queues the removal of this id; nothing reaches
								// the store until Commit.
								table.SetNoObject(id);
							}
						}
					}
					table.Commit();
				}
			}
		}

		/// <summary>
		/// Returns the distinct DIMENSION_ID values of the collection in no set order, or an empty
		/// list when the hub is not native.
		/// </summary>
		private List<int> GetDimensions()
		{
			var uniqueValues = new HashSet<int>();
			if (Hub is TreeNodeHubNative hubNative)
			{
				TWDData data = new TWDData(hubNative.Connection, "data");
				TWDBin bin = data.GetBin(Bin!.Header, true);

				var collectionName = Header;
				var dimensionCollection = TWDCollection_Dimension_Only.Register(bin, collectionName);
				dimensionCollection.Inquire();

				lock (dimensionCollection.Objects)
				{
					foreach (var obj in dimensionCollection.Objects)
					{
						uniqueValues.Add(obj.Value.DIMENSION_ID);
					}
				}
                // Releases the loaded bin; it is not guarded by a finally, so an exception in
                // Inquire skips it.
                data.Cleanup(false);
			}
			return uniqueValues.ToList();
		}
		
		/// <summary>
		/// Sends the bin a request with key 234 and the collection name; only a nonzero reason
		/// produces a message.
		/// </summary>
		public void MICompact()
		{
			Bin!.BinEvent.Request(TByteBuffer.BB_key_string(234, Header), out int reason);
			if (reason != 0)
				MessageBoxes.ShowMessageBoxError("Could not compact collection " + Header + "\nin bin " + Bin.Header,
					"Could not compact collection");
		}

		/// <summary>
		/// Removes the collection from the bin after a confirmation that defaults to No; the
		/// request carries key 90 and the collection name.
		/// </summary>
		public void MIRemove()
		{
			if (MessageBoxes.ShowMessageBoxConfirm($"Are you sure you want to remove collection {Header} from bin {Bin!.Header} ?", "Remove collection",
				    MessageBoxImage.Warning, MessageBoxResult.No))
			{
				Bin!.BinEvent.Request(TByteBuffer.BB_key_string(90, Header), out int reason);
				if (reason != 0)
					MessageBoxes.ShowMessageBoxError("Could not remove collection " + Header + " from bin " + Bin.Header,
						"Could not remove collection");
			}
		}

		/// <summary>
		/// Truncates after confirmation: the in-memory table is cleared and refreshed at once, then
		/// the store is told to truncate.
		/// </summary>
		public void MITruncate()
		{
			if (MessageBoxes.ShowMessageBoxConfirm($"Are you sure you want to truncate collection {Header}\nin bin {Bin.Header} ?",
				    "Truncate collection",
				    MessageBoxImage.Warning, MessageBoxResult.No))
			{
                if (Dataset is DataSetCollection datasetCollection)
                {
                    datasetCollection.Data.Clear();
                    datasetCollection.UpdateProperties();
                }
				// Truncate signals key 34 on the collection event; ProcessResponseData clears the
				// rows when it decodes that key.
				Truncate();
			}
		}

		/// <summary>
		/// Sends the bin key 250 with the collection name; only a nonzero reason is reported.
		/// </summary>
		public void MIUnload()
		{
			Bin!.BinEvent.Request(TByteBuffer.BB_key_string(250, Header), out int reason);
			if (reason != 0)
				MessageBoxes.ShowMessageBoxError("Could not unload collection " + Header + " from bin " + Bin.Header,
					"Could not unload collection");
		}

		/// <summary>
		/// Imports rows into the collection. The dialog is filled from the schema, OnAnalyse
		/// detects the file format and the columns, and after OK a worker task encodes every record
		/// into key-tagged buffers and signals them on the collection event. Format codes follow
		/// the switch below: 0 semicolon, 1 tab, 2 comma, 3 GeoJSON, 4 JSON array, 5 shapefile.
		/// </summary>
		public void MIImport()
		{
			var dialog = new ImportDialog();
			// The target projection is the bin's DstEPSG, or the project's base EPSG when the bin
			// has none.
			dialog.DstEPSG = Bin!.DstEPSG != "" ? Bin.DstEPSG : Bin.FindBaseProjectEPSG();
			var schema = new Dictionary<string, TWDSchemaEntry>();
			// The schema is keyed on field name; later lookups such as
			// schema.TryGetValue(geometryField) depend on that.
			IMB5ProtocolWorld.SchemaRead(SchemaEvent, schema);
			var schemaEntries = schema.Select(e => e.Value).ToList();
			// Entries are sorted by name so the override list shows fields alphabetically; entries
			// with an empty name are left out of it.
			schemaEntries.Sort((a, b) => (a.name!.CompareTo(b.name)));
			foreach (var entry in schemaEntries)
			{
				if (!string.IsNullOrEmpty(entry.name))
					dialog.OverrideFields.Add(new OverrideField{ Name = entry.name, Key = entry.key, Type = entry.type });
			}
			// Runs each time the dialog asks for analysis: it resets the field list and sets
			// ImportFormat, FloatFormat and GeometryType from the data. GeometryType follows
			// IsValidGeometry's codes: 0 polygons, 1 lines, 2 points, with points as the start
			// value.
			dialog.OnAnalyse = (dialog) =>
			{
				dialog.GeometryType = 2;
				var header = new List<string>();
				dialog.Fields.Clear();
				// A shapefile is recognised only for file input, by a ".shp" extension in any
				// case.
				if (!dialog.ImportFromClipboard && Path.GetExtension(dialog.FileName)!.Equals(".shp", StringComparison.OrdinalIgnoreCase))
				{
					dialog.ImportFormat = 5; // shape
					dialog.FloatFormat = 0;
					Shapefile? shape = Shapefile.OpenFile(dialog.FileName);
					if (shape != null)
					{
						shape.ReadProjection();
						// The source projection is the shapefile projection's name, and "" when
						// that name is null.
						dialog.SrcEPSG = shape.Projection.Name;
						dialog.SrcEPSG ??= "";
						// Column names are gathered across all features without duplicates.
						// GeometryType ends as the kind of the last point, line or polygon
						// feature; other kinds leave the earlier value.
						foreach (var feature in shape.Features)
						{
							for (int i = 0; i < feature.DataRow.ItemArray.Length; i++)
							{
								var name = feature.DataRow.Table.Columns[i].ColumnName;
								if (!header.Contains(name))
									header.Add(name);
							}
							var geometryFormat = TWDGeometry.GeoJSONTypeToGeometryFormat(feature.Geometry.GeometryType);
							switch (geometryFormat)
							{
								case GeometryFormat.Point:
									dialog.GeometryType = 2;
									break;
								case GeometryFormat.Line:
									dialog.GeometryType = 1;
									break;
								case GeometryFormat.Polygon:
								case GeometryFormat.MultiPolygon:
									dialog.GeometryType = 0;
									break;
							}
						}
						// Adds the first schema field typed complex:geometry as the checked
						// geometry target, then stops looking.
						foreach (var schemaEntry in schema)
						{
							if (!string.IsNullOrEmpty(schemaEntry.Value.name))
							{
								if (schemaEntry.Value.type.Equals("complex:geometry",StringComparison.OrdinalIgnoreCase))
								{
									dialog.Fields.Add(
										new ImportField
										{
											Name = schemaEntry.Value.name,
											Type = schemaEntry.Value.type,
											Key = schemaEntry.Value.key,
											IsGeometry = true,
											IsChecked = true
										});
									break;
								}
							}
						}
					}
				}
				else
				{
					// Text input comes from the file or from the clipboard as UTF-8, and its first
					// line decides the format.
					Stream stream = !dialog.ImportFromClipboard
						? new FileStream(dialog.FileName, FileMode.Open)
						: new MemoryStream(Encoding.UTF8.GetBytes(Clipboard.GetText()));
					using (StreamReader reader = new StreamReader(stream))
					{
						var lineText = reader.ReadLine();

						// A first line opening with '{' means GeoJSON and '[' a JSON array;
						// anything else is read as delimited text.
						if (lineText.Trim().StartsWith('{'))
						{
							dialog.ImportFormat = 3; // Geojson
							dialog.FloatFormat = 0;
							// GeoJSON always offers a SHAPE column first, for the feature
							// geometry, followed by the property names.
							header = new List<string> { "SHAPE" };
							// The first line is joined back to the rest, so a document spread over
							// many lines parses as one.
							var jObject = JObject.Parse(lineText + "\n" + reader.ReadToEnd());

							// Only a document with both "type" and "features" adds property names;
							// otherwise SHAPE is the only column.
							if (jObject.ContainsKey("type") && jObject.ContainsKey("features"))
							{
								if (jObject["features"] is JArray features)
								{
									foreach (var featureToken in features)
									{
										if (featureToken is JObject feature)
										{
											if (feature.ContainsKey("properties"))
											{
												if (feature["properties"] is JObject properties)
												{													
													foreach (var prop in properties.Properties())
													{
														if (!header.Contains(prop.Name))
															header.Add(prop.Name);
													}
												}
											}
										}
									}
								}
							}
						}
						else if (lineText.Trim().StartsWith('['))
						{
							dialog.ImportFormat = 4;
							dialog.FloatFormat = 0;
							// Every property name of every object in the array becomes a column
							// once, in order of first appearance.
							var jArray = JArray.Parse(lineText + "\n" + reader!.ReadToEnd());
							foreach (var item in jArray)
							{
								if (item is JObject jObject)
								{
									foreach (var prop in jObject.Properties())
									{
										if (!header.Contains(prop.Name))
											header.Add(prop.Name);
									}
								}
							}
						}
						else
						{
							// The first separator found wins, in the order tab, semicolon, comma:
							// a header with both a tab and a semicolon is tab-separated.
							if (lineText.Contains('\t'))
							{
								dialog.ImportFormat = 1;
								header = lineText.Split('\t').ToList();
							}
							else if (lineText.Contains(';'))
							{
								dialog.ImportFormat = 0;
								header = lineText.Split(';').ToList();
							}
							else
							{
								dialog.ImportFormat = 2;
								header = lineText.Split(',').ToList();
							}

							// The second line decides the decimal format: in a file not separated
							// by commas, a comma with no dot suggests decimal commas (FloatFormat 1,
							// parsed as sv-SE). Any other line gives invariant format. A file with
							// only a header line makes lineText null here.
							lineText = reader.ReadLine();
							// line may be empty, it may contain only id fields, use it anyway
							if (dialog.ImportFormat != 2 && lineText.Contains(',') && !lineText.Contains('.'))
								dialog.FloatFormat = 1;
							else
								dialog.FloatFormat = 0;
						}
					}
				}
				// Each detected column becomes an import field. Columns "id" and "id10" are not
				// offered. Type and key come from the schema field with the same name, ignoring
				// case, and only matched columns start checked.
				foreach (var fieldName in header)
				{
					var overrideName = fieldName.Trim();
					if (overrideName.Equals("id") || overrideName.Equals("id10"))
						continue;
					var type = "";
					var key = (uint) 0;
					foreach (var schemaEntry in schema)
						if (schemaEntry.Value.name!.Equals(overrideName, StringComparison.OrdinalIgnoreCase))
						{
							type = schemaEntry.Value.type;
							key = schemaEntry.Value.key;
							break;
						}

					// A column is geometry when it is named SHAPE or its schema type is
					// complex:geometry; then the collection name picks lines when it contains
					// "road" or "line", and polygons otherwise. This overrides what the shapefile
					// features suggested.
					var isGeometry = overrideName.Equals("SHAPE", StringComparison.OrdinalIgnoreCase) ||
					                 type.Equals("complex:geometry", StringComparison.OrdinalIgnoreCase);
					if (isGeometry)
					{
						if (Header.Contains("road", StringComparison.OrdinalIgnoreCase) ||
						    Header.Contains("line", StringComparison.OrdinalIgnoreCase))
							dialog.GeometryType = 1;
						else
							dialog.GeometryType = 0;
					}

					dialog.Fields.Add(new ImportField
					{
						Name = overrideName, Type = type, Key = key, IsGeometry = isGeometry, IsChecked = type.Length > 0
					});
				}
			};

			if (dialog.ShowDialog() == true)
			{
				// These locals are shared by the local functions below and assigned on the worker
				// task before any of those functions runs; the null! values only satisfy the
				// compiler.
				Dictionary<string, Tuple<uint, int>> importFieldsInfo = null!;
				TByteBuffers buffer = null!;
				string idFieldName = "", objectIDFieldName = "", dimensionIDFieldName = "", dayPartFieldName = "";
				// Maps a column name to the store key and type code to write it with, and returns
				// false for columns that are not imported. A field must be checked and have a key
				// above 0. Results, negative ones included, are cached by exact name, while the
				// search itself ignores case.
				bool importFieldsInfoSearched(string aFieldName, out uint aKey, out int aKeyToType)
				{
					if (importFieldsInfo.TryGetValue(aFieldName, out var keyInfo))
					{
						aKey = keyInfo.Item1;
						aKeyToType = keyInfo.Item2;
						return aKey != 0;
					}
					foreach (var field in dialog.Fields)
					{
						if (field.Name.Equals(aFieldName, StringComparison.OrdinalIgnoreCase) && field.IsChecked && field.Key > 0)
						{
							aKey = field.Key;
							aKeyToType = TWDDataTable.SchemaTypeToKeyToType(field.Key, field.Type);
							importFieldsInfo[aFieldName] = new Tuple<uint, int>(aKey, aKeyToType);
							return true;
						}
					}
					aKey = 0;
					aKeyToType = 0;
					importFieldsInfo[aFieldName] = new Tuple<uint, int>(aKey, aKeyToType);
					return false;
				}				
				// Sends whatever is buffered as one event and empties the buffer; it sends nothing
				// when the buffer is empty.
				void completeProgress()
				{
					if (buffer.TotalRemaining > 0)
					{
						CollectionEvent!.SignalEvent(buffer.Join());
						buffer.Clear();
					}					
				}				
				// Called after each record, so an event carries just over 4096 bytes at most by
				// one record's worth.
				void possibleFlush()
				{
					if (buffer.TotalRemaining > 4096)
						completeProgress();
				}
				// Sends the same truncate signal as Truncate, straight on the event rather than
				// through the buffer, so it goes out before any imported data.
				void truncate()
				{
					CollectionEvent!.SignalEvent(TByteBuffer.BB_key_string(34, ""));
				}
				// Imports delimited text: it reads the header line, then turns each further line
				// into one object. It returns false when any value failed, but it still reads to
				// the end of the stream.
				bool loadFromAStream(StreamReader aReader, string aSeparator, IFormatProvider aFloatFormat, Projection? aProjection)
				{
					var ok = true;
					// Header names are trimmed, as the dialog shows them. The id column has to
					// match idFieldName case-sensitively, while the other special columns ignore case.
					var header = aReader.ReadLine()!.Split(aSeparator).Select(h => h.Trim()).ToList();
					var idField = -1;
					var objectIDField = -1;
					var dimensionField = -1;
					var dayPartField = -1;
					for (int fieldNr = 0; fieldNr < header.Count; fieldNr++)
					{
						// Columns are tested against idFieldName exactly and the other special
						// names ignoring case; a column is assigned to the first role it matches.
						if (header[fieldNr].Equals(idFieldName))
							idField = fieldNr;
						else if (header[fieldNr].Equals(objectIDFieldName, StringComparison.OrdinalIgnoreCase))
							objectIDField = fieldNr;
						else if (header[fieldNr].Equals(dimensionIDFieldName, StringComparison.OrdinalIgnoreCase))
							dimensionField = fieldNr;
						else if (header[fieldNr].Equals(dayPartFieldName, StringComparison.OrdinalIgnoreCase))
							dayPartField = fieldNr;
					}

					// Each line is split on the separator and its fields are paired with header
					// names by position.
					while (!aReader.EndOfStream)
					{
						var fields = aReader.ReadLine()!.Split(aSeparator).ToList();
						bool idWritten = false;
						Guid id;
						// Id precedence: a Guid column, then an id built from OBJECT_ID with
						// DIMENSION_ID (0 when absent) and DAYPART ("" when absent), then a fresh
						// Guid. OBJECT_ID 17 without other columns gives WorldIDAndDimension(17,
						// 0, "").
						if (idField >= 0)
							id = new Guid(fields[idField]);
						else if (objectIDField >= 0)
							id = IMB5ProtocolWorld.WorldIDAndDimension(int.Parse(fields[objectIDField]),
								dimensionField >= 0 ? int.Parse(fields[dimensionField]) : 0,
								dayPartField >= 0 ? fields[dayPartField] : "");
						else
							id = Guid.NewGuid();
						for (int i = 0; i < fields.Count; i++)
						{
							if (importFieldsInfoSearched(header[i], out uint key, out int keyToType))
							{
								try
								{
									// Empty fields are neither written nor counted as errors; the
									// id goes out with the first value actually written, so a line
									// whose imported fields are all empty sends nothing.
									if (!string.IsNullOrEmpty(fields[i]) && !SetValue(buffer, id, ref idWritten, key, keyToType, fields[i], aFloatFormat, aProjection))
										ok = false;
								}
								catch (Exception convException)
								{
									// A conversion exception is logged with the value, field, key
									// and id, marks the import as failed and moves on to the next
									// field.
									Log.WriteLn($"exception setting value '{fields[i]}' for {header[i]} ({key}) on id {id}: {convException.Message}", LogLevel.llError);
									ok = false;
								}
							}
						}

						// The flush check runs once per line, after all fields of that line are
						// buffered.
						possibleFlush();
					}

					return ok;
				}

				var progress = new ProgressDialog(new CancellationTokenSource())
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					ProgressTitle = "Import collection data",
					ProgressAction = "Initialising output data source...",
					ProgressIndeterminate = true
				};
				// Show is modeless, so the dialog stays on screen while the worker task runs and
				// is closed from that task's finally.
				progress.Show();
				// The clipboard is read here on the UI thread, because the WPF Clipboard needs an
				// STA thread and the worker task runs on a pool thread.
				var clipboardText = dialog.ImportFromClipboard ? Clipboard.GetText() : "";

				// When a destination EPSG is set and differs from the source, it is stored on the
				// bin, before the import starts.
				if (dialog.DstEPSG.Length > 0 &&
				    !dialog.DstEPSG.Equals(dialog.SrcEPSG, StringComparison.OrdinalIgnoreCase))
					Bin!.DstEPSG = dialog.DstEPSG;

				// Everything below runs on a pool thread; message boxes and closing the progress
				// dialog go through fDispatcher.BeginInvoke.
				Task.Run(() =>
				{
					try
					{
						// The cache and the role names must be set before the local functions are
						// first called.
						importFieldsInfo = new Dictionary<string, Tuple<uint, int>>();
						var geometryField = "SHAPE";
						idFieldName = "id";
						objectIDFieldName = "OBJECT_ID";
						dimensionIDFieldName = "DIMENSION_ID";
						dayPartFieldName = "DAYPART";
						// The last field marked geometry names the geometry column, by its
						// override name or else its own name. A field whose override is "id",
						// "OBJECT_ID", "DIMENSION_ID" or "DAYPART" and differs from its name makes
						// that column fill the role: column "zone" overridden as "OBJECT_ID" sets
						// objectIDFieldName to "zone".
						foreach (var tableField in dialog.Fields)
						{
							if (tableField.IsGeometry)
								geometryField = string.IsNullOrEmpty(tableField.OverrideName) ? tableField.Name : tableField.OverrideName;
							if (!string.IsNullOrEmpty(tableField.OverrideName) && !tableField.OverrideName.Equals(tableField.Name, StringComparison.OrdinalIgnoreCase))
								switch (tableField.OverrideName)
								{
									case "id":
										idFieldName = tableField.Name;
										break;
									case "OBJECT_ID":
										objectIDFieldName = tableField.Name;
										break;
									case "DIMENSION_ID":
										dimensionIDFieldName = tableField.Name;
										break;
									case "DAYPART":
										dayPartFieldName = tableField.Name;
										break;
								}
						}

						// The buffer is created here because the local functions write to it; the
						// truncate signal, if any, bypasses it.
						buffer = new TByteBuffers();
						try
						{
							if (dialog.DoTruncate)
								truncate();
							// A projection is built only when both EPSG texts are set and differ
							// ignoring case; otherwise values are written unprojected.
							var projection = dialog.SrcEPSG.Length > 0 && dialog.DstEPSG.Length > 0 && !dialog.SrcEPSG.Equals(dialog.DstEPSG, StringComparison.OrdinalIgnoreCase)
								? new Projection(dialog.SrcEPSG, dialog.DstEPSG)
								: null;
							if (dialog.ImportFormat == 5)
							{
								// The shapefile is opened again here; the copy opened during
								// analysis is not reused.
								var shape = Shapefile.OpenFile(dialog.FileName);
								ImportField? geometryTableField = null;
								foreach (var field in dialog.Fields)
								{
									if (field.IsGeometry)
									{
										geometryTableField = field;
										break;
									}
								}

								// -2 means "not looked up yet"; each index is found on the first
								// feature, and IndexOf gives -1 for a missing column.
								int objectIDField = -2, dimensionField = -2, dayPartField = -2;
								foreach (var feature in shape.Features)
								{
									if (objectIDField == -2)
										objectIDField = feature.DataRow.Table.Columns.IndexOf(objectIDFieldName);
									if (dimensionField == -2)
										dimensionField = feature.DataRow.Table.Columns.IndexOf(dimensionIDFieldName);
									if (dayPartField == -2)
										dayPartField = feature.DataRow.Table.Columns.IndexOf(dayPartFieldName);
									// Without an OBJECT_ID column the feature's Fid is the object
									// number.
									var objectID = objectIDField >= 0
										? Convert.ToInt32(feature.DataRow.ItemArray[objectIDField])
										: feature.Fid;
									var dimension = dimensionField >= 0
										? Convert.ToInt32(feature.DataRow.ItemArray[dimensionField])
										: -1;
									var dayPart = dayPartField >= 0
										? Convert.ToString(feature.DataRow.ItemArray[dayPartField])
										: "";
									// A dimension or DAYPART column selects the id with dimension;
									// a missing dimension column then passes -1 and a missing
									// DAYPART passes "".
									var id = dimensionField >= 0 || dayPartField >= 0
										? IMB5ProtocolWorld.WorldIDAndDimension(objectID,
											dimension, dayPart!)
										: IMB5ProtocolWorld.WorldID(objectID);
									bool idWritten = false;
									for (int i = 0; i < feature.DataRow.ItemArray.Length; i++)
									{
										if (importFieldsInfoSearched(feature.DataRow.Table.Columns[i].ColumnName, out uint key, out int keyToType))
										{
											// Attribute values are typed DataRow items, so the
											// object overload of SetValue converts them; a DBNull
											// becomes a no-value marker.
											SetValue(buffer, id, ref idWritten, key, keyToType, feature.DataRow.ItemArray[i], null);
										}
									}

									// The geometry is written only when the user kept a field
									// marked as geometry, under that field's key.
									if (geometryTableField != null)
									{
										var wdGeometry = new TWDGeometry();
										// Each sub-geometry becomes one part, a polygon one part
										// per ring (its shell, then its holes), and Z is carried over.
										for (int i = 0; i < feature.Geometry.NumGeometries; i++)
										{
											var subGeometry = feature.Geometry.GetGeometryN(i);
											foreach (var ring in subGeometry is polygon rings ? new geometry[] { rings.ExteriorRing }.Concat(rings.InteriorRings) : new[] { subGeometry })
											{
												var part = wdGeometry.AddPart();
												foreach (var coordinate in ring.Coordinates)
												{
													part.AddPoint(coordinate.X, coordinate.Y, coordinate.Z);
												}
											}
										}
										// Type code 4 makes SetValue project and encode the
										// assembled TWDGeometry.
										SetValue(buffer, id, ref idWritten, geometryTableField.Key, 4, wdGeometry, projection);
									}

									possibleFlush();
								}
							}
							else
							{
								// FloatFormat 0 parses with the invariant culture; any other value
								// uses sv-SE, where "1,5" reads as 1.5.
								var floatFormat = dialog.FloatFormat == 0
									? CultureInfo.InvariantCulture
									: CultureInfo.CreateSpecificCulture("sv-SE");
								Stream stream;
								if (!dialog.ImportFromClipboard)
								{
									stream = new FileStream(dialog.FileName, FileMode.Open);
								}
								else
								{
									stream = new MemoryStream(Encoding.UTF8.GetBytes(clipboardText));
								}

								using (StreamReader reader = new StreamReader(stream))
								{
									switch (dialog.ImportFormat)
									{
										// JSON array: same id precedence as the delimited import;
										// the flush check runs for every item, including items
										// that are not objects.
										case 4: // JSON
										{
											var jArray = JArray.Parse(reader.ReadToEnd());
											foreach (var item in jArray)
											{
												if (item is JObject jObject)
												{
													bool idWritten = false;
													Guid id;
													if (jObject.ContainsKey(idFieldName))
														id = new Guid(jObject.Value<string>(idFieldName)!);
													else if (jObject.ContainsKey(objectIDFieldName))
														id = IMB5ProtocolWorld.WorldIDAndDimension(jObject.Value<int>(objectIDFieldName),
															jObject.ContainsKey(dimensionIDFieldName)
																? jObject.Value<int>(dimensionIDFieldName)
																: 0, jObject.ContainsKey(dayPartFieldName)
																? jObject.Value<string>(dayPartFieldName)!
																: "");
													else
														id = Guid.NewGuid();
													foreach (var prop in jObject.Properties())
													{
														if (importFieldsInfoSearched(prop.Name, out uint key, out int keyToType))
														{
															SetValue(buffer, id, ref idWritten, key, keyToType,
																prop.Value as JValue, projection);
														}
													}
												}

												possibleFlush();
											}

											break;
										}
										case 3:
										{
											// GeoJSON: each feature's geometry goes to the schema
											// field named geometryField, then its properties go to
											// their mapped fields.
											var geojsonObj = JObject.Parse(reader.ReadToEnd());

											if (geojsonObj.ContainsKey("features"))
											{
												if (geojsonObj["features"] is JArray features)
												{
													foreach (var featureToken in features)
													{
														if (featureToken is JObject feature)
														{
															if (feature.ContainsKey("properties") && feature["properties"] is JObject properties)
															{
																bool idWritten = false;
																Guid id;
																if (properties.ContainsKey(idFieldName))
																	id = new Guid(properties.Value<string>(idFieldName)!);
																else if (properties.ContainsKey(objectIDFieldName))
																	id = IMB5ProtocolWorld.WorldIDAndDimension(properties.Value<int>(objectIDFieldName),
																		properties.ContainsKey(dimensionIDFieldName)
																			? properties.Value<int>(
																				dimensionIDFieldName)
																			: 0,
																		properties.ContainsKey(dayPartFieldName)
																			? properties.Value<string>(
																				dayPartFieldName)!
																			: "");
																else
																	id = Guid.NewGuid();
																// The geometry is written only when the schema has a
																// field with exactly that name; otherwise only the
																// properties are imported.
																if (schema.TryGetValue(geometryField, out var schemaEntryGeometryField))
																{
																	var wdGeometry = new TWDGeometry();
																	wdGeometry.SetFromGeoJSON(feature.Value<JObject>("geometry")!);
																	SetValue(buffer, id, ref idWritten, schemaEntryGeometryField.key, 4, wdGeometry, projection);
																}
																foreach (var prop in properties.Properties())
																{
																	if (importFieldsInfoSearched(prop.Name, out uint key, out int keyToType))
																	{
																		// Properties are written without the projection,
																		// even one holding geometry text; only the feature
																		// geometry is projected.
																		SetValue(buffer, id, ref idWritten, key,
																			keyToType, prop.Value as JValue, null);
																	}
																}
															}
															else
															{
																// A feature without a properties object gets a fresh
																// id and only its geometry.
																if (schema.TryGetValue(geometryField, out var schemaEntryGeometryField))
																{
																	var wdGeometry = new TWDGeometry();
																	wdGeometry.SetFromGeoJSON(feature.Value<JObject>("geometry")!);
																	var idWritten = false;
																	var id = Guid.NewGuid();
																	SetValue(buffer, id, ref idWritten, schemaEntryGeometryField.key, 4, wdGeometry, projection);
																}
															}
														}

														possibleFlush();
													}
												}
											}

											break;
										}
									
										case 1: // tab

											if (!loadFromAStream(reader, "\t", floatFormat, projection))
											{
												// The error box appears once, after the whole stream
												// is processed; the details are in the log.
												fDispatcher.BeginInvoke(() => MessageBoxes.ShowMessageBoxError("There were import errors, see the log file for details.", "Import erros"));
											}

											break;
										case 2: // comma
											if (!loadFromAStream(reader, ",", floatFormat, projection))
											{
												fDispatcher.BeginInvoke(() => MessageBoxes.ShowMessageBoxError("There were import errors, see the log file for details.", "Import erros"));
											}

											break;
										// The default branch also handles any format code other
										// than 1 to 5, as semicolon-separated.
										default: // case 0: // semicolon
											if (!loadFromAStream(reader, ";", floatFormat, projection))
											{
												fDispatcher.BeginInvoke(() => MessageBoxes.ShowMessageBoxError("There were import errors, see the log file for details.", "Import erros"));
											}

											break;
									}
								}
							}

							// Sends the last part of the buffer, which possibleFlush left behind
							// because it stayed under 4096 bytes.
							completeProgress();
						}
						catch (Exception e)
						{
							// Events signalled before the exception are not undone, so a failed
							// import can leave part of the data in the store.
							fDispatcher.BeginInvoke(() => MessageBoxes.ShowMessageBoxError(e.Message, "Exception importing data"));
						}
					}
					finally { fDispatcher.BeginInvoke(() => progress.Close()); }
				});
			}

			
		}

		/// <summary>
		/// Buffers one value from a typed source such as a shapefile row, a JValue or a
		/// TWDGeometry. The id marker (key 98) is written once per object through writtenID, before
		/// its first value. Type codes: 0 floating point, 1 signed, 2 unsigned, 3 string, 7 Guid, 4
		/// geometry, 5 and 6 palettes; any other code writes only the id.
		/// </summary>
		private static void SetValue(TByteBuffers aBuffer, Guid id, ref bool writtenID, uint key, int keyToType, object aValue, Projection? aProjection)
		{
			if (!writtenID)
			{
				aBuffer.Add(TByteBuffer.BB_key_guid(98, id));
				writtenID = true;
			}

			// A DBNull is sent as key 104 followed by the field key, so the store clears that
			// field.
			if (aValue is DBNull)
			{
				aBuffer.Add(TByteBuffer.BB_key_uint32(104, key));
				return;
			}

			switch (keyToType)
			{
				case 0:
				// The low three bits of the key select a single when they equal 5, and a double
				// otherwise.
				if ((key & 7) == 5)
				{
					if (aValue is JValue jValue32)
						aBuffer.Add(TByteBuffer.BB_key_single(key, jValue32.Value<Single>()));
					else
						aBuffer.Add(TByteBuffer.BB_key_single(key, Convert.ToSingle(aValue)));
				}
				else
				{
					if (aValue is JValue jValue64)
						aBuffer.Add(TByteBuffer.BB_key_double(key, jValue64.Value<Double>()));
					else
						aBuffer.Add(TByteBuffer.BB_key_double(key, Convert.ToDouble(aValue)));
				}

				break;
				case 1:
				{
					if (aValue is JValue jValueInt64)
						aBuffer.Add(TByteBuffer.BB_key_int64(key, jValueInt64.Value<Int64>()));
					else
					{
						// A double is truncated to Int32 before it is written as Int64, so 3.9 is
						// sent as 3; any other value that is not an Int64 is unboxed as an Int32.
						if (aValue is Double double64)
							aBuffer.Add(TByteBuffer.BB_key_int64(key, aValue is Int64 ? (Int64) aValue : (Int32) double64));
						else
							aBuffer.Add(TByteBuffer.BB_key_int64(key, aValue is Int64 ? (Int64) aValue : (Int32) aValue));
					}

					break;
				}
				case 2:
				{
					if (aValue is JValue jValueUint64)
						aBuffer.Add(TByteBuffer.BB_key_uint64(key, jValueUint64.Value<UInt64>()));
					else
					{
						// A double is truncated to UInt32; any other value that is not a UInt64
						// goes through Convert.ToUInt32.
						if (aValue is Double double64)
							aBuffer.Add(TByteBuffer.BB_key_uint64(key, aValue is UInt64 ? (UInt64) aValue : (UInt32) double64));
						else
							aBuffer.Add(TByteBuffer.BB_key_uint64(key, aValue is UInt64 ? (UInt64) aValue : Convert.ToUInt32(aValue)));
					}

					break;
				}
				case 3:
				if (aValue is JValue jValueString)
					aBuffer.Add(TByteBuffer.BB_key_string(key, jValueString.Value<String>()!));
				else
					aBuffer.Add(TByteBuffer.BB_key_string(key, (String) aValue));
				break;
				case 7:
				{
					if (aValue is Guid idGuid)
						aBuffer.Add(TByteBuffer.BB_key_guid(key, idGuid));
					else if (aValue is JValue jValueGuid)
						aBuffer.Add(TByteBuffer.BB_key_guid(key, new Guid(jValueGuid.Value<String>()!)));
					else
						aBuffer.Add(TByteBuffer.BB_key_guid(key, new Guid((String) aValue)));
					break;
				}
				case 4:
				{
					if (aValue is TWDGeometry twdGeometryComplex32)
					{
						// The projection, when given, maps the geometry before it is encoded to
						// bytes.
						var geometry = aProjection != null ? aProjection.ProjectGeometry(twdGeometryComplex32) : twdGeometryComplex32;
						aBuffer.Add(TByteBuffer.BB_key_bytes(key, geometry.Encode()));
					}
					else
					{
						if (aValue is JValue jValueStr)
						{
							// A JValue holds geometry as text and is parsed with CreateFromString
							// before projecting.
							var twdGeometry = TWDGeometry.CreateFromString(jValueStr.Value<string>()!);
							if (aProjection != null)
								twdGeometry = aProjection.ProjectGeometry(twdGeometry);
							aBuffer.Add(TByteBuffer.BB_key_bytes(key, twdGeometry.Encode()));
						}
						else
						{
							var twdGeometry = TWDGeometry.CreateFromString((String) aValue);
							if (aProjection != null)
								twdGeometry = aProjection.ProjectGeometry(twdGeometry);
							aBuffer.Add(TByteBuffer.BB_key_bytes(key, twdGeometry.Encode()));
						}
					}
					break;
				}
				case 5:
				// A palette arrives as JSON text and is deserialized, then encoded into its binary
				// form.
				if (aValue is JValue jValuePalette)
					aBuffer.Add(TByteBuffer.BB_key_bytes(key, JsonConvert.DeserializeObject<TDiscretePalette>(jValuePalette.Value<String>()!)!.Encode()));
				
				else
					aBuffer.Add(TByteBuffer.BB_key_bytes(key, JsonConvert.DeserializeObject<TDiscretePalette>((String) aValue)!.Encode()));
				break;
				case 6:
				if (aValue is JValue jValueRamp)
					aBuffer.Add(TByteBuffer.BB_key_bytes(key, JsonConvert.DeserializeObject<TRampPalette>(jValueRamp.Value<String>()!)!.Encode()));
				else
					aBuffer.Add(TByteBuffer.BB_key_bytes(key, JsonConvert.DeserializeObject<TRampPalette>((String) aValue)!.Encode()));
				break;
			}
		}

		/// <summary>
		/// Text overload used by the CSV and tab import. It strips surrounding quotes and parses
		/// with aFormat. It returns false when a field does not parse or is empty, instead of
		/// throwing. loadFromAStream counts a false as an import error, as it does an exception.
		/// </summary>
		private static bool SetValue(TByteBuffers aBuffer, Guid id, ref bool writtenID, uint key, int keyToType, string aValue, IFormatProvider aFormat, Projection? aProjection)
		{
			// ok stays true unless a value fails to parse or is empty; the id marker is written
			// even then.
			bool ok = true;
			if (!writtenID)
			{
				aBuffer.Add(TByteBuffer.BB_key_guid(98, id));
				writtenID = true;					
			}
			// Trim removes every leading and trailing quote: "\"abc\"" becomes abc.
			aValue = aValue.Trim('"');

			switch (keyToType)
			{
				case 0:
					if ((key & 7) == 5)
					{
						// NumberStyles.Float together with aFormat fixes the decimal separator:
						// with sv-SE "2,5" parses and "2.5" fails.
						if (Single.TryParse(aValue, NumberStyles.Float, aFormat, out var s))
							aBuffer.Add(TByteBuffer.BB_key_single(key, s));
						else
							ok = false;
					}
					else
					{
						if (Double.TryParse(aValue, NumberStyles.Float, aFormat, out var d))
							aBuffer.Add(TByteBuffer.BB_key_double(key, d));					
						else
							ok = false;
					}
					break;
				case 1:
					// Integers are parsed with the same style and culture as floats.
					if (Int64.TryParse(aValue, NumberStyles.Float, aFormat, out var i64))
						aBuffer.Add(TByteBuffer.BB_key_int64(key, i64));
					else
						ok = false;
					break;
				case 2:
					if (UInt64.TryParse(aValue, NumberStyles.Float, aFormat, out var u64))
						aBuffer.Add(TByteBuffer.BB_key_uint64(key, u64));					
					else
						ok = false;
					break;
				case 3:
					if (!string.IsNullOrEmpty(aValue))
						aBuffer.Add(TByteBuffer.BB_key_string(key, aValue.Replace("\"\"", "\"")));					
					else
						ok = false;
					break;
				case 7:
					// An invalid Guid text throws here; loadFromAStream catches that and logs it.
					if (!string.IsNullOrEmpty(aValue))
						aBuffer.Add(TByteBuffer.BB_key_guid(key, new Guid(aValue)));					
					else
						ok = false;
					break;
				
				case 4:
				{
					if (!string.IsNullOrEmpty(aValue))
					{
						// Geometry text is parsed, projected when a projection is given, and
						// encoded.
						var twdGeometry = TWDGeometry.CreateFromString(aValue);
						if (aProjection != null)
							twdGeometry = aProjection.ProjectGeometry(twdGeometry);
						aBuffer.Add(TByteBuffer.BB_key_bytes(key, twdGeometry.Encode()));
					}
					else
						ok = false;
					break;
				}

				case 5:
					if (!string.IsNullOrEmpty(aValue))
						aBuffer.Add(TByteBuffer.BB_key_bytes(key, JsonConvert.DeserializeObject<TDiscretePalette>(aValue.Replace("\"\"", "\""))!.Encode()));
					else
						ok = false;
					break;
				case 6:
					if (!string.IsNullOrEmpty(aValue))
						aBuffer.Add(TByteBuffer.BB_key_bytes(key, JsonConvert.DeserializeObject<TRampPalette>(aValue.Replace("\"\"", "\""))!.Encode()));
					else
						ok = false;
					break;
			}

			return ok;
		}

		/// <summary>
		/// Exports the collection. Fields come from the loaded table when the collection is open in
		/// the editor, else from the schema. After OK a worker task writes a shapefile (format 5),
		/// a GDAL output (6), or JSON (4), GeoJSON (3) or delimited text (0 semicolon, 1 tab, 2
		/// comma). The text formats go to a file, or to the clipboard when OutputTo is 1.
		/// </summary>
		public void MIExport()
		{
			TreeNodeHub hub = Hub;
			if (hub is TreeNodeHubNative tnhn)
			{
				var dialog = new ExportDialog
				{
					Title = "Export data from collection: " + Header,
					VisibilityFilter = Dataset != null ? Visibility.Collapsed : Visibility.Visible,
					GeometryType = 2,
					VisibilityEPSGs = Visibility.Collapsed,
					SrcEPSG = Bin!.DstEPSG != "" ? Bin.DstEPSG : Bin!.FindBaseProjectEPSG(),
					DstEPSG = Bin.SrcEPSG
				};
				DataSetBase? dataset = Dataset;
				if (dataset is DataSetCollection datasetCollection)
				{
					// dataset already in memory, use it							
					dialog.Filter = datasetCollection.Filter;
					dialog.Fields.Add(
						new ExportField
						{
							Name = "id",
							Type = "guid"
						});

					for (int i = 0; i < datasetCollection.Schema.Rows.Count; i++)
					{
						var schemaRow = datasetCollection.Schema.Rows[i];
						var fieldName = schemaRow[0] as string;

						if (!string.IsNullOrEmpty(fieldName))
						{
							var fieldType = schemaRow[2] as string;
							var fieldOptions = schemaRow[3] as string;
							var isGeometry = fieldName.Equals("SHAPE", StringComparison.OrdinalIgnoreCase)
							                 || fieldType!.Equals("complex:geometry", StringComparison.OrdinalIgnoreCase);
							
							dialog.Fields.Add(
								new ExportField
								{
									Name = fieldName,
									Type = fieldType!,
									Key = (schemaRow[1] as uint?) ?? 0,
									IsChecked = fieldName.Length > 0,
									IsGeometry = isGeometry,
									Options = fieldOptions!
								});
							// A geometry field sets the geometry type from the collection name and
							// shows the EPSG controls; without one they stay hidden.
							if (isGeometry)
							{
								if (Header!.Contains("road", StringComparison.OrdinalIgnoreCase) ||
								    Header.Contains("line", StringComparison.OrdinalIgnoreCase))
									dialog.GeometryType = 1;
								else
									dialog.GeometryType = 0;

								dialog.VisibilityEPSGs = Visibility.Visible;
							}
						}
					}
				}
				else
				{
					// A null datasetCollection makes the worker task load a fresh TWDDataTable
					// from the store.
					datasetCollection = null;
					// dataset not in memory, get fields from Schema
					var schema = new Dictionary<string, TWDSchemaEntry>();
					// When the schema cannot be read, the dialog shows no fields at all.
					if (IMB5ProtocolWorld.SchemaRead(SchemaEvent, schema))
					{
						dialog.Fields.Add(
							new ExportField
							{
								Name = "id",
								Type = "guid"
							});
						foreach (var schemaTag in schema)
						{
							var fieldName = schemaTag.Value.name;
							if (!string.IsNullOrEmpty(fieldName))
							{
								var fieldType = schemaTag.Value.type;
								var isGeometry = fieldName.Equals("SHAPE", StringComparison.OrdinalIgnoreCase)
								                 || fieldType.Equals("complex:geometry", StringComparison.OrdinalIgnoreCase);
								
								dialog.Fields.Add(
									new ExportField
									{
										Name = fieldName,
										Type = fieldType,
										Key = schemaTag.Value.key,
										IsChecked = true,
										IsGeometry = isGeometry
									});
								if (isGeometry)
								{
									if (Header!.Contains("road", StringComparison.OrdinalIgnoreCase) ||
									    Header.Contains("line", StringComparison.OrdinalIgnoreCase))
										dialog.GeometryType = 1;
									else
										dialog.GeometryType = 0;

									dialog.VisibilityEPSGs = Visibility.Visible;
								}
							}
						}
					}
				}

				if (dialog.ShowDialog() == true)
				{
					var progress = new ProgressDialog(new CancellationTokenSource())
					{
						Owner = Application.Current.MainWindow,
						WindowStartupLocation = WindowStartupLocation.CenterOwner,
						ProgressTitle = "Export collection data",
						ProgressAction = "Initialising output data source...",
						ProgressIndeterminate = true
					};
					progress.Show();
					var projection = dialog.SrcEPSG.Length > 0 && dialog.DstEPSG.Length > 0 && !dialog.SrcEPSG.Equals(dialog.DstEPSG, StringComparison.OrdinalIgnoreCase)
						? new Projection(dialog.SrcEPSG, dialog.DstEPSG)
						: null;
					Task.Run(() =>
					{
						// currentID is included in exception messages; only the shapefile export
						// updates it, when it writes the id column.
						var currentID = Guid.Empty;
						try
						{
							var floatFormat = dialog.FloatFormat == 0
								? CultureInfo.InvariantCulture
								: CultureInfo.CreateSpecificCulture("sv-SE");
							// Geometry types 2 and 3 are both points for the text formats; 1 is
							// lines and anything else polygons.
							GeometryFormat geometryFormat = dialog.GeometryType switch
							{
								1 => GeometryFormat.Line,
								2 => GeometryFormat.Point,
								3 => GeometryFormat.Point,
								_ => GeometryFormat.Polygon
							};
							// The loaded table is copied, so removing columns below leaves the
							// table on screen untouched.
							var data = datasetCollection != null
								? datasetCollection.Data.Copy()
								: new TWDDataTable(new TWDData(tnhn.Connection, "data").GetBin(Bin!.Header, true), Header!, 81920, 409600, true, dialog.ExportDecimalFields, dialog.ExportODFields, null, null, true);
							var table = data;
							// A filter produces a new table with only the matching rows through
							// DataView.ToTable.
							var dv = !string.IsNullOrEmpty(dialog.Filter) ? new DataView(table) : null;
							if (dv != null)
							{
								dv.Table = table;
								dv.RowFilter = dialog.Filter;
								table = dv.ToTable();
							}

							// Checked field names are upper-cased so that the column matching
							// below ignores case.
							var tableColumns = new HashSet<string>();
							string? geometryField = null;
							foreach (var col in dialog.Fields)
							{
								if (col.IsChecked)
								{
									tableColumns.Add(col.Name.ToUpper());
									if (col.IsGeometry)
										geometryField = col.Name.ToUpper();
								}
							}

							var columns = new List<string>();
							foreach (DataColumn column in table.Columns)
								columns.Add(column.ColumnName);

							// Unchecked columns are removed, except that id10 stays when
							// ExportDecimalFields is set and origin and destination stay when
							// ExportODFields is set.
							foreach (var column in columns)
							{
								if (!tableColumns.Contains(column.ToUpper()))
								{
									bool removeColumn = true;
									switch (column)
									{
										case "id10":
											removeColumn = !dialog.ExportDecimalFields;
											break;
										case "origin":
										case "destination":
											removeColumn = !dialog.ExportODFields;
											break;
									}
									if (removeColumn)
										table.Columns.Remove(column);
								}
							}

							// The last column matching the geometry field name is used; with no
							// checked geometry field none matches.
							DataColumn? geometryColumn = null;
							foreach (DataColumn column in table.Columns)
							{
								if (column.ColumnName.Equals(geometryField!, StringComparison.OrdinalIgnoreCase))
								{
									geometryColumn = column;
								}
							}

							bool firstRow = true;

							progress.ProgressAction = "Exporting data...";
							
							var skippedRows = 0;
							int current_row = 0;
							// Shapefile output exists only for file output; format 5 sent to the
							// clipboard falls through to the text branch.
							if (dialog.ExportFormat == 5 && dialog.OutputTo == 0)
							{
								Shapefile? shapeFile = null;
								// Types 2 and 3 both write points: 3 takes them from X/Y columns
								// only, 2 from the geometry, with X/Y as fallback.
								switch (dialog.GeometryType)
								{
									case 2:
									case 3:
										shapeFile = new PointShapefile();
										break;
									case 1:
										shapeFile = new LineShapefile();
										break;
									case 0:
										shapeFile = new PolygonShapefile();
										break;
								}

								shapeFile!.Filename = dialog.FileName;
								DataColumn? xColumn = null, yColumn = null;

								var actualColumnHeaders = new HashSet<DataColumn>();

								foreach (DataColumn c in table.Columns)
								{
									// Attribute columns leave out TWDGeometry columns and a string
									// SHAPE column, because those carry the shape itself.
									if (c != null && !String.IsNullOrEmpty(c.ColumnName) && c.DataType != typeof(TWDGeometry))									{
										
										if (!(c.ColumnName.Equals("SHAPE") && c.DataType == typeof(String)))										{
											if (dialog.GeometryType == 3 || dialog.GeometryType == 2)
											{
												// Columns x, x_centroid, y and y_centroid, in any
												// case, are taken as coordinates; with type 3 they
												// are not exported as attributes, with type 2 they
												// are.
												if ("|x|x_centroid|y|y_centroid|".Contains("|" + c.ColumnName.ToLower() + "|"))
												{
													if ("|x|x_centroid|".Contains("|" + c.ColumnName.ToLower() + "|"))
														xColumn = c;
													else
														yColumn = c;

													if (dialog.GeometryType != 2) continue;
												}
											}
										
											// Complex values and Guids become untyped attribute
											// columns, since they are written as text; other
											// columns keep their data type.
											if (c.DataType!.IsSubclassOf(typeof(TWDComplexValue)) || c.DataType == typeof(Guid))
												shapeFile.Attributes.Table.Columns.Add(new System.Data.DataColumn(c.ColumnName));
											else
												shapeFile.Attributes.Table.Columns.Add(new System.Data.DataColumn(c.ColumnName, c.DataType));
											actualColumnHeaders.Add(c);
										}
									}
								}

								foreach (DataRow row in table.Rows)
								{
									// The percentage uses the row index before it is incremented:
									// row 50 of 200 reports 25.
									progress.ProgressValuePercent = current_row * 100 / table.Rows.Count;
									current_row++;
									if (progress.IsCancelled)
										break;
									if (row != null)
									{
										Shape? shape = null;
										switch (dialog.GeometryType)
										{
											case 3:
											{
												// Type 3 reads both coordinates as doubles and
												// projects them in place.
												double value0 = (double)row[xColumn!], value1 = (double)row[yColumn!];
												projection?.ProjectGeometryPoint(ref value0, ref value1);
												shape = new Shape(new coordinate(value0, value1));
												break;
											}
											case 2:
											shape = null;
											break;
											case 1:
											shape = new(FeatureType.Line);
											break;
											case 0:
											shape = new(FeatureType.Polygon);
											break;
										}

										var values = new List<object>();
										var addedColumnNames = new List<string>();
										foreach (DataColumn column in table.Columns)
										{
											if (column != null && !String.IsNullOrEmpty(column.ColumnName))											{
												var objectValue = row[column];

												// Nulls and values are added only for attribute
												// columns, so values stays in step with the
												// shapefile's columns.
												if (row.IsNull(column))
												{
													if (actualColumnHeaders.Contains(column))
													{
														values.Add(DBNull.Value);
														addedColumnNames.Add(column.ColumnName);
													}
												}
												else if (actualColumnHeaders.Contains(column))
												{
													if (column.DataType!.IsSubclassOf(typeof(TWDComplexValue)))
													{
														values.Add((objectValue as TWDComplexValue)!.GetJSON());
														addedColumnNames.Add(column.ColumnName);
													}
													else if (column.DataType == typeof(Double))
													{														
														values.Add((double)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}
													else if (column.DataType == typeof(Single))
													{														
														values.Add((Single)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}
													else if (column.DataType == typeof(UInt32))
													{														
														values.Add((uint)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}
													else if (column.DataType == typeof(UInt64))
													{														
														values.Add((UInt64)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}
													else if (column.DataType == typeof(Int32))
													{														
														values.Add((int)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}
													else if (column.DataType == typeof(Int64))
													{														
														values.Add((Int64)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}													
													else if (column.DataType == typeof(string))
													{																											
														values.Add((String)objectValue);
														addedColumnNames.Add(column.ColumnName);
													}
													else
													{														
														// Types without their own branch are exported
														// through ToString; for the id column the Guid is
														// also kept for error messages.
														values.Add(objectValue.ToString()!);
														
														addedColumnNames.Add(column.ColumnName);
														if (column.ColumnName == "id")
															currentID = objectValue is Guid valueID ? valueID : Guid.Empty;
													}
												}
												else if (column.ColumnName.Equals("SHAPE") && column.DataType == typeof(String))												{
													if (dialog.GeometryType != 3)
													{
														var twdGeometry1 = new TWDGeometry((String) objectValue);
														if (IsValidGeometry(twdGeometry1, dialog.GeometryType))
														{
															// Points replace the shape; lines and polygons add
															// parts to the shape created earlier for this row.
															if (dialog.GeometryType == 2)
																shape = PointShape(projection, twdGeometry1);
															else
																ConvertWDGeometryToShape(dialog, projection, twdGeometry1, shape!);
														}
														else
														{
															Log.WriteLn($"skipped invalid geometry for {currentID} in export to shape ({(string)objectValue})", LogLevel.llWarning);
															shape = null;
															progress.ProgressError = true;
														}
													}
												}
												else if (column.DataType == typeof(TWDGeometry))
												{
													if (dialog.GeometryType != 3)
													{
														if (objectValue is TWDGeometry twdGeometry2)
														{
															if (IsValidGeometry(twdGeometry2, dialog.GeometryType))
															{
																if (dialog.GeometryType == 2)
																	shape = PointShape(projection, twdGeometry2);
																else
																	ConvertWDGeometryToShape(dialog, projection, twdGeometry2, shape!);
															}
															else
															{
																Log.WriteLn($"skipped invalid geometry for {currentID} in export to shape ({twdGeometry2.GetJSON()})", LogLevel.llWarning);
																shape = null;
																progress.ProgressError = true;
															}
														}
													}
												}
											}
										}

										// A point row without a usable geometry falls back to the
										// X/Y columns, when both were found.
										if (shape == null && dialog.GeometryType == 2 && xColumn != null && yColumn != null) {
											double x = (double) row[xColumn], y = (double) row[yColumn];
											projection?.ProjectGeometryPoint(ref x, ref y);
											shape = new Shape(new coordinate(x, y));
										}
										
										if (shape != null)
										{
											// The attribute values are copied only when their
											// count matches the feature row. Otherwise the sorted
											// column names of both are written to
											// column_export_problem.txt in the working directory,
											// replacing any earlier content.
											var feature = shapeFile.AddFeature(shape.ToGeometry());
											var addValues = values.ToArray();
											if (feature.DataRow.ItemArray.Length == addValues.Length)
												feature.DataRow.ItemArray = addValues;
											else
											{
												var collumnNames = new List<string>();
												for(int counter = 0; counter < shapeFile!.Attributes.Table.Columns.Count; counter ++)
												{
													collumnNames.Add(shapeFile.Attributes.Table.Columns[counter].ColumnName);
												}
												
												var errorKeys = string.Join('\t', collumnNames.Order());
												var errorValues = string.Join('\t', addedColumnNames.Order().Select(o => o.ToString()));
												File.WriteAllText("column_export_problem.txt", errorKeys + "\n" + errorValues);
											}
										}
										else
											skippedRows++;
									}
								}

								progress.ProgressAction = "Finishing up...";
								// The shapefile is saved first, and the projection file is written
								// afterwards by SaveProjection.
								shapeFile.Save();
								// The destination EPSG wins over the source. "EPSG:n" is read as a
								// code, any other text as a proj4 string, and no text at all gives
								// the fixed code 28992.
								var epsg = dialog.DstEPSG != "" ? dialog.DstEPSG : dialog.SrcEPSG;
								if (epsg != "") {
									if (epsg.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase))
									{
										var code = int.Parse(epsg.Substring(5).Trim());
										shapeFile.Projection = ProjectionInfo.FromEpsgCode(code);
									}
									else
									{
										shapeFile.Projection = ProjectionInfo.FromProj4String(epsg, null, -1);
									}
								} else {
									shapeFile.Projection = ProjectionInfo.FromEpsgCode(28992);
								}
								shapeFile.SaveProjection();
							}
							else if (dialog.ExportFormat == 6 && dialog.OutputTo == 0)
							{
								// Only an "EPSG:n" text gives its code; anything else falls back
								// to 28992.
								var epsg = string.IsNullOrEmpty(dialog.DstEPSG) ? dialog.SrcEPSG : dialog.DstEPSG;
								var epsgCode = epsg.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase)
									? int.Parse(epsg.Substring(5))
									: 28992;
								GeometryFormat gf = GeometryFormat.None;
								Dictionary<string, TWDSchemaEntry> geoColumns = new Dictionary<string, TWDSchemaEntry>();
								// Every checked field is passed with its name, key, type and
								// options.
								foreach (var col in dialog.Fields)
								{
									if (col.IsChecked)
									{
										geoColumns.Add(col.Name, new TWDSchemaEntry { name = col.Name, key = col.Key, type = col.Type, options = col.Options });
									}
								}
								GDALDataTable.ConvertFromDataTable(table, Bin!.Header, Header!, dialog.FileName, epsgCode, true, gf, Int32.MaxValue, geoColumns, i =>
								{
									progress.ProgressValuePercent = i * 100 / table.Rows.Count;
								});
							}
							else
							{
								// OutputTo 1 writes into memory for the clipboard; any other value
								// creates or overwrites the file.
								Stream stream = dialog.OutputTo != 1
									? new FileStream(dialog.FileName, FileMode.Create)
									: new MemoryStream();
								using (Stream s = stream)
								{
									using (StreamWriter sw = new StreamWriter(s, Encoding.UTF8))
									{
										switch (dialog.ExportFormat)
										{
											case 4: // JSON
												// Rows are comma-separated with no comma before the
												// first, which keeps the array valid JSON.
												sw.Write("[");
												foreach (DataRow row in table.Rows)
												{
													progress.ProgressValuePercent = current_row * 100 / table.Rows.Count;
													current_row++;
													if (progress.IsCancelled)
														break;
													if (row != null)
													{
														if (firstRow)
															firstRow = false;
														else
															sw.Write(",");
														// JSON and GeoJSON always use the invariant culture;
														// only the delimited formats use the chosen float
														// format.
														sw.WriteLine(TWDDataTable.RowToJSON(row, 
															table.Columns, CultureInfo.InvariantCulture, geometryFormat, "\t", projection!, geometryColumn));
													}
												}

												sw.Write("]");
												break;
											case 3:
												sw.Write("{\"type\": \"FeatureCollection\",");
												sw.Write("\"features\": [");
												foreach (DataRow row in table.Rows)
												{
													progress.ProgressValuePercent = current_row * 100 / table.Rows.Count;
													current_row++;
													if (progress.IsCancelled)
														break;
													if (row != null)
													{
														if (firstRow)
															firstRow = false;
														else
															sw.Write(",");
														sw.WriteLine(TWDDataTable.RowToGeoJSON(row, 
															table.Columns, CultureInfo.InvariantCulture, geometryFormat, "\t", projection!, geometryColumn));
													}
												}

												sw.Write("]}");
												break;
											case 0: // semicolon
											case 1: // tab
											case 2: // comma
												// Format 0 uses ";", 2 uses "," and 1 falls to tab.
												var separator = dialog.ExportFormat switch
												{
													0 => ";",
													2 => ",",
													_ => "\t"
												};
												sw.WriteLine(TWDDataTable.RowToCSVHeaders(table.Columns, separator));
												foreach (DataRow row in table.Rows)
												{
													progress.ProgressValuePercent = current_row * 100 / table.Rows.Count;
													current_row++;
													if (progress.IsCancelled)
														break;
													if (row != null)
													{
														sw.WriteLine(TWDDataTable.RowToCSV(row, table.Columns, floatFormat, geometryFormat, separator, projection!, geometryColumn));
													}
												}

												break;
										}

										progress.ProgressAction = "Finishing up...";
										sw.Flush();
										// The memory contents are decoded as UTF-8 and put on the
										// clipboard on the UI thread.
										if (s is MemoryStream ms)
										{
											var text = Encoding.UTF8.GetString(ms.ToArray());
											fDispatcher.BeginInvoke(() => Clipboard.SetText(text));
										}

										sw.Close();
										s.Close();
									}
								}
							}
							// The DataView is detached from its table before it is disposed.
							if (dv != null)
							{
								dv.Table = null!;
								dv.Dispose();
							}

							// A TWDDataTable also releases its bin data before it is disposed; any
							// other table is only disposed.
							if (table is TWDDataTable dataTable)
							{
								dataTable.Bin.Data.Cleanup(false);
								dataTable.Dispose();
							}
							else
								table.Dispose();
							

							// The warning only reports invalid geometries from the shapefile
							// branch; skippedRows also counts rows that had no shape at all.
							if (progress.ProgressError)
							{
								fDispatcher.BeginInvoke(() => 
									MessageBoxes.ShowMessageBoxWarning($"Errors during export, skipped {skippedRows} rows.\nSee log file for details...", "Export errors"));	
							}
						}
						catch (Exception e)
						{
							fDispatcher.BeginInvoke(() => MessageBoxes.ShowMessageBoxError($"Exception exporting collection data: {e.Message}\ncurrentID id: {currentID}", "Exception exporting collection"));
						}
						finally { fDispatcher.BeginInvoke(() => progress.Close()); }
					});
				}
			}
		}

		/// <summary>
		/// Polygons need every part to have at least 3 points and lines at least 2; a point needs
		/// exactly one part with one point. A geometry without parts passes for lines and polygons,
		/// and unknown types always pass.
		/// </summary>
		private static bool IsValidGeometry(TWDGeometry aGeometry, int aGeometryType)
		{
			switch (aGeometryType) {
				case 0: // polygons
					foreach (var part in aGeometry.Parts) {
						if (part.Points.Count < 3)
							return false;
					}
					return true;

				case 1: // lines
					foreach (var part in aGeometry.Parts) {
						if (part.Points.Count < 2)
							return false;
					}
					return true;

				case 2: // points
					return aGeometry.Parts.Count == 1 && aGeometry.Parts[0].Points.Count == 1;
			}

			return true;
		}

		/// <summary>
		/// Projects the geometry when a projection is given and uses its first point; callers run
		/// IsValidGeometry first, so that point exists.
		/// </summary>
		private static Shape PointShape(Projection? projection, TWDGeometry geometry)
		{
			var point = (projection?.ProjectGeometry(geometry) ?? geometry).Parts[0].Points[0];
			return new Shape(new coordinate(point.x, point.y));
		}

		/// <summary>
		/// Adds the geometry's parts to the shape according to PartFilter: 0 all parts, 1 the part
		/// with the most points, 2 the first part, 3 every part with at least 6 points. Only filter
		/// 0 closes polygon rings. Point geometry adds nothing.
		/// </summary>
		private static void ConvertWDGeometryToShape(ExportDialog dialog, Projection? projection, TWDGeometry geometry, Shape shape)
		{
			var twdGeometry = projection != null ? projection.ProjectGeometry(geometry) : geometry;
			if (dialog.GeometryType != 2)
			{
				switch (dialog.PartFilter)
				{
					case 0:
						foreach (var part in twdGeometry.Parts)
						{
							var coords = new List<coordinate>();
							foreach (var p in part.Points)
							{
								coords.Add(new coordinate(p.x, p.y));
							}

							if (dialog.GeometryType == 0)
							{
								// ClosePolygon is applied to each ring before it is added.
								WorldShapeFile.ClosePolygon(coords);
							}

							shape.AddPart(coords, CoordinateType.Regular);
						}

						break;
					case 1:
						TWDGeometryPart? biggestPart = null;
						foreach (var part in twdGeometry.Parts)
						{
							// The strict comparison keeps the earlier part when two have the same
							// number of points.
							if ((biggestPart?.Points.Count ?? 0) < part.Points.Count)
							{
								biggestPart = part;
							}
						}

						if (biggestPart != null)
						{
							var coords = new List<coordinate>();
							foreach (var p in biggestPart.Points)
							{
								coords.Add(new coordinate(p.x, p.y));
							}

							shape.AddPart(coords, CoordinateType.Regular);
						}

						break;
					case 2:
						if (twdGeometry.Parts.Count > 0)
						{
							var part = twdGeometry.Parts[0];
							var coords = new List<coordinate>();
							foreach (var p in part.Points)
							{
								coords.Add(new coordinate(p.x, p.y));
							}
							shape.AddPart(coords, CoordinateType.Regular);
						}
						break;

					case 3:
						foreach (var part in twdGeometry.Parts)
						{
							if (part.Points.Count >= 6)
							{
								var coords = new List<coordinate>();
								foreach (var p in part.Points)
								{
									coords.Add(new coordinate(p.x, p.y));
								}

								shape.AddPart(coords, CoordinateType.Regular);
							}
						}

						break;
				} // switch
			}
		}

		/// <summary>
		/// Reprojects a fully loaded collection from one EPSG to another, either the SHAPE geometry
		/// or a pair of X/Y fields. It sends one event per object and stores the chosen EPSGs on
		/// the bin afterwards.
		/// </summary>
		public void MIReProject()
		{
			if (Dataset is DataSetCollection ds && ds.TotalCount == ds.LoadedCount)
			{
				var dialog = new ReProjectParameters
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
				};
				var schema = new Dictionary<string, TWDSchemaEntry>();
				if (IMB5ProtocolWorld.SchemaRead(SchemaEvent, schema))
				{
					// Field names are offered sorted; a field named SHAPE in any case is
					// preselected, and without one the X/Y mode is chosen.
					foreach (var entry in schema.OrderBy(entry => entry.Value.name).Select(entry => entry.Value.name))
					{
						if (entry!.Equals("SHAPE", StringComparison.OrdinalIgnoreCase))
						{
							dialog.ShapeFieldChecked = true;
							dialog.ShapeFieldName = entry;
						}
						dialog.FieldNames.Add(entry);
					}
					if (!dialog.ShapeFieldChecked)
						dialog.XYFieldsChecked = true;
				}
				else
				{
					// Without a schema the dialog defaults to SHAPE and offers no field names.
					dialog.ShapeFieldChecked = true;
				}

				if (Bin!.SrcEPSG != "")
					dialog.SrcEPSG = Bin.SrcEPSG;
				dialog.DstEPSG = Bin.DstEPSG != "" ? Bin.DstEPSG : Bin.FindBaseProjectEPSG();

				if (dialog.ShowDialog() == true)
				{
					try
					{
						var projection = new Projection(dialog.SrcEPSG, dialog.DstEPSG);
						// The chosen field names must exist in the loaded table and in the schema;
						// a missing name throws, and the catch below shows the exception.
						var xColumn = ds.Data.Columns[dialog.XYFieldsChecked ? dialog.XFieldName : dialog.ShapeFieldName];
						var xKey = schema[dialog.XYFieldsChecked ? dialog.XFieldName : dialog.ShapeFieldName].key;
						var yColumn = dialog.XYFieldsChecked ? ds.Data.Columns[dialog.YFieldName] : null;
						var yKey = dialog.XYFieldsChecked ? schema[dialog.YFieldName].key : 0;
						var buffer = new TByteBuffers();
						for (var j = 0; j < ds.Data.Rows.Count; j++)
						{
							var row = ds.Data.Rows[j];
							// An object without coordinates has nothing to project.
							if (row.IsNull(xColumn!) || (yColumn != null && row.IsNull(yColumn)))
								continue;
							var id = (Guid) row["id"];
							buffer += TByteBuffer.BB_key_guid(98, id);
							if (yColumn != null)
							{
								// X and Y are projected as a pair, with NaN for the height.
								var p = projection.SourceToDest((double) row[xColumn!], (double) row[yColumn], Double.NaN);
								buffer += TByteBuffer.BB_key_double(xKey, p.X);
								buffer += TByteBuffer.BB_key_double(yKey, p.Y);
							}
							else
							{
								// The loaded table holds geometry as JSON text, as
								// ProcessResponseData stores it, so it is parsed back before
								// projecting.
								var complex = new TWDGeometry((String) row[xColumn!]);
								var projected = projection.ProjectGeometry(complex);
								buffer += TByteBuffer.BB_key_bytes(xKey, projected.Encode());
							}

							// Each object is sent at once as its own event, unlike LoopGeometries,
							// which batches.
							CollectionEvent!.SignalEventOrStream(buffer.Join());
							buffer.Clear();
						}

						// The bin's EPSGs change only after every row was sent; an exception
						// leaves them as they were.
						Bin.SrcEPSG = dialog.SrcEPSG;
						Bin!.DstEPSG = dialog.DstEPSG;
						MessageBoxes.ShowMessageBoxInfo("Please reload the collection to view the changed values..", "Reload collection");
					}
					catch (Exception e)
					{
						MessageBoxes.ShowMessageBoxError($"Exception re-projecting geometries: {e}", "Exception during re-projection");
					}
				}
			}
			else
				MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is fully loaded..", "Collection not fully loaded");
		}

		/// <summary>
		/// Outcome of one geometry fix in LoopGeometries: PROCESSED geometries are sent back, ERROR
		/// ones are counted and not sent, NO_ACTION ones are left alone.
		/// </summary>
		protected enum LGR_Result
		{
			NO_ACTION,
			PROCESSED,
			ERROR
		}

		public void MIReverseGeometries()
		{
			LoopGeometries("reversing", (aGeometry) =>
			{
				// Every geometry is reversed and sent back.
				aGeometry.Reverse();
				return LGR_Result.PROCESSED;
			});
		}
		public void MICleanupGeometries()
		{
			LoopGeometries("cleaning up", (aGeometry) =>
			{
				// Parts with fewer than 3 points are dropped, but only when the geometry has
				// several parts and at least one part remains. Parts of 5, 2 and 2 points keep the
				// 5-point part; parts of 2 and 2 points are left alone.
				if (aGeometry.Parts.Count > 1)
				{
					var partsToRemove = new List<TWDGeometryPart>();
					foreach (var part in aGeometry.Parts)
					{
						if (part.Points.Count < 3)
							partsToRemove.Add(part);
					}

					if (partsToRemove.Count > 0 && partsToRemove.Count < aGeometry.Parts.Count)
					{
						foreach (var part in partsToRemove)
						{
							aGeometry.Parts.Remove(part);
						}

						return LGR_Result.PROCESSED;
					}
											
					return LGR_Result.NO_ACTION;
				}
				return LGR_Result.NO_ACTION;
			});
		}
		public void MIFixWindingsGeometries()
		{
			LoopGeometries("fix windings", (aGeometry) =>
			{
				if (aGeometry.Parts.Count > 0)
				{
					// A negative area of the first part reverses the whole geometry, all parts
					// included.
					if (aGeometry.Parts[0].Area() < 0.0)
					{
						aGeometry.Reverse();
						return LGR_Result.PROCESSED;
					}
				}
				return LGR_Result.NO_ACTION;
			});
		}
		public void MIFixWindingsGeometriesFirstPartSolid()
		{
			LoopGeometries("fix first geometry part solid", (aGeometry) =>
			{
				if (aGeometry.Parts.Count > 0)
				{
					// Only the first part's points are reversed here; the other parts keep their
					// order.
					if (aGeometry.Parts[0].Area() < 0.0)
					{
						aGeometry.Parts[0].Points.Reverse();
						return LGR_Result.PROCESSED;
					}
				}
				return LGR_Result.NO_ACTION;
			});
		}
		/// <summary>
		/// Merges all parts into the first one when their ends touch within
		/// MAX_PART_MERGE_DISTANCE. First part (0,0)-(1,0) and part (1,0.05)-(2,0): the start is
		/// 0.05 from the end, so (2,0) is appended. When any part cannot be joined the result is
		/// ERROR, and LoopGeometries then sends nothing for the geometry, so the other merges are
		/// dropped too.
		/// </summary>
		public void MIMergeRoadPartsGeometries()
		{
			LoopGeometries("merge road parts", (aGeometry) =>
			{
				if (aGeometry.Parts.Count > 1)
				{
					var result = LGR_Result.PROCESSED;
					var partsToRemove = new List<TWDGeometryPart>();
					var firstPart = aGeometry.Parts[0];
					var start = firstPart.FirstPoint;
					var stop = firstPart.LastPoint;
					for (int i = 1; i < aGeometry.Parts.Count; i++)
					{
						var part = aGeometry.Parts[i];
						if (part.Points.Count >= 2)
						{
							var pStart = part.FirstPoint;
							var pStop = part.LastPoint;
							// Start touches the current end: the part is appended without its
							// first point, which would repeat the shared end.
							if (pStart.Distance(stop) <= MAX_PART_MERGE_DISTANCE)
							{
								for (int j = 1; j < part.Points.Count; j++)
								{
									var value = part.Points[j];
									firstPart.Points.Add(value);
								}
								partsToRemove.Add(part);
							}
							else if (pStop.Distance(start) <= MAX_PART_MERGE_DISTANCE)
							{
								// End touches the current start: all points but the last are
								// inserted at the front in their own order.
								for (int j = 0; j < part.Points.Count - 1; j++)
								{
									var value = part.Points[j];
									firstPart.Points.Insert(j, value);
								}
								partsToRemove.Add(part);
							}
							else if (part.Points.Count == 2)
							{
								// A two-point part that runs the other way is joined end to end:
								// only its first point is appended.
								if (pStop.Distance(stop) <= MAX_PART_MERGE_DISTANCE)
								{
									for (int j = part.Points.Count - 2; j >= 0; j--)
									{
										var value = part.Points[j];
										firstPart.Points.Add(value);
									}
									partsToRemove.Add(part);
								}
								else if (pStart.Distance(start) <= MAX_PART_MERGE_DISTANCE)
								{
									// Reversed prepend: the points after the shared start are
									// inserted at the front, which reverses their order.
									for (int j = 1; j < part.Points.Count; j++)
									{
										var value = part.Points[j];
										firstPart.Points.Insert(0, value);
									}
									partsToRemove.Add(part);
								}
								else
									result = LGR_Result.ERROR;
							}
							else
								result = LGR_Result.ERROR;
						}
						else
							result = LGR_Result.ERROR;
						// The next part is matched against the ends of the first part as it has grown.
						start = firstPart.FirstPoint;
						stop = firstPart.LastPoint;
					}
					foreach (var part in partsToRemove)
					{
						aGeometry.Parts.Remove(part);
					}
					return result;
				}
				return LGR_Result.NO_ACTION;
			});
		}
		/// <summary>
		/// Applies aFixGeometry to the SHAPE geometry of every loaded row. Changed geometries are
		/// buffered as id marker plus encoded bytes and signalled whenever more than 81920 bytes
		/// are pending, and the rest at the end. A partly loaded collection is processed only after
		/// the user confirms.
		/// </summary>
		protected void LoopGeometries(string aActionDescription, Func<TWDGeometry, LGR_Result> aFixGeometry)
		{
			if (Dataset is DataSetCollection dataset)
			{
				if (dataset.TotalCount == dataset.LoadedCount || MessageBoxes.ShowMessageBoxConfirm("The collection is not fully loaded, only loaded objects will be affected.\nOnly press OK if this was the intention..", "Collection not fully loaded", MessageBoxImage.Warning, MessageBoxResult.No))
				{
					var schema = new Dictionary<string, TWDSchemaEntry>();
					if (IMB5ProtocolWorld.SchemaRead(SchemaEvent, schema))
					{
						var xColumn = dataset.Data.Columns["SHAPE"];
						// Key 0 when the schema has no SHAPE field, which stops the action with
						// the error below.
						var xKey = schema.TryGetValue("SHAPE", out var shapeEntry) ? shapeEntry.key : 0;
						if (xColumn != null && xKey > 0)
						{
							var progressCount = 0;
							var progressErrorCount = 0;
							var buffer = new TByteBuffers();
							for (var j = 0; j < dataset.Data.Rows.Count; j++)
							{
								var row = dataset.Data.Rows[j];
								if (row.IsNull(xColumn))
									continue;
								var id = (Guid) row["id"];
								// The table stores geometry as JSON text, so each geometry is
								// parsed fresh before the fix.
								var complex = new TWDGeometry((String) row[xColumn]);
								switch (aFixGeometry(complex))
								{
									case LGR_Result.PROCESSED:
										progressCount++;
										buffer += TByteBuffer.BB_key_guid(98, id);
										buffer += TByteBuffer.BB_key_bytes(xKey, complex.Encode());
										if (buffer.TotalRemaining > 81920)
										{
											CollectionEvent!.SignalEvent(buffer.Join());
											buffer.Clear();
										}
										break;
									case LGR_Result.ERROR:
										progressErrorCount++;
										break;
								}
							}
							// Sends the last batch, which stayed under the 81920-byte threshold.
							if (buffer.TotalRemaining > 0)
							{
								CollectionEvent!.SignalEvent(buffer.Join());
								buffer.Clear();
							}
							if (progressErrorCount == 0)
								MessageBoxes.ShowMessageBoxInfo($"Done {aActionDescription} of {progressCount} geometries.\n" +
								                               $"Please reload the collection to view the changed values..", "Reload collection");
							else
								MessageBoxes.ShowMessageBoxWarning($"Done {aActionDescription} of {progressCount} geometries.\n{progressErrorCount} geometries had errors processing.\n" +
								                               $"Please reload the collection to view the changed values..", "Reload collection");
						}
						else
							MessageBoxes.ShowMessageBoxError("Could not find SHAPE field", "Error " + aActionDescription + " of geometries");
					}
					else
						MessageBoxes.ShowMessageBoxError("Could not load schema", "Error " + aActionDescription + " of geometries");
				}
			}
			else
				MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is loaded..", "Collection not loaded");
		}

		/// <summary>
		/// Asks the store to recalculate timestamps. For a loaded collection it sends key 113 with
		/// value 1 and a 600 timeout on the collection event; for an unloaded one it inquires
		/// timestamps through a fresh TWDCollection.
		/// </summary>
		public void MIReCalculateTimestamps()
		{
			if (Hub is TreeNodeHubNative hubNative)
			{
				if (Dataset is DataSetCollection)
				{
					CollectionEvent!.Request(TByteBuffer.BB_key_double(113, 1),
						out int reason, 600);
					if (reason == 0)
					{
						MessageBoxes.ShowMessageBoxOK("Recalculation of timestamps was accepted", "Timestamp recalculation");
					}
					else if (reason == 5) // Timeout
						MessageBoxes.ShowMessageBoxWarning("Recalculation of timestamps has timed-out but is probably still running", "Timestamp recalculation");
					else
						MessageBoxes.ShowMessageBoxError($"Recalculation of timestamps was NOT accepted ({reason})", "Timestamp recalculation");
				}
				else
				{
                    TWDData data = new TWDData(hubNative.Connection, "data");
                    TWDBin bin = data.GetBin(Bin.Header, true);
					TWDCollection<object> collection = bin.GetCollectionUnique<object>(Header!);
					// An empty timestamp list is reported as not accepted or no timestamped data
					// found.
					if (collection.InquireTimestamps().Count > 0)
						MessageBoxes.ShowMessageBoxOK("Recalculation of timestamps was accepted", "Timestamp recalculation");
					else
						MessageBoxes.ShowMessageBoxOK("Recalculation of timestamps was NOT accepted or no timestamped data was found", "Timestamp recalculation");
                    data.Cleanup(false);
				}
			}
		}
		
		/// <summary>
		/// Removes the timestamp groups the user selects. For a loaded collection it signals key 80
		/// with each group and removes the matching local timestamps; otherwise it calls
		/// TruncateTimestamped on a fresh collection.
		/// </summary>
		public void MIRemoveTimestampGroups()
		{
			if (Hub is TreeNodeHubNative hubNative)
			{
				var dialog = new SelectTimestampGroupsToRemoveWindow()
				{
					Owner = Application.Current.MainWindow,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
				};

				if (Dataset is DataSetCollection dataset)
				{
					foreach (var t in dataset.Timestamps)
					{
						dialog.AddTimestamp(t.Timestamp);
					}
					if (dialog.ShowDialog() == true) {
						// Matches are collected first and removed in a second step, because the
						// list cannot change while it is being enumerated.
						var removeList = new List<TimestampEntry>();
						foreach (var entry in dialog.Groups)
						{
							if (entry.Selected) 
							{
								CollectionEvent!.SignalEvent(TByteBuffer.BB_key_int32(80, entry.Group));
								lock (dataset.Timestamps)
								{
									foreach (var tEntry in dataset.Timestamps)
									{
										// A timestamp belongs to a group by its integer part: 12.7
										// matches group 12.
										if ((int)tEntry.Timestamp == entry.Group)
											removeList.Add(tEntry);
									}
								}
							}
						}
						lock (dataset.Timestamps)
						{
							foreach (var tEntry in removeList)
							{
								dataset.Timestamps.Remove(tEntry);
							}
						}
					}
				}
				else
				{
                    TWDData data = new TWDData(hubNative.Connection, "data");
                    TWDBin bin = data.GetBin(Bin.Header, true);
					TWDCollection<object> collection = bin.GetCollectionUnique<object>(Header!);
					foreach (var timestamp in collection.InquireTimestamps(false))
					{
						dialog.AddTimestamp(timestamp);
					}
					if (dialog.ShowDialog() == true)
					{
						foreach (var entry in dialog.Groups)
						{
							if (entry.Selected)
								collection.TruncateTimestamped(entry.Group);
						}
					}
                    data.Cleanup(false);
				}
			}
		}

		/// <summary>
		/// Removes objects by OBJECT_ID using a file of ids, one per line; lines that are not
		/// integers are ignored. With aKeepEntriesInFile true, the objects not in the file are
		/// removed; with false, those in the file are.
		/// </summary>
		internal void MIFilterOnRefInFile(bool aKeepEntriesInFile)
		{
			if (Dataset is DataSetCollection dataset && dataset.TotalCount == dataset.LoadedCount)
			{
				OpenFileDialog dialog = new OpenFileDialog
				{
				    InitialDirectory = "",
				    CheckFileExists = true,
				    CheckPathExists = true,
				    DefaultExt = ".csv",
				    Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|All files (*.*)|*.*"
				};
				if (dialog.ShowDialog() == true)
				{
					DataColumn? column = dataset.Data.Columns["OBJECT_ID"];
					if (column != null)
					{
						var lines = File.ReadAllLines(dialog.FileName);
						var referenceDict = new Dictionary<int, bool>();
						foreach (var line in lines)
						{
							if (int.TryParse(line, out var i))
								referenceDict[i] = true;
						}
						// The count shown is the number of distinct ids in the file, whichever
						// mode is used.
						if (MessageBoxes.ShowMessageBoxConfirm(
							    $"Remove {referenceDict.Count} unique object IDs from {dataset.Data.Rows.Count} objects in collection?",
							    "Remove objects", MessageBoxImage.Warning, MessageBoxResult.No))
						{
							var removeCount = 0;
							for (var i = 0; i < dataset.Data.Rows.Count; i++)
							{
								var row = dataset.Data.Rows[i];
								// The XOR picks the rows: keep mode with the id absent from the
								// file, or remove mode with it present, gives true.
								if (aKeepEntriesInFile ^ referenceDict.ContainsKey((int) row[column]))
								{
									Guid id = row.Field<Guid>("id");
									// The removal is only signalled to the store; the local row is
									// not removed here.
									CollectionEvent!.SignalEvent(TByteBuffer.BB_key_guid(90, id));
									removeCount++;
								}
							}

							MessageBoxes.ShowMessageBoxOK($"Removed {removeCount} objects", "Removed objects");
						}
					}
					else
					{
						MessageBoxes.ShowMessageBoxError("## Could not find object_id field in collection!", "Could not find object");
					}
				}
			}
			else
				MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is fully loaded..", "Collection not fully loaded");
		}

		/// <summary>
		/// Converts the collection into a matrix collection named TRAF_ODMATRIX in the same bin,
		/// passing each value through unchanged. It refuses to run while the collection is loaded
		/// in the editor.
		/// </summary>
		public void MIConvertToMatrix()
		{
			if (Hub is TreeNodeHubNative hubNative)
			{
				if (Dataset is DataSetCollection dataset)
				{
					MessageBoxes.ShowMessageBoxError("Make sure that the collection is not loaded in the store editor...", "Convert to matrix");
				}
				else
				{
					if (MessageBoxes.ShowMessageBoxConfirm(
						    $"Convert collection {Header} in bin {Bin!.Header} to a matrix?",
						    "Convert to matrix", MessageBoxImage.Warning, MessageBoxResult.No))
					{
                        TWDData data = new TWDData(hubNative.Connection, "data");
                        TWDBin fromBin = data.GetBin(Bin.Header, true);
						if (ODMatrix4<double>.ConvertMatrix(aValue => aValue, 
							    fromBin, Header!, -1, 
							    fromBin, "TRAF_ODMATRIX", -2, 0))
						{ 
							MessageBoxes.ShowMessageBoxInfo($"Converted collection '{Header}' to a matrix", "Convert to matrix");
						}
						else
						{
							MessageBoxes.ShowMessageBoxError($"Could not convert collection '{Header}' to a matrix", "Convert to matrix");
						}
						data.Cleanup(false);
					}
				}
			}
		}

		internal void MIFingerprint()
		{
			OpenInStore();
			// The fingerprint is shown and copied as 16 upper-case hex digits, with leading zeros.
			var fingerPrint = IMB5ProtocolWorld.Fingerprint(CollectionEvent!);
			Clipboard.SetText($"{fingerPrint:X16}");
			MessageBoxes.ShowMessageBoxInfo($"Finger print for collection '{Header}' in '{Bin!.Header}': {fingerPrint:X16}\na copy is put on the clipboard", "Collection fingerprint");
		}

		/// <summary>
		/// Walks a key-tagged buffer object by object. The bytes between an id marker (key 98) and
		/// the next id or the end are that object's values. CompactMatrixValues keeps only the zero
		/// values as no-value markers, and the result is cached with the id and sent once the cache
		/// exceeds 81920 bytes. Stream records are handed to aEventEntry, and a completed stream is
		/// processed again through this method.
		/// </summary>
		private static void MICompactMatrixProcessBuffer(TEventEntry aEventEntry, TByteBuffer aBuffer, TByteBuffers aCache, ref int aProcessedObjectsCount)
		{
			Guid currentID = Guid.Empty, currentStream = Guid.Empty;
			String streamHeader = "";
			int startValuesOffset = 0, currentOffset = 0;

			while (aBuffer.Remaining > 0)
			{
				currentOffset = aBuffer.Offset;
				var key = aBuffer.BB_read_uint32();
				switch (key)
				{
					case 98: // id
						// An object's values are compacted when the next id arrives;
						// startValuesOffset 0 means there is no open object.
						if (startValuesOffset != 0 && startValuesOffset < currentOffset && !currentID.Equals(Guid.Empty))
						{
							var valuesBuffer = CompactMatrixValues(aBuffer, startValuesOffset, currentOffset);
							if (valuesBuffer != null)
							{
								aCache.Add(TByteBuffer.BB_key_guid(98, currentID));
								aCache.Add(valuesBuffer);
								if (aCache.TotalRemaining > 81920)
								{
									aEventEntry.SignalEventOrStream(aCache.Join());
									aCache.Clear();
								}
							}
						}
						currentID = aBuffer.BB_read_guid();
						// The values of the new object start right after its Guid.
						startValuesOffset = aBuffer.Offset;
						currentOffset = startValuesOffset;

						// Every id counts as processed, including objects without any zero values.
						aProcessedObjectsCount ++;
						break;
					case TStreamCache.keyStreamHeader: // stream
						// Stream keys reset startValuesOffset, so stream records are never
						// compacted as object values.
						startValuesOffset = 0;
						streamHeader = aBuffer.BB_read_string()!;						
						aEventEntry.HandleStreamHeader(currentStream, streamHeader);
						break;
					case TStreamCache.keyStreamBody: // streamchunk
						startValuesOffset = 0;
						var streamChunk = aBuffer.BB_read_bytes()!;
						aEventEntry.HandleStreamBody(currentStream, streamChunk);
						break;
					case TStreamCache.keyStreamEnd: // streamend
						startValuesOffset = 0;
						
						bool cancel = aBuffer.BB_read_bool();
						var stream = aEventEntry.FindStream(currentStream, ref streamHeader);
						if (stream != null)
						{
							if (!cancel)
							{
								// A completed stream holds a buffer in the same format, so it is
								// decoded recursively; a cancelled stream is only closed.
								var data1 = new TByteBuffer(((MemoryStream)stream).ToArray());
								MICompactMatrixProcessBuffer(aEventEntry, data1, aCache, ref aProcessedObjectsCount);
							}
							stream.Close();
						}
						aEventEntry.RemoveStream(currentStream);
						break;
					case TStreamCache.keyStreamID: // streamid
						startValuesOffset = 0;
						currentStream = aBuffer.BB_read_guid();
						break;
					default:
						aBuffer.BB_read_skip(key);
						break;
				}
			}

			// The last object in the buffer has no following id, so it is compacted here. Cache
			// content under 81920 bytes stays for the caller to send.
			currentOffset = aBuffer.Offset;
			if (startValuesOffset != 0 && startValuesOffset < currentOffset && !currentID.Equals(Guid.Empty))
			{
				var valuesBuffer = CompactMatrixValues(aBuffer, startValuesOffset, currentOffset);
				if (valuesBuffer != null)
				{
					aCache.Add(TByteBuffer.BB_key_guid(98, currentID));
					aCache.Add(valuesBuffer);
					if (aCache.TotalRemaining > 81920)
					{
						aEventEntry.SignalEventOrStream(aCache.Join());
						aCache.Clear();
					}
				}
			}
		}
		
		/// <summary>
		/// Copies the value bytes of one object and reads each key by wire type: 1 double, 5
		/// single, 0 varint. Each zero value becomes key 104 plus its key, and values of other wire
		/// types are skipped. Non-zero values are left out of the result: for keys A = 0.0 and B =
		/// 2.5 only the marker for A is returned. When nothing was zero the result is null.
		/// </summary>
		private static byte[]? CompactMatrixValues(TByteBuffer aBuffer, int aStartValuesOffset, int aEndValuesOffset)
		{
			var buffers = new TByteBuffers();
			var length = aEndValuesOffset - aStartValuesOffset;
			var buffer1 = new byte[length];
			Buffer.BlockCopy(aBuffer.Buffer, aStartValuesOffset, buffer1, 0, length);
			var data = new TByteBuffer(buffer1);
			while (data.Remaining > 0)
			{
				var key = data.BB_read_uint32();
				var wireType = TByteBuffer.KeyToWireType(key);
				bool zeroValue = false;
				if (wireType == 1)
					zeroValue = data.BB_read_double() == 0.0;
				else if (wireType == 5)
					zeroValue = data.BB_read_single() == 0.0f;
				else if (wireType == 0)
					zeroValue = data.BB_read_uint64() == 0;
				else
					data.BB_read_skip(key);
				if (zeroValue)
					buffers.Add(TByteBuffer.BB_key_uint32(104, key));
			}
			return buffers.TotalRemaining > 0 ? buffers.Join() : null;
		}

		/// <summary>
		/// Asks the bin to open the collection; the reason is ignored.
		/// </summary>
		public void OpenInStore()
		{
			Bin!.BinEvent.Request(IMB5ProtocolWorld.Open(Header!), out int reason);
		}

		/// <summary>
		/// Opens the collection in the editor. It subscribes to both events, replaces any earlier
		/// dataset with a new DataSetCollection and fills its schema table, and sets stream
		/// handlers on CollectionEvent. It then loads the first INITIAL_INQUIRE_COUNT objects on a
		/// worker task and installs ReloadAll for a full reload.
		/// </summary>
		public void MIOpen()
		{
			OpenInStore();

			SchemaEvent.Subscribe();
			CollectionEvent.Subscribe();
			String datasetName = Bin!.Header + "\n" + Header;
			if (Dataset != null)
			{
				DataSetBase dataSet = Dataset!;
				// The old dataset is unlinked and taken off the hub before the new one is added.
				Dataset.Unlink();
				Hub.DataSets.Remove(dataSet);
			}
			var dataSetCollection = new DataSetCollection(fDispatcher!) {TreeNode = this, Name = datasetName};
			Dataset = dataSetCollection;
			// fSchema is replaced even when the read fails, leaving it empty; LoadCollectionTask
			// relies on it being non-null.
			fSchema = new Dictionary<string, TWDSchemaEntry>();
			if (IMB5ProtocolWorld.SchemaRead(SchemaEvent, fSchema))
			{
				dataSetCollection.Schema.Columns.Add("name");
				dataSetCollection.Schema.Columns.Add("key");
				dataSetCollection.Schema.Columns.Add("type");
				dataSetCollection.Schema.Columns.Add("options");
				foreach (var schemaTag in fSchema)
				{
					// Schema rows are name, key, type and options, the column order MIExport
					// reads.
					dataSetCollection.Schema.Rows.Add(new object[]
						{ schemaTag.Key, schemaTag.Value.key, schemaTag.Value.type, schemaTag.Value.options });
				}
			}
			// Handlers are cleared first, so opening twice does not attach the stream handlers
			// twice.
			CollectionEvent!.ClearAllEventHandlers();
			CollectionEvent!.ClearStreamEventHandlers();
			// Each incoming stream is collected in memory and decoded as one response when it
			// ends; cancelled streams are dropped.
			CollectionEvent!.OnStreamCreate += (aSender, aName) => new MemoryStream();
			CollectionEvent!.OnStreamEnd += (aSender, aName, aStream, aCancel) =>
			{
				if (!aCancel)
				{
					try
					{
						ProcessResponseData(CollectionEvent!,
							new TByteBuffer(((MemoryStream) aStream).ToArray()));
					}
					catch (Exception e)
					{
						MessageBoxes.ShowMessageBoxError($"Exception decoding stream {aName}, skipping {aStream.Length} bytes, triggered at position {aStream.Position}: {e.Message}", "Exception decoding stream");
					}
				}
			};
			
			// The dataset is shown in the hub's tabs with a wait cursor; LoadCollectionTask sets
			// the cursor back to the arrow.
			Hub.DataSets.Add(Dataset);
			Hub.DataSetsTabControl.SelectedValue = Dataset;
			Dataset!.Cursor = Cursors.Wait;
			Task.Run(() =>
			{
				// ReloadAll is assigned only after the first load returns, so a full reload is not
				// possible before that.
				LoadCollectionTask(dataSetCollection, INITIAL_INQUIRE_COUNT, null);
				dataSetCollection.ReloadAll = () =>
				{
					var progressDialog = ProgressDialog.Create(Application.Current.MainWindow, "Loading all collection data", "Loading, timeout at 0%...");
					progressDialog.ProgressColor = ProgressDialog.pcWarning;
					Task.Run(() =>
					{
						try
						{
							// A count of 0 inquires without a COUNT limit, so every object is
							// loaded.
							LoadCollectionTask(dataSetCollection, 0, progressDialog,
								new Action<TRequest, int, int>((aRequest, aTimeout, aTime) =>
								{
									fDispatcher.Invoke(new Action(() =>
									{
										progressDialog.ProgressAction = "Loaded " +
										                                HumanInterface.BytesToStr(aRequest.Responses
											                                .TotalRemaining) + ", timeout at 0%...";
									}));
									// The bar counts down towards the timeout: after 30 of 300 it
									// shows 90 percent.
									progressDialog.ProgressValuePercent = 100 - (100 * aTime / aTimeout);
								}));
						}
						finally { fDispatcher.Invoke(new Action(() => progressDialog.Close())); }
					});
				};
			});

			fDispatcher.BeginInvoke(new Action(() =>
			{
				// Queued on the UI thread: a request with key 113 and value 0 on a short timeout;
				// its response buffers are decoded into the dataset like any other data.
				var buffers = CollectionEvent!.Request(TByteBuffer.BB_key_double(113, 0), out int reason, INQUIRE_REQUEST_TIMEOUT_SHORT);
				if (reason == 0)
				{
					foreach (byte[] buffer in buffers.Buffers)
					{
						ProcessResponseData(CollectionEvent!, new TByteBuffer(buffer));
					}
				}
			}));
		}

		/// <summary>
		/// Stops receiving: unsubscribes both events and clears the data event's handlers; the
		/// dataset itself stays.
		/// </summary>
		public override void MIClose()
		{
			SchemaEvent.UnSubscribe();
			CollectionEvent.UnSubscribe();
			CollectionEvent.ClearAllEventHandlers();
			CollectionEvent.ClearStreamEventHandlers();
		}
		
		/// <summary>
		/// The first load asks the store for at most 1000 objects; ReloadAll loads the rest.
		/// </summary>
		private const int INITIAL_INQUIRE_COUNT = 1000;
		/// <summary>
		/// Short timeout, passed to Request for the request that MIOpen queues on the UI thread.
		/// </summary>
		private const int INQUIRE_REQUEST_TIMEOUT_SHORT = 60;
		/// <summary>
		/// Long timeout, passed to Request for inquires that can return a whole collection.
		/// </summary>
		private const int INQUIRE_REQUEST_TIMEOUT_LONG = 300;

		/// <summary>
		/// Type code per store key, filled from the schema on each load. ProcessResponseData and
		/// UpdateObject read it to decode and encode values; entries are overwritten per key and
		/// never removed.
		/// </summary>
		internal readonly Dictionary<uint, int> fKeyToType = new Dictionary<uint, int>();
        /// <summary>
        /// Schema of the open collection, keyed on field name; MIOpen sets it before loading.
        /// </summary>
        internal Dictionary<string, TWDSchemaEntry>? fSchema;
        /// <summary>
        /// Columns derived from the object id when a row is created: dimension and fromzone for
        /// complex:odrow schemas, id10 or origin/destination for decimal ids. Each is null when its
        /// column is not in use.
        /// </summary>
        private DataColumn? fDimensionColumn;
		private DataColumn? fFromColumn;
		private DataColumn? fDecimalIDColumn;
		private DataColumn? fOriginColumn;
		private DataColumn? fDestinationColumn;

		/// <summary>
		/// True while LoadCollectionTask or the OnEvent handler is writing store data into the
		/// table.
		/// </summary>
		public bool RemoteUpdate;

		/// <summary>
		/// Loads collection data on a worker thread. It disables the dataset, inquires the store (a
		/// COUNT limit, the selected timestamp), rebuilds the id, derived and schema columns, and
		/// decodes every response buffer. It then installs OnEvent to apply later events and links
		/// the dataset on the UI thread. RemoteUpdate is true while the initial data is written.
		/// </summary>
		private void LoadCollectionTask(DataSetCollection aDatasetCollection, int aInquireCount, ProgressDialog? aProgressDialog, Action<SELLEVEX.TRequest, int, int> aProgressAction = null)
		{
			RemoteUpdate = true;
			Stopwatch swTotal = new Stopwatch();
			swTotal.Start();
			Stopwatch swRequest = new Stopwatch();
			swRequest.Start();
			fDispatcher.Invoke(new Action(() => { Dataset.Disable(fDispatcher); }));
			// The first load passes "COUNT=1000", a full reload an empty filter; the dialog's
			// token lets the user cancel a full reload.
			var buffers = CollectionEvent!.Request(IMB5ProtocolWorld.Inquire(aInquireCount > 0 ? $"COUNT={aInquireCount}" : "", aDatasetCollection.SelectedTimestamp),
				out int reason, INQUIRE_REQUEST_TIMEOUT_LONG, aProgressDialog?.CancellationTokenSource, aProgressAction);
			swRequest.Stop();
			var loadingOK = reason == 0;
			var dataSet = Dataset;
			fDispatcher.Invoke(new Action(() =>
			{
				aProgressDialog?.Close();
				dataSet?.Disable(fDispatcher, 20000);
			}));

			// The table is reset before decoding, so rows from an earlier load do not stay.
			aDatasetCollection.Data.Reset();
			// The id column is the primary key, which lets ProcessResponseData look rows up by
			// Guid with Rows.Find.
			DataColumn dataColumn = aDatasetCollection.Data.Columns.Contains("id")
				? aDatasetCollection.Data.Columns["id"]!
				: aDatasetCollection.Data.Columns.Add("id", typeof(Guid));
			// Decimal ids add read-only derived columns and make id read-only. The traf_odmatrix_3
			// schema gets integer origin and destination columns; other schemas get id10 text.
			if (aDatasetCollection.DecimalID)
			{
				if (SchemaName.Equals("traf_odmatrix_3", StringComparison.OrdinalIgnoreCase))
				{
					fOriginColumn = aDatasetCollection.Data.Columns.Contains("origin") ? aDatasetCollection.Data.Columns["origin"]! : aDatasetCollection.Data.Columns.Add("origin", typeof(int));
					fOriginColumn!.ReadOnly = true;
					fDestinationColumn =
						aDatasetCollection.Data.Columns.Contains("destination") ? aDatasetCollection.Data.Columns["destination"]! : aDatasetCollection.Data.Columns.Add("destination", typeof(int));
					fDestinationColumn!.ReadOnly = true;
					fDecimalIDColumn = null;
				}
				else
				{
					fDecimalIDColumn = aDatasetCollection.Data.Columns.Contains("id10") ? aDatasetCollection.Data.Columns["id10"]! : aDatasetCollection.Data.Columns.Add("id10", typeof(string));
					fDecimalIDColumn!.ReadOnly = true;
					fOriginColumn = null;
					fDestinationColumn = null;
				}
				dataColumn.ReadOnly = true;
			}
			else
			{
				fOriginColumn = null;
				fDestinationColumn = null;
				fDecimalIDColumn = null;
				dataColumn.ReadOnly = false;
			}
			aDatasetCollection.Data.PrimaryKey = new[] {dataColumn};

			// order the schema by name
			var schemaEntries = fSchema!.Values.ToList();
			schemaEntries.Sort((e1, e2) => (e1.name!.CompareTo(e2.name)));
			foreach (var schemaEntry in schemaEntries)
			{
				// A complex:odrow field adds dimension and fromzone columns, filled from Data2 and
				// Data1 of each id, and makes id read-only.
				if (schemaEntry.type.Equals("complex:odrow", StringComparison.OrdinalIgnoreCase))
				{
					fDimensionColumn = aDatasetCollection.Data.Columns.Contains("dimension")
						? aDatasetCollection.Data.Columns["dimension"]!
						: aDatasetCollection.Data.Columns.Add("dimension", typeof(int));
					fDimensionColumn.ReadOnly = true;
					fFromColumn = aDatasetCollection.Data.Columns.Contains("fromzone")
						? aDatasetCollection.Data.Columns["fromzone"]!
						: aDatasetCollection.Data.Columns.Add("fromzone", typeof(int));
					fFromColumn.ReadOnly = true;
					dataColumn.ReadOnly = true;
				}
			}
			foreach (var schemaEntry in schemaEntries)
			{
				// An existing column is reused, because a DataTable rejects duplicate column names;
				// a field that differs from "id" only in case gets its own column, not the Guid id.
				DataColumn newDataColumn = aDatasetCollection.Data.Columns.Contains(schemaEntry.name) && (schemaEntry.name == "id" || !schemaEntry.name.Equals("id", StringComparison.OrdinalIgnoreCase))
					? aDatasetCollection.Data.Columns[schemaEntry.name]!
					: aDatasetCollection.Data.Columns.Add(schemaEntry.name, SchemaTypeToColumnType(schemaEntry));
				// Nulls are allowed so that a no-value marker can clear a cell.
				newDataColumn.AllowDBNull = true;
				// KeyToColumn lets the decoder map each store key to its column; fKeyToType
				// records how to read the value.
				aDatasetCollection.KeyToColumn[schemaEntry.key] = newDataColumn;
				var keyToType = TWDDataTable.SchemaTypeToKeyToType(schemaEntry);
				fKeyToType[schemaEntry.key] = keyToType;
			}

			
			Stopwatch swProcess = new Stopwatch();
			swProcess.Start();
			foreach (byte[] buffer in buffers.Buffers)
			{
				ProcessResponseData(CollectionEvent, new TByteBuffer(buffer));
			}

			// The dataset is rearmed after all buffers are decoded, with the same arguments the
			// OnEvent handler uses.
			Dataset?.Rearm(500, 300000);
			swProcess.Stop();
			swTotal.Stop();
			RemoteUpdate = false;

			fDispatcher.BeginInvoke(new Action(() =>
			{
				// 2345 ms shows as "in 2.345 seconds"; a nonzero reason shows the time in red.
				aDatasetCollection.LoadingTime = $"in {swTotal.ElapsedMilliseconds / 1000.0} seconds";
				aDatasetCollection.LoadingTimeColor = loadingOK ? SolidColorBrushes.SCB_Black : SolidColorBrushes.SCB_Red;
			}));

			// Later store events are decoded under lock(this), so two events never write into the
			// table at the same time; RemoteUpdate is reset in the finally even when decoding
			// throws.
			CollectionEvent!.OnEvent = delegate(TEventEntry aEventEntry, TByteBuffer aBuffer)
			{
				lock (this)
				{
					RemoteUpdate = true;
					try
					{
						Dataset?.Disable(fDispatcher);
						ProcessResponseData(CollectionEvent, aBuffer);
						Dataset?.Rearm(500, 300000);
					}
					finally
					{
						RemoteUpdate = false;
					}
				}
			};
			fDispatcher.BeginInvoke(new Action(() =>
			{
				// The dataset is linked and its properties refreshed on the UI thread once loading
				// is done.
				aDatasetCollection.Link(true);
				aDatasetCollection.UpdateProperties();
				if (Dataset != null)
					Dataset.Cursor = Cursors.Arrow;
			}));
		}

		/// <summary>
		/// Picks the column type from the key's wire type: varints by schema type name, with int
		/// for unknown names; 5 float; 1 double. Any other wire type is text, which is how
		/// geometry, palettes and Guids are shown.
		/// </summary>
		private static Type SchemaTypeToColumnType(TWDSchemaEntry aSchemaEntry)
		{
			var wireType = TByteBuffer.KeyToWireType(aSchemaEntry.key);
			switch (wireType)
			{
				case 0:
                    return aSchemaEntry.type.ToLower() switch
                    {
                        "int32" => typeof(int),
                        "int64" => typeof(long),
                        "uint32" => typeof(uint),
                        "uint64" => typeof(ulong),
                        "bool" => typeof(bool),
                        _ => typeof(int),
                    };
                case 5:
                    return typeof(float);
                case 1:
					return typeof(double);
				default:
					return typeof(string);
			}
		}

		/// <summary>
		/// Decodes a key-tagged buffer into the dataset. An id marker (98) selects or creates the
		/// current row, and value keys then write into it through KeyToColumn. Keys 90 remove, 34
		/// truncate, 104 clear a field, 48 set the total count and 121 pass a timestamp; stream
		/// records go to the event entry, and unknown keys are skipped. Nothing happens when no
		/// dataset is open.
		/// </summary>
		private void ProcessResponseData(TEventEntry eventEntry, TByteBuffer responseData)
		{
			if (Dataset != null)
			{
				Guid stream = Guid.Empty, id = Guid.Empty;
				DataRow? CurrentRow = null;
				var newDataRow = false;
				DataColumn? CurrentDataColumn;
				uint key;
				var updateProperties = false;
				DataSetCollection dataset = (DataSetCollection) Dataset;
				double timestamp = double.NaN;
				while (responseData.Remaining > 0)
				{
					var type = responseData.BB_read_uint32();
					switch (type)
					{
						case 98: // id
							// A new row joins the table only when the next id or the end arrives,
							// so all its values are set first.
							if (newDataRow)
							{
								dataset.Data.Rows.Add(CurrentRow);
								newDataRow = false;
							}
							id = responseData.BB_read_guid();
							// An existing row is found through the primary key and updated in
							// place.
							CurrentRow = dataset.Data.Rows.Find(id);
							if (CurrentRow == null)
							{
								CurrentRow = dataset.Data.NewRow();
								CurrentRow[0] = id;
								if (fDimensionColumn != null)
								{
									// Derived columns come from the id's parts: dimension from
									// Data2, fromzone from Data1, and id10 as "Data1/Data2/Data3",
									// for example "12/3/0".
									var members = new GuidMembers(id);
									CurrentRow.SetField(fDimensionColumn, members.Data2);
								}

								if (fFromColumn != null)
								{
									var members = new GuidMembers(id);
									CurrentRow.SetField(fFromColumn, members.Data1);
								}

								if (fDecimalIDColumn != null)
								{
									var members = new GuidMembers(id);
									CurrentRow.SetField(fDecimalIDColumn, $"{members.Data1}/{members.Data2}/{members.Data3}");
								}

								// Origin and destination are computed when either an origin column
								// or an id10 column exists, but only written to the origin and
								// destination columns.
								if (fOriginColumn != null || fDecimalIDColumn != null)
								{
									var origin = 0;
									var destination = 0;
									ODValue3.FromID(id, ref origin, ref destination);
									if (fOriginColumn != null)
										CurrentRow.SetField(fOriginColumn, origin);	
									if (fDestinationColumn != null)
										CurrentRow.SetField(fDestinationColumn, destination);
								}

								newDataRow = true;
								updateProperties = true;
							}
							break;
						case 90: // remove object
							var removeID = responseData.BB_read_guid();
							var removeRow = dataset.Data.Rows.Find(removeID);
							if (removeRow != null)
							{
								dataset.Data.Rows.Remove(removeRow);
								// After a removal the dataset's total count is reset.
								dataset.ResetTotalCount();
								updateProperties = true;
							}
							break;
						case TStreamCache.keyStreamHeader: // stream
							string streamHeader = responseData.BB_read_string()!;
							eventEntry.HandleStreamHeader(stream, streamHeader);
							break;
						case TStreamCache.keyStreamBody: // streamchunk
							var streamChunk = responseData.BB_read_bytes()!;
							eventEntry.HandleStreamBody(stream, streamChunk);
							break;
						case TStreamCache.keyStreamEnd: // streamend
							var cancel = responseData.BB_read_bool();
							eventEntry.HandleStreamEnd(stream, cancel);
							break;
						case TStreamCache.keyStreamID: // streamid
							stream = responseData.BB_read_guid();
							break;
						case 34: // truncate
							responseData.BB_read_skip(type);
							dataset.Data.Rows.Clear();
							updateProperties = true;
							break;
						case 104: // no-value
							key = responseData.BB_read_uint32();
							// The no-value marker nulls the cell by wire type; a length-delimited
							// field gets "" instead of null.
							if (dataset.KeyToColumn.TryGetValue(key, out CurrentDataColumn))
							{
								switch (TByteBuffer.KeyToWireType(key))
								{
									case 5: // Float
										CurrentRow.SetField<float?>(CurrentDataColumn, null);
										break;
									case 1: // Double
										CurrentRow.SetField<double?>(CurrentDataColumn, null);
										break;
									case 0: // Varint, Bool, Int32, Int64, UInt32, UInt64, Enum
										CurrentRow.SetField<int?>(CurrentDataColumn, null);
										break;
									case 2: // Len
										CurrentRow.SetField(CurrentDataColumn, "");
										break;
									default:
										// skip unknown
										responseData.BB_read_skip(type);
										break;
								}
							}
							break;
						case 48: // totalcount
							// The 64-bit total count is cast to int.
							dataset.TotalCount = (int) responseData.BB_read_uint64();
							updateProperties = true;
							break;
						case 121: // timestamp updated
							timestamp = responseData.BB_read_double();
							dataset.HandleTimestamp(timestamp);
							break;
						default:
							// A value is written only when a row is current and its key has a
							// column; otherwise its bytes are skipped.
							if (CurrentRow != null && dataset.KeyToColumn.TryGetValue(type, out CurrentDataColumn))
							{
								switch (TByteBuffer.KeyToWireType(type))
								{
									case 5: // Float
										CurrentRow.SetField(CurrentDataColumn, responseData.BB_read_single());
										break;
									case 1: // Double
										CurrentRow.SetField(CurrentDataColumn, responseData.BB_read_double());
										break;
									case 0: // Varint, Bool, Int32, Int64, UInt32, UInt64, Enum									
										// Type code 1 reads the varint as signed; every other code
										// reads it as unsigned.
										if (fKeyToType[type] == 1) // int64/int32/int16
											CurrentRow.SetField(CurrentDataColumn, responseData.BB_read_int64());
										else // uint64/uint32/uint16/byte
											CurrentRow.SetField(CurrentDataColumn, responseData.BB_read_uint64());
										break;
									case 2: // Len
										try
										{
											// Length-delimited values: 3 text, 7 Guid text, 4
											// geometry JSON, 5 and 6 palette JSON, anything else
											// Base64. A decoding exception is swallowed and the
											// cell keeps its old value.
											if (fKeyToType[type] == 3)
												CurrentRow.SetField(CurrentDataColumn, responseData.BB_read_string());
											else if (fKeyToType[type] == 7)
												CurrentRow.SetField(CurrentDataColumn, responseData.BB_read_guid().ToString());
											else if (fKeyToType[type] == 4)
												CurrentRow.SetField(CurrentDataColumn, TWDComplexValue.DecodeStatic(responseData.BB_read_bytes(), "geometry")?.GetJSON());
											else if (fKeyToType[type] == 5)
												CurrentRow.SetField(CurrentDataColumn, TWDComplexValue.DecodeStatic(responseData.BB_read_bytes(), "discretepalette")?.GetJSON());
											else if (fKeyToType[type] == 6)
												CurrentRow.SetField(CurrentDataColumn, TWDComplexValue.DecodeStatic(responseData.BB_read_bytes(), "ramppalette")?.GetJSON());
											else
											{
												string text = Convert.ToBase64String(responseData.BB_read_bytes());
												CurrentRow.SetField(CurrentDataColumn, text);
											}
										}
										catch (Exception)
										{
											// ignore
										}
										break;
									default:
										// skip unknown
										responseData.BB_read_skip(type);
										break;
								}
							}
							else
							{
								// skip unknown
								responseData.BB_read_skip(type);
							}
							break;
					} // switch
					// Rearm runs after every key, not once per buffer.
					Dataset?.Rearm();
				} // while
				// Adds the last new row, which no following id triggered.
				if (newDataRow)
					dataset.Data.Rows.Add(CurrentRow);
				if (updateProperties)
				{
					// Property updates are queued on the UI thread once per buffer, and only when
					// rows were added or removed or counts changed.
					fDispatcher.BeginInvoke(new Action(() => dataset.UpdateProperties()));
				}
			}
		}

		/// <summary>
		/// The node's default action opens the collection and always reports success.
		/// </summary>
		public override bool Default()
		{
			MIOpen();
			return true;
		}

		internal void Truncate()
		{
			CollectionEvent!.SignalEvent(TByteBuffer.BB_key_string(34, ""));
		}

		internal void RemoveObject(Guid aID)
		{
			CollectionEvent!.SignalEvent(TByteBuffer.BB_key_guid(90, aID));
		}

		/// <summary>
		/// Sends one row back to the store: the id marker, then every mapped column encoded by its
		/// DataType, with strings encoded by type code as ProcessResponseData decoded them. A null
		/// cell sends a no-value marker. A column that fails to encode is left out while the others
		/// are still sent.
		/// </summary>
		internal void UpdateObject(Guid aID, Dictionary<uint, DataColumn> aKeyToColumn, DataRow aRow)
		{
			TByteBuffers bb = new TByteBuffers();
			bb += TByteBuffer.BB_key_guid(98, aID);
			foreach (var entry in aKeyToColumn)
			{
				try
				{
					if (aRow.IsNull(entry.Value))
						bb += TByteBuffer.BB_key_uint32(104, entry.Key);
					else if (entry.Value.DataType == typeof(Single))
						bb += TByteBuffer.BB_key_single(entry.Key, aRow.Field<Single>(entry.Value));
					else if (entry.Value.DataType == typeof(Double))
						bb += TByteBuffer.BB_key_double(entry.Key, aRow.Field<Double>(entry.Value));
					else if (entry.Value.DataType == typeof(Int64))
						bb += TByteBuffer.BB_key_int64(entry.Key, aRow.Field<Int64>(entry.Value));
					else if (entry.Value.DataType == typeof(Int32))
						bb += TByteBuffer.BB_key_int32(entry.Key, aRow.Field<Int32>(entry.Value));
					else if (entry.Value.DataType == typeof(UInt64))
						bb += TByteBuffer.BB_key_uint64(entry.Key, aRow.Field<UInt64>(entry.Value));
					else if (entry.Value.DataType == typeof(UInt32))
						bb += TByteBuffer.BB_key_uint32(entry.Key, aRow.Field<UInt32>(entry.Value));
					else if (entry.Value.DataType == typeof(bool))
						bb += TByteBuffer.BB_key_bool(entry.Key, aRow.Field<bool>(entry.Value));
					else if (entry.Value.DataType == typeof(String))
						switch (fKeyToType[entry.Key])
						{
							// Type codes match the decoder: 3 text, 7 Guid, 4 geometry JSON, 5 and
							// 6 palette JSON, and any other code Base64.
							case 3:
								bb += TByteBuffer.BB_key_string(entry.Key, aRow.Field<string>(entry.Value)!);
								break;
							case 7:
								bb += TByteBuffer.BB_key_guid(entry.Key, new Guid(aRow.Field<string>(entry.Value)!));
								break;
							case 4:
							{
								var geometry = new TWDGeometry(aRow.Field<string>(entry.Value));
								bb += TByteBuffer.BB_key_bytes(entry.Key, geometry.Encode());
							}
								break;
							case 5:
							{
								// JSON that does not deserialize into a palette makes continue
								// skip that column.
								if (!(JsonConvert.DeserializeObject(aRow.Field<string>(entry.Value)!,
									    typeof(TDiscretePalette)) is TDiscretePalette palette))
									continue;
								bb += TByteBuffer.BB_key_bytes(entry.Key, palette.Encode());
							}
								break;
							case 6:
							{
								if (!(JsonConvert.DeserializeObject(aRow.Field<string>(entry.Value)!,
									    typeof(TRampPalette)) is TRampPalette palette))
									continue;
								bb += TByteBuffer.BB_key_bytes(entry.Key, palette.Encode());
							}
								break;
							default:
							{
								byte[] bytes = Convert.FromBase64String(aRow.Field<string>(entry.Value)!);
								bb += TByteBuffer.BB_key_bytes(entry.Key, bytes);
							}
								break;
						}
				}
				catch (Exception)
				{
					// ignore
				}
			}
			byte[] bytes2 = bb.Join();
			// SignalEventOrStream is given the whole row as one buffer.
			CollectionEvent!.SignalEventOrStream(bytes2);
		}

		/// <summary>
		/// Removes from the store every loaded object that lies outside aExtent. First it requests
		/// the data over all timestamps, and the user may stop if that fails. Then each geometry
		/// column removes rows whose extent does not intersect aExtent; without a geometry column,
		/// X and Y columns remove points not contained in it.
		/// </summary>
		public void FilterOnGeometry(TWDExtent aExtent)
		{
			DataSetCollection dataset = (DataSetCollection) Dataset;
			// The request spans all timestamps, from negative to positive infinity; only its
			// reason is used.
			CollectionEvent.Request(IMB5ProtocolWorld.Inquire("", Double.NegativeInfinity, Double.PositiveInfinity), out var reason, INQUIRE_REQUEST_TIMEOUT_LONG);
			if (reason != 0)
				if (!MessageBoxes.ShowMessageBoxConfirm($"could not read timestamps ({reason})", "Error loading timestamped data", MessageBoxImage.Warning, MessageBoxResult.No))
				{
					return;
				}
			bool complex = false;
			foreach (var entry in dataset.KeyToColumn)
			{
				if (fKeyToType.TryGetValue(entry.Key, out var keyToType))
				{
					if (keyToType == 4)
					{
						foreach (var rowObj in dataset.Data.Rows)
						{
							if (rowObj is DataRow row)
							{
								var geometry = new TWDGeometry(row.Field<String>(entry.Value));
								TWDExtent extent = new(geometry);
								if (!aExtent.Intersects(extent))
								{
									Guid id = row.Field<Guid>("id");
									CollectionEvent!.SignalEvent(TByteBuffer.BB_key_guid(90, id));
								}
							}
						}
						// complex records that a geometry column was found, which turns off the
						// X/Y check below.
						complex = true;
					}
				}
			}
			// The X/Y check needs exactly two schema rows named X and Y.
			if (!complex && dataset.Schema.Select("name='X' OR name='Y'").Length == 2)
			{
				foreach (var rowObj in dataset.Data.Rows)
				{
					if (rowObj is DataRow row)
					{
						Double x = row.Field<Double>("X"), y = row.Field<Double>("Y");
						// Points outside the extent are removed by id; the local rows stay in the
						// table.
						if (!aExtent.Contains(x, y))
						{
							Guid id = row.Field<Guid>("id");
							CollectionEvent!.SignalEvent(TByteBuffer.BB_key_guid(90, id));
						}
					}
				}
			}
		}
	}
}
