using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DotSpatial.Data;
using NetTopologySuite.Geometries;
using Newtonsoft.Json.Linq;
using SELLEVEX;

namespace storeeditor
{
    public class TreeNodeCollectionRest : TreeNodeBase
    {
        protected bool fLoaded = false;
        public string SchemaName;

        protected enum LGR_Result
        {
            NO_ACTION = 0,
            PROCESSED = 1,
            ERROR = 2
        };

        internal Dictionary<string, TWDSchemaEntry> fSchema = new Dictionary<string, TWDSchemaEntry>();
        internal readonly Dictionary<uint, int> fKeyToType = new Dictionary<uint, int>();

        private const double MAX_PART_MERGE_DISTANCE = 0.1;
        private DataColumn fDecimalIDColumn = null;

        private const int GEOMETRY_TYPE_POLYGON = 0;
        private const int GEOMETRY_TYPE_ARC = 1;
        private const int GEOMETRY_TYPE_POINT = 2;

        private const int PART_FILTER_ALL = 0;
        private const int PART_FILTER_OUTLINE = 1;
        private const int PART_FILTER_FIRST = 2;
        private const int PART_FILTER_ALL_CLEANED = 3;

        private const uint KEY_STREAM_HEADER = 58;
        private const uint KEY_STREAM_BODY = 66;
        private const uint KEY_STREAM_FOOTER = 72;
        private const uint KEY_STREAM_GUID = 82;
        private const uint KEY_START_OBJECT = 98;
        private const uint KEY_START_OBJECT_CELL = 104;

        private const uint TYPE_VARINT = 0;
        private const uint TYPE_DOUBLE = 1;
        private const uint TYPE_FLOAT = 5;

        public TreeNodeCollectionRest(TreeNodeCollectionsRest aParent, Dispatcher aDispatcher, string aCollectionName) : base(aDispatcher, aCollectionName, aParent)
        {
            // For a name with no dot, the whole name is the schema name.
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
                // The dataset is removed from the hub only on a loaded-to-unloaded transition.
                // Setting false again does nothing.
                if (fLoaded && !value)
                {
                    HandleUnload();
                }
                fLoaded = value;
                this.FontStyle = fLoaded ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        public void HandleUnload()
        {
            Hub.DataSets.Remove(Dataset);
        }

        public void MICopy()
        {
        }

        public void MICopyToOtherBin()
        {
        }

        public void MICopyToMultipleBins()
        {
            string __Name = Header;
        }

        public void MISplitIntoDimensions()
        {
        }

        public void MICopyToSuffixes()
        {
        }

        public void MICompact()
        {
        }

        public void MIRemove()
        {
        }

        public void MITruncate()
        {
        }

        public void MIUnload()
        {
        }

        public void MIImport()
        {
        }

        public void MIExport()
        {
        }

        /// <summary>
        /// Polygons need at least 3 points per part, arcs at least 2, and a point needs exactly one
        /// part with one point. Unknown types always pass. A geometry with no parts is valid for
        /// polygons and arcs.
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

        private static void ConvertWDGeometryToShape(ExportDialog dialog, Projection projection, TWDGeometry geometry, Shape shape)
        {
            // When no projection is given, the geometry is used as it is.
            TWDGeometry __Projected = projection?.ProjectGeometry(geometry) ?? geometry;

            // Point geometries get no parts here.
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
                                    // Only the ALL filter closes polygon rings. The other filters
                                    // add points as they are.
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
                                // The outline is the part with the most points. On ties the
                                // earlier part wins, because the comparison is strict.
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
                            // Parts with fewer than 6 points are dropped. If all of them are
                            // short, the shape gets no parts.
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

        public void MIReProject()
        {
        }

        public void MIReverseGeometries()
        {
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
                // Parts with fewer than 3 points are dropped only when the geometry has several
                // parts. A single degenerate part is kept so the geometry never ends up empty.
                if (aGeometry.Parts.Count > 1)
                {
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
                // A negative area of the first part is taken as the wrong winding. The whole
                // geometry is reversed, so all parts flip together.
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
                if (aGeometry.Parts.Count > 0 && aGeometry.Parts[0].Area() < 0.0)
                {
                    // Only the first part is flipped here, so its orientation changes relative to
                    // the other parts.
                    aGeometry.Parts[0].Points.Reverse();
                    return LGR_Result.PROCESSED;
                }

                return LGR_Result.NO_ACTION;
            });
        }

        /// <summary>
        /// This appends or prepends road parts whose end points lie within MAX_PART_MERGE_DISTANCE
        /// of the first part's end points. Matched parts are merged into part 0 and then removed.
        /// The result is ERROR if any part could not be attached, but the parts that did match are
        /// still merged.
        /// </summary>
        public void MIMergeRoadPartsGeometries()
        {
            LoopGeometries("merge road parts", delegate (TWDGeometry aGeometry)
            {
                if (aGeometry.Parts.Count > 1)
                {
                    LGR_Result __Result = LGR_Result.PROCESSED;
                    List<TWDGeometryPart> __ToRemove = new List<TWDGeometryPart>();
                    TWDGeometryPart __First = aGeometry.Parts[0];
                    // These end points are captured once, before any merging. Later parts are
                    // matched against the original ends of part 0, not against ends that grew
                    // during this loop.
                    TWDGeometryPoint __FirstFirst = __First.FirstPoint;
                    TWDGeometryPoint __LastFirst = __First.LastPoint;

                    // The part list is not modified inside this loop. Removals are deferred until
                    // after it so the indices stay valid.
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
                                // The loop starts at 1 because the part's first point coincides
                                // with the current last point, so copying it would duplicate that
                                // vertex.
                                for (int __PointCount = 1; __PointCount < __Part.Points.Count; __PointCount++)
                                {
                                    TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                    __First.Points.Add(__Point);
                                }

                                __ToRemove.Add(__Part);
                            }
                            else if (__LastPartPoint.Distance(__FirstFirst) <= MAX_PART_MERGE_DISTANCE)
                            {
                                // The part is inserted in order at the front and its last point is
                                // left out. For example, a 4-point part inserts points 0, 1 and 2
                                // at positions 0, 1 and 2.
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
                                    // For a 2-point part that touches the last point with its own
                                    // last point, only its first point is appended. The loop runs
                                    // from Count-2, which is 0, so the part is in effect reversed.
                                    for (int __PointCount = __Part.Points.Count - 2; __PointCount >= 0; __PointCount--)
                                    {
                                        TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                        __First.Points.Add(__Point);
                                    }

                                    __ToRemove.Add(__Part);
                                }
                                else if (__FirstPartPoint.Distance(__FirstFirst) <= MAX_PART_MERGE_DISTANCE)
                                {
                                    // For a 2-point part, this loop runs from 1 to less than 1, so
                                    // nothing is inserted. The part is still removed.
                                    for (int __PointCount = 1; __PointCount < __Part.Points.Count - 1; __PointCount++)
                                    {
                                        TWDGeometryPoint __Point = __Part.Points[__PointCount];

                                        __First.Points.Insert(0, __Point);
                                    }

                                    __ToRemove.Add(__Part);
                                }
                                else
                                {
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
                            __Result = LGR_Result.ERROR;
                        }
                    }

                    foreach (TWDGeometryPart __Part in __ToRemove)
                    {
                        aGeometry.Parts.Remove(__Part);
                    }

                    return __Result;
                }
                else
                {
                    return LGR_Result.NO_ACTION;
                }
            });
        }

        protected void LoopGeometries(string aActionDescription, Func<TWDGeometry, LGR_Result> aFixGeometry)
        {
        }

        public void MIReCalculateTimestamps()
        {
        }

        internal void MIFilterOnRefInFile(bool aKeepEntriesInFile)
        {
        }

        internal void MIFingerprint()
        {
        }

        /// <summary>
        /// Re-encodes a matrix event buffer, keeping for each object only the cells whose value is
        /// zero. Each object becomes a KEY_START_OBJECT GUID key followed by KEY_START_OBJECT_CELL
        /// entries, one per zero cell, each carrying the original field key. Objects with no zero
        /// cell add nothing to the cache.
        /// </summary>
        private static void MICompactMatrixProcessBuffer(TEventEntry aEventEntry, TByteBuffer aBuffer, TByteBuffers aCache, ref int aProcessedObjectsCount)
        {
            Guid __ObjectGUID = Guid.Empty;
            Guid __StreamGUID = Guid.Empty;
            string __Name = "";
            // A start offset of 0 means "no object values pending". Any stream key resets it, so
            // object values are never taken across a stream boundary.
            int __ValuesStartOffset = 0;
            int __ValuesEndOffset = 0;

            while (aBuffer.Remaining > 0)
            {
                // This is set before reading each key, so when the next object key arrives it
                // marks the end of the previous object's value bytes. The new object key is
                // therefore not part of that range.
                __ValuesEndOffset = aBuffer.Offset;

                uint __Key = aBuffer.BB_read_uint32();

                switch (__Key)
                {
                    case KEY_START_OBJECT:

                        // The previous object's values are flushed only when the next object
                        // begins. The last object in the buffer is handled after the loop.
                        if (__ValuesStartOffset != 0 && __ValuesStartOffset < __ValuesEndOffset && !__ObjectGUID.Equals(Guid.Empty))
                        {
                            byte[] __ReducedValues = MIComppactMatrixValues(aBuffer, __ValuesStartOffset, __ValuesEndOffset);

                            if (__ReducedValues != null)
                            {
                                aCache.Add(TByteBuffer.BB_key_guid(KEY_START_OBJECT, __ObjectGUID));
                                aCache.Add(__ReducedValues);

                                // The cache is sent in batches once it holds more than 81920
                                // bytes, with 409600 as the signal argument. Anything below that
                                // threshold stays in the cache for the caller to send.
                                if (aCache.TotalRemaining > 81920)
                                {
                                    aEventEntry.SignalEventOrStream(aCache.Join(), 409600);
                                    aCache.Clear();
                                }
                            }
                        }

                        // The GUID follows the key directly, so the value range starts just after
                        // it.
                        __ObjectGUID = aBuffer.BB_read_guid();
                        __ValuesStartOffset = aBuffer.Offset;
                        __ValuesEndOffset = __ValuesStartOffset;

                        aProcessedObjectsCount += 1;
                        break;
                    case KEY_STREAM_HEADER:
                        __ValuesStartOffset = 0;
                        __Name = aBuffer.BB_read_string();
                        aEventEntry.HandleStreamHeader(__StreamGUID, __Name, null);
                        break;
                    case KEY_STREAM_BODY:
                        __ValuesStartOffset = 0;
                        byte[] __Chunk = aBuffer.BB_read_bytes();
                        aEventEntry.HandleStreamBody(__StreamGUID, __Chunk);
                        break;
                    case KEY_STREAM_FOOTER:
                        __ValuesStartOffset = 0;
                        bool __Aborted = aBuffer.BB_read_bool();
                        // The footer closes a stream that was assembled from header and body
                        // chunks. Unless the stream was aborted, its bytes are parsed recursively
                        // with the same cache and counter. The stream is removed whether or not it
                        // was found.
                        Stream __Stream = aEventEntry.FindStream(__StreamGUID, ref __Name);

                        if (__Stream != null)
                        {
                            if (!__Aborted)
                            {
                                // This assumes FindStream returns a MemoryStream. Any other stream
                                // type makes the cast produce null here.
                                TByteBuffer __StreamBuffer = new TByteBuffer((__Stream as MemoryStream).ToArray());

                                MICompactMatrixProcessBuffer(aEventEntry, __StreamBuffer, aCache, ref aProcessedObjectsCount);
                            }

                            __Stream.Close();
                        }

                        aEventEntry.RemoveStream(__StreamGUID);
                        break;
                    // The stream GUID must arrive before the header, body and footer keys that
                    // refer to it. Those keys use whatever GUID was read last, starting from
                    // Guid.Empty.
                    case KEY_STREAM_GUID:
                        __ValuesStartOffset = 0;
                        __StreamGUID = aBuffer.BB_read_guid();
                        break;
                    default:
                        // Unknown keys are skipped according to the wire type encoded in the key,
                        // which keeps the reader aligned with the next key.
                        aBuffer.BB_read_skip(__Key);
                        break;
                }
            }

            // This flushes the last object in the buffer, which no following KEY_START_OBJECT
            // would trigger.
            if (__ValuesStartOffset != 0 && __ValuesStartOffset < __ValuesEndOffset && !__ObjectGUID.Equals(Guid.Empty))
            {
                byte[] __ReducedValues = MIComppactMatrixValues(aBuffer, __ValuesStartOffset, __ValuesEndOffset);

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
        /// The value bytes are copied out so they can be read with a separate cursor, leaving the
        /// caller's buffer offset unchanged. The result lists the keys of double, float and varint
        /// fields that equal zero. It returns null when there are none, so callers can skip the
        /// object.
        /// </summary>
        private static byte[] MIComppactMatrixValues(TByteBuffer aBuffer, int aStartValuesOffset, int aEndValuesOffset)
        {
            TByteBuffers __Cache = new TByteBuffers();
            int __BytesCount = aEndValuesOffset - aStartValuesOffset;
            byte[] __ValuesBytes = new byte[__BytesCount];

            System.Buffer.BlockCopy(aBuffer.Buffer, aStartValuesOffset, __ValuesBytes, 0, __BytesCount);

            TByteBuffer __Values = new TByteBuffer(__ValuesBytes);

            while (__Values.Remaining > 0)
            {
                uint __Key = __Values.BB_read_uint32();
                // The wire type comes from the low bits of the key, as in protobuf. TYPE_DOUBLE is
                // 1 (8 bytes), TYPE_FLOAT is 5 (4 bytes) and TYPE_VARINT is 0.
                uint __WireType = TByteBuffer.KeyToWireType(__Key);
                bool __Remove = false;

                if (__WireType == TYPE_DOUBLE)
                {
                    // This is an exact comparison, so -0.0 also counts as zero, while NaN and tiny
                    // non-zero values are kept.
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
                    // Other wire types still have to be consumed so the next key is read at the
                    // right position.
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
            string __Name = BinRest.Header + "\n" + Header;

            if (Dataset != null)
            {
                DataSetBase __DataSet = Dataset;

                Dataset.Unlink();
                Hub.DataSets.Remove(__DataSet);
            }

            DataSetCollectionRest __DataSet_ = new DataSetCollectionRest(fDispatcher) { TreeNode = this, Name = __Name };
            
            Dataset = __DataSet_;
            Hub.DataSets.Add(Dataset);
            Hub.DataSetsTabControl.SelectedValue = Dataset;
            Dataset.Cursor = Cursors.Wait;

            Task.Run(() =>
            {
                // The first load fetches at most INITIAL_INQUIRE_COUNT records. ReloadAll is set
                // only after that load, so it refetches everything with ALL_INQUIRE_COUNT (-1).
                LoadCollectionTask(__DataSet_, INITIAL_INQUIRE_COUNT);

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
                                // This runs outside the dispatcher. The value counts down from 100
                                // toward 0 as the elapsed time approaches the timeout.
                                __ProgressDialog.ProgressValuePercent = 100 - (100 * aTime / aTimeout);
                            });
                        }
                        finally
                        {
                            // The dialog is closed even when the load throws.
                            fDispatcher.Invoke(() => { __ProgressDialog.Close(); });
                        }
                    });
                };
            });
        }

        public override void MIClose()
        {
        }

        private const int INITIAL_INQUIRE_COUNT = 1000;
        private const int ALL_INQUIRE_COUNT = -1;
        private const int INQUIRE_REQUEST_TIMEOUT_SHORT = 60; // in seconds
        private const int INQUIRE_REQUEST_TIMEOUT_LONG = 300; // in seconds

        public bool RemoteUpdate = false;

        /// <summary>
        /// This runs on a worker thread and touches UI objects only through fDispatcher.
        /// RemoteUpdate is true while the load is running.
        /// </summary>
        private void LoadCollectionTask(DataSetCollectionRest aDataSetCollectionRest, int aInquireCount, ProgressDialog aProgressDialog = null, Action<TRequest, int, int> aProgressAction = null)
        {
            RemoteUpdate = true;

            Stopwatch __Stopwatch = new Stopwatch();

            __Stopwatch.Start();

            Stopwatch __RequestTime = new Stopwatch();

            __RequestTime.Start();

            fDispatcher.Invoke(() => { Dataset.Disable(fDispatcher, INQUIRE_REQUEST_TIMEOUT_LONG * 1000, INQUIRE_REQUEST_TIMEOUT_LONG * 1000);});
            
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;
            
            if (__TreeNodeHubRest != null)
            {
                string __BinName = BinRest.Header;
                var c = __TreeNodeHubRest.Connection.CollectionGet(__BinName, this.Header, null, "gpkg", GeometryFormat.Invariant, null, aInquireCount);

                if (c != null)
                {
                    // The schema is cleared before reading because the reader refills it for the
                    // new load.
                    fSchema.Clear();

                    DataTable t = GeoPackageReader.ReadFromStream(c, __BinName + "/" + Header, out int __TotalCount, fSchema);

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

                    // GUID-typed schema columns and "id" are converted from strings to Guid here.
                    Dataset.Data = ConvertGeoPackage(t, fSchema);
                    aDataSetCollectionRest.TotalCount = __TotalCount;
                }
                else
                {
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

            if (aDataSetCollectionRest.DecimalID)
            {
                fDecimalIDColumn = aDataSetCollectionRest.Data.Columns.Contains("id10") ? aDataSetCollectionRest.Data.Columns["id10"] : aDataSetCollectionRest.Data.Columns.Add("id10", typeof(string));

                // Set decimal IDs.
                foreach (var __Row in aDataSetCollectionRest.Data.Rows)
                {
                    DataRow __DataRow = __Row as DataRow;

                    if (__DataRow != null)
                    {
                        // Field<Guid> throws if a row's id is DBNull.
                        Guid __ID = __DataRow.Field<Guid>(__IDColumn);

                        GuidMembers __Members = new GuidMembers(__ID);

                        // The decimal id is the first three GUID fields joined with "/". The last
                        // 8 bytes are not included, so two different GUIDs can produce the same
                        // text.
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

            // The id becomes the primary key, which makes duplicate or null ids throw here.
            aDataSetCollectionRest.Data.PrimaryKey = new DataColumn[] { __IDColumn };

            int __Ordinal = 0;
            List<TWDSchemaEntry> __SchemaEntries = new List<TWDSchemaEntry>(fSchema.Values);

            // The columns are laid out as id, then id10 if present, then the schema fields sorted
            // by name with ordinal string comparison.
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

                // A schema entry named "id" in any case always goes through Columns.Add.
                // DataColumnCollection names are case-insensitive, so this throws when an "id"
                // column already exists.
                if (aDataSetCollectionRest.Data.Columns.Contains(__Entry.name)
                    && !__Entry.name.Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    __Column = aDataSetCollectionRest.Data.Columns[__Entry.name];
                }
                else
                {
                    __Column = aDataSetCollectionRest.Data.Columns.Add(__Entry.name, SchemaTypeToColumnType(__Entry));
                }

                __Column.AllowDBNull = true;
                // KeyToColumn and fKeyToType are updated, not cleared, so keys from an earlier
                // load stay unless they are overwritten.
                aDataSetCollectionRest.KeyToColumn[__Entry.key] = __Column;
                int __Type = TWDDataTable.SchemaTypeToKeyToType(__Entry);
                
                fKeyToType[__Entry.key] = __Type;
                __Column.SetOrdinal(__Ordinal);
                __Ordinal++;
            }

            Stopwatch __ExtraStopwatch = new Stopwatch();

            __ExtraStopwatch.Start();

            Dataset?.Rearm(500, INQUIRE_REQUEST_TIMEOUT_LONG * 1000);

            __ExtraStopwatch.Stop();

            __Stopwatch.Stop();
            RemoteUpdate = false;

            fDispatcher.BeginInvoke(new Action(() =>
            {
                aDataSetCollectionRest.LoadingTime = $"in {__Stopwatch.ElapsedMilliseconds / 1000d} seconds";
                aDataSetCollectionRest.LoadingTimeColor = __LoadingOK ? SolidColorBrushes.SCB_Black : SolidColorBrushes.SCB_Red;
            }));

            fDispatcher.BeginInvoke(new Action(() =>
            {
                aDataSetCollectionRest.Link(true);
                aDataSetCollectionRest.UpdateProperties();

                if (Dataset != null)
                {
                    Dataset.Cursor = Cursors.Arrow;
                }
            }));
        }

        private DataTable ConvertGeoPackage(DataTable aGeoPackageDataTable, Dictionary<string, TWDSchemaEntry> aSchema)
        {
            DataTable __DataTable = new DataTable();

            __DataTable.TableName = aGeoPackageDataTable.TableName;

            int[] __Transformations = new int[aGeoPackageDataTable.Columns.Count];

            for (int __Count = 0; __Count < aGeoPackageDataTable.Columns.Count; __Count++)
            {
                DataColumn __Column = aGeoPackageDataTable.Columns[__Count];

                if (__Column != null)
                {
                    if (aSchema.TryGetValue(__Column.ColumnName, out TWDSchemaEntry __SchemaEntry))
                    {
                        // A "guid" column is converted later with new Guid(string). A non-string
                        // or malformed value throws.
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

            // BeginLoadData suspends constraints and index updates during the bulk add.
            // EndLoadData runs in finally so the table is never left in load mode.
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
                                    // If the value is not a string, the cast gives null and the
                                    // Guid constructor throws.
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
        /// The column type follows the wire type in the key. Varints are refined by the type name,
        /// and unknown names default to int. Wire types other than varint, float and double become
        /// string.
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

        public override bool Default()
        {
             MIOpen();

            return true;
        }

        internal void Truncate()
        {
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;

            if (__TreeNodeHubRest != null)
            {
                __TreeNodeHubRest.Connection.CollectionTruncate(BinRest.Header, Header);
            }
        }

        internal void RemoveObject(Guid aID)
        {
            TreeNodeHubRest __TreeNodeHubRest = Hub as TreeNodeHubRest;

            if (__TreeNodeHubRest != null)
            {
                // The removal is sent as a set call with an object whose "noid" field holds the
                // id.
                JObject c1 = new JObject() { ["noid"] = aID.ToString() };

                JArray jsonArray = new JArray(c1);

                __TreeNodeHubRest.Connection.CollectionSet(BinRest.Header, Header, jsonArray);
            }
        }

        /// <summary>
        /// Only the changed field is sent, together with the row's id. Nothing is sent when the id
        /// is not a Guid, for example on a new row.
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
                        // Other types, such as float, double and DBNull, are sent as
                        // invariant-culture text. That keeps the decimal separator independent of
                        // the user's locale, and a null value becomes an empty string.
                        __JObjetc[aColumn.ColumnName] = Convert.ToString(__Value, CultureInfo.InvariantCulture);
                    }

                    JArray json_array = new JArray();

                    json_array.Add(__JObjetc);

                    __TreeNodeHubRest.Connection.CollectionSet(BinRest.Header, Header, json_array);
                }
            }
        }

        public void FilterOnGeometry(TWDExtent aExtent)
        {
        }
    }
}
