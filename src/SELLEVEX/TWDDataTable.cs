using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// A collection of a bin as a DataTable. Column "id" holds the object's guid and is the primary
    /// key. The derived id columns come next when asked for, then one column per schema field,
    /// sorted by name, of the type SchemaTypeToColumnType gives. A row is an object that has a value
    /// in the loaded period. The rows hold what the table's own inquiries returned: later events of
    /// the collection do not change them. Writes (FromCSV, SetAllValuesFromRow, SetNoObject,
    /// Truncate) go to the collection and not into the rows. The static Row* methods write a row of
    /// any DataTable as JSON, GeoJSON or CSV text.
    /// </summary>
    public class TWDDataTable : DataTable
    {
        private const string IDColumnName = "id";
        private const string DecimalIDColumnName = "id10";
        private const string OriginColumnName = "origin";
        private const string DestinationColumnName = "destination";
        private const string ComplexTypePrefix = "complex:";
        // the text form of CSVToStream and FromCSV
        private const char CSVSeparator = '\t';
        // besides the separator, the characters for which RowToCSV quotes a value
        private static readonly char[] CSVQuoted = { '"', '\r', '\n' };

        private readonly TWDBin fBin;
        private readonly TWDCollection<object> fCollection;
        private readonly Dictionary<uint, DataColumn> fKeyToColumn = new Dictionary<uint, DataColumn>();
        private readonly Dictionary<uint, TWDSchemaEntry> fKeyToField = new Dictionary<uint, TWDSchemaEntry>();
        private readonly DataColumn fIDColumn;
        private readonly DataColumn? fDecimalIDColumn;
        private readonly DataColumn? fOriginColumn;
        private readonly DataColumn? fDestinationColumn;
        private double fTimeStampLowerIncluding = double.NaN;
        private double fTimeStampUpperExcluding = double.NaN;
        private Guid fStreamID = Guid.Empty;
        private bool fLinked = true;

        /// <summary>
        /// Complex values are made through the classes' registry, which a class joins in its static
        /// constructor. Running those of this library's classes lets their values decode here.
        /// </summary>
        static TWDDataTable()
        {
            foreach (Type lType in typeof(TWDComplexValue).Assembly.GetTypes())
            {
                if (lType.IsSubclassOf(typeof(TWDComplexValue)) && !lType.IsAbstract)
                    RuntimeHelpers.RunClassConstructor(lType.TypeHandle);
            }
        }

        /// <summary>
        /// Opens collection aName of aBin. With aLoadInitialData the table loads, through
        /// LoadInitialData, the values that aQuery selects: the untimed values, or those of
        /// aTimeStamp when given. aDecimalFields adds "id10", the id's first three parts as
        /// "Data1/Data2/Data3". aODFields adds "origin" and "destination", the zones of an OD
        /// object's id. aCommitSize, aStreamSize and aTimeStampInitOnObjectID apply to writing.
        /// </summary>
        public TWDDataTable(TWDBin aBin, string aName, int aCommitSize = TWDCollectionBase.imbCollectionCommitSize, int aStreamSize = TWDCollectionBase.imbCollectionStreamSize,
            bool aTimeStampInitOnObjectID = true, bool aDecimalFields = false, bool aODFields = false, string? aQuery = null, double? aTimeStamp = null, bool aLoadInitialData = true)
            : base(aName)
        {
            fBin = aBin;
            if (!aBin.OpenCollection(aName))
                Log.WriteLn($"TWDDataTable: could not open collection {aName} in bin {aBin.Name}", LogLevel.llWarning);
            fCollection = new TWDCollection<object>(aBin, aName, "", aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
            // the rows are kept here, so the collection keeps no objects of the events it gets
            fCollection.OnObject = (aCollection, aID, aClassName) => null!;
            fIDColumn = Columns.Add(IDColumnName, typeof(Guid));
            PrimaryKey = new[] { fIDColumn };
            if (aDecimalFields)
                fDecimalIDColumn = Columns.Add(DecimalIDColumnName, typeof(string));
            if (aODFields)
            {
                fOriginColumn = Columns.Add(OriginColumnName, typeof(int));
                fDestinationColumn = Columns.Add(DestinationColumnName, typeof(int));
            }
            List<KeyValuePair<string, TWDSchemaEntry>> lFields = new List<KeyValuePair<string, TWDSchemaEntry>>(fCollection.Schema);
            lFields.Sort((aField1, aField2) => string.CompareOrdinal(aField1.Key, aField2.Key));
            foreach (KeyValuePair<string, TWDSchemaEntry> lField in lFields)
            {
                if (lField.Key.Length == 0 || Columns.Contains(lField.Key))
                {
                    Log.WriteLn($"TWDDataTable {aName}: no column for field '{lField.Key}'", LogLevel.llWarning);
                    continue;
                }
                fKeyToColumn[lField.Value.key] = Columns.Add(lField.Key, SchemaTypeToColumnType(lField.Value));
                fKeyToField[lField.Value.key] = lField.Value;
            }
            if (aLoadInitialData)
                LoadInitialData(aQuery ?? "", aTimeStamp ?? double.NaN, double.NaN);
        }

        public TWDBin Bin => fBin;

        #region loading

        /// <summary>
        /// Replaces the rows by the objects that have values in the period: with no lower bound the
        /// untimed values, with only a lower bound the values of that timestamp, else those in
        /// [lower, upper). False when the collection does not answer.
        /// </summary>
        public bool LoadInitialData(string aQuery, double aTimeStampLowerIncluding, double aTimeStampUpperExcluding)
        {
            Rows.Clear();
            fTimeStampLowerIncluding = aTimeStampLowerIncluding;
            fTimeStampUpperExcluding = aTimeStampUpperExcluding;
            TByteBuffers lResponses = fCollection.EventEntry.Request(IMB5ProtocolWorld.Inquire(aQuery, aTimeStampLowerIncluding, aTimeStampUpperExcluding), out int lResult);
            if (lResult != TRequest.reOK)
            {
                Log.WriteLn($"TWDDataTable {TableName}: could not inquire collection ({lResult})", LogLevel.llError);
                return false;
            }
            foreach (byte[] lResponse in lResponses.Buffers)
                HandleAnswer(new TByteBuffer(lResponse));
            return true;
        }

        private bool InPeriod(double aTimeStamp)
        {
            if (double.IsNaN(fTimeStampLowerIncluding))
                return double.IsNaN(aTimeStamp);
            return !double.IsNaN(aTimeStamp) && fTimeStampLowerIncluding <= aTimeStamp
                && (double.IsNaN(fTimeStampUpperExcluding) ? aTimeStamp == fTimeStampLowerIncluding : aTimeStamp < fTimeStampUpperExcluding);
        }

        /// <summary>
        /// Decodes an inquire answer into the rows. A new object becomes a row once one of its
        /// values (or a NoValue) in the period is read.
        /// </summary>
        private void HandleAnswer(TByteBuffer aBuffer)
        {
            DataRow? lRow = null;
            bool lNewRow = false;
            bool lChanged = false;
            bool lInitOnObjectID = true;
            double lTimeStamp = double.NaN;
            string lClassName = "";
            void CommitRow()
            {
                if (lRow != null && lNewRow && lChanged)
                    Rows.Add(lRow);
                lRow = null;
            }
            while (aBuffer.Remaining > 0)
            {
                uint lKey = aBuffer.BB_read_uint32();
                switch (lKey)
                {
                    case IMB5ProtocolEntities.ID:
                        CommitRow();
                        Guid lID = aBuffer.BB_read_guid();
                        if (lInitOnObjectID)
                            lTimeStamp = double.NaN;
                        lRow = Rows.Find(lID);
                        lNewRow = lRow == null;
                        lRow ??= NewObjectRow(lID);
                        lChanged = false;
                        lClassName = "";
                        break;
                    case IMB5ProtocolEntities.NoObject:
                        CommitRow();
                        DataRow? lRemoved = Rows.Find(aBuffer.BB_read_guid());
                        if (lRemoved != null)
                            Rows.Remove(lRemoved);
                        break;
                    case IMB5ProtocolEntities.TimeStamp:
                        lTimeStamp = aBuffer.BB_read_double();
                        break;
                    case IMB5ProtocolEntities.TimeStampInitOnObjectId:
                        lInitOnObjectID = aBuffer.BB_read_bool();
                        break;
                    case IMB5ProtocolEntities.TypeClass:
                        lClassName = aBuffer.BB_read_string();
                        break;
                    case IMB5ProtocolEntities.Truncate:
                        aBuffer.BB_read_skip(lKey);
                        lRow = null;
                        Rows.Clear();
                        break;
                    case IMB5ProtocolEntities.NoValue:
                        uint lNoValueKey = aBuffer.BB_read_uint32();
                        if (lRow != null && InPeriod(lTimeStamp) && fKeyToColumn.TryGetValue(lNoValueKey, out DataColumn? lNoValueColumn))
                        {
                            lRow[lNoValueColumn] = DBNull.Value;
                            lChanged = true;
                        }
                        break;
                    default:
                        if (lRow != null && fKeyToColumn.TryGetValue(lKey, out DataColumn? lColumn))
                        {
                            object lValue = ReadValue(aBuffer, lColumn.DataType, lClassName.Length > 0 ? lClassName : ComplexClassName(fKeyToField[lKey].type));
                            if (InPeriod(lTimeStamp))
                            {
                                lRow[lColumn] = lColumn.DataType.IsInstanceOfType(lValue) ? lValue : DBNull.Value;
                                lChanged = true;
                            }
                            lClassName = "";
                        }
                        else if (TStreamCache.IsStreamKey(lKey))
                            fCollection.EventEntry.HandleStreamKeysOrSkip(aBuffer, lKey, ref fStreamID, (aStream) => HandleAnswer(new TByteBuffer(aStream)));
                        else
                            aBuffer.BB_read_skip(lKey);
                        break;
                }
            }
            CommitRow();
        }

        private DataRow NewObjectRow(Guid aID)
        {
            DataRow lRow = NewRow();
            lRow[fIDColumn] = aID;
            if (fDecimalIDColumn != null)
            {
                GuidMembers lMembers = new GuidMembers(aID);
                lRow[fDecimalIDColumn] = $"{lMembers.Data1}/{lMembers.Data2}/{lMembers.Data3}";
            }
            if (fOriginColumn != null && fDestinationColumn != null)
            {
                int lOrigin = 0;
                int lDestination = 0;
                ODValue3.FromID(aID, ref lOrigin, ref lDestination);
                lRow[fOriginColumn] = lOrigin;
                lRow[fDestinationColumn] = lDestination;
            }
            return lRow;
        }

        /// <summary>
        /// Reads a value of a column of type aType; a complex value of an unknown class gives DBNull.
        /// </summary>
        private static object ReadValue(TByteBuffer aBuffer, Type aType, string aClassName)
        {
            if (aType == typeof(double)) return aBuffer.BB_read_double();
            if (aType == typeof(float)) return aBuffer.BB_read_single();
            if (aType == typeof(int)) return aBuffer.BB_read_int32();
            if (aType == typeof(long)) return aBuffer.BB_read_int64();
            if (aType == typeof(uint)) return aBuffer.BB_read_uint32();
            if (aType == typeof(ulong)) return aBuffer.BB_read_uint64();
            if (aType == typeof(bool)) return aBuffer.BB_read_bool();
            if (aType == typeof(string)) return aBuffer.BB_read_string();
            if (aType == typeof(Guid)) return aBuffer.BB_read_guid();
            if (aType == typeof(TWDGeometry)) return new TWDGeometry(aBuffer.BB_read_bytes());
            if (typeof(TWDComplexValue).IsAssignableFrom(aType))
                return (object?)TWDComplexValue.DecodeStatic(aBuffer.BB_read_bytes(), aClassName) ?? DBNull.Value;
            return aBuffer.BB_read_bytes();
        }

        private static string ComplexClassName(string aSchemaType)
        {
            return aSchemaType.StartsWith(ComplexTypePrefix, StringComparison.OrdinalIgnoreCase) ? aSchemaType.Substring(ComplexTypePrefix.Length) : "";
        }

        #endregion

        #region writing

        /// <summary>
        /// Sends the values of aRow's columns that are fields of the collection as the values of
        /// object aID; an empty value removes the field's value. Commit sends them.
        /// </summary>
        public void SetAllValuesFromRow(Guid aID, DataRow aRow)
        {
            foreach (KeyValuePair<uint, DataColumn> lField in fKeyToColumn)
            {
                if (aRow.Table.Columns.Contains(lField.Value.ColumnName))
                    SetFieldValue(aID, lField.Key, lField.Value.DataType, aRow[lField.Value.ColumnName], double.NaN);
            }
        }

        /// <summary>
        /// Removes object aID from the collection; Commit sends it.
        /// </summary>
        public void SetNoObject(Guid aID)
        {
            fCollection.SetNoObject(aID);
        }

        public void Commit()
        {
            fCollection.Commit();
        }

        /// <summary>
        /// Removes all objects of the collection, and the rows.
        /// </summary>
        public void Truncate()
        {
            fCollection.Truncate();
            Rows.Clear();
        }

        /// <summary>
        /// Sends the pending writes and leaves the collection's events; the rows stay.
        /// </summary>
        public void UnLink()
        {
            if (fLinked)
            {
                fLinked = false;
                fCollection.Cleanup();
            }
        }

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
                UnLink();
            base.Dispose(aDisposing);
        }

        private void SetFieldValue(Guid aID, uint aKey, Type aColumnType, object? aValue, double aTimeStamp)
        {
            if (aValue == null || aValue is DBNull)
            {
                fCollection.SetNoValue(aID, aKey, aTimeStamp);
                return;
            }
            if (!aColumnType.IsInstanceOfType(aValue))
                aValue = Convert.ChangeType(aValue, aColumnType, CultureInfo.InvariantCulture);
            switch (aValue)
            {
                case double lDouble: fCollection.SetValue(aID, aKey, ref lDouble, lDouble, aTimeStamp); break;
                case float lSingle: fCollection.SetValue(aID, aKey, ref lSingle, lSingle, aTimeStamp); break;
                case int lInt: fCollection.SetValue(aID, aKey, ref lInt, lInt, aTimeStamp); break;
                case long lLong: fCollection.SetValue(aID, aKey, ref lLong, lLong, aTimeStamp); break;
                case uint lUInt: fCollection.SetValue(aID, aKey, ref lUInt, lUInt, aTimeStamp); break;
                case ulong lULong: fCollection.SetValue(aID, aKey, ref lULong, lULong, aTimeStamp); break;
                case bool lBool: fCollection.SetValue(aID, aKey, ref lBool, lBool, aTimeStamp); break;
                case string lString: fCollection.SetValue(aID, aKey, ref lString, lString, aTimeStamp); break;
                case Guid lGuid: fCollection.SetValue(aID, aKey, ref lGuid, lGuid, aTimeStamp); break;
                case byte[] lBytes: fCollection.SetValue(aID, aKey, ref lBytes, lBytes, aTimeStamp); break;
                case TWDGeometry lGeometry: fCollection.SetValue(aID, aKey, lGeometry, aTimeStamp); break;
                case TWDComplexValue lComplexValue: fCollection.SetValueDynamic(aID, aKey, lComplexValue, aTimeStamp); break;
            }
        }

        #endregion

        #region CSV of the collection

        /// <summary>
        /// Writes the rows as UTF-8 text, without BOM, that FromCSV reads back: a header line of the
        /// column names, then a line per row, tab separated (RowToCSV with invariant culture and
        /// invariant geometry).
        /// </summary>
        public void CSVToStream(Stream aStream)
        {
            using (StreamWriter lWriter = new StreamWriter(aStream, new UTF8Encoding(false), 65536, true))
            {
                string lSeparator = CSVSeparator.ToString();
                lWriter.Write(RowToCSVHeaders(Columns, lSeparator) + "\n");
                foreach (DataRow lRow in Rows)
                    lWriter.Write(RowToCSV(lRow, Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, lSeparator) + "\n");
            }
        }

        /// <summary>
        /// Sends the values of a text that CSVToStream wrote to the collection, at aTimeStamp (NaN
        /// for untimed values), and commits. Column "id" gives the object. Columns that are no field
        /// of the collection are skipped, as are empty values.
        /// </summary>
        public void FromCSV(string aCSV, double aTimeStamp)
        {
            List<List<string?>> lRecords = CSVToRecords(aCSV, CSVSeparator);
            if (lRecords.Count == 0)
                return;
            List<string?> lHeader = lRecords[0];
            int lIDIndex = lHeader.IndexOf(IDColumnName);
            if (lIDIndex < 0)
            {
                Log.WriteLn($"TWDDataTable {TableName}: no column '{IDColumnName}' in CSV", LogLevel.llError);
                return;
            }
            TWDSchemaEntry?[] lFields = new TWDSchemaEntry?[lHeader.Count];
            for (int i = 0; i < lHeader.Count; i++)
            {
                if (i != lIDIndex && lHeader[i] != null && fCollection.Schema.TryGetValue(lHeader[i]!, out TWDSchemaEntry? lField))
                    lFields[i] = lField;
            }
            for (int r = 1; r < lRecords.Count; r++)
            {
                List<string?> lRecord = lRecords[r];
                if (lIDIndex >= lRecord.Count || !Guid.TryParse(lRecord[lIDIndex], out Guid lID))
                {
                    Log.WriteLn($"TWDDataTable {TableName}: no object id in CSV record {r}", LogLevel.llError);
                    continue;
                }
                for (int i = 0; i < lRecord.Count && i < lFields.Length; i++)
                {
                    TWDSchemaEntry? lField = lFields[i];
                    if (lField != null && lRecord[i] != null)
                    {
                        try
                        {
                            Type lType = SchemaTypeToColumnType(lField);
                            object? lValue = TextToValue(lRecord[i]!, lType, ComplexClassName(lField.type));
                            if (lValue != null)
                                SetFieldValue(lID, lField.key, lType, lValue, aTimeStamp);
                            else
                                Log.WriteLn($"TWDDataTable {TableName}: no class for value of {lHeader[i]} of {lID}", LogLevel.llWarning);
                        }
                        catch (Exception e)
                        {
                            Log.WriteLn($"TWDDataTable {TableName}: value '{lRecord[i]}' of {lHeader[i]} of {lID}: {e.Message}", LogLevel.llError);
                        }
                    }
                }
            }
            fCollection.Commit();
        }

        /// <summary>
        /// The value of a text that ValueToText wrote for invariant culture and geometry; null for a
        /// complex value whose class is unknown.
        /// </summary>
        private static object? TextToValue(string aText, Type aType, string aClassName)
        {
            if (aType == typeof(string)) return aText;
            if (aType == typeof(double)) return double.Parse(aText, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (aType == typeof(float)) return float.Parse(aText, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (aType == typeof(int)) return int.Parse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (aType == typeof(long)) return long.Parse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (aType == typeof(uint)) return uint.Parse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (aType == typeof(ulong)) return ulong.Parse(aText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (aType == typeof(bool)) return bool.Parse(aText);
            if (aType == typeof(Guid)) return Guid.Parse(aText);
            if (aType == typeof(TWDGeometry)) return GeometryFromText(aText);
            if (typeof(TWDComplexValue).IsAssignableFrom(aType))
            {
                // the JSON of a complex value names its class in "FieldType"
                JToken lJSON = JToken.Parse(aText);
                TWDComplexValue? lValue = TWDComplexValue.CreateComplexValue((lJSON as JObject)?.Value<string>("FieldType") ?? aClassName);
                return lValue == null ? null : lJSON.ToObject(lValue.GetType());
            }
            return Convert.FromBase64String(aText);
        }

        /// <summary>
        /// The records of a CSV text (RFC 4180): quoted fields may hold separators, line ends and
        /// doubled quotes. An unquoted empty field is null, a quoted one "". Empty lines are
        /// skipped.
        /// </summary>
        private static List<List<string?>> CSVToRecords(string aText, char aSeparator)
        {
            List<List<string?>> lRecords = new List<List<string?>>();
            List<string?> lRecord = new List<string?>();
            StringBuilder lField = new StringBuilder();
            bool lQuoted = false;
            bool lInQuotes = false;
            void EndField()
            {
                lRecord.Add(lQuoted || lField.Length > 0 ? lField.ToString() : null);
                lField.Clear();
                lQuoted = false;
            }
            void EndRecord()
            {
                EndField();
                if (lRecord.Count > 1 || lRecord[0] != null)
                    lRecords.Add(lRecord);
                lRecord = new List<string?>();
            }
            int lStart = aText.Length > 0 && aText[0] == '\uFEFF' ? 1 : 0;
            for (int i = lStart; i < aText.Length; i++)
            {
                char c = aText[i];
                if (lInQuotes)
                {
                    if (c != '"')
                        lField.Append(c);
                    else if (i + 1 < aText.Length && aText[i + 1] == '"')
                        lField.Append(aText[++i]);
                    else
                        lInQuotes = false;
                }
                else if (c == '"')
                    lInQuotes = lQuoted = true;
                else if (c == aSeparator)
                    EndField();
                else if (c == '\n')
                    EndRecord();
                else if (c != '\r')
                    lField.Append(c);
            }
            EndRecord();
            return lRecords;
        }

        #endregion

        #region schema types

        /// <summary>
        /// The column type of a field: double, float, int, long, uint, ulong, bool, string, Guid,
        /// byte[] for "bytes", TWDGeometry for "complex:geometry", and for another complex type its
        /// registered class or else TWDComplexValue. A type that is unknown, or does not fit the
        /// key's wire type, gives the wire type's own type: long, double, float or byte[].
        /// </summary>
        public static Type SchemaTypeToColumnType(TWDSchemaEntry aSchemaEntry)
        {
            string lType = (aSchemaEntry.type ?? "").ToLowerInvariant();
            Type? lColumnType = lType switch
            {
                "double" => typeof(double),
                "single" or "float" => typeof(float),
                "int32" => typeof(int),
                "int64" => typeof(long),
                "uint32" => typeof(uint),
                "uint64" => typeof(ulong),
                "bool" => typeof(bool),
                "string" => typeof(string),
                "guid" => typeof(Guid),
                "bytes" => typeof(byte[]),
                "complex:geometry" => typeof(TWDGeometry),
                _ => lType.StartsWith(ComplexTypePrefix) ? TWDComplexValue.CreateComplexValue(ComplexClassName(lType))?.GetType() ?? typeof(TWDComplexValue) : null
            };
            if (aSchemaEntry.key != 0 && (lColumnType == null || IMB5ProtocolWorld.WorldTypeToWireType(lType) != TByteBuffer.KeyToWireType(aSchemaEntry.key)))
            {
                lColumnType = TByteBuffer.KeyToWireType(aSchemaEntry.key) switch
                {
                    TByteBuffer.wtVarInt => typeof(long),
                    TByteBuffer.wt64Bit => typeof(double),
                    TByteBuffer.wt32Bit => typeof(float),
                    _ => typeof(byte[])
                };
            }
            return lColumnType ?? typeof(string);
        }

        /// <summary>
        /// How the store editor converts values of a field: 0 single or double, 1 signed integer,
        /// 2 unsigned integer or bool, 3 string, 4 geometry, 5 discrete palette, 6 ramp palette,
        /// 7 guid; -1 for other fields (bytes, other complex types). An unknown type goes by the
        /// key's wire type.
        /// </summary>
        public static int SchemaTypeToKeyToType(uint aKey, string aType)
        {
            switch ((aType ?? "").ToLowerInvariant())
            {
                case "double":
                case "single":
                case "float": return 0;
                case "int32":
                case "int64": return 1;
                case "uint32":
                case "uint64":
                case "bool": return 2;
                case "string": return 3;
                case "complex:geometry": return 4;
                case "complex:discretepalette": return 5;
                case "complex:ramppalette": return 6;
                case "guid": return 7;
                default:
                    return TByteBuffer.KeyToWireType(aKey) switch
                    {
                        TByteBuffer.wt64Bit or TByteBuffer.wt32Bit => 0,
                        TByteBuffer.wtVarInt => 1,
                        _ => -1
                    };
            }
        }

        public static int SchemaTypeToKeyToType(TWDSchemaEntry aSchemaEntry)
        {
            return SchemaTypeToKeyToType(aSchemaEntry.key, aSchemaEntry.type);
        }

        #endregion

        #region rows as text

        /// <summary>
        /// The column names, separated by aSeparator and quoted as RowToCSV quotes values.
        /// </summary>
        public static string RowToCSVHeaders(DataColumnCollection aColumns, string aSeparator)
        {
            List<string> lNames = new List<string>();
            foreach (DataColumn lColumn in aColumns)
                lNames.Add(CSVField(lColumn.ColumnName, aSeparator));
            return string.Join(aSeparator, lNames);
        }

        /// <summary>
        /// A CSV line (without line end) of the row's values in column order: numbers in aCulture,
        /// geometries as GeometryToText gives them, other complex values as their JSON, bytes as
        /// base64, bools as true/false. An empty value is an empty field. A value holding the
        /// separator, a quote or a line end, or the empty string, is quoted with inner quotes
        /// doubled. aProjection and aGeometryColumn as in RowToJObject.
        /// </summary>
        public static string RowToCSV(DataRow aRow, DataColumnCollection aColumns, CultureInfo aCulture, GeometryFormat aGeometryFormat, string aSeparator,
            Projection? aProjection = null, DataColumn? aGeometryColumn = null)
        {
            StringBuilder lLine = new StringBuilder();
            bool lFirst = true;
            foreach (DataColumn lColumn in aColumns)
            {
                if (!lFirst)
                    lLine.Append(aSeparator);
                lFirst = false;
                string? lText = ValueToText(aRow[lColumn], aCulture, aGeometryFormat, aProjection, lColumn == aGeometryColumn);
                if (lText != null)
                    lLine.Append(CSVField(lText, aSeparator));
            }
            return lLine.ToString();
        }

        /// <summary>
        /// The row as an object of its column names and values. Empty values are left out. Numbers
        /// and bools are JSON numbers and bools; a NaN or infinite number is text in aCulture. A
        /// geometry is its text as GeometryToText gives it, or with GeometryFormat.JSONArray a JSON
        /// array of its parts. Other values are text as RowToCSV writes them. aProjection, when
        /// given, projects the geometries. aGeometryColumn marks a text column that holds
        /// geometries, written as geometries.
        /// </summary>
        public static JObject RowToJObject(DataRow aRow, DataColumnCollection aColumns, CultureInfo aCulture, GeometryFormat aGeometryFormat,
            Projection? aProjection = null, DataColumn? aGeometryColumn = null)
        {
            JObject lObject = new JObject();
            foreach (DataColumn lColumn in aColumns)
            {
                JToken? lValue = ValueToJToken(aRow[lColumn], aCulture, aGeometryFormat, aProjection, lColumn == aGeometryColumn);
                if (lValue != null)
                    lObject[lColumn.ColumnName] = lValue;
            }
            return lObject;
        }

        /// <summary>
        /// RowToJObject as one line of JSON text after aIndent.
        /// </summary>
        public static string RowToJSON(DataRow aRow, DataColumnCollection aColumns, CultureInfo aCulture, GeometryFormat aGeometryFormat, string aIndent,
            Projection? aProjection = null, DataColumn? aGeometryColumn = null)
        {
            return aIndent + RowToJObject(aRow, aColumns, aCulture, aGeometryFormat, aProjection, aGeometryColumn).ToString(Formatting.None);
        }

        /// <summary>
        /// The row as one line of GeoJSON Feature after aIndent. The geometry is that of
        /// aGeometryColumn, or else of the first geometry column, of the GeoJSON type that
        /// aGeometryFormat names (TWDGeometry.GeometryFormatToGeoJSONType), and null when empty. The
        /// other columns are the properties, as in RowToJObject.
        /// </summary>
        public static string RowToGeoJSON(DataRow aRow, DataColumnCollection aColumns, CultureInfo aCulture, GeometryFormat aGeometryFormat, string aIndent,
            Projection? aProjection = null, DataColumn? aGeometryColumn = null)
        {
            DataColumn? lGeometryColumn = aGeometryColumn;
            JObject lProperties = new JObject();
            foreach (DataColumn lColumn in aColumns)
            {
                if (lGeometryColumn == null && lColumn.DataType == typeof(TWDGeometry))
                    lGeometryColumn = lColumn;
                if (lColumn != lGeometryColumn)
                {
                    JToken? lValue = ValueToJToken(aRow[lColumn], aCulture, aGeometryFormat, aProjection, false);
                    if (lValue != null)
                        lProperties[lColumn.ColumnName] = lValue;
                }
            }
            TWDGeometry? lGeometry = lGeometryColumn != null ? ValueToGeometry(aRow[lGeometryColumn], aProjection) : null;
            string lType = TWDGeometry.GeometryFormatToGeoJSONType(aGeometryFormat);
            JObject lFeature = new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = lGeometry != null ? new JObject { ["type"] = lType, ["coordinates"] = JToken.Parse(lGeometry.GetJSON2D(lType)) } : JValue.CreateNull(),
                ["properties"] = lProperties
            };
            return aIndent + lFeature.ToString(Formatting.None);
        }

        /// <summary>
        /// The text of a geometry: WKT for Point (its first point), Line and Polygon (every part a
        /// line or polygon of its own), a JSON array of the parts' points for JSONArray, and the
        /// geometry's own JSON (x, y and z of every point, read back by TWDGeometry.SetFromString)
        /// otherwise.
        /// </summary>
        public static string GeometryToText(TWDGeometry aGeometry, GeometryFormat aGeometryFormat)
        {
            switch (aGeometryFormat)
            {
                case GeometryFormat.Point:
                case GeometryFormat.OverridePoint: return aGeometry.GetWKTPoint();
                case GeometryFormat.Line: return aGeometry.GetWKT(false);
                case GeometryFormat.Polygon:
                case GeometryFormat.MultiPolygon: return aGeometry.GetWKT(true);
                case GeometryFormat.JSONArray: return aGeometry.GetJSONArray().ToString(Formatting.None);
                default: return aGeometry.GetJSON();
            }
        }

        /// <summary>
        /// The geometry of a text that GeometryToText wrote; "[]" is the geometry without parts.
        /// </summary>
        private static TWDGeometry GeometryFromText(string aText)
        {
            return aText.Trim() == "[]" ? new TWDGeometry() : TWDGeometry.CreateFromString(aText);
        }

        /// <summary>
        /// The projected geometry of a geometry, or of a text holding one; null for an empty value.
        /// </summary>
        private static TWDGeometry? ValueToGeometry(object aValue, Projection? aProjection)
        {
            TWDGeometry? lGeometry = aValue switch
            {
                TWDGeometry lValue => lValue,
                string lText when lText.Length > 0 => GeometryFromText(lText),
                _ => null
            };
            return lGeometry != null && aProjection != null ? aProjection.ProjectGeometry(lGeometry) : lGeometry;
        }

        private static string? ValueToText(object aValue, CultureInfo aCulture, GeometryFormat aGeometryFormat, Projection? aProjection, bool aGeometryColumn)
        {
            switch (aValue)
            {
                case null:
                case DBNull:
                    return null;
                case TWDGeometry:
                    return GeometryToText(ValueToGeometry(aValue, aProjection)!, aGeometryFormat);
                case string lText:
                    TWDGeometry? lGeometry = aGeometryColumn ? ValueToGeometry(lText, aProjection) : null;
                    return lGeometry != null ? GeometryToText(lGeometry, aGeometryFormat) : lText;
                case TWDComplexValue lComplexValue:
                    return lComplexValue.GetJSON();
                case byte[] lBytes:
                    return Convert.ToBase64String(lBytes);
                case bool lBool:
                    return lBool ? "true" : "false";
                case IFormattable lFormattable:
                    return lFormattable.ToString(null, aCulture);
                default:
                    return aValue.ToString();
            }
        }

        private static JToken? ValueToJToken(object aValue, CultureInfo aCulture, GeometryFormat aGeometryFormat, Projection? aProjection, bool aGeometryColumn)
        {
            switch (aValue)
            {
                case null:
                case DBNull:
                    return null;
                case double lDouble when double.IsFinite(lDouble):
                    return new JValue(lDouble);
                case float lSingle when float.IsFinite(lSingle):
                    return new JValue(lSingle);
                case int or long or uint or ulong or bool:
                    return new JValue(aValue);
                case TWDGeometry or string when aGeometryFormat == GeometryFormat.JSONArray && (aGeometryColumn || aValue is TWDGeometry):
                    TWDGeometry? lGeometry = ValueToGeometry(aValue, aProjection);
                    return (JToken?)lGeometry?.GetJSONArray() ?? new JValue(aValue);
                default:
                    return new JValue(ValueToText(aValue, aCulture, aGeometryFormat, aProjection, aGeometryColumn));
            }
        }

        private static string CSVField(string aText, string aSeparator)
        {
            bool lQuote = aText.Length == 0 || aText.Contains(aSeparator) || aText.IndexOfAny(CSVQuoted) >= 0;
            return lQuote ? "\"" + aText.Replace("\"", "\"\"") + "\"" : aText;
        }

        #endregion
    }
}
