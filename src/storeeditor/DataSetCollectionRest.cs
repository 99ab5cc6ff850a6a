/*
 * Backs an editable table of one REST collection: rows live in the inherited Data table, and row
 * events pass deletes and cell edits to the owning TreeNodeCollectionRest node. Link binds
 * DataView and SchemaView to the current tables, and Unlink detaches them until the next Link.
 * UpdateProperties recomputes the loaded, showing and total counts after row changes and pastes.
 * Clipboard pasting loads tab-separated rows through LoadDataRow and creates ids for rows that
 * lack one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using SELLEVEX;

namespace storeeditor
{
	public class DataSetCollectionRest : DataSetBase
	{
		public DataTable Schema
		{
			get;
			set;
		} = new DataTable("schema");

		public DataSetCollectionRest(System.Windows.Threading.Dispatcher aDispatcher) : base(aDispatcher)
		{
			PasteCommand = new CommandHandler(() => HandleClipboardPaste());
		}

		public DataView SchemaView
		{
			get;
			set;
		}

		/// <summary>
		/// Starts at -1 before any count; UpdateProperties lifts it to LoadedCount when lower (with
		/// 10 rows loaded, -1 becomes 10), and each row delete lowers it by one.
		/// </summary>
		private int fTotalCount = -1;
		public int TotalCount
		{
			get
			{
				return fTotalCount;
			}
			set
			{
				fTotalCount = value;
				NotifyPropertyChanged("TotalCount");
			}
		}

		/// <summary>
		/// Writes the field directly, so no TotalCount change notification is raised.
		/// </summary>
		public void ResetTotalCount()
		{
			fTotalCount = 0;
		}

		private int fLoadedCount;
		public int LoadedCount
		{
			get
			{
				return fLoadedCount;
			}
			set
			{
				fLoadedCount = value;
				NotifyPropertyChanged("LoadedCount");
			}
		}

		private int fShowingCount;
		public int ShowingCount
		{
			get
			{
				return fShowingCount;
			}
			set
			{
				fShowingCount = value;
				NotifyPropertyChanged("ShowingCount");
			}
		}


		public string fLoadingTime = "";
		private SolidColorBrush fLoadingTimeColor = SolidColorBrushes.SCB_Black;
		public bool DecimalID
		{
			get;
			set;
		} = true;

		public string LoadingTime
		{
			get
			{
				return fLoadingTime;
			}
			set
			{
				fLoadingTime = value;
				NotifyPropertyChanged("LoadingTime");
			}
		}

		public SolidColorBrush LoadingTimeColor
		{
			get
			{
				return fLoadingTimeColor;
			}
			set
			{
				fLoadingTimeColor = value;
				NotifyPropertyChanged("LoadingTimeColor");
			}
		}

		public bool TimestampsEnabled
		{
			get;
			private set;
		}

		public Action ReloadAll;

		/// <summary>
		/// Maps a key number to its column in Data; ColumnNameToKeyType searches it by column name.
		/// </summary>
		public Dictionary<uint, DataColumn> KeyToColumn = new Dictionary<uint, DataColumn>();

		/// <summary>
		/// Finds the column named aColumnName, ignoring case, and looks up its key in the node's
		/// fKeyToType. It returns that type, -1 when the key has no type, and 0 when there is no
		/// collection node or no column of that name.
		/// </summary>
		public int ColumnNameToKeyType(string aColumnName)
		{
			var tntop = TreeNode as TreeNodeCollectionRest;
			if (tntop == null)
			{
				return 0;
			}
			foreach (var column in KeyToColumn)
			{
				if (column.Value.ColumnName.Equals(aColumnName, StringComparison.OrdinalIgnoreCase))
				{
					int ret;
					if (tntop.fKeyToType.TryGetValue(column.Key, out ret))
					{
						return ret;
					}
					return -1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Fills a missing id with a fresh Guid so each new row has a key, then refreshes the
		/// counts.
		/// </summary>
		protected override void Data_TableNewRow(object sender, DataTableNewRowEventArgs e)
		{
			if (e.Row.IsNull("id"))
			{
				e.Row.SetField("id",Guid.NewGuid());
			}
			UpdateProperties();
		}

		/// <summary>
		/// Acts only on real deletes: the row's id goes to the node for removal unless the node has
		/// RemoteUpdate set, and TotalCount drops by one whenever a collection node is present.
		/// </summary>
		protected override void Data_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			if (e.Action == DataRowAction.Delete)
			{
				var id = e.Row.Field<Guid>("id");
				var tncol = TreeNode as TreeNodeCollectionRest;
				if (tncol != null)
				{
					if (!tncol.RemoteUpdate)
					{
						tncol.RemoveObject(id);
					}
					TotalCount--;
				}
			}
		}

		/// <summary>
		/// Forwards every cell edit, with its column and row, to the collection node's UpdateField.
		/// </summary>
		protected override void Data_ColumnChanged(object sender, DataColumnChangeEventArgs e)
		{
			var column = e.Column.ColumnName;
			
			var tncol = TreeNode as TreeNodeCollectionRest;
			if(tncol!=null)
			{
				tncol.UpdateField(e.Column,e.Row);
			}
		}

		protected override void Data_RowChanged(object sender, DataRowChangeEventArgs e)
		{
		}

		public override void RemoveObject(Guid aID)
		{
			var tncol = TreeNode as TreeNodeCollectionRest;
			if (tncol!=null)
			{
				tncol.RemoveObject(aID);
			}
		}

		public double SelectedTimestamp
		{
			get;
			set;
		} = double.NaN;

		private readonly HashSet<double> fTimestamps = new HashSet<double>();

		/// <summary>
		/// Removes the rows visible through the filtered DataView, after a confirmation whose
		/// default answer is No.
		/// </summary>
		public void RemoveListedEntries()
		{
			var result = MessageBoxes.ShowMessageBoxConfirm($"Remove {ShowingCount} listed entries out of {TotalCount} total entries from the collection?", "Remove listed entries",
				MessageBoxImage.Warning, MessageBoxResult.No);
			if (result && TreeNode is TreeNodeCollectionRest)
			{
				// Ids are copied out of a snapshot first, because deleting rows changes what the
				// view contains.
				var table = DataView.ToTable();
				var removed = new List<Guid>();
				foreach (var row in table.Rows)
				{
					if (row is DataRow dataRow)
					{
						removed.Add(dataRow.Field<Guid>("id"));
					}
				}
				// Deleting a row removes its object from the collection (Data_RowDeleting).
				foreach (var id in removed)
					Data.Rows.Find(id)?.Delete();
			}
		}

		/// <summary>
		/// Keeps the existing view objects and only swaps their Table, so bindings to SchemaView
		/// and DataView keep the same instance; any exception during rebinding is ignored.
		/// </summary>
		public override void Link(bool aIsInitialised)
		{
			base.Link(aIsInitialised);
			try
			{
				if (SchemaView == null)
				{
					SchemaView = new DataView(Schema);
				}
				else
				{
					SchemaView.Table = Schema;
				}
				NotifyPropertyChanged("SchemaView");
			}
			catch
			{
			}
			try
			{
				if (DataView == null)
				{
					DataView = new DataView(Data);
				}
				else
				{
					DataView.Table = Data;
				}
				NotifyPropertyChanged("DataView");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Detaches both views from their tables without discarding them, so a later Link
		/// reattaches the same view objects.
		/// </summary>
		public override void Unlink()
		{
			base.Unlink();
			if(SchemaView!=null)
			{
				SchemaView.Table = null;
				NotifyPropertyChanged("SchemaView");
			}
			if(DataView!=null)
			{
				DataView.Table = null;
				NotifyPropertyChanged("DataView");
			}
		}

		/// <summary>
		/// Counts the rows in Data and the rows passing the view filter (all loaded rows when there
		/// is no view), then lifts TotalCount when it is below LoadedCount.
		/// </summary>
		public override void UpdateProperties()
		{
			LoadedCount = Data.Rows.Count;
			ShowingCount = DataView != null ? DataView.Count : LoadedCount;
			if(LoadedCount > TotalCount)
				TotalCount = LoadedCount;
		}


		private static readonly string[] newLineSeparator = new string[] { "\r\n" };
		/// <summary>
		/// Expects a header line of column names followed by data lines, tab-separated and split on
		/// CRLF with blank lines dropped; fewer than two lines shows a format error.
		/// </summary>
		public void HandleClipboardPaste()
		{
			string aString = Clipboard.GetText();
			if (!string.IsNullOrEmpty(aString))
			{
				var splitlines = aString.Split(newLineSeparator, StringSplitOptions.None).Where(x => !string.IsNullOrEmpty(x)).ToList();
				
				var columnIndices = new List<int>();
				int objectidcolumn = -1;
				int dimensionidcolumn = -1;
				int hourcolumn = -1;
				
				
				if (splitlines.Count > 1)
				{
					// Load mode is ended on each exit path: the missing-id return, normal
					// completion and the catch.
					Data.BeginLoadData();
					bool first = true;
					try
					{
						foreach (var line in splitlines)
						{
							var fields = line.Split('\t');
							int i;
							if (first)
							{
								for (i = 0; i < fields.Length; i++)
								{
									var column = fields[i];
									// Header names not found in Data give -1, and those columns
									// are skipped on every data line.
									var id = Data.Columns.IndexOf(column);
									columnIndices.Add(id);
									if (column.Equals("OBJECT_ID", StringComparison.OrdinalIgnoreCase))
									{
										objectidcolumn = i;
									}
									if (column.Equals("DIMENSION_ID", StringComparison.OrdinalIgnoreCase))
									{
										dimensionidcolumn = i;
									}
									if (column.Equals("DAYPART", StringComparison.OrdinalIgnoreCase))
									{
										hourcolumn = i;
									}
								}

								first = false;

								// The first pasted column must match a Data column, because it is
								// treated as the row id.
								if (columnIndices[0] < 0)
								{
									MessageBoxes.ShowMessageBoxError($"id column not found on first line..", "Error processing clipboard data", null);
									Data.EndLoadData();
									return;
								}

								continue;
							}
							// Cells that the paste does not supply stay null in the seed row.
							var seedrow = new object[Data.Columns.Count];

							DBNull dbnull = null;
							for (i = 0; i < Data.Columns.Count; i++)
							{
								seedrow[i] = dbnull;
							}
							
							for (i = 0; i < columnIndices.Count; i++)
							{
								var dataindex = columnIndices[i];
								if(dataindex>=0)
								{
									if (i == 0)
									{
										// An empty or GENERATE id gets a new one: built from
										// OBJECT_ID, DIMENSION_ID (0 when absent) and DAYPART
										// (empty when absent) if an OBJECT_ID column exists,
										// otherwise a random Guid. int.Parse failures land in the
										// catch below.
										if (fields[i].Length == 0 || fields[i].Equals("GENERATE",StringComparison.OrdinalIgnoreCase))
										{
											Guid newID = objectidcolumn >= 0 ? SELLEVEX.IMB5ProtocolWorld.WorldIDAndDimension(int.Parse(fields[objectidcolumn]), dimensionidcolumn>=0 ? int.Parse(fields[dimensionidcolumn]) : 0, hourcolumn>=0 ? fields[hourcolumn] : "") : Guid.NewGuid();

											seedrow[dataindex]= newID;
										}
										else
										{
											seedrow[dataindex] = fields[i];
										}
									}
									else
									{
										// Empty fields are not written into the seed row.
										if (fields[i].Length > 0)
											seedrow[dataindex] = fields[i];
									}
								}
							}
							// Updates the row whose primary key matches, or adds a new one, and
							// accepts the change.
							Data.LoadDataRow(seedrow, true);
						}

						// When an exception is thrown this call is skipped, and load mode is ended
						// in the handler below.
						Data.EndLoadData();
					}
					catch (Exception ex)
					{
						MessageBoxes.ShowMessageBoxError($"There where errors processing the data: {ex.Message}", "Error processing clipboard data", null);
						try
						{
							Data.EndLoadData();
						}
						catch (Exception)
						{
						}
					}
					// Counts are refreshed after both a successful and a failed load.
					UpdateProperties();
				}
				else
				{
					MessageBoxes.ShowMessageBoxError($"Cannot paste data, format should be: first line = headers, rest of lines are data, fields are tab-separated", "Error processing clipboard data", null);
				}
			}
			return;
		}

		public CommandHandler PasteCommand
		{
			get;
			set;
		}
	}
}
