/*
 * Code-behind for the tree nodes and data grids that show REST collections. Each menu handler
 * finds the clicked node through its sender's DataContext and forwards the click to that node's
 * method; when the lookup gives null, the click does nothing. Data grids register in the main
 * window's fDataGrids map, keyed by their DataContext, when they load or their context changes,
 * and are removed when they unload. The column-width and row-height buttons find their grid
 * through that map. Some cells open viewers or editors: geometry cells open a drawing window, and
 * other cells open binary or legend editors that write their result back into the row.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DebugDrawing;

namespace storeeditor
{
	public partial class MainCollectionRestResources
	{
		/// <summary>
		/// Returns null when the sender is not a MenuItem or its DataContext is not a collections
		/// node, so callers using ?. do nothing for such clicks.
		/// </summary>
		private static TreeNodeCollectionsRest FindCollections(object sender)
		{
			MenuItem lMenuItem = sender as MenuItem;
			if (lMenuItem != null)
			{
				TreeNodeCollectionsRest lCollections = lMenuItem.DataContext as TreeNodeCollectionsRest;
				if (lCollections != null)
				{
					return lCollections;
				}
			}
			return null;
		}

		private static TreeNodeCollectionRest FindCollection(object sender)
		{
			MenuItem lMenuItem = sender as MenuItem;
			if (lMenuItem != null)
			{
				TreeNodeCollectionRest lCollection = lMenuItem.DataContext as TreeNodeCollectionRest;
				if (lCollection != null)
				{
					return lCollection;
				}
			}
			return null;
		}

		/// <summary>
		/// Accepts any FrameworkElement rather than only a MenuItem, so buttons and text boxes
		/// bound to the data set can use it too.
		/// </summary>
		private static DataSetCollectionRest FindDataSetCollection(object sender)
		{
			FrameworkElement lMenuItem = sender as FrameworkElement;
			if (lMenuItem != null)
			{
				DataSetCollectionRest lCollection = lMenuItem.DataContext as DataSetCollectionRest;
				if (lCollection != null)
				{
					return lCollection;
				}
			}
			return null;
		}

		/// <summary>
		/// Grids without a DataContext give null, because fDataGrids is keyed by DataContext and
		/// such a grid has no key to register under.
		/// </summary>
		private static DataGrid FindDataGrid(object sender)
		{
			DataGrid lGrid = sender as DataGrid;
			if (lGrid == null || lGrid.DataContext == null)
				return null;
			return lGrid;
		}

		private void TreeNode_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			MainWindow.FindMainWindow()?.TreeNode_MouseDown(sender, e);
		}

		private void MenuItem_ExpandAll_Click(object sender, RoutedEventArgs e)
		{
			// The same base-node lookup serves both expand and collapse; only the flag passed to
			// ExpandAll differs.
			TreeNodeBase.FindBaseNode(sender)?.ExpandAll(true);
		}

		private void MenuItem_CollapseAll_Click(object sender, RoutedEventArgs e)
		{
			TreeNodeBase.FindBaseNode(sender)?.ExpandAll(false);
		}

		private void MenuItem_NewCollection_Click(object sender, RoutedEventArgs e)
		{
			FindCollections(sender)?.MINewCollection();
		}

		private void MenuItem_CollectionOpen_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIOpen();
		}

		private void MenuItem_CollectionCopyToOtherBin_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MICopyToOtherBin();
		}

		private void MenuItem_CollectionCompact_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MICompact();
		}

		private void MenuItem_CollectionExport_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIExport();
		}

		private void MenuItem_CollectionImport_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIImport();
		}

		private void MenuItem_CollectionTruncate_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MITruncate();
		}

		private void MenuItem_CollectionRemove_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIRemove();
		}

		private void MenuItem_CollectionCopyToMultipleBins_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MICopyToMultipleBins();
		}

		private void MenuItem_CollectionSplitIntoDimensions_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MISplitIntoDimensions();
		}

		private void MenuItem_CollectionCopyToSuffixes_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MICopyToSuffixes();
		}

		private void MenuItem_CollectionReproject_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIReProject();
		}

		private void MenuItem_CollectionReverseGeometries_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIReverseGeometries();
		}

		private void MenuItem_CollectionCleanupGeometries_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MICleanupGeometries();
		}

		private void MenuItem_CollectionFixWindingGeometries_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIFixWindingsGeometries();
		}

		private void MenuItem_CollectionFixFirstPartGeometriesSolid_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIFixWindingsGeometriesFirstPartSolid();
		}

		private void MenuItem_CollectionMergeRoadPartsGeometries_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIMergeRoadPartsGeometries();
		}

		private void MenuItem_CollectionRecalcTimestamps_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIReCalculateTimestamps();
		}

		private void MenuItem_CollectionKeepOnRefInFile_Click(object sender, RoutedEventArgs e)
		{
			// The Keep handler passes true and the Remove handler below passes false, so both menu
			// entries share one filter method.
			FindCollection(sender)?.MIFilterOnRefInFile(true);
		}

		private void MenuItem_CollectionRemoveOnRefInFile_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIFilterOnRefInFile(false);
		}

		private void MenuItem_PathToClipboard_Click(object sender, RoutedEventArgs e)
		{
			var lCollection = FindCollection(sender);
			if (lCollection != null)
			{
				// Joins the hub, bin and collection headers with a fixed "collections" segment,
				// e.g. hub "h1", bin "b2" and collection "roads" give "h1/b2/collections/roads".
				Clipboard.SetText($"{lCollection.Hub.Header}/{lCollection.BinRest.Header}/collections/{lCollection.Header}");
			}
		}

		private void MenuItem_CollectionFilterOnGeometry_Click(object sender, RoutedEventArgs e)
		{
			var lCollection = FindCollection(sender);
			if (lCollection != null)
			{
				FilterExtentWindow lWindow = new FilterExtentWindow();
				lWindow.Owner = Application.Current.MainWindow;
				lWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				// GetValueOrDefault turns a null dialog result into false, so closing the window
				// without confirming applies no filter.
				if (lWindow.ShowDialog().GetValueOrDefault())
				{
					// double.Parse uses the current culture, so the extent text must follow its
					// decimal separator or the extent is rejected with an error message.
					SELLEVEX.TWDExtent lExtent;
					try
					{
						// The arguments are passed in the order min X, min Y, max X, max Y, as
						// read from the dialog fields.
						lExtent = new SELLEVEX.TWDExtent(double.Parse(lWindow.MinX), double.Parse(lWindow.MinY), double.Parse(lWindow.MaxX), double.Parse(lWindow.MaxY));
					}
					catch (FormatException ex)
					{
						SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot read extent: " + ex.Message, "Error in extent");
						return;
					}
					lCollection.FilterOnGeometry(lExtent);
				}
			}
		}

		private void MenuItem_CollectionFingerprint_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIFingerprint();
		}

		private void MenuItem_CollectionUnload_Click(object sender, RoutedEventArgs e)
		{
			FindCollection(sender)?.MIUnload();
		}

		private void Filter_TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				var lBox = sender as TextBox;
				if (lBox != null)
				{
					var lCollection = lBox.DataContext as DataSetCollectionRest;
					if (lCollection != null)
					{
						try
						{
							// RowFilter takes a DataView filter expression; a malformed one
							// throws, the error is shown, and ShowingCount is left at its old
							// value because that assignment is skipped.
							lCollection.DataView.RowFilter = lCollection.Filter;
							lCollection.ShowingCount = lCollection.DataView.Count;
						}
						catch (Exception ex)
						{
							SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot apply filter: " + ex.Message, "Error applying filter");
						}
					}
				}
			}
		}

		private void Button_RemoveListedEntries_Click(object sender, RoutedEventArgs e)
		{
			FindDataSetCollection(sender)?.RemoveListedEntries();
		}

		private void Button_LoadAll_Click(object sender, RoutedEventArgs e)
		{
			// ReloadAll is a delegate that may be unset, so the second ?. makes the button do
			// nothing in that case.
			FindDataSetCollection(sender)?.ReloadAll?.Invoke();
		}

		private void Fix_Column_Widths_Click(object sender, RoutedEventArgs e)
		{
			DataSetCollectionRest lSetCollection = FindDataSetCollection(sender);
			MainWindow lMain = MainWindow.FindMainWindow();
			DataGrid lGrid;
			if (lSetCollection != null
				&& lMain != null
				&& lMain.fDataGrids.TryGetValue(lSetCollection, out lGrid))
			{
				foreach (var lColumn in lGrid.Columns)
				{
					// The "id" column is never touched. Other columns are clamped only when wider
					// than 100, e.g. a 250-wide column becomes 100 and an 80-wide one stays 80.
					if (!lColumn.Header.Equals("id") && lColumn.ActualWidth > 100)
					{
						lColumn.Width = new DataGridLength(100.0);
					}
				}
			}
		}

		private void Fix_Row_Heights_Click(object sender, RoutedEventArgs e)
		{
			DataSetCollectionRest lSetCollection = FindDataSetCollection(sender);
			MainWindow lMain = MainWindow.FindMainWindow();
			DataGrid lGrid;
			if (lSetCollection != null
				&& lMain != null
				&& lMain.fDataGrids.TryGetValue(lSetCollection, out lGrid))
			{
				// Gives every row a fixed height of 21, replacing heights taken from multi-line
				// content.
				lGrid.RowHeight = 21;
			}
		}

		private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Delete)
				return;
			// Only a Delete pressed while a cell itself has focus is handled; a Delete typed
			// inside a cell's text editor has a different OriginalSource and passes through.
			if (e.OriginalSource is DataGridCell)
			{
				DataGrid lGrid = sender as DataGrid;
				if (lGrid != null)
				{
					// The message counts the selected rows. Declining sets Handled, which stops
					// the grid from deleting; confirming leaves the key unhandled, so the grid
					// removes the selected rows itself.
					if (!SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Do you want to permanently remove {lGrid.SelectedItems.Count} rows?", "Remove rows", MessageBoxImage.Warning, MessageBoxResult.Cancel))
					{
						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// Cycles Black, Red, Blue, Green, Gold, then back to Black; any color not in the chain,
		/// Gold included, maps to Black.
		/// </summary>
		public static Color NextPartColor(Color aColor)
		{
			if (aColor == Colors.Black)
				return Colors.Red;
			if (aColor == Colors.Red)
				return Colors.Blue;
			if (aColor == Colors.Blue)
				return Colors.Green;
			if (aColor == Colors.Green)
				return Colors.Gold;
			return Colors.Black;
		}

		private void DataGrid_Collection_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
		{
			DataGrid lGrid = sender as DataGrid;
			if (lGrid != null)
			{
				DataRowView? lItem = lGrid.CurrentItem as DataRowView;
				if (lItem != null)
				{
					string lName = e.Column.Header.ToString();
					// Reads the value by the column's header, which is the row's column name, so
					// reordering the grid columns does not matter.
					object lObj = lItem.Row[lName];
					DataSetCollectionRest lCollection = lGrid.DataContext as DataSetCollectionRest;
					if (lCollection != null)
					{
						// Looks up the column in the Schema table by name; single quotes are
						// doubled for the filter syntax, e.g. a'b becomes 'a''b'.
						DataRow[] lRow = lCollection.Schema.Select($"name='{lName.Replace("'", "''")}'");
						if (lRow.Length != 0)
						{
							string lType = lRow[0].Field<string>("type");
							// Only geometry columns open the viewer; the edit itself is not
							// cancelled, so the cell still enters edit mode.
							if (lType == "complex:geometry")
							{
								var lWin = new DebugDrawing.WindowDraw(null);
								var geom = new SELLEVEX.TWDGeometry(lObj as string);

								// The first point starts the extent and every later point widens
								// it, so the window's view covers all points of all parts.
								bool lFirst = true;
								foreach (var lPart in geom.Parts)
								{
									for (int lIndex = 0; lIndex < lPart.Points.Count; lIndex++)
									{
										if (lFirst)
										{
											lWin.DataExtent.Init(lPart.Points[lIndex].x, lPart.Points[lIndex].y);
											lFirst = false;
										}
										else
										{
											lWin.DataExtent.Expand(lPart.Points[lIndex].x, lPart.Points[lIndex].y);
										}
									}
								}

								// The draw callback joins consecutive points of each part with
								// lines and advances the color per part, so part 0 is black, part
								// 1 red, part 2 blue, and so on.
								lWin.OnDraw =
									(aWindow) =>
									{
										var lColor = Colors.Black;

										foreach (var lPart in geom.Parts)
										{
											var lLast = lPart.Points.First();
											for (int lIndex = 1; lIndex < lPart.Points.Count; lIndex++)
											{
												var lCurr = lPart.Points[lIndex];
												aWindow.AddLine(lLast.x, lLast.y, lCurr.x, lCurr.y, lColor);
												lLast = lCurr;
											}

											lColor = NextPartColor(lColor);
										}
									};
								// Builds text such as "part: 0, area 4; part: 1, area 1; " for two
								// parts, shown after the part count.
								string lAreas = "";
								for (int i = 0; i < geom.Parts.Count; i++)
									lAreas += $"part: {i}, area {geom.Parts[i].Area()}; ";
								lWin.GeometryInfo.Text = $"Parts: {geom.Parts.Count}, Areas: {lAreas}";

								lWin.Show();
							}
						}
					}
				}
			}
		}

		private void DataGrid_Loaded(object sender, RoutedEventArgs e)
		{
			MainWindow lMain = MainWindow.FindMainWindow();
			DataGrid lGrid = FindDataGrid(sender);
			if (lMain != null && lGrid != null)
			{
				if (lGrid.DataContext != null)
				{
					// The indexer overwrites an existing entry, so a grid reloaded with the same
					// context replaces the earlier mapping instead of throwing.
					lock (lMain.fDataGrids)
						lMain.fDataGrids[lGrid.DataContext] = lGrid;
				}
			}
		}

		private void DataGrid_Unloaded(object sender, RoutedEventArgs e)
		{
			MainWindow lMain = MainWindow.FindMainWindow();
			DataGrid lGrid = FindDataGrid(sender);
			if (lMain != null && lGrid != null)
			{
				if (lGrid.DataContext != null)
				{
					lock (lMain.fDataGrids)
					{
						// The entry is found by value rather than by key, since the grid's current
						// DataContext need not be the key it was stored under.
						foreach (var lData in lMain.fDataGrids)
						{
							if (lData.Value == lGrid)
							{
								lMain.fDataGrids.Remove(lData.Key);
								// Returning right after Remove keeps the enumeration from
								// advancing over a changed dictionary, which would throw.
								return;
							}
						}
					}
				}
			}
		}

		private void DataGrid_ContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			MainWindow lMain = MainWindow.FindMainWindow();
			DataGrid lGrid = FindDataGrid(sender);
			if (lMain != null && lGrid != null)
			{
				if (lGrid.DataContext != null)
				{
					// Registers the grid under its new DataContext so the column and row buttons
					// of the new data set find it.
					lock (lMain.fDataGrids)
						lMain.fDataGrids[lGrid.DataContext] = lGrid;
				}
			}
		}

		private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
		{
			DataGridBoundColumn? lColumn = e.Column as DataGridBoundColumn;
			if (lColumn != null)
			{
				// Null cell values display as empty text.
				lColumn.Binding.TargetNullValue = string.Empty;
				if (e.PropertyType.Name.Equals("Double"))
				{
					Binding? lBinding = lColumn.Binding as Binding;
					if (lBinding != null)
					{
						// Double columns format and parse with the thread's current culture
						// instead of the binding default, so the decimal separator matches the one
						// double.Parse expects elsewhere in this code.
						lBinding.ConverterCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
					}
				}
			}
		}

		private void DataGridCell_Collection_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			var lCell = sender as DataGridCell;
			if (lCell != null)
			{
				var lItem = lCell.DataContext as DataRowView;
				if (lItem != null)
				{
					// Climbs the visual tree from the cell to its owning DataGrid to reach the
					// data set bound to the grid.
					DataGrid lGrid = MainWindow.VisualUpwardSearch<DataGrid>(lCell);
					DataGridColumn lColumn = lCell.Column;

					DataSetCollectionRest lCollection = lGrid.DataContext as DataSetCollectionRest;
					if (lCollection != null)
					{
						// The column's key type picks the editor: -1 opens the binary editor, 5
						// the legend editor, and any other value leaves the double-click to normal
						// cell editing.
						int lType = lCollection.ColumnNameToKeyType(lColumn.Header as string);
						if (lType == -1)
						{
							TextBox? lBox = lCell.Content as TextBox;
							if (lBox != null)
							{
								try
								{
									var lWindow = new BinaryEditorWindow();
									lWindow.Owner = Application.Current.MainWindow;
									lWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
									// The cell text is treated as base64; text that is not valid
									// base64 throws here, and the empty catch below ends the
									// double-click without any message.
									lWindow.Data = Convert.FromBase64String(lBox.Text);
									if (lWindow.ShowDialog().GetValueOrDefault())
									{
										string lStr = lWindow.Base64Text;
										// The result is written to both the row and the text box,
										// so the visible cell and the underlying row agree.
										lItem.Row[lColumn.Header as string] = lStr;
										lBox.Text = lStr;
									}
									// Leaves edit mode after the dialog closes, whether or not the
									// change was accepted.
									lCell.IsEditing = false; // hack
								}
								catch { }
							}
						}
						else if (lType == 5)
						{
							TextBox? lBox = lCell.Content as TextBox;
							if (lBox != null)
							{
								try
								{
									var lWindow = new SELLEVEX.LegendEditorWindow();
									lWindow.Owner = Application.Current.MainWindow;
									lWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
									// The cell text is handed to the legend editor as JSON, and
									// the JSON is read back only if the dialog is confirmed.
									lWindow.JSON = lBox.Text;
									if (lWindow.ShowDialog().GetValueOrDefault())
									{
										string lStr = lWindow.JSON;
										lItem.Row[lColumn.Header as string] = lStr;
										lBox.Text = lStr;
									}
									lCell.IsEditing = false; // hack
								}
								catch { }
							}
						}
					}
				}
			}
		}
	}
}
