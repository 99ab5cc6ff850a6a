/*
 * Carries out the actions a user can run on one collection of a REST store, through a tree node:
 * opening and loading it into a data table, copying, splitting, truncating and removing it,
 * importing and exporting objects, reprojecting and repairing geometries, and sending single edits
 * back. Store calls go through the hub's Connection, mostly addressed by the bin header
 * (BinRest.Header) and this node's Header. MIOpen creates the DataSetCollectionRest shown in a
 * tab, and LoadCollectionTask fills it on a worker thread. That load also fills fSchema, which the
 * geometry actions, reprojection and geometry filtering read later, so they find no geometry
 * fields before a load. Changes go to the store as JSON rows holding an id and the changed values,
 * or {"noid": id} for a removal, mostly through SetRows in parts of 1000.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DotSpatial.Data;
using Microsoft.Win32;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;
using SELLEVEX;

namespace storeeditor
{
    /// <summary>
    /// A tree node for one collection: Header is the collection name and BinRest the bin it lives
    /// in, and together they address most REST calls made here.
    /// </summary>
    public class TreeNodeCollectionRest : TreeNodeBase
    {
        /// <summary>
        /// Backing field of Loaded; writing it directly skips the unload and the font change that
        /// the setter does.
        /// </summary>
        protected bool fLoaded = false;
        /// <summary>
        /// The part of the collection name before its first dot, used for schema calls. "roads.AM"
        /// and "roads.d2" therefore both use the schema of "roads".
        /// </summary>
        public string SchemaName;

        /// <summary>
        /// Outcome a fix passed to LoopGeometries reports for one geometry. Only PROCESSED
        /// geometries are sent back. ERROR ones are counted for the warning, and NO_ACTION ones are
        /// left out.
        /// </summary>
        protected enum LGR_Result
        {
            NO_ACTION = 0,
            PROCESSED = 1,
            ERROR = 2
        };

        /// <summary>
        /// Schema of the collection keyed by field name, cleared and refilled by GeoPackageReader
        /// on each LoadCollectionTask. GeometryFields and MIReProject read it, so they see no
        /// fields before the first load.
        /// </summary>
        internal Dictionary<string, TWDSchemaEntry> fSchema = new Dictionary<string, TWDSchemaEntry>();
        /// <summary>
        /// Maps each schema key to the type code that TWDDataTable.SchemaTypeToKeyToType gives; it
        /// is set for every schema entry on each load.
        /// </summary>
        internal readonly Dictionary<uint, int> fKeyToType = new Dictionary<uint, int>();

        /// <summary>
        /// Largest distance between two part ends for MIMergeRoadPartsGeometries to treat them as
        /// the same point, in the units of the stored coordinates.
        /// </summary>
        private const double MAX_PART_MERGE_DISTANCE = 0.1;
        /// <summary>
        /// The id10 column of the loaded table when the dataset uses decimal ids, otherwise null.
        /// LoadCollectionTask sets it and places it right after the id column.
        /// </summary>
        private DataColumn fDecimalIDColumn = null;

        /// <summary>
        /// Geometry types as kept in the export dialog's GeometryType; ExportShape and
        /// IsValidGeometry compare against them, and types from points up may also use X and Y
        /// columns.
        /// </summary>
        private const int GEOMETRY_TYPE_POLYGON = 0;
        private const int GEOMETRY_TYPE_ARC = 1;
        private const int GEOMETRY_TYPE_POINT = 2;

        /// <summary>
        /// Values of the export dialog's PartFilter, selecting which parts of a polygon or line
        /// ConvertWDGeometryToShape writes.
        /// </summary>
        private const int PART_FILTER_ALL = 0;
        private const int PART_FILTER_OUTLINE = 1;
        private const int PART_FILTER_FIRST = 2;
        private const int PART_FILTER_ALL_CLEANED = 3;

        /// <summary>
        /// Keys of the binary values stream: the first starts an object with its GUID, the second
        /// carries one cell key in the compacted output.
        /// </summary>
        private const uint KEY_START_OBJECT = 98;
        private const uint KEY_START_OBJECT_CELL = 104;

        /// <summary>
        /// Wire types as TByteBuffer.KeyToWireType gives them. They decide how CompactMatrixValues
        /// reads a value and which column type SchemaTypeToColumnType picks.
        /// </summary>
        private const uint TYPE_VARINT = 0;
        private const uint TYPE_DOUBLE = 1;
        private const uint TYPE_FLOAT = 5;

        public TreeNodeCollectionRest(TreeNodeCollectionsRest aParent, Dispatcher aDispatcher, string aCollectionName) : base(aDispatcher, aCollectionName, aParent)
        {
            // Split(".")[0] keeps the whole name when it has no dot; "traffic.d3" gives "traffic".
            SchemaName = aCollectionName.Split(".")[0];
        }

        ~TreeNodeCollectionRest()
        {
        }

        public bool Loaded
        {
            get { return fLoaded; }
            set
            {
                // The unload runs only on a change from loaded to not loaded; setting false twice,
                // or setting true, removes nothing.
                if (fLoaded && !value)
                {
                    HandleUnload();
                }
                fLoaded = value;
                // Loaded collections are shown in italics in the tree.
                this.FontStyle = fLoaded ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        public void HandleUnload()
        {
            // Drops this node's dataset from the hub's list of open datasets.
            Hub.DataSets.Remove(Dataset);
        }

        public void MICopy()
        {
        }

        /// <summary>
        /// Copies the collection in the store to a bin of the hub chosen, under the name given.
        /// </summary>
        public void MICopyToOtherBin()
        {
            // AskCopyTarget fills the target bin and name, and nothing happens when it returns
            // false. Only names are passed to CollectionCopy, so no objects are read here.
            if (Hub is TreeNodeHubRest __Hub && BinRest.AskCopyTarget(__Hub, "collection", Header, out string __Bin, out string __Name))
            {
                if (!__Hub.Connection.CollectionCopy(BinRest.Header, Header, __Bin, __Name))
                {
                    MessageBoxes.ShowMessageBoxError($"Could not copy collection {Header} to {__Name} in bin {__Bin}", "Could not copy collection");
                }
            }
        }

        /// <summary>
        /// Copies the collection, under its name, to each bin checked of the bins of its group
        /// (those with a dot in their name); with RemoveBeforeCopy an existing collection of that
        /// name is removed first.
        /// </summary>
        public void MICopyToMultipleBins()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                // Callbacks for each bin: whether the bin already holds a collection of this name
                // (BinGet is asked again for every bin and its first item searched), how to remove
                // that collection, and how to copy this one there under the same name.
                BinRest.CopyToMultipleBins("collection", Header, null,
                    (__Bin) => __Hub.Connection.BinGet(__Bin).Item1.Contains(Header),
                    (__Bin) => __Hub.Connection.CollectionRemove(__Bin, Header),
                    (__Bin) => __Hub.Connection.CollectionCopy(BinRest.Header, Header, __Bin, Header));
            }
        }

        /// <summary>
        /// Splits the collection into one copy per DIMENSION_ID, named "name.d{dimension}": each
        /// copy is a copy of the whole collection from which the objects of the other dimensions are
        /// removed.
        /// </summary>
        public void MISplitIntoDimensions()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                // All rows are read as JSON to learn each object's dimension; only the id and
                // DIMENSION_ID of each row are used.
                JArray __Rows = ReadRows();
                if (__Rows == null)
                {
                    MessageBoxes.ShowMessageBoxError("Could not retrieve collection " + Header, "Error in REST call");
                    return;
                }
                Dictionary<int, List<string>> __IDsOfDimension = new Dictionary<int, List<string>>();
                foreach (JObject __Row in __Rows.OfType<JObject>())
                {
                    // The field is found in any case, dimension_id included, but only integer
                    // values count. Rows without one land in no list, so no copy removes them and
                    // they stay in every dimension copy.
                    if (__Row.TryGetValue("DIMENSION_ID", StringComparison.OrdinalIgnoreCase, out JToken __Dimension)
                        && __Dimension.Type == JTokenType.Integer)
                    {
                        // Groups ids by dimension: ids a and b in dimension 1 and c in dimension 2
                        // give {1:[a,b], 2:[c]}.
                        if (!__IDsOfDimension.TryGetValue((int)__Dimension, out List<string> __IDs))
                        {
                            __IDs = new List<string>();
                            __IDsOfDimension[(int)__Dimension] = __IDs;
                        }
                        __IDs.Add((string)__Row["id"]);
                    }
                }
                // Copies are made in ascending dimension order. A failed copy stops the rest, and
                // the copies already made stay.
                foreach (int __Dimension in __IDsOfDimension.Keys.OrderBy(d => d))
                {
                    string __DestinationName = $"{Header}.d{__Dimension}";
                    // Each copy starts as the whole collection, in the same bin, and is then cut
                    // down by the removals below.
                    if (!__Hub.Connection.CollectionCopy(BinRest.Header, Header, BinRest.Header, __DestinationName))
                    {
                        MessageBoxes.ShowMessageBoxError($"Could not copy collection {Header} to {__DestinationName}", "Could not copy collection");
                        break;
                    }
                    JArray __Removals = new JArray();
                    // With {1:[a,b], 2:[c]}, copy name.d1 gets the removal {noid:c} and name.d2
                    // gets {noid:a} and {noid:b}. With a single dimension the removal list is
                    // empty and the copy stays whole.
                    foreach (KeyValuePair<int, List<string>> __Other in __IDsOfDimension)
                    {
                        if (__Other.Key != __Dimension)
                        {
                            foreach (string __ID in __Other.Value)
                            {
                                __Removals.Add(new JObject { ["noid"] = __ID });
                            }
                        }
                    }
                    if (__Removals.Count > 0)
                    {
                        // The removals go in one CollectionSet call, not in parts of ROWS_PER_SET
                        // as SetRows sends them.
                        __Hub.Connection.CollectionSet(BinRest.Header, __DestinationName, __Removals);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the collection to "name.suffix" for each suffix given (separated by ; or ,); the
        /// first failure stops the rest.
        /// </summary>
        public void MICopyToSuffixes()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                OneQuestionDialog __Dialog = new OneQuestionDialog
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Title = "Copy collection to suffixes",
                    DialogQuestion = "What are the suffixes to copy the collection to (separate by ; or ,)",
                    DialogAnswer = "AM,IP,PM,OM"
                };
                // The default answer gives four copies, name.AM, name.IP, name.PM and name.OM.
                // Each name is the header, a dot and a suffix as SplitStr returns it.
                if (__Dialog.ShowDialog() == true)
                {
                    foreach (string __Suffix in MCParameter.SplitStr(__Dialog.DialogAnswer))
                    {
                        string __DestinationName = Header + "." + __Suffix;
                        // A failed copy ends the loop, so later suffixes are not tried; copies
                        // already made stay.
                        if (!__Hub.Connection.CollectionCopy(BinRest.Header, Header, BinRest.Header, __DestinationName))
                        {
                            MessageBoxes.ShowMessageBoxError($"Could not copy collection {Header} to {__DestinationName}", "Could not copy collection");
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All objects of the collection as the store gives them (JSON rows), or null when the store
        /// does not answer.
        /// </summary>
        private JArray ReadRows()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                // The using block disposes the stream whether it is parsed or was null.
                using (Stream __Stream = __Hub.Connection.CollectionGet(BinRest.Header, Header))
                {
                    if (__Stream != null)
                    {
                        // Rewound so that the whole stream is read from its start, whatever
                        // position CollectionGet leaves it at.
                        __Stream.Position = 0;
                        // JArray.Parse throws unless the text is a JSON array.
                        return JArray.Parse(new StreamReader(__Stream).ReadToEnd());
                    }
                }
            }
            // Also null when the hub is not a REST hub.
            return null;
        }

        /// <summary>
        /// Sends aRows (objects with their id and changed values, or {"noid": id} to remove one) to
        /// the store in parts; false when the store refused a part.
        /// </summary>
        private bool SetRows(JArray aRows)
        {
            // Stays true when no part is sent, as with an empty aRows or a hub that is not a REST
            // hub.
            bool __OK = true;
            if (Hub is TreeNodeHubRest __Hub)
            {
                // Parts of ROWS_PER_SET rows: 2500 rows go as rows 0-999, 1000-1999 and 2000-2499
                // in three calls. A refused part does not stop the later ones; it only makes the
                // result false.
                for (int __Start = 0; __Start < aRows.Count; __Start += ROWS_PER_SET)
                {
                    JArray __Part = new JArray(aRows.Skip(__Start).Take(ROWS_PER_SET));
                    if (!__Hub.Connection.CollectionSet(BinRest.Header, Header, __Part))
                    {
                        __OK = false;
                    }
                }
            }
            return __OK;
        }

        /// <summary>
        /// Largest number of rows SetRows sends in one CollectionSet call.
        /// </summary>
        private const int ROWS_PER_SET = 1000;

        public void MICompact()
        {
        }

        public void MIRemove()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                string __Question = $"Are you sure you want to remove collection {Header} from bin {BinRest.Header} ?";
                // The confirmation defaults to No, so nothing is removed unless the user agrees.
                if (MessageBoxes.ShowMessageBoxConfirm(__Question, "Remove collection", MessageBoxImage.Warning, MessageBoxResult.No))
                {
                    if (__Hub.Connection.CollectionRemove(BinRest.Header, Header))
                    {
                        // This runs only after the store has removed the collection: the open
                        // tab's dataset is unlinked and taken off the hub, then the node leaves
                        // its parent's list.
                        if (Dataset != null)
                        {
                            // The reference is taken before Unlink, and that reference is what is
                            // removed from Hub.DataSets.
                            DataSetBase __DataSet = Dataset;
                            Dataset.Unlink();
                            Hub.DataSets.Remove(__DataSet);
                        }
                        (ParentNode as TreeNodeCollectionsRest)?.Collections.Remove(this);
                    }
                    else
                    {
                        MessageBoxes.ShowMessageBoxError("Could not remove collection " + Header + " from bin " + BinRest.Header, "Could not remove collection");
                    }
                }
            }
        }

        /// <summary>
        /// The rows shown are cleared first, so an open tab shows the collection as empty.
        /// </summary>
        public void MITruncate()
        {
            string __Question = $"Are you sure you want to truncate collection {Header}\nin bin {BinRest.Header} ?";
            if (MessageBoxes.ShowMessageBoxConfirm(__Question, "Truncate collection", MessageBoxImage.Warning, MessageBoxResult.No))
            {
                if (Dataset is DataSetCollectionRest __DataSet)
                {
                    // RemoteUpdate is raised around the clear, as LoadCollectionTask raises it
                    // while filling the table; UpdateProperties then runs on the emptied table.
                    RemoteUpdate = true;
                    __DataSet.Data.Clear();
                    RemoteUpdate = false;
                    __DataSet.UpdateProperties();
                }
                Truncate();
            }
        }

        public void MIUnload()
        {
            // The same error shows when the hub is not a REST hub as when the store refuses the
            // unload.
            if (!(Hub is TreeNodeHubRest __Hub) || !__Hub.Connection.CollectionUnload(BinRest.Header, Header))
            {
                MessageBoxes.ShowMessageBoxError("Could not unload collection " + Header + " from bin " + BinRest.Header, "Could not unload collection");
            }
        }

        /// <summary>
        /// Reads objects from a file (or the clipboard) and sets them in the collection: text with
        /// a header line of field names (WKT geometries; semicolon, tab or comma separated), a JSON
        /// array of objects, GeoJSON features or a shape file. Geometry fields become
        /// complex:geometry fields of the schema.
        /// </summary>
        public void MIImport()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                ImportDialog __Dialog = new ImportDialog
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Title = "Import data into collection: " + Header,
                    DstEPSG = ""
                };
                // The fields of the current schema are offered as override targets; a missing
                // schema offers none.
                foreach (TWDSchemaEntry __Entry in __Hub.Connection.SchemaGet(SchemaName) ?? Array.Empty<TWDSchemaEntry>())
                {
                    __Dialog.OverrideFields.Add(new OverrideField { Name = __Entry.name, Type = __Entry.type, Key = __Entry.key });
                }
                // Analysis reads at most 10 rows to list the fields with their guessed types.
                // Errors are shown in a message, not thrown, so the dialog stays open.
                __Dialog.OnAnalyse = (aDialog) =>
                {
                    aDialog.Fields.Clear();
                    try
                    {
                        DataTable __Table = ReadImport(aDialog, 10);
                        foreach (DataColumn __Column in __Table.Columns)
                        {
                            // The type comes from the column's ExtendedProperties, set by
                            // AddImportColumn; only complex:geometry marks a geometry field.
                            string __Type = (string)__Column.ExtendedProperties["type"];
                            aDialog.Fields.Add(new ImportField { Name = __Column.ColumnName, Type = __Type, IsGeometry = __Type == "complex:geometry" });
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBoxes.ShowMessageBoxError("Could not analyse the data to import: " + e.Message, "Import");
                    }
                };
                if (__Dialog.ShowDialog() == true)
                {
                    try
                    {
                        // When the user never ran the analysis, it runs now, so the field list
                        // that the rows are built from is not empty.
                        if (__Dialog.Fields.Count == 0)
                        {
                            __Dialog.OnAnalyse(__Dialog);
                        }
                        // The full read comes before the projection check because, for a shape
                        // file, ReadImport replaces SrcEPSG with the file's projection name.
                        DataTable __Table = ReadImport(__Dialog, int.MaxValue);
                        Projection __Projection = null;
                        // A projection is used only when both codes are given and differ without
                        // regard to case: EPSG:4326 against epsg:4326 means no projection.
                        if (__Dialog.SrcEPSG.Length > 0 && __Dialog.DstEPSG.Length > 0
                            && !__Dialog.SrcEPSG.Equals(__Dialog.DstEPSG, StringComparison.OrdinalIgnoreCase))
                        {
                            __Projection = new Projection(__Dialog.SrcEPSG, __Dialog.DstEPSG);
                        }
                        Dictionary<string, string> __GeometryFields = new Dictionary<string, string>();
                        foreach (ImportField __Field in __Dialog.Fields)
                        {
                            if (__Field.IsChecked && __Field.IsGeometry)
                            {
                                // Each checked geometry field is declared complex:geometry under
                                // the name it is stored as, which is its override name when one is
                                // given.
                                __GeometryFields[__Field.OverrideName.Length > 0 ? __Field.OverrideName : __Field.Name] = "complex:geometry";
                            }
                        }
                        if (__GeometryFields.Count > 0)
                        {
                            // The schema is set before any row is sent, so the geometry fields are
                            // already typed when their values arrive.
                            __Hub.Connection.SchemaSet(SchemaName, __GeometryFields);
                        }
                        // One object is made per table row, even when none of its fields is set.
                        // Only checked fields that the table has and that hold a non-null value
                        // are added.
                        JArray __Rows = new JArray();
                        foreach (DataRow __Row in __Table.Rows)
                        {
                            JObject __Object = new JObject();
                            foreach (ImportField __Field in __Dialog.Fields)
                            {
                                if (__Field.IsChecked && __Table.Columns.Contains(__Field.Name) && !__Row.IsNull(__Field.Name))
                                {
                                    object __Value = __Row[__Field.Name];
                                    string __Name = __Field.OverrideName.Length > 0 ? __Field.OverrideName : __Field.Name;
                                    if (__Field.IsGeometry)
                                    {
                                        // A geometry value is parsed from its text (WKT from text
                                        // and shape files, geometry JSON from GeoJSON), projected
                                        // when asked, and stored as geometry JSON.
                                        TWDGeometry __Geometry = TWDGeometry.CreateFromString(__Value.ToString());
                                        __Object[__Name] = (__Projection?.ProjectGeometry(__Geometry) ?? __Geometry).GetJSON();
                                    }
                                    else
                                    {
                                        // Other values go as JSON of their CLR value: long,
                                        // double, string, or whatever the JSON or shape reader
                                        // gave.
                                        __Object[__Name] = JToken.FromObject(__Value);
                                    }
                                }
                            }
                            __Rows.Add(__Object);
                        }
                        // Truncation waits until all rows are built, so a file that fails to read
                        // or convert throws first and the collection stays as it was.
                        if (__Dialog.DoTruncate)
                        {
                            Truncate();
                        }
                        // A refused part gives the error message, but the parts before and after
                        // it are still sent.
                        if (SetRows(__Rows))
                        {
                            MessageBoxes.ShowMessageBoxInfo($"Imported {__Rows.Count} objects into collection {Header}.\nPlease reload the collection to view them..", "Import");
                        }
                        else
                        {
                            MessageBoxes.ShowMessageBoxError($"Could not import all objects into collection {Header}", "Import");
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBoxes.ShowMessageBoxError("Could not import: " + e.Message, "Import");
                    }
                }
            }
        }

        /// <summary>
        /// At most aMaxCount rows of the import that aDialog chose, a column per field; each
        /// column's ExtendedProperties["type"] holds its schema type (complex:geometry for
        /// geometries).
        /// </summary>
        private static DataTable ReadImport(ImportDialog aDialog, int aMaxCount)
        {
            DataTable __Table = new DataTable();
            // Shape files are read with DotSpatial: the geometry goes as WKT into a SHAPE column,
            // and every attribute column is typed string for the schema, whatever its values are.
            if (aDialog.ImportFormat == ImportDialog.IF_SHAPE)
            {
                Shapefile __ShapeFile = Shapefile.OpenFile(aDialog.FileName) ?? throw new FileNotFoundException("no shape file " + aDialog.FileName);
                // A non-empty projection name in the file overrides the source EPSG the dialog
                // had, which MIImport then uses for the projection.
                if (__ShapeFile.Projection?.Name != null && __ShapeFile.Projection.Name.Length > 0)
                {
                    aDialog.SrcEPSG = __ShapeFile.Projection.Name;
                }
                AddImportColumn(__Table, "SHAPE", "complex:geometry");
                foreach (DataColumn __Column in __ShapeFile.Attributes.Table.Columns)
                {
                    AddImportColumn(__Table, __Column.ColumnName, "string");
                }
                // Take limits the features to aMaxCount, which is 10 when analysing.
                foreach (IFeature __Feature in __ShapeFile.Features.Take(aMaxCount))
                {
                    DataRow __Row = __Table.NewRow();
                    __Row["SHAPE"] = __Feature.Geometry.AsText();
                    foreach (DataColumn __Column in __ShapeFile.Attributes.Table.Columns)
                    {
                        __Row[__Column.ColumnName] = __Feature.DataRow[__Column.ColumnName];
                    }
                    __Table.Rows.Add(__Row);
                }
                return __Table;
            }
            // Text, JSON and GeoJSON come from the clipboard or the file; shape files come only
            // from the file.
            string __Text = aDialog.ImportFrom == ImportDialog.IF_Clipboard ? Clipboard.GetText() : File.ReadAllText(aDialog.FileName);
            if (aDialog.ImportFormat == ImportDialog.IF_JSON || aDialog.ImportFormat == ImportDialog.IF_GEO_JSON)
            {
                JToken __JSON = JToken.Parse(__Text);
                IEnumerable<JToken> __Objects;
                if (aDialog.ImportFormat == ImportDialog.IF_GEO_JSON)
                {
                    // For GeoJSON the objects are the entries of features, or none when it is
                    // missing. For JSON they are the top array, or a single top value wrapped as
                    // an array of one, so a lone object imports as one row.
                    __Objects = __JSON["features"] as JArray ?? new JArray();
                }
                else
                {
                    __Objects = __JSON as JArray ?? new JArray(__JSON);
                }
                foreach (JObject __Object in __Objects.OfType<JObject>().Take(aMaxCount))
                {
                    JObject __Properties;
                    if (aDialog.ImportFormat == ImportDialog.IF_GEO_JSON)
                    {
                        // Feature attributes come from properties; a feature without them still
                        // gives a row holding only its geometry.
                        __Properties = __Object["properties"] as JObject ?? new JObject();
                    }
                    else
                    {
                        __Properties = __Object;
                    }
                    DataRow __Row = __Table.NewRow();
                    // A GeoJSON geometry is converted to geometry JSON in a SHAPE column; a
                    // feature without a geometry object leaves that cell empty.
                    if (aDialog.ImportFormat == ImportDialog.IF_GEO_JSON && __Object["geometry"] is JObject __GeoJSONGeometry)
                    {
                        AddImportColumn(__Table, "SHAPE", "complex:geometry");
                        TWDGeometry __Geometry = new TWDGeometry();
                        __Geometry.SetFromGeoJSON(__GeoJSONGeometry);
                        __Row["SHAPE"] = __Geometry.GetJSON();
                    }
                    foreach (JProperty __Property in __Properties.Properties())
                    {
                        string __Type;
                        // The first value seen for a name fixes its column type, because
                        // AddImportColumn keeps an existing column. {"a":1} followed by {"a":1.5}
                        // makes a an int64 column holding both values, and a first null makes the
                        // column string.
                        if (__Property.Value.Type == JTokenType.Integer)
                        {
                            __Type = "int64";
                        }
                        else if (__Property.Value.Type == JTokenType.Float)
                        {
                            __Type = "double";
                        }
                        else
                        {
                            __Type = "string";
                        }
                        AddImportColumn(__Table, __Property.Name, __Type);
                        if (__Property.Value.Type == JTokenType.Null)
                        {
                            __Row[__Property.Name] = DBNull.Value;
                        }
                        else if (__Property.Value is JValue __Value)
                        {
                            __Row[__Property.Name] = __Value.Value;
                        }
                        else
                        {
                            // Arrays and objects are kept as their compact JSON text.
                            __Row[__Property.Name] = __Property.Value.ToString(Newtonsoft.Json.Formatting.None);
                        }
                    }
                    __Table.Rows.Add(__Row);
                }
                return __Table;
            }
            string __Separator;
            if (aDialog.ImportFormat == ImportDialog.IF_WKT_SemiColon)
            {
                __Separator = ";";
            }
            else if (aDialog.ImportFormat == ImportDialog.IF_WKT_Comma)
            {
                __Separator = ",";
            }
            else
            {
                __Separator = "\t";
            }
            // With FF_Comma, numbers are parsed by nl-NL rules, whose decimal separator is a
            // comma, so "2,5" reads as 2.5; otherwise invariant rules apply.
            CultureInfo __Culture = aDialog.FloatFormat == ImportDialog.FF_Comma ? CultureInfo.CreateSpecificCulture("nl-NL") : CultureInfo.InvariantCulture;
            // Empty lines, a trailing one included, are dropped, and the first remaining line
            // holds the field names.
            string[] __Lines = __Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (__Lines.Length > 0)
            {
                string[] __Names = __Lines[0].Split(__Separator);
                List<string[]> __Values = new List<string[]>();
                // At most aMaxCount data lines are kept; the names line does not count.
                for (int __LineIndex = 1; __LineIndex < __Lines.Length && __Values.Count < aMaxCount; __LineIndex++)
                {
                    __Values.Add(__Lines[__LineIndex].Split(__Separator));
                }
                // Each column's type is guessed from its non-empty values, with quotes trimmed
                // from their ends. All integers give int64, otherwise all numbers give double,
                // otherwise all WKT give complex:geometry, otherwise string. A column without
                // values is string, and "1" with "2.5" gives double.
                for (int __Index = 0; __Index < __Names.Length; __Index++)
                {
                    List<string> __Texts = new List<string>();
                    foreach (string[] __LineValues in __Values)
                    {
                        if (__Index < __LineValues.Length && __LineValues[__Index].Length > 0)
                        {
                            __Texts.Add(__LineValues[__Index].Trim('"'));
                        }
                    }
                    string __Type = "string";
                    if (__Texts.Count > 0)
                    {
                        if (__Texts.All(t => long.TryParse(t, NumberStyles.Integer, __Culture, out _)))
                        {
                            __Type = "int64";
                        }
                        else if (__Texts.All(t => double.TryParse(t, NumberStyles.Float, __Culture, out _)))
                        {
                            __Type = "double";
                        }
                        else if (__Texts.All(StartsAsWKT))
                        {
                            __Type = "complex:geometry";
                        }
                    }
                    AddImportColumn(__Table, __Names[__Index].Trim('"'), __Type);
                }
                foreach (string[] __Line in __Values)
                {
                    DataRow __Row = __Table.NewRow();
                    // Values are taken by position: a line with fewer values than names leaves the
                    // rest null, and extra values are ignored.
                    for (int __Index = 0; __Index < __Names.Length && __Index < __Line.Length; __Index++)
                    {
                        string __Value = __Line[__Index].Trim('"');
                        if (__Value.Length > 0)
                        {
                            DataColumn __Column = __Table.Columns[__Index];
                            // int64 and double values are parsed with the same culture and number
                            // styles used to guess the type; other types keep the trimmed text.
                            __Row[__Column] = (string)__Column.ExtendedProperties["type"] switch
                            {
                                "int64" => long.Parse(__Value, NumberStyles.Integer, __Culture),
                                "double" => double.Parse(__Value, NumberStyles.Float, __Culture),
                                _ => __Value
                            };
                        }
                    }
                    __Table.Rows.Add(__Row);
                }
            }
            return __Table;
        }

        /// <summary>
        /// True when aText, white space at its start left out, starts as a WKT geometry: POINT,
        /// LINESTRING, MULTI... or POLYGON, in any case.
        /// </summary>
        private static bool StartsAsWKT(string aText)
        {
            // MULTI covers MULTIPOINT, MULTILINESTRING and MULTIPOLYGON; other WKT kinds such as
            // GEOMETRYCOLLECTION do not count.
            string __Text = aText.TrimStart();
            return __Text.StartsWith("POINT", StringComparison.OrdinalIgnoreCase)
                || __Text.StartsWith("LINESTRING", StringComparison.OrdinalIgnoreCase)
                || __Text.StartsWith("MULTI", StringComparison.OrdinalIgnoreCase)
                || __Text.StartsWith("POLYGON", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds column aName (when not there yet) of values of schema type aType.
        /// </summary>
        private static void AddImportColumn(DataTable aTable, string aName, string aType)
        {
            // The first call for a name fixes its type; later calls for the same name do nothing.
            if (!aTable.Columns.Contains(aName))
            {
                // Columns hold object, so each cell keeps whatever CLR value the reader put in;
                // the schema type lives only in ExtendedProperties.
                DataColumn __Column = aTable.Columns.Add(aName, typeof(object));
                __Column.ExtendedProperties["type"] = aType;
            }
        }

        /// <summary>
        /// Writes the collection (the rows loaded, or else all rows of the store) to a file or the
        /// clipboard: text with WKT geometries (semicolon, tab or comma separated), GeoJSON, JSON,
        /// a shape file or a GeoPackage, with the fields checked, optionally filtered and
        /// projected.
        /// </summary>
        public void MIExport()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                // Defaults are point geometry with the projection fields hidden, until a geometry
                // field in the schema changes both. The codes run the opposite way to MIReProject,
                // which stores its source as the bin's SrcEPSG and its target as its DstEPSG.
                ExportDialog __Dialog = new ExportDialog
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Title = "Export data from collection: " + Header,
                    GeometryType = GEOMETRY_TYPE_POINT,
                    VisibilityEPSGs = Visibility.Collapsed,
                    SrcEPSG = BinRest.DstEPSG != "" ? BinRest.DstEPSG : BinRest.FindBaseProjectEPSG(),
                    DstEPSG = BinRest.SrcEPSG
                };
                DataSetCollectionRest __DataSet = Dataset as DataSetCollectionRest;
                __Dialog.Filter = __DataSet?.Filter ?? "";
                __Dialog.Fields.Add(new ExportField { Name = "id", Type = "guid", IsChecked = true });
                Dictionary<string, TWDSchemaEntry> __Schema = new Dictionary<string, TWDSchemaEntry>();
                foreach (TWDSchemaEntry __Entry in __Hub.Connection.SchemaGet(SchemaName) ?? Array.Empty<TWDSchemaEntry>())
                {
                    __Schema[__Entry.name] = __Entry;
                    // A field counts as a geometry by the name SHAPE, in any case, or by the type
                    // complex:geometry.
                    bool __IsGeometry = __Entry.name.Equals("SHAPE", StringComparison.OrdinalIgnoreCase)
                        || __Entry.type.Equals("complex:geometry", StringComparison.OrdinalIgnoreCase);
                    ExportField __Field = new ExportField
                    {
                        Name = __Entry.name,
                        Type = __Entry.type,
                        Key = __Entry.key,
                        IsChecked = true,
                        IsGeometry = __IsGeometry,
                        Options = __Entry.options
                    };
                    __Dialog.Fields.Add(__Field);
                    if (__IsGeometry)
                    {
                        // The shape type guess comes from the collection name: a name containing
                        // road or line, in any case, gives lines, and any other name gives
                        // polygons.
                        if (Header.Contains("road", StringComparison.OrdinalIgnoreCase) || Header.Contains("line", StringComparison.OrdinalIgnoreCase))
                        {
                            __Dialog.GeometryType = GEOMETRY_TYPE_ARC;
                        }
                        else
                        {
                            __Dialog.GeometryType = GEOMETRY_TYPE_POLYGON;
                        }
                        __Dialog.VisibilityEPSGs = Visibility.Visible;
                    }
                }
                if (__Dialog.ShowDialog() == true)
                {
                    try
                    {
                        DataTable __Table;
                        // The loaded table is used only when every object is loaded, and a copy is
                        // taken so the column removals below leave the open tab alone. Otherwise
                        // the whole collection is fetched as a GeoPackage and converted as it is
                        // on loading.
                        if (__DataSet != null && __DataSet.TotalCount == __DataSet.LoadedCount)
                        {
                            __Table = __DataSet.Data.Copy();
                        }
                        else
                        {
                            Stream __Stream = __Hub.Connection.CollectionGet(BinRest.Header, Header, null, "gpkg", GeometryFormat.Invariant);
                            if (__Stream == null)
                            {
                                throw new IOException("could not retrieve collection " + Header);
                            }
                            using (__Stream)
                            {
                                DataTable __GeoPackageTable = GeoPackageReader.ReadFromStream(__Stream, BinRest.Header + "/" + Header, out _, null);
                                __Table = ConvertGeoPackage(__GeoPackageTable, __Schema);
                            }
                        }
                        if (__Dialog.Filter.Length > 0)
                        {
                            // The filter uses DataColumn expression syntax, such as "LANES > 1",
                            // and defaults to the open dataset's filter.
                            __Table = new DataView(__Table) { RowFilter = __Dialog.Filter }.ToTable();
                        }
                        // Checked names are compared without case. Unchecked columns are dropped,
                        // except id10 when decimal fields are exported.
                        HashSet<string> __Checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ExportField __Field in __Dialog.Fields)
                        {
                            if (__Field.IsChecked)
                            {
                                __Checked.Add(__Field.Name);
                            }
                        }
                        foreach (DataColumn __Column in __Table.Columns.Cast<DataColumn>().ToArray())
                        {
                            if (!__Checked.Contains(__Column.ColumnName) && !(__Column.ColumnName == "id10" && __Dialog.ExportDecimalFields))
                            {
                                __Table.Columns.Remove(__Column);
                            }
                        }
                        ExportField __GeometryField = null;
                        // Only the first checked geometry field that the table has is written as
                        // geometry; any other geometry field stays an ordinary column.
                        foreach (ExportField __Field in __Dialog.Fields)
                        {
                            if (__Field.IsChecked && __Field.IsGeometry && __Table.Columns.Contains(__Field.Name))
                            {
                                __GeometryField = __Field;
                                break;
                            }
                        }
                        DataColumn __GeometryColumn = __GeometryField != null ? __Table.Columns[__GeometryField.Name] : null;
                        Projection __Projection = null;
                        if (__Dialog.SrcEPSG.Length > 0 && __Dialog.DstEPSG.Length > 0
                            && !__Dialog.SrcEPSG.Equals(__Dialog.DstEPSG, StringComparison.OrdinalIgnoreCase))
                        {
                            __Projection = new Projection(__Dialog.SrcEPSG, __Dialog.DstEPSG);
                        }
                        // FF_Dot writes numbers by invariant rules; any other choice uses sv-SE
                        // rules, whose decimal separator is a comma.
                        CultureInfo __Culture = __Dialog.FloatFormat == ExportDialog.FF_Dot ? CultureInfo.InvariantCulture : CultureInfo.CreateSpecificCulture("sv-SE");
                        // GT_XY also writes points, and every type not matched is written as
                        // polygons.
                        GeometryFormat __GeometryFormat = __Dialog.GeometryType switch
                        {
                            GEOMETRY_TYPE_ARC => GeometryFormat.Line,
                            GEOMETRY_TYPE_POINT => GeometryFormat.Point,
                            ExportDialog.GT_XY => GeometryFormat.Point,
                            _ => GeometryFormat.Polygon
                        };
                        switch (__Dialog.ExportFormat)
                        {
                            case ExportDialog.EF_SHAPE:
                                ExportShape(__Dialog, __Table, __GeometryColumn, __Projection);
                                break;
                            case ExportDialog.EF_GDAL_GPKG:
                                // The EPSG code is the digits of the target name, or of the source
                                // name when no target is given, run together: "EPSG:3857" gives
                                // 3857 and "ABC12 X34" gives 1234. Without digits 4326 is used;
                                // more digits than an int holds make int.Parse throw, which the
                                // catch below reports.
                                string __EPSGName = __Dialog.DstEPSG.Length > 0 ? __Dialog.DstEPSG : __Dialog.SrcEPSG;
                                string __EPSG = new string(__EPSGName.Where(char.IsDigit).ToArray());
                                int __EPSGCode = 4326;
                                if (__EPSG.Length > 0)
                                {
                                    __EPSGCode = int.Parse(__EPSG);
                                }
                                // The GeoPackage is written from the filtered table with the full
                                // schema; the projection built above is not passed here.
                                GDALDataTable.ConvertFromDataTable(__Table, BinRest.Header, Header, __Dialog.FileName, __EPSGCode, true, GeometryFormat.None, int.MaxValue, __Schema);
                                break;
                            default:
                                StringBuilder __Output = new StringBuilder();
                                string __Separator;
                                if (__Dialog.ExportFormat == ExportDialog.EF_WKT_SemiColon)
                                {
                                    __Separator = ";";
                                }
                                else if (__Dialog.ExportFormat == ExportDialog.EF_WKT_Comma)
                                {
                                    __Separator = ",";
                                }
                                else
                                {
                                    __Separator = "\t";
                                }
                                // GeoJSON rows become the features of one FeatureCollection,
                                // separated by commas.
                                if (__Dialog.ExportFormat == ExportDialog.EF_GEO_JSON)
                                {
                                    __Output.AppendLine("{\"type\":\"FeatureCollection\",\"features\":[");
                                    for (int __Index = 0; __Index < __Table.Rows.Count; __Index++)
                                    {
                                        DataRow __Row = __Table.Rows[__Index];
                                        if (__Index > 0)
                                        {
                                            __Output.Append(",\n");
                                        }
                                        __Output.Append(TWDDataTable.RowToGeoJSON(__Row, __Table.Columns, __Culture, __GeometryFormat, "", __Projection, __GeometryColumn));
                                    }
                                    __Output.AppendLine("\n]}");
                                }
                                else if (__Dialog.ExportFormat == ExportDialog.EF_JSON)
                                {
                                    __Output.AppendLine("[");
                                    for (int __Index = 0; __Index < __Table.Rows.Count; __Index++)
                                    {
                                        DataRow __Row = __Table.Rows[__Index];
                                        if (__Index > 0)
                                        {
                                            __Output.Append(",\n");
                                        }
                                        __Output.Append(TWDDataTable.RowToJSON(__Row, __Table.Columns, __Culture, __GeometryFormat, "", __Projection, __GeometryColumn));
                                    }
                                    __Output.AppendLine("\n]");
                                }
                                else
                                {
                                    // Delimited text gets a header line of column names, then one
                                    // line per row.
                                    __Output.AppendLine(TWDDataTable.RowToCSVHeaders(__Table.Columns, __Separator));
                                    foreach (DataRow __Row in __Table.Rows)
                                    {
                                        __Output.AppendLine(TWDDataTable.RowToCSV(__Row, __Table.Columns, __Culture, __GeometryFormat, __Separator, __Projection, __GeometryColumn));
                                    }
                                }
                                // Only the text formats can go to the clipboard; shape and
                                // GeoPackage exports always write to FileName.
                                if (__Dialog.OutputTo == ExportDialog.OT_Clipboard)
                                {
                                    Clipboard.SetText(__Output.ToString());
                                }
                                else
                                {
                                    File.WriteAllText(__Dialog.FileName, __Output.ToString());
                                }
                                break;
                        }
                        // The count is of the rows left after the filter.
                        MessageBoxes.ShowMessageBoxInfo($"Exported {__Table.Rows.Count} objects of collection {Header}", "Export");
                    }
                    catch (Exception e)
                    {
                        MessageBoxes.ShowMessageBoxError("Could not export: " + e.Message, "Export");
                    }
                }
            }
        }

        /// <summary>
        /// Writes aTable as a shape file of the dialog's geometry type: the geometries of
        /// aGeometryColumn (or, for points, the X and Y columns) with the other columns as
        /// attributes; invalid geometries are skipped.
        /// </summary>
        private static void ExportShape(ExportDialog aDialog, DataTable aTable, DataColumn aGeometryColumn, Projection aProjection)
        {
            Shapefile __ShapeFile;
            // The shape file kind follows the dialog's geometry type; any type other than polygon
            // or line, GT_XY included, gives a point file.
            if (aDialog.GeometryType == GEOMETRY_TYPE_POLYGON)
            {
                __ShapeFile = new PolygonShapefile();
            }
            else if (aDialog.GeometryType == GEOMETRY_TYPE_ARC)
            {
                __ShapeFile = new LineShapefile();
            }
            else
            {
                __ShapeFile = new PointShapefile();
            }
            __ShapeFile.Filename = aDialog.FileName;
            // X and Y columns, when present, are kept as attributes and also serve as point
            // coordinates for rows without a usable geometry.
            DataColumn __XColumn = aTable.Columns.Contains("X") ? aTable.Columns["X"] : null;
            DataColumn __YColumn = aTable.Columns.Contains("Y") ? aTable.Columns["Y"] : null;
            List<DataColumn> __Attributes = new List<DataColumn>();
            foreach (DataColumn __Column in aTable.Columns)
            {
                // Every column except the geometry column becomes an attribute, id included.
                if (__Column != aGeometryColumn)
                {
                    __Attributes.Add(__Column);
                }
            }
            foreach (DataColumn __Column in __Attributes)
            {
                // Guid columns become text columns, and their values are written with ToString
                // below.
                if (__Column.DataType == typeof(Guid))
                {
                    __ShapeFile.Attributes.Table.Columns.Add(new DataColumn(__Column.ColumnName));
                }
                else
                {
                    __ShapeFile.Attributes.Table.Columns.Add(new DataColumn(__Column.ColumnName, __Column.DataType));
                }
            }
            foreach (DataRow __Row in aTable.Rows)
            {
                Shape __Shape = null;
                // GT_XY skips the geometry column altogether and relies on X and Y.
                if (aDialog.GeometryType != ExportDialog.GT_XY && aGeometryColumn != null && !__Row.IsNull(aGeometryColumn))
                {
                    TWDGeometry __Geometry = new TWDGeometry(__Row[aGeometryColumn].ToString());
                    // A geometry that fails IsValidGeometry for the chosen type gives no shape,
                    // though a point export may still fall back to X and Y.
                    if (IsValidGeometry(__Geometry, aDialog.GeometryType))
                    {
                        if (aDialog.GeometryType == GEOMETRY_TYPE_POINT)
                        {
                            // A point takes the single point of the single part, projected first
                            // when a projection is given.
                            TWDGeometryPoint __Point = (aProjection?.ProjectGeometry(__Geometry) ?? __Geometry).Parts[0].Points[0];
                            __Shape = new Shape(new Coordinate(__Point.x, __Point.y));
                        }
                        else
                        {
                            __Shape = new Shape(aDialog.GeometryType == GEOMETRY_TYPE_POLYGON ? FeatureType.Polygon : FeatureType.Line);
                            ConvertWDGeometryToShape(aDialog, aProjection, __Geometry, __Shape);
                        }
                    }
                }
                // For point types (GEOMETRY_TYPE_POINT and above), X and Y are used when the
                // geometry gave no shape and both values are set; they are projected in place.
                if (__Shape == null && aDialog.GeometryType >= GEOMETRY_TYPE_POINT
                    && __XColumn != null && __YColumn != null && !__Row.IsNull(__XColumn) && !__Row.IsNull(__YColumn))
                {
                    double __X = Convert.ToDouble(__Row[__XColumn]);
                    double __Y = Convert.ToDouble(__Row[__YColumn]);
                    aProjection?.ProjectGeometryPoint(ref __X, ref __Y);
                    __Shape = new Shape(new Coordinate(__X, __Y));
                }
                // Rows without a shape are left out of the file together with their attributes.
                if (__Shape != null)
                {
                    IFeature __Feature = __ShapeFile.AddFeature(__Shape.ToGeometry());
                    foreach (DataColumn __Column in __Attributes)
                    {
                        if (__Row.IsNull(__Column))
                        {
                            __Feature.DataRow[__Column.ColumnName] = DBNull.Value;
                        }
                        else if (__Column.DataType == typeof(Guid))
                        {
                            __Feature.DataRow[__Column.ColumnName] = __Row[__Column].ToString();
                        }
                        else
                        {
                            __Feature.DataRow[__Column.ColumnName] = __Row[__Column];
                        }
                    }
                }
            }
            // Save writes to the FileName set above.
            __ShapeFile.Save();
        }

        /// <summary>
        /// Checks point counts against the export type. Polygons need at least 3 points in every
        /// part and lines at least 2, so a geometry without parts passes both. A point needs
        /// exactly one part holding one point, and other types always pass.
        /// </summary>
        private static bool IsValidGeometry(TWDGeometry aGeometry, int aGeometryType)
        {
            switch (aGeometryType)
            {
                case GEOMETRY_TYPE_POLYGON:
                    foreach (TWDGeometryPart part in aGeometry.Parts)
                    {
                        if (part.Points.Count < 3) return false;
                    }
                    return true;
                case GEOMETRY_TYPE_ARC:
                    foreach (TWDGeometryPart part in aGeometry.Parts)
                    {
                        if (part.Points.Count < 2) return false;
                    }
                    return true;
                case GEOMETRY_TYPE_POINT:
                    if (aGeometry.Parts.Count != 1) return false;
                    if (aGeometry.Parts[0].Points.Count != 1) return false;
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Projects the geometry, then adds its parts to shape as PartFilter selects. ALL adds
        /// every part and, for polygons, closes each with ClosePolygon; it is the only filter that
        /// closes rings.
        /// </summary>
        private static void ConvertWDGeometryToShape(ExportDialog dialog, Projection projection, TWDGeometry geometry, Shape shape)
        {
            TWDGeometry __Projected = projection?.ProjectGeometry(geometry) ?? geometry;

            if (dialog.GeometryType != GEOMETRY_TYPE_POINT)
            {
                switch (dialog.PartFilter)
                {
                    case PART_FILTER_ALL:
                        {
                            foreach (TWDGeometryPart part in __Projected.Parts)
                            {
                                List<Coordinate> __Coordinates = new List<Coordinate>();

                                foreach (TWDGeometryPoint __Point in part.Points)
                                {
                                    __Coordinates.Add(new Coordinate(__Point.x, __Point.y));
                                }

                                if (dialog.GeometryType == GEOMETRY_TYPE_POLYGON)
                                {
                                    WorldShapeFile.ClosePolygon(__Coordinates);
                                }

                                shape.AddPart(__Coordinates, CoordinateType.Regular);
                            }
                        }
                        break;
                    case PART_FILTER_OUTLINE:
                        {
                            TWDGeometryPart outline = null;

                            foreach (TWDGeometryPart part in __Projected.Parts)
                            {
                                // The outline is the part with the most points, and on a tie the
                                // first one wins because the count must grow: parts of 5, 12 and
                                // 12 points pick the second.
                                if ((outline?.Points.Count ?? 0) < part.Points.Count)
                                {
                                    outline = part;
                                }
                            }

                            if (outline != null)
                            {
                                List<Coordinate> __Coordinates = new List<Coordinate>();

                                foreach (TWDGeometryPoint __Point in outline.Points)
                                {
                                    __Coordinates.Add(new Coordinate(__Point.x, __Point.y));
                                }

                                shape.AddPart(__Coordinates, CoordinateType.Regular);
                            }
                        }
                        break;
                    case PART_FILTER_FIRST:
                        // Only part 0 is written, when there is one.
                        if (__Projected.Parts.Count > 0)
                        {
                            TWDGeometryPart part = __Projected.Parts[0];
                            List<Coordinate> __Coordinates = new List<Coordinate>();

                            foreach (TWDGeometryPoint __Point in part.Points)
                            {
                                __Coordinates.Add(new Coordinate(__Point.x, __Point.y));
                            }

                            shape.AddPart(__Coordinates, CoordinateType.Regular);
                        }
                        break;
                    case PART_FILTER_ALL_CLEANED:
                        foreach (TWDGeometryPart part in __Projected.Parts)
                        {
                            // ALL_CLEANED keeps parts of at least 6 points: parts of 4, 6 and 9
                            // points keep the last two.
                            if (part.Points.Count >= 6)
                            {
                                List<Coordinate> __Coordinates = new List<Coordinate>();

                                foreach (TWDGeometryPoint __Point in part.Points)
                                {
                                    __Coordinates.Add(new Coordinate(__Point.x, __Point.y));
                                }

                                shape.AddPart(__Coordinates, CoordinateType.Regular);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Reprojects the geometry field, or the X and Y fields, of all objects (the collection must
        /// be fully loaded) and sends the new values.
        /// </summary>
        public void MIReProject()
        {
            // Every object must be loaded, as only the loaded rows are sent.
            if (Dataset is DataSetCollectionRest __DataSet && __DataSet.TotalCount == __DataSet.LoadedCount)
            {
                ReProjectParameters __Dialog = new ReProjectParameters
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                // Fields are offered in name order. The first complex:geometry field, in that
                // order, that is a column of the table is preselected, and X/Y is chosen when
                // there is none.
                foreach (string __Name in fSchema.Keys.OrderBy(n => n))
                {
                    if (fSchema[__Name].type == "complex:geometry" && !__Dialog.ShapeFieldChecked && __DataSet.Data.Columns.Contains(__Name))
                    {
                        __Dialog.ShapeFieldChecked = true;
                        __Dialog.ShapeFieldName = __Name;
                    }
                    __Dialog.FieldNames.Add(__Name);
                }
                __Dialog.XYFieldsChecked = !__Dialog.ShapeFieldChecked;
                if (BinRest.SrcEPSG != "")
                {
                    __Dialog.SrcEPSG = BinRest.SrcEPSG;
                }
                // The target defaults to the bin's DstEPSG, or else to FindBaseProjectEPSG.
                __Dialog.DstEPSG = BinRest.DstEPSG != "" ? BinRest.DstEPSG : BinRest.FindBaseProjectEPSG();
                if (__Dialog.ShowDialog() == true)
                {
                    try
                    {
                        Projection __Projection = new Projection(__Dialog.SrcEPSG, __Dialog.DstEPSG);
                        JArray __Rows = new JArray();
                        foreach (DataRow __Row in __DataSet.Data.Rows)
                        {
                            // Each object sent holds its id and only the reprojected values; rows
                            // missing X, Y or the geometry are skipped.
                            JObject __Object = new JObject { ["id"] = __Row["id"].ToString() };
                            if (__Dialog.XYFieldsChecked)
                            {
                                if (__Row.IsNull(__Dialog.XFieldName) || __Row.IsNull(__Dialog.YFieldName))
                                    continue;
                                double __X = Convert.ToDouble(__Row[__Dialog.XFieldName]);
                                double __Y = Convert.ToDouble(__Row[__Dialog.YFieldName]);
                                // SourceToDest maps one coordinate pair from the source to the
                                // target projection.
                                Proj4Net.Core.Coordinate __Point = __Projection.SourceToDest(__X, __Y);
                                __Object[__Dialog.XFieldName] = __Point.X;
                                __Object[__Dialog.YFieldName] = __Point.Y;
                            }
                            else
                            {
                                if (__Row.IsNull(__Dialog.ShapeFieldName))
                                    continue;
                                TWDGeometry __Geometry = new TWDGeometry(__Row[__Dialog.ShapeFieldName].ToString());
                                __Object[__Dialog.ShapeFieldName] = __Projection.ProjectGeometry(__Geometry).GetJSON();
                            }
                            __Rows.Add(__Object);
                        }
                        // The chosen codes are stored on the bin after sending, whatever SetRows
                        // returned; MIExport reads them the other way round as its defaults.
                        SetRows(__Rows);
                        BinRest.SrcEPSG = __Dialog.SrcEPSG;
                        BinRest.DstEPSG = __Dialog.DstEPSG;
                        MessageBoxes.ShowMessageBoxInfo("Please reload the collection to view the changed values..", "Reload collection");
                    }
                    catch (Exception e)
                    {
                        // The message shows the whole exception text, stack trace included, not
                        // only its message.
                        MessageBoxes.ShowMessageBoxError($"Exception re-projecting geometries: {e}", "Exception during re-projection");
                    }
                }
            }
            else
            {
                MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is fully loaded..", "Collection not fully loaded");
            }
        }

        public void MIReverseGeometries()
        {
            // Reverse runs on every geometry and each one counts as processed, so every non-null
            // geometry of every loaded row is sent back.
            LoopGeometries("reversing", delegate (TWDGeometry aGeometry)
            {
                aGeometry.Reverse();
                return LGR_Result.PROCESSED;
            });
        }

        public void MICleanupGeometries()
        {
            LoopGeometries("cleaning up", delegate (TWDGeometry aGeometry)
            {
                // Only geometries with more than one part are cleaned, by removing parts of fewer
                // than 3 points: parts of 4, 2 and 1 points leave the 4-point part. A single short
                // part is kept, but when every part is short, all of them are removed.
                if (aGeometry.Parts.Count > 1)
                {
                    // Parts are collected first and removed after the loop, so Parts is not
                    // changed while it is being enumerated.
                    List<TWDGeometryPart> __ToRemove = new List<TWDGeometryPart>();

                    foreach (TWDGeometryPart __Part in aGeometry.Parts)
                    {
                        if (__Part.Points.Count < 3)
                        {
                            __ToRemove.Add(__Part);
                        }
                    }

                    if (__ToRemove.Count > 0)
                    {
                        foreach (TWDGeometryPart __Part in __ToRemove)
                        {
                            aGeometry.Parts.Remove(__Part);
                        }

                        return LGR_Result.PROCESSED;
                    }
                    else
                    {
                        return LGR_Result.NO_ACTION;
                    }
                }
                else
                {
                    return LGR_Result.NO_ACTION;
                }
            });
        }

        public void MIFixWindingsGeometries()
        {
            LoopGeometries("fix windings", delegate (TWDGeometry aGeometry)
            {
                // Only the sign of the first part's area is tested; when it is negative, Reverse
                // runs on the whole geometry, as in MIReverseGeometries.
                if (aGeometry.Parts.Count > 0 && aGeometry.Parts[0].Area() < 0.0)
                {
                    aGeometry.Reverse();
                    return LGR_Result.PROCESSED;
                }

                return LGR_Result.NO_ACTION;
            });
        }

        public void MIFixWindingsGeometriesFirstPartSolid()
        {
            LoopGeometries("fix first geometry part solid", delegate (TWDGeometry aGeometry)
            {
                // Unlike the fix above, only the first part's point order is reversed, and the
                // other parts stay as they are.
                if (aGeometry.Parts.Count > 0 && aGeometry.Parts[0].Area() < 0.0)
                {
                    aGeometry.Parts[0].Points.Reverse();
                    return LGR_Result.PROCESSED;
                }

                return LGR_Result.NO_ACTION;
            });
        }

        public void MIMergeRoadPartsGeometries()
        {
            LoopGeometries("merge road parts", delegate (TWDGeometry aGeometry)
            {
                // Later parts are merged into part 0; a single-part geometry is left alone.
                if (aGeometry.Parts.Count > 1)
                {
                    LGR_Result __Result = LGR_Result.PROCESSED;
                    List<TWDGeometryPart> __ToRemove = new List<TWDGeometryPart>();
                    TWDGeometryPart __First = aGeometry.Parts[0];
                    // The first part's ends are read once, before any merge, so every later part
                    // is matched against the original ends. After (10,0)-(20,0) is appended to
                    // (0,0)-(10,0), a next part (20,0)-(30,0) finds no match and gives ERROR.
                    TWDGeometryPoint __FirstFirst = __First.FirstPoint;
                    TWDGeometryPoint __LastFirst = __First.LastPoint;

                    for (int __Count = 1; __Count < aGeometry.Parts.Count; __Count++)
                    {
                        TWDGeometryPart __Part = aGeometry.Parts[__Count];

                        if (__Part.Points.Count >= 2)
                        {
                            TWDGeometryPoint __FirstPartPoint = __Part.FirstPoint;
                            TWDGeometryPoint __LastPartPoint = __Part.LastPoint;

                            // Try to match last first and first part points.
                            if (__FirstPartPoint.Distance(__LastFirst) <= MAX_PART_MERGE_DISTANCE)
                            {
                                // The shared start point is skipped: appending (10.05,0)-(20,0) to
                                // (0,0)-(10,0) gives (0,0),(10,0),(20,0).
                                for (int __PointCount = 1; __PointCount < __Part.Points.Count; __PointCount++)
                                {
                                    TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                    __First.Points.Add(__Point);
                                }

                                __ToRemove.Add(__Part);
                            }
                            else if (__LastPartPoint.Distance(__FirstFirst) <= MAX_PART_MERGE_DISTANCE)
                            {
                                // The part's points go in order at the front, without its last
                                // point: (-10,0)-(0,0) before (0,0)-(10,0) gives
                                // (-10,0),(0,0),(10,0).
                                for (int __PointCount = 0; __PointCount < __Part.Points.Count - 1; __PointCount++)
                                {
                                    TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                    __First.Points.Insert(__PointCount, __Point);
                                }

                                __ToRemove.Add(__Part);
                            }
                            else if (__Part.Points.Count == 2) // Try to match last last and first part points (overstaande "straatkop" naast de metro).
                            {
                                if (__LastPartPoint.Distance(__LastFirst) <= MAX_PART_MERGE_DISTANCE)
                                {
                                    // For a 2-point part ending at the first part's end, the loop
                                    // appends only its first point, so the part joins reversed:
                                    // (20,0)-(10,0) after (0,0)-(10,0) gives (0,0),(10,0),(20,0).
                                    for (int __PointCount = __Part.Points.Count - 2; __PointCount >= 0; __PointCount--)
                                    {
                                        TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                        __First.Points.Add(__Point);
                                    }

                                    __ToRemove.Add(__Part);
                                }
                                else if (__FirstPartPoint.Distance(__FirstFirst) <= MAX_PART_MERGE_DISTANCE)
                                {
                                    // For a 2-point part that touches the first point with its own
                                    // first point, only its last point is inserted at the front, so
                                    // the part is in effect reversed.
                                    for (int __PointCount = 1; __PointCount < __Part.Points.Count; __PointCount++)
                                    {
                                        TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                        __First.Points.Insert(0, __Point);
                                    }

                                    __ToRemove.Add(__Part);
                                }
                                else
                                {
                                    // An unmatched part stays and marks the result as ERROR, while
                                    // the parts merged in memory are still removed below.
                                    __Result = LGR_Result.ERROR;
                                }
                            }
                            else
                            {
                                __Result = LGR_Result.ERROR;
                            }
                        }
                        else
                        {
                            // Parts of fewer than 2 points are never merged, and they make the
                            // result ERROR.
                            __Result = LGR_Result.ERROR;
                        }
                    }

                    // Merged parts are removed after the loop, since the loop walks Parts by
                    // index.
                    foreach (TWDGeometryPart __Part in __ToRemove)
                    {
                        aGeometry.Parts.Remove(__Part);
                    }

                    // ERROR is returned even when some parts merged. LoopGeometries then counts
                    // the geometry as an error and sends nothing for it, so none of its merges
                    // reach the store.
                    return __Result;
                }
                else
                {
                    return LGR_Result.NO_ACTION;
                }
            });
        }

        /// <summary>
        /// Runs aFixGeometry on the geometries (of the complex:geometry fields) of the loaded
        /// objects, after a confirmation when the collection is not fully loaded, and sends the
        /// geometries it processed.
        /// </summary>
        protected void LoopGeometries(string aActionDescription, Func<TWDGeometry, LGR_Result> aFixGeometry)
        {
            if (Dataset is DataSetCollectionRest __DataSet)
            {
                // When not every object is loaded, the user must confirm (default No), since only
                // the loaded rows are changed.
                bool __Affect = __DataSet.TotalCount == __DataSet.LoadedCount;
                if (!__Affect)
                {
                    string __Question = "The collection is not fully loaded, only loaded objects will be affected.\nOnly press OK if this was the intention..";
                    __Affect = MessageBoxes.ShowMessageBoxConfirm(__Question, "Collection not fully loaded", MessageBoxImage.Warning, MessageBoxResult.No);
                }
                if (__Affect)
                {
                    // Geometry fields come from fSchema, so a dataset not filled by
                    // LoadCollectionTask has none, and the error below shows.
                    List<string> __Fields = GeometryFields(__DataSet.Data);
                    if (__Fields.Count > 0)
                    {
                        int __ProcessedCount = 0;
                        int __ErrorCount = 0;
                        JArray __Rows = new JArray();
                        foreach (DataRow __Row in __DataSet.Data.Rows)
                        {
                            // Each row starts as an object holding just its id, and a geometry
                            // field is added only when the fix processed it.
                            JObject __Object = new JObject { ["id"] = __Row["id"].ToString() };
                            foreach (string __Field in __Fields)
                            {
                                if (!__Row.IsNull(__Field))
                                {
                                    TWDGeometry __Geometry = new TWDGeometry(__Row[__Field].ToString());
                                    // Counts are per geometry, not per row: a row with two
                                    // processed geometry fields adds 2. NO_ACTION adds nothing and
                                    // counts nothing.
                                    switch (aFixGeometry(__Geometry))
                                    {
                                        case LGR_Result.PROCESSED:
                                            __ProcessedCount++;
                                            __Object[__Field] = __Geometry.GetJSON();
                                            break;
                                        case LGR_Result.ERROR:
                                            __ErrorCount++;
                                            break;
                                    }
                                }
                            }
                            // Rows where nothing was processed hold only the id and are not sent.
                            if (__Object.Count > 1)
                            {
                                __Rows.Add(__Object);
                            }
                        }
                        // The shown table is not changed; the fixed values reach it only when the
                        // collection is reloaded.
                        SetRows(__Rows);
                        string __Done = $"Done {aActionDescription} of {__ProcessedCount} geometries.\n";
                        string __Reload = "Please reload the collection to view the changed values..";
                        if (__ErrorCount == 0)
                        {
                            MessageBoxes.ShowMessageBoxInfo(__Done + __Reload, "Reload collection");
                        }
                        else
                        {
                            MessageBoxes.ShowMessageBoxWarning(__Done + $"{__ErrorCount} geometries had errors processing.\n" + __Reload, "Reload collection");
                        }
                    }
                    else
                    {
                        MessageBoxes.ShowMessageBoxError("Could not find a geometry field", "Error " + aActionDescription + " of geometries");
                    }
                }
            }
            else
            {
                MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is loaded..", "Collection not loaded");
            }
        }

        /// <summary>
        /// The names of the complex:geometry fields of the schema that aData has a column of.
        /// </summary>
        private List<string> GeometryFields(DataTable aData)
        {
            List<string> __Fields = new List<string>();
            foreach (TWDSchemaEntry __Entry in fSchema.Values)
            {
                // Only fields typed exactly complex:geometry, compared with case, count, and the
                // order is that of fSchema.
                if (__Entry.type == "complex:geometry" && aData.Columns.Contains(__Entry.name))
                {
                    __Fields.Add(__Entry.name);
                }
            }
            return __Fields;
        }

        public void MIReCalculateTimestamps()
        {
        }

        /// <summary>
        /// Removes the objects whose OBJECT_ID is listed in a file (one a line), or with
        /// aKeepEntriesInFile those not listed; the collection must be fully loaded.
        /// </summary>
        internal void MIFilterOnRefInFile(bool aKeepEntriesInFile)
        {
            if (Dataset is DataSetCollectionRest __DataSet && __DataSet.TotalCount == __DataSet.LoadedCount)
            {
                OpenFileDialog __Dialog = new OpenFileDialog
                {
                    InitialDirectory = "",
                    CheckFileExists = true,
                    CheckPathExists = true,
                    DefaultExt = ".csv",
                    Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt|All files (*.*)|*.*"
                };
                if (__Dialog.ShowDialog() == true)
                {
                    // The indexer gives null for a table without an OBJECT_ID column, which leads
                    // to the error below.
                    DataColumn __Column = __DataSet.Data.Columns["OBJECT_ID"];
                    if (__Column != null)
                    {
                        HashSet<long> __References = new HashSet<long>();
                        foreach (string __Line in File.ReadAllLines(__Dialog.FileName))
                        {
                            // Lines that are not whole numbers, such as a header or a blank line,
                            // are skipped, and a number listed twice counts once.
                            if (long.TryParse(__Line, out long __Reference))
                                __References.Add(__Reference);
                        }
                        string __Question = $"Remove {__References.Count} unique object IDs from {__DataSet.Data.Rows.Count} objects in collection?";
                        if (MessageBoxes.ShowMessageBoxConfirm(__Question, "Remove objects", MessageBoxImage.Warning, MessageBoxResult.No))
                        {
                            JArray __Removals = new JArray();
                            foreach (DataRow __Row in __DataSet.Data.Rows)
                            {
                                // The XOR decides which rows go: without aKeepEntriesInFile a row
                                // is removed when its OBJECT_ID is listed, and with it when it is
                                // not listed. Rows with a null OBJECT_ID are always kept.
                                if (!__Row.IsNull(__Column) && (aKeepEntriesInFile ^ __References.Contains(Convert.ToInt64(__Row[__Column]))))
                                {
                                    __Removals.Add(new JObject { ["noid"] = __Row["id"].ToString() });
                                }
                            }
                            // Removals are sent in parts. The shown table is not changed, and the
                            // count is of removals sent, not of those the store accepted.
                            SetRows(__Removals);
                            MessageBoxes.ShowMessageBoxOK($"Removed {__Removals.Count} objects", "Removed objects");
                        }
                    }
                    else
                    {
                        MessageBoxes.ShowMessageBoxError("## Could not find object_id field in collection!", "Could not find object");
                    }
                }
            }
            else
            {
                MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is fully loaded..", "Collection not fully loaded");
            }
        }

        internal void MIFingerprint()
        {
            if (Hub is TreeNodeHubRest __Hub)
            {
                // The fingerprint text is shown and put on the clipboard as the store returns it.
                string __FingerPrint = __Hub.Connection.CollectionFingerprint(BinRest.Header, Header);
                Clipboard.SetText(__FingerPrint);
                MessageBoxes.ShowMessageBoxInfo($"Finger print for collection '{Header}' in '{BinRest.Header}': {__FingerPrint}\na copy is put on the clipboard", "Collection fingerprint");
            }
        }

        /// <summary>
        /// Walks a buffer of keyed values object by object. For each object it appends the object's
        /// key and GUID, followed by the zero-cell entries from CompactMatrixValues, to aCache.
        /// Streams embedded in the buffer are gathered through aEventEntry and, once complete,
        /// walked the same way with the same cache and counter.
        /// </summary>
        private static void MICompactMatrixProcessBuffer(TEventEntry aEventEntry, TByteBuffer aBuffer, TByteBuffers aCache, ref int aProcessedObjectsCount)
        {
            // A __ValuesStartOffset of 0 means no object is open; an object's values always start
            // after its key and GUID, so a real start is never 0.
            Guid __ObjectGUID = Guid.Empty;
            Guid __StreamGUID = Guid.Empty;
            string __Name = "";
            int __ValuesStartOffset = 0;
            int __ValuesEndOffset = 0;

            while (aBuffer.Remaining > 0)
            {
                // The offset before each key ends the values of the object opened before it, so a
                // new object key closes the previous object's range.
                __ValuesEndOffset = aBuffer.Offset;

                uint __Key = aBuffer.BB_read_uint32();

                switch (__Key)
                {
                    case KEY_START_OBJECT:

                        // The previous object is compacted only when it had a GUID and at least
                        // one byte of values.
                        if (__ValuesStartOffset != 0 && __ValuesStartOffset < __ValuesEndOffset && !__ObjectGUID.Equals(Guid.Empty))
                        {
                            byte[] __ReducedValues = CompactMatrixValues(aBuffer, __ValuesStartOffset, __ValuesEndOffset);

                            if (__ReducedValues != null)
                            {
                                aCache.Add(TByteBuffer.BB_key_guid(KEY_START_OBJECT, __ObjectGUID));
                                aCache.Add(__ReducedValues);

                                // Once the cache's TotalRemaining exceeds 81920, it is joined,
                                // sent with SignalEventOrStream and emptied; a smaller remainder
                                // stays in aCache for the caller.
                                if (aCache.TotalRemaining > 81920)
                                {
                                    aEventEntry.SignalEventOrStream(aCache.Join(), 409600);
                                    aCache.Clear();
                                }
                            }
                        }

                        __ObjectGUID = aBuffer.BB_read_guid();
                        __ValuesStartOffset = aBuffer.Offset;
                        __ValuesEndOffset = __ValuesStartOffset;

                        // Every object key met is counted, with or without zero cells, those in
                        // nested streams included.
                        aProcessedObjectsCount += 1;
                        break;
                    case TStreamCache.keyStreamHeader:
                        // Stream keys close any open object without compacting it, so its values
                        // range is dropped.
                        __ValuesStartOffset = 0;
                        __Name = aBuffer.BB_read_string();
                        aEventEntry.HandleStreamHeader(__StreamGUID, __Name, null);
                        break;
                    case TStreamCache.keyStreamBody:
                        __ValuesStartOffset = 0;
                        byte[] __Chunk = aBuffer.BB_read_bytes();
                        aEventEntry.HandleStreamBody(__StreamGUID, __Chunk);
                        break;
                    case TStreamCache.keyStreamEnd:
                        __ValuesStartOffset = 0;
                        bool __Aborted = aBuffer.BB_read_bool();
                        Stream __Stream = aEventEntry.FindStream(__StreamGUID, ref __Name);

                        if (__Stream != null)
                        {
                            if (!__Aborted)
                            {
                                // A finished stream that was not aborted becomes a buffer walked
                                // by a recursive call; either way the stream is closed and
                                // removed.
                                TByteBuffer __StreamBuffer = new TByteBuffer((__Stream as MemoryStream).ToArray());

                                MICompactMatrixProcessBuffer(aEventEntry, __StreamBuffer, aCache, ref aProcessedObjectsCount);
                            }

                            __Stream.Close();
                        }

                        aEventEntry.RemoveStream(__StreamGUID);
                        break;
                    case TStreamCache.keyStreamID:
                        __ValuesStartOffset = 0;
                        __StreamGUID = aBuffer.BB_read_guid();
                        break;
                    default:
                        // Unknown keys are skipped by their wire type, leaving their values
                        // unread.
                        aBuffer.BB_read_skip(__Key);
                        break;
                }
            }

            // After the last key, the buffer's end closes the open object, which is compacted as
            // above.
            __ValuesEndOffset = aBuffer.Offset;

            if (__ValuesStartOffset != 0 && __ValuesStartOffset < __ValuesEndOffset && !__ObjectGUID.Equals(Guid.Empty))
            {
                byte[] __ReducedValues = CompactMatrixValues(aBuffer, __ValuesStartOffset, __ValuesEndOffset);

                if (__ReducedValues != null)
                {
                    aCache.Add(TByteBuffer.BB_key_guid(KEY_START_OBJECT, __ObjectGUID));
                    aCache.Add(__ReducedValues);

                    if (aCache.TotalRemaining > 81920)
                    {
                        aEventEntry.SignalEventOrStream(aCache.Join(), 409600);
                        aCache.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the values between the two offsets into their own buffer. For every double, float
        /// or varint value equal to zero it returns one KEY_START_OBJECT_CELL entry holding that
        /// value's key: values A=0.0, B=3.5 and C=0 give entries for A and C. Other wire types are
        /// skipped, and the result is null when no value is zero, so the caller writes nothing for
        /// that object.
        /// </summary>
        private static byte[] CompactMatrixValues(TByteBuffer aBuffer, int aStartValuesOffset, int aEndValuesOffset)
        {
            TByteBuffers __Cache = new TByteBuffers();
            int __BytesCount = aEndValuesOffset - aStartValuesOffset;
            byte[] __ValuesBytes = new byte[__BytesCount];

            System.Buffer.BlockCopy(aBuffer.Buffer, aStartValuesOffset, __ValuesBytes, 0, __BytesCount);

            TByteBuffer __Values = new TByteBuffer(__ValuesBytes);

            while (__Values.Remaining > 0)
            {
                uint __Key = __Values.BB_read_uint32();
                uint __WireType = TByteBuffer.KeyToWireType(__Key);
                bool __Remove = false;

                if (__WireType == TYPE_DOUBLE)
                {
                    // -0.0 equals 0.0 as well, so a negative zero counts as zero.
                    __Remove = __Values.BB_read_double() == 0.0;
                }
                else if (__WireType == TYPE_FLOAT)
                {
                    __Remove = __Values.BB_read_single() == 0f;
                }
                else if (__WireType == TYPE_VARINT)
                {
                    __Remove = __Values.BB_read_uint64() == 0UL;
                }
                else
                {
                    __Values.BB_read_skip(__Key);
                }

                if (__Remove)
                {
                    __Cache.Add(TByteBuffer.BB_key_uint32(KEY_START_OBJECT_CELL, __Key));
                }
            }

            return __Cache.TotalRemaining > 0 ? __Cache.Join() : null;
        }

        public void MIOpen()
        {
            // The tab name is the bin header and the collection header on two lines.
            string __Name = BinRest.Header + "\n" + Header;

            // A dataset already open for this node is unlinked and dropped before the new one
            // replaces it.
            if (Dataset != null)
            {
                DataSetBase __DataSet = Dataset;

                Dataset.Unlink();
                Hub.DataSets.Remove(__DataSet);
            }

            DataSetCollectionRest __DataSet_ = new DataSetCollectionRest(fDispatcher) { TreeNode = this, Name = __Name };
            
            Dataset = __DataSet_;
            Hub.DataSets.Add(Dataset);
            // The new tab is selected and shows a wait cursor until loading ends.
            Hub.DataSetsTabControl.SelectedValue = Dataset;
            Dataset.Cursor = Cursors.Wait;

            // Loading runs off the UI thread, and the first load asks for INITIAL_INQUIRE_COUNT
            // objects.
            Task.Run(() =>
            {
                LoadCollectionTask(__DataSet_, INITIAL_INQUIRE_COUNT);

                // ReloadAll is set only after the first load has finished. It loads every object
                // (ALL_INQUIRE_COUNT) on another worker, with a progress dialog.
                __DataSet_.ReloadAll = () =>
                {
                    ProgressDialog __ProgressDialog = ProgressDialog.Create(Application.Current.MainWindow, "Loading all collection data", "Loading, timeout at 0%...", WindowStartupLocation.CenterOwner, 100, true);

                    __ProgressDialog.ProgressColor = ProgressDialog.pcWarning;

                    Task.Run(() =>
                    {
                        try
                        {
                            LoadCollectionTask(__DataSet_, ALL_INQUIRE_COUNT, __ProgressDialog, delegate (TRequest aRequest, int aTimeout, int aTime)
                            {
                                fDispatcher.Invoke(() => { __ProgressDialog.ProgressAction = "Loaded " + HumanInterface.BytesToStr(aRequest.Responses.TotalRemaining) + ", timeout at 0%..."; });
                                // The bar counts down the time left: 30 of 300 seconds gives 100 -
                                // 100*30/300 = 90.
                                __ProgressDialog.ProgressValuePercent = 100 - (100 * aTime / aTimeout);
                            });
                        }
                        finally
                        {
                            // The dialog is closed on the UI thread even when the load throws.
                            fDispatcher.Invoke(() => { __ProgressDialog.Close(); });
                        }
                    });
                };
            });
        }

        public override void MIClose()
        {
        }

        /// <summary>
        /// Objects asked for on open; ALL_INQUIRE_COUNT asks for all of them.
        /// </summary>
        private const int INITIAL_INQUIRE_COUNT = 1000;
        private const int ALL_INQUIRE_COUNT = -1;
        /// <summary>
        /// In seconds; multiplied by 1000 where passed to Disable and Rearm.
        /// </summary>
        private const int INQUIRE_REQUEST_TIMEOUT_SHORT = 60; // in seconds
        private const int INQUIRE_REQUEST_TIMEOUT_LONG = 300; // in seconds

        /// <summary>
        /// True while LoadCollectionTask fills the loaded table and while MITruncate clears it.
        /// </summary>
        public bool RemoteUpdate = false;

        /// <summary>
        /// Fetches up to aInquireCount objects as a GeoPackage and reads them with the schema. It
        /// then rebuilds the dataset's table: schema rows, id and id10 columns, primary key, one
        /// column per schema field in name order, and the key maps. It runs on a worker thread and
        /// reaches UI objects through fDispatcher, queuing the final link and cursor reset with
        /// BeginInvoke.
        /// </summary>
        private void LoadCollectionTask(DataSetCollectionRest aDataSetCollectionRest, int aInquireCount, ProgressDialog aProgressDialog = null, Action<TRequest, int, int> aProgressAction = null)
        {
            RemoteUpdate = true;

            Stopwatch __Stopwatch = new Stopwatch();

            __Stopwatch.Start();

            Stopwatch __RequestTime = new Stopwatch();

            __RequestTime.Start();

            // The dataset is disabled for at most INQUIRE_REQUEST_TIMEOUT_LONG seconds while the
            // request runs.
            fDispatcher.Invoke(() => { Dataset.Disable(fDispatcher, INQUIRE_REQUEST_TIMEOUT_LONG * 1000, INQUIRE_REQUEST_TIMEOUT_LONG * 1000);});
            
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;
            
            if (__TreeNodeHubRest != null)
            {
                string __BinName = BinRest.Header;
                // The count goes to the store with the request: INITIAL_INQUIRE_COUNT on open, -1
                // for a full reload.
                var c = __TreeNodeHubRest.Connection.CollectionGet(__BinName, this.Header, null, "gpkg", GeometryFormat.Invariant, null, aInquireCount);

                if (c != null)
                {
                    // fSchema is cleared only when the store answered and is then refilled by the
                    // reader, so a failed request keeps the previous schema.
                    fSchema.Clear();

                    // The reader also gives the total object count, which may exceed the rows
                    // read: with 1000 asked of 5000 stored, TotalCount is 5000. The full-load
                    // checks elsewhere compare it with LoadedCount.
                    DataTable t = GeoPackageReader.ReadFromStream(c, __BinName + "/" + Header, out int __TotalCount, fSchema);

                    // The schema table is rebuilt with the columns name, key, type and options and
                    // one row per schema entry.
                    aDataSetCollectionRest.Schema.Columns.Clear();
                    aDataSetCollectionRest.Schema.Clear();

                    DataColumn __ColumnSchemaName = aDataSetCollectionRest.Schema.Columns.Add("name");
                    DataColumn __ColumnSchemaKey = aDataSetCollectionRest.Schema.Columns.Add("key");
                    DataColumn __ColumnSchemaType = aDataSetCollectionRest.Schema.Columns.Add("type");
                    DataColumn __ColumnSchemaOptions = aDataSetCollectionRest.Schema.Columns.Add("options");

                    foreach (KeyValuePair<string, TWDSchemaEntry> __Pair in fSchema)
                    {
                        aDataSetCollectionRest.Schema.Rows.Add(new object[] { __Pair.Key, __Pair.Value.key, __Pair.Value.type, __Pair.Value.options });
                    }

                    Dataset.Data = ConvertGeoPackage(t, fSchema);
                    aDataSetCollectionRest.TotalCount = __TotalCount;
                }
                else
                {
                    // On failure the previous table stays, and the steps below still run on it.
                    MessageBoxes.ShowMessageBoxError("Could not retrieve collection " + Header, "Error in REST call");
                }
            }

            Dataset.Enable();

            __RequestTime.Stop();

            bool __LoadingOK = true;
            DataSetBase __DataSet = Dataset;

            fDispatcher.Invoke(() =>
            {
                aProgressDialog?.Close();
                __DataSet?.Disable(fDispatcher, 20000, INQUIRE_REQUEST_TIMEOUT_LONG * 1000);
            });

            // Always need ID's.
            DataColumn __IDColumn = aDataSetCollectionRest.Data.Columns.Contains("id") ? aDataSetCollectionRest.Data.Columns["id"] : aDataSetCollectionRest.Data.Columns.Add("id", typeof(Guid));

            // With decimal ids, an id10 text column is filled from each row's GUID: the Data1,
            // Data2 and Data3 members of GuidMembers joined by slashes.
            if (aDataSetCollectionRest.DecimalID)
            {
                fDecimalIDColumn = aDataSetCollectionRest.Data.Columns.Contains("id10") ? aDataSetCollectionRest.Data.Columns["id10"] : aDataSetCollectionRest.Data.Columns.Add("id10", typeof(string));

                // Set decimal IDs.
                foreach (var __Row in aDataSetCollectionRest.Data.Rows)
                {
                    DataRow __DataRow = __Row as DataRow;

                    if (__DataRow != null)
                    {
                        // Field<Guid> throws on a row whose id is null.
                        Guid __ID = __DataRow.Field<Guid>(__IDColumn);

                        GuidMembers __Members = new GuidMembers(__ID);

                        __DataRow.SetField(fDecimalIDColumn, $"{__Members.Data1}/{__Members.Data2}/{__Members.Data3}");
                    }
                }

                // Avoid errors when marked editable.
                __IDColumn.ReadOnly = true;
                fDecimalIDColumn.ReadOnly = true;
            }
            else
            {
                fDecimalIDColumn = null;
                __IDColumn.ReadOnly = false;
            }

            // Setting the primary key needs every row's id to be present and distinct; otherwise
            // ADO.NET throws.
            aDataSetCollectionRest.Data.PrimaryKey = new DataColumn[] { __IDColumn };

            int __Ordinal = 0;
            List<TWDSchemaEntry> __SchemaEntries = new List<TWDSchemaEntry>(fSchema.Values);

            // Schema fields get column positions in name order after id and id10: fields b and a
            // with decimal ids give the order id, id10, a, b.
            __SchemaEntries.Sort((TWDSchemaEntry e1, TWDSchemaEntry e2) => { return e1.name.CompareTo(e2.name); });

            if (__IDColumn != null)
            {
                __IDColumn.SetOrdinal(__Ordinal);

                __Ordinal++;
            }

            if (fDecimalIDColumn != null)
            {
                fDecimalIDColumn.SetOrdinal(__Ordinal);

                __Ordinal++;
            }

            foreach (TWDSchemaEntry __Entry in __SchemaEntries)
            {
                DataColumn __Column;

                // An existing column with the entry's name is reused, including "id". A name that
                // differs from "id" only in case gets its own column, not the Guid id column.
                if (aDataSetCollectionRest.Data.Columns.Contains(__Entry.name)
                    && (__Entry.name == "id" || !__Entry.name.Equals("id", StringComparison.OrdinalIgnoreCase)))
                {
                    __Column = aDataSetCollectionRest.Data.Columns[__Entry.name];
                }
                else
                {
                    // A new column gets its CLR type from the key's wire type, as
                    // SchemaTypeToColumnType picks it.
                    __Column = aDataSetCollectionRest.Data.Columns.Add(__Entry.name, SchemaTypeToColumnType(__Entry));
                }

                __Column.AllowDBNull = true;
                // KeyToColumn and fKeyToType are keyed by the schema key, tying each field key to
                // its column and its type code.
                aDataSetCollectionRest.KeyToColumn[__Entry.key] = __Column;
                int __Type = TWDDataTable.SchemaTypeToKeyToType(__Entry);
                
                fKeyToType[__Entry.key] = __Type;
                __Column.SetOrdinal(__Ordinal);
                __Ordinal++;
            }

            Stopwatch __ExtraStopwatch = new Stopwatch();

            __ExtraStopwatch.Start();

            // The null check skips Rearm when the node has no dataset.
            Dataset?.Rearm(500, INQUIRE_REQUEST_TIMEOUT_LONG * 1000);

            __ExtraStopwatch.Stop();

            __Stopwatch.Stop();
            RemoteUpdate = false;

            fDispatcher.BeginInvoke(new Action(() =>
            {
                // 2500 ms shows as "in 2.5 seconds".
                aDataSetCollectionRest.LoadingTime = $"in {__Stopwatch.ElapsedMilliseconds / 1000d} seconds";
                aDataSetCollectionRest.LoadingTimeColor = __LoadingOK ? SolidColorBrushes.SCB_Black : SolidColorBrushes.SCB_Red;
            }));

            fDispatcher.BeginInvoke(new Action(() =>
            {
                // Linking, the property update and the cursor reset are queued on the UI thread
                // once the table is complete.
                aDataSetCollectionRest.Link(true);
                aDataSetCollectionRest.UpdateProperties();

                if (Dataset != null)
                {
                    Dataset.Cursor = Cursors.Arrow;
                }
            }));
        }

        /// <summary>
        /// Copies a table read from a GeoPackage into a new table with the same name and column
        /// order. GUID text becomes Guid values in columns whose schema type is guid, and in an id
        /// column the schema does not list; other columns keep their type and values.
        /// </summary>
        private DataTable ConvertGeoPackage(DataTable aGeoPackageDataTable, Dictionary<string, TWDSchemaEntry> aSchema)
        {
            DataTable __DataTable = new DataTable();

            __DataTable.TableName = aGeoPackageDataTable.TableName;

            // One flag per column: 1 turns text into a Guid, 0 copies the value. Rows are filled
            // by position, in the order the columns were added.
            int[] __Transformations = new int[aGeoPackageDataTable.Columns.Count];

            for (int __Count = 0; __Count < aGeoPackageDataTable.Columns.Count; __Count++)
            {
                DataColumn __Column = aGeoPackageDataTable.Columns[__Count];

                if (__Column != null)
                {
                    // The schema is looked up first, so an id column that the schema lists with
                    // another type keeps that type.
                    if (aSchema.TryGetValue(__Column.ColumnName, out TWDSchemaEntry __SchemaEntry))
                    {
                        if (__SchemaEntry.type == "guid")
                        {
                            __DataTable.Columns.Add(__Column.ColumnName, typeof(Guid));
                            __Transformations[__Count] = 1;
                        }
                        else
                        {
                            __DataTable.Columns.Add(__Column.ColumnName, __Column.DataType);
                            __Transformations[__Count] = 0;
                        }
                    }
                    else if (__Column.ColumnName == "id") // The "id" column is always a GUID!
                    {
                        __DataTable.Columns.Add(__Column.ColumnName, typeof(Guid));
                        __Transformations[__Count] = 1;
                    }
                    else
                    {
                        __DataTable.Columns.Add(__Column.ColumnName, __Column.DataType);
                        __Transformations[__Count] = 0;
                    }
                }
            }

            // BeginLoadData suspends notifications, index upkeep and constraints while rows are
            // added; the finally block calls EndLoadData even after an error.
            __DataTable.BeginLoadData();

            try
            {
                foreach (var __Row in aGeoPackageDataTable.Rows)
                {
                    DataRow __GeoPackageRow = __Row as DataRow;

                    if (__GeoPackageRow != null)
                    {
                        DataRow __DataRow = __DataTable.NewRow();

                        for (int __Count = 0; __Count < __Transformations.Length; __Count++)
                        {
                            if (__Transformations[__Count] == 1)
                            {
                                object __Value = __GeoPackageRow[__Count];

                                if (__Value is DBNull)
                                {
                                    __DataRow[__Count] = DBNull.Value;
                                }
                                else
                                {
                                    // These columns must hold GUID text or DBNull: a value of any
                                    // other type turns into null through as string, and the Guid
                                    // constructor throws.
                                    __DataRow[__Count] = new Guid(__Value as string);
                                }
                            }
                            else
                            {
                                __DataRow[__Count] = __GeoPackageRow[__Count];
                            }
                        }

                        __DataTable.Rows.Add(__DataRow);
                    }
                }
            }
            finally
            {
                __DataTable.EndLoadData();
            }

            return __DataTable;
        }

        /// <summary>
        /// Picks a column type from the key's wire type. Varint goes by type name without case
        /// (int32, int64, uint32, uint64, bool, else int), float gives float, double gives double,
        /// and any other wire type gives string; a varint key of type "UInt64" gives ulong.
        /// </summary>
        private static Type SchemaTypeToColumnType(TWDSchemaEntry aSchemaEntry)
        {
            uint __WireType = TByteBuffer.KeyToWireType(aSchemaEntry.key);

            switch (__WireType)
            {
                case TYPE_VARINT:
                    switch (aSchemaEntry.type.ToLower())
                    {
                        case "int32": return typeof(int);
                        case "int64": return typeof(long);
                        case "uint32": return typeof(uint);
                        case "uint64": return typeof(UInt64);
                        case "bool": return typeof(bool);
                        default: return typeof(int);
                    }
                case TYPE_FLOAT:
                    return typeof(float);
                case TYPE_DOUBLE:
                    return typeof(double);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Opening is the node's default action, and it reports true.
        /// </summary>
        public override bool Default()
        {
             MIOpen();

            return true;
        }

        /// <summary>
        /// Asks the store to empty the collection; the loaded table is left as it is, which
        /// MITruncate clears itself.
        /// </summary>
        internal void Truncate()
        {
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;

            if (__TreeNodeHubRest != null)
            {
                __TreeNodeHubRest.Connection.CollectionTruncate(BinRest.Header, Header);
            }
        }

        /// <summary>
        /// Sends one {"noid": id} row for the object, in a single call, without checking the
        /// result.
        /// </summary>
        internal void RemoveObject(Guid aID)
        {
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;

            if (__TreeNodeHubRest != null)
            {
                JObject c1 = new JObject() { ["noid"] = aID.ToString() };

                JArray jsonArray = new JArray(c1);

                __TreeNodeHubRest.Connection.CollectionSet(BinRest.Header, Header, jsonArray);
            }
        }

        /// <summary>
        /// Sends one cell's new value as {"id": id, column: value}; nothing is sent when the row's
        /// id is not a Guid.
        /// </summary>
        internal void UpdateField (DataColumn aColumn, DataRow aRow)
        {
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;

            if (__TreeNodeHubRest != null)
            {
                object __IDValue = aRow["id"];

                if (__IDValue is Guid)
                {
                    Guid __Guid = (Guid)__IDValue;
                    JObject __JObjetc = new JObject();

                    __JObjetc["id"] = __Guid.ToString();

                    object __Value = aRow[aColumn];

                    // Numbers, bools and GUIDs keep their JSON types, and geometries go as
                    // geometry JSON. Any other value is sent as invariant text, so a double 2.5
                    // goes as "2.5" and a cleared cell (DBNull) as an empty string.
                    if (__Value is Guid)
                    {
                        Guid __GuidValue = (Guid)__Value;

                        __JObjetc[aColumn.ColumnName] = __GuidValue;
                    }
                    else if (__Value is int)
                    {
                        int __Int32Value = (int)__Value;

                        __JObjetc[aColumn.ColumnName] = __Int32Value;
                    }
                    else if (__Value is long)
                    {
                        long __Int64Value = (long)__Value;

                        __JObjetc[aColumn.ColumnName] = __Int64Value;
                    }
                    else if (__Value is uint)
                    {
                        uint __UInt32Value = (uint)__Value;

                        __JObjetc[aColumn.ColumnName] = __UInt32Value;
                    }
                    else if (__Value is ulong)
                    {
                        ulong __UInt64Value = (ulong)__Value;

                        __JObjetc[aColumn.ColumnName] = __UInt64Value;
                    }
                    else if (__Value is bool)
                    {
                        bool __BoolValue = (bool)__Value;

                        __JObjetc[aColumn.ColumnName] = __BoolValue;
                    }
                    else if (__Value is TWDGeometry)
                    {
                        TWDGeometry __GeometryValue = (TWDGeometry)__Value;

                        __JObjetc[aColumn.ColumnName] = __GeometryValue.GetJSON();
                    }
                    else if (__Value is string)
                    {
                        string __StringValue = __Value as string;

                        __JObjetc[aColumn.ColumnName] = __StringValue;
                    }
                    else
                    {
                        __JObjetc[aColumn.ColumnName] = Convert.ToString(__Value, CultureInfo.InvariantCulture);
                    }

                    JArray json_array = new JArray();

                    json_array.Add(__JObjetc);

                    __TreeNodeHubRest.Connection.CollectionSet(BinRest.Header, Header, json_array);
                }
            }
        }

        /// <summary>
        /// Removes the loaded objects that lie outside aExtent: by their geometries, or, without a
        /// geometry field, by their X and Y.
        /// </summary>
        public void FilterOnGeometry(TWDExtent aExtent)
        {
            if (Dataset is DataSetCollectionRest __DataSet)
            {
                JArray __Removals = new JArray();
                List<string> __Fields = GeometryFields(__DataSet.Data);
                foreach (DataRow __Row in __DataSet.Data.Rows)
                {
                    // Only loaded rows are tested, and no confirmation is asked.
                    bool __Outside = false;
                    bool __HasGeometry = false;
                    foreach (string __Field in __Fields)
                    {
                        if (!__Row.IsNull(__Field))
                        {
                            __HasGeometry = true;
                            // A row is outside when the extent of any one of its geometries misses
                            // aExtent, even when another of its geometries meets it.
                            __Outside |= !aExtent.Intersects(new TWDExtent(new TWDGeometry(__Row[__Field].ToString())));
                        }
                    }
                    // X and Y are used only for rows without any geometry value; rows with neither
                    // are kept.
                    if (!__HasGeometry && __DataSet.Data.Columns.Contains("X") && __DataSet.Data.Columns.Contains("Y")
                        && !__Row.IsNull("X") && !__Row.IsNull("Y"))
                    {
                        __Outside = !aExtent.Contains(Convert.ToDouble(__Row["X"]), Convert.ToDouble(__Row["Y"]));
                    }
                    if (__Outside)
                    {
                        __Removals.Add(new JObject { ["noid"] = __Row["id"].ToString() });
                    }
                }
                // The shown table keeps the removed rows until the collection is reloaded.
                SetRows(__Removals);
                MessageBoxes.ShowMessageBoxOK($"Removed {__Removals.Count} objects outside the extent", "Filter on geometry");
            }
            else
            {
                MessageBoxes.ShowMessageBoxWarning("Please make sure the collection is loaded..", "Collection not loaded");
            }
        }
    }
}
