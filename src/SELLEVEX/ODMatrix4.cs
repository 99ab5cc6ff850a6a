/*
 * Keeps a local copy of a two-dimensional origin–destination matrix in step with a remote data
 * store over event entries, holding one value array per field in row-major order with rows along Y
 * and columns along X. Construction subscribes to schema updates and reads the schema. It then
 * opens the matrix, subscribes to data events and reads the current data. Incoming data buffers,
 * whether from the initial read, live events or completed streams, all go through HandleDataEvent,
 * which rewrites the shared index lists and the Fields map under a lock on Fields. Static helpers
 * convert a source collection into a destination matrix and read or write CSV and raw binary
 * forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;

namespace SELLEVEX
{
    /// <summary>
    /// T is the element type of every field array; the constructor that takes an initial value
    /// throws unless T being float matches what GetMatrixType reports for the schema.
    /// </summary>
    public class ODMatrix4<T> where T : struct, IConvertible
    {
        /// <summary>
        /// Raised after the X or Y index changes length, and after a truncate, once the fields have
        /// been rearranged to the new size.
        /// </summary>
        public Action<ODMatrix4<T>> OnStrideChanged;
        /// <summary>
        /// Raised from HandleDataEvent with the removed key and the field object that was stored
        /// for it, which can be null if the field was never registered.
        /// </summary>
        public Action<ODMatrix4<T>, UInt32, TWDField<T>> OnFieldRemoved;
        /// <summary>
        /// Both entries are set to null by UnLink, which is how a second UnLink call skips
        /// unsubscribing.
        /// </summary>
        TEventEntry fEventEntrySchema, fEventEntryData;
        /// <summary>
        /// Kept in a field so the same delegate instance can be removed again in UnLink.
        /// </summary>
        readonly Action<TEventEntry, TByteBuffer> fEventEntrySchemaLambda;
        public const string DEFAULT_MATRIX_NAME = "TRAF_ODMATRIX";

        /// <summary>
        /// Returns 1 as soon as any schema key has 1 in its low three bits and returns 5 otherwise,
        /// so an empty schema gives 5; for example, keys {9, 17} give 9 &amp; 7 = 1 and the result
        /// is 1.
        /// </summary>
        public static UInt32 GetMatrixType(Dictionary<string, TWDSchemaEntry> aSchema)
        {
            foreach (var el in aSchema)
            {
                if ((el.Value.key & 7) == 1) // hit!
                    return 1; // MATRIX_TYPE_DOUBLE
            }
            return 5; // MATRIX_TYPE_SINGLE
        }

        /// <summary>
        /// Maps field names to schema entries; it is filled only through SchemaHandleUpdate, from
        /// both the initial read and later schema events.
        /// </summary>
        public readonly Dictionary<string, TWDSchemaEntry> Schema = new Dictionary<string, TWDSchemaEntry>();

        public readonly string Name;
        public readonly int Dimension;
        /// <summary>
        /// index2x holds the X ids in position order and x2index maps each id back to its position;
        /// the pair is kept in step by CheckAddToIndexX and HandleDataEvent, and the same holds for
        /// the Y pair.
        /// </summary>
        public readonly List<int> index2x = new List<int>();
        public readonly Dictionary<int, int> x2index = new Dictionary<int, int>();
        public readonly List<int> index2y = new List<int>();
        public readonly Dictionary<int, int> y2index = new Dictionary<int, int>();
        /// <summary>
        /// A key can map to null, which marks a field that is known to exist remotely but has not
        /// been registered here; RegisterField replaces such entries with a live TWDField.
        /// </summary>
        public readonly Dictionary<UInt32, TWDField<T>> Fields = new Dictionary<UInt32, TWDField<T>>();

        /// <summary>
        /// Passed to every TWDField created by AddFieldOnKey; the constructor taking an event entry
        /// never assigns it, so it stays default(T) there.
        /// </summary>
        public readonly T fInitialValue;

        /// <summary>
        /// create a local matrix with its own connection and its own data access to the design
        /// </summary>
        /// <param name="aBin"></param>
        /// <param name="aInitialValue"></param>
        /// <param name="aName"></param>
        /// <param name="aDimension"></param>
        /// <param name="aTruncate"></param>
        public ODMatrix4(TWDBin aBin, T aInitialValue, string aName, int aDimension = -1, bool aTruncate = false)
        {
            // A negative dimension means the dimension is taken from the name; when the name
            // cannot be split, Name keeps the full name and Dimension stays negative.
            if (aDimension < 0)
            {
                if (IMB5ProtocolWorld.BaseAndDimensionFromMatrix(aName, out var aBase, out var aDim))
                {
                    Name = aBase;
                    Dimension = aDim;
                }
                else
                {
                    Name = aName;
                    Dimension = aDimension;
                }
            }
            else
            {
                Name = aName;
                Dimension = aDimension;
            }
            fInitialValue = aInitialValue;
            // The schema event name is built from aName as passed in, not from the Name that was
            // split off above.
            fEventEntrySchema = aBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameSchema("schema", aName), true, true);
            fEventEntrySchemaLambda = new Action<TEventEntry, TByteBuffer>((eventEntry, aBuffer) =>
            {
                IMB5ProtocolWorld.SchemaHandleUpdate(aBuffer, Schema); // schema is append-only
            });
            // The schema subscription is made before ReadSchema, and both feed the same Schema
            // dictionary.
            fEventEntrySchema.Subscribe().OnEvent += fEventEntrySchemaLambda;
            ReadSchema();
            var matrixType = GetMatrixType(Schema);
            // The exclusive-or throws when the two sides disagree: a float matrix needs type 5 and
            // any other T needs type 1; for example T = double with a schema that has no
            // low-bits-1 key gives false ^ true and throws.
            if ((typeof(T) == typeof(float)) ^ (matrixType == 5))
            {
                var message = $"matrix fields for {aName} are of type {((matrixType == 5) ? "single" : "double")} but matrix itself is NOT";
                Log.WriteLn(message, LogLevel.llError);
                throw new Exception(message);
            }
            OpenMatrix(aBin.EventEntry);
            // see: TI.ODMatrix.OpenFromBin
            fEventEntryData = aBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix(aBin.Domain + "." + aBin.Name, MatrixName()), true, true);
            // The data subscription comes before Truncate and ReadData, so the handler is attached
            // before this instance sends or requests any data.
            fEventEntryData.Subscribe().OnEvent += HandleDataEvent;
            // Truncate only sends a truncate signal; clearing the local indexes happens when that
            // key is handled by HandleDataEvent.
            if (aTruncate)
                Truncate();
            ReadData();
        }

        /// <summary>
        /// create a local matrix that uses and existing connection from the design
        /// </summary>
        /// <param name="aBinEventEntry"></param>
        /// <param name="aName"></param>
        /// <param name="aDimension"></param>
        /// <param name="aTruncate"></param>
        public ODMatrix4(TEventEntry aBinEventEntry, string aName, int aDimension = -1, bool aTruncate = false)
        {
            if (aDimension < 0)
            {
                if (IMB5ProtocolWorld.BaseAndDimensionFromMatrix(aName, out var aBase, out var aDim))
                {
                    Name = aBase;
                    Dimension = aDim;
                }
                else
                {
                    Name = aName;
                    Dimension = aDimension;
                }
            }
            else
            {
                Name = aName;
                Dimension = aDimension;
            }
            // This constructor skips the element-type check and does not set fInitialValue, so new
            // fields start from default(T).
            fEventEntrySchema = aBinEventEntry.Connection.EventEntry(IMB5ProtocolWorld.EventNameSchema("schema", aName), true, true);
            fEventEntrySchemaLambda = new Action<TEventEntry, TByteBuffer>((eventEntry, aBuffer) =>
            {
                IMB5ProtocolWorld.SchemaHandleUpdate(aBuffer, Schema); // schema is append-only
            });
            fEventEntrySchema.Subscribe().OnEvent += fEventEntrySchemaLambda;
            ReadSchema();
            OpenMatrix(aBinEventEntry);
            // see: TI.ODMatrix.OpenFromBin
            fEventEntryData = aBinEventEntry.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix(aBinEventEntry.EventName, MatrixName()), false, true);
            fEventEntryData.OnStreamCreate += HandleDataStreamCreate;
            fEventEntryData.OnStreamEnd += HandleDataStreamEnd;
            fEventEntryData.Subscribe().OnEvent += HandleDataEvent;
            if (aTruncate)
                Truncate();
            ReadData();
        }

        ~ODMatrix4()
        {
            UnLink();
        }

        /// <summary>
        /// Unlinks every registered field each time it is called; the event entries are released
        /// only once, because they are set to null afterwards.
        /// </summary>
        public void UnLink()
        {
            if (Fields != null)
            {
                foreach (var el in Fields)
                {
                    el.Value?.UnLink();
                }
            }
            if (fEventEntrySchema != null)
            {
                fEventEntrySchema.UnSubscribe().OnEvent -= fEventEntrySchemaLambda;
                fEventEntrySchema = null;
            }
            if (fEventEntryData != null)
            {
                fEventEntryData.UnSubscribe().OnEvent -= HandleDataEvent;
                fEventEntryData.OnStreamCreate -= HandleDataStreamCreate;
                fEventEntryData.OnStreamEnd -= HandleDataStreamEnd;
                fEventEntryData = null;
            }
        }

        #region Matrix interface specific functions

        public string MatrixName()
        {
            return IMB5ProtocolWorld.MatrixFromBaseAndDimension(Name, Dimension);
        }

        /// <summary>
        /// Resolves the name through Schema first; a known key with no live field, or with a null
        /// placeholder, is requested from the store and then created locally with AddFieldOnKey.
        /// </summary>
        public TWDField<T> RegisterField(string aFieldName, bool aAddWhenNotExists = false, bool aInquireData = true, string aWorldOptions = "", UInt32 aPreferredTag = 0, int aTimeout = 0, CancellationTokenSource aCancellationToken = null)
        {
            // An existing non-null field is returned as is, without a new request, so repeated
            // calls for the same name share one TWDField.
            if (Schema.TryGetValue(aFieldName, out var item))
            {
                if (Fields.TryGetValue(item.key, out var val))
                {
                    if (val != null)
                        return val;
                    RequestField(item.key, aTimeout, aCancellationToken);
                    return AddFieldOnKey(item.key, aInquireData);
                }
                else
                {
                    RequestField(item.key, aTimeout, aCancellationToken);
                    return AddFieldOnKey(item.key, aInquireData);
                }
            }
            else if (aAddWhenNotExists)
            {
                // For an unknown name, the schema is asked for a key, using the wire type derived
                // from T and an optional preferred tag; the returned key may differ from the
                // preferred tag.
                var wtName = IMB5ProtocolWorld.TypeToWorldTypeAndWireType<T>(out var wireType);
                var keyNum = IMB5ProtocolWorld.SchemaReadKeyOnName(fEventEntrySchema, aFieldName, wireType, wtName, aWorldOptions, aPreferredTag);
                Log.WriteLn($"requesting new field {aFieldName} ({keyNum}) on matrix {Name}, NOT in schema");
                RequestField(keyNum, aTimeout, aCancellationToken);
                return AddFieldOnKey(keyNum, aInquireData);
                // NOTE! although the field for the requested key is returned, this field may have another name (due to name collision) and is NOT in SCHEMA!
                // the location of the new field can be found in the schema by means of its key number
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only keys already present in Fields, including null placeholders, are handled without
        /// aAddWhenNotExists; a key that exists only in Schema returns null unless that flag is
        /// set.
        /// </summary>
        public TWDField<T> RegisterField(UInt32 aFieldKey, bool aAddWhenNotExists = false, bool aInquireData = true, int aTimeout = 0, CancellationTokenSource aCancellationToken = null)
        {
            if (Fields.TryGetValue(aFieldKey, out var val))
            {
                if (val != null)
                    return val;
                RequestField(aFieldKey, aTimeout, aCancellationToken);
                return AddFieldOnKey(aFieldKey, aInquireData);
            }
            else if (aAddWhenNotExists)
            {
                // Schema is keyed by name, so finding a key needs a linear scan of its values.
                foreach (var item in Schema.Values)
                {
                    if (item.key == aFieldKey)
                    {
                        RequestField(item.key, aTimeout, aCancellationToken);
                        return AddFieldOnKey(item.key, aInquireData);
                    }
                }
                Log.WriteLn($"requesting new field on key {aFieldKey} on matrix {Name}, but key is NOT in schema", LogLevel.llWarning);
                return null;
            }
            Log.WriteLn($"requesting new field on key {aFieldKey} on matrix {Name}, but key does NOT already exist", LogLevel.llWarning);
            return null;
        }

        /// <summary>
        /// Builds the field outside the lock, sized to the current DataSize, and then replaces any
        /// entry already stored under the same key, including a live field.
        /// </summary>
        public TWDField<T> AddFieldOnKey(UInt32 aFieldKey, bool aInquireData = true)
        {
            var field = new TWDField<T>(fEventEntryData, aFieldKey, DataSize, fInitialValue, aInquireData);
            lock (Fields)
            {
                Fields[aFieldKey] = field;
                return field;
            }
        }

        public void Truncate()
        {
            fEventEntryData.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyTruncate, ""));
        }

        /// <summary>
        /// The local entry is removed first, and the removal is then signalled; if that signal
        /// comes back to this instance, HandleDataEvent finds nothing to remove and does not raise
        /// OnFieldRemoved.
        /// </summary>
        public bool RemoveField(UInt32 aFieldKey)
        {
            bool done = false;
            lock (Fields)
            {
                done = Fields.Remove(aFieldKey);
            }
            fEventEntryData.SignalEvent(TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyMatrixFieldRemoved, aFieldKey));
            return done;
        }

        /// <summary>
        /// Holding the Fields lock keeps the X and Y snapshots consistent with each other, since
        /// HandleDataEvent replaces both lists under the same lock.
        /// </summary>
        public void SignalIndex()
        {
            // NOTE: to avoid a large amount of memory allocations, by calling ToArray() we work with a temporary copy
            lock (Fields)
            {
                // WORKAROUND: create a SIGNAL that is LARGER than the default BLOCK size (which is 128K) as writing a BLOCK (signal) clears the persist flag!
                // NOTE that normally this is realized by having a list with changed fields, and then signal a block with size of e.g. 400K
                fEventEntryData.SignalEventOrStream(TByteBuffer.BB_join(
                    TByteBuffer.BB_key_vector_data<int>(IMB5ProtocolWorld.keyMatrixIndexX, index2x.ToArray()),
                    TByteBuffer.BB_key_vector_data<int>(IMB5ProtocolWorld.keyMatrixIndexY, index2y.ToArray())),
                    409600
                    );
            }
        }

        /// <summary>
        /// Sends only the given keys, not the whole Fields map; receivers add a null placeholder
        /// for each key they do not have yet.
        /// </summary>
        public void SignalNewFields(List<UInt32> aNewFieldKeys)
        {
            // NOTE: to avoid a large amount of memory allocations, by calling ToArray() we work with a temporary copy
            // WORKAROUND: create a SIGNAL that is LARGER than the default BLOCK size (which is 128K) as writing a BLOCK (signal) clears the persist flag!
            // NOTE that normally this is realized by having a list with changed fields, and then signal a block with size of e.g. 400K
            fEventEntryData.SignalEventOrStream(
                        TByteBuffer.BB_key_vector_data<UInt32>(IMB5ProtocolWorld.keyMatrixFields, aNewFieldKeys.ToArray()),
                    409600
                        );
        }

        /// <summary>
        /// Wraps the single key in a one-element vector, because the request uses the same
        /// field-list encoding as SignalNewFields, and returns true only for result code 0.
        /// </summary>
        public bool RequestField(UInt32 aFieldKey, int aTimeout = 0, CancellationTokenSource aCancellationToken = null)
        {
            var loc = new List<UInt32>(1) { aFieldKey };
            fEventEntryData.Request(TByteBuffer.BB_key_vector_data<UInt32>(IMB5ProtocolWorld.keyMatrixFields, loc.ToArray()), out var aResult, aTimeout, aCancellationToken); // should be okay to clear...
            return aResult == 0;
        }

        #endregion

        #region indexes
        /// <summary>
        /// Appends the id at the end, so its position equals the previous count; for example, with
        /// index2x = [3, 8], adding 5 gives position 2 and returns true, and adding 8 again returns
        /// false and changes nothing.
        /// </summary>
        public bool CheckAddToIndexX(int aValue)
        {
            if (!x2index.ContainsKey(aValue))
            {
                x2index[aValue] = index2x.Count;
                index2x.Add(aValue);
                return true;
            }
            return false;
        }

        public bool CheckAddToIndexY(int aValue)
        {
            if (!y2index.ContainsKey(aValue))
            {
                y2index[aValue] = index2y.Count;
                index2y.Add(aValue);
                return true;
            }
            return false;
        }
        #endregion

        #region reading schema and data

        /// <summary>
        /// A non-zero result only logs an error and leaves Schema as it was, which then drives the
        /// type check in the first constructor.
        /// </summary>
        void ReadSchema()
        {
            var buffers = fEventEntrySchema.Request(IMB5ProtocolWorld.Inquire(), out var aResult);
            if (aResult == 0)
            {
                foreach (var a in buffers.Buffers)
                {
                    IMB5ProtocolWorld.SchemaHandleUpdate(new TByteBuffer(a), Schema); // schema is append-only
                }
            }
            else
            {
                Log.WriteLn($"ODMatrix4::readSchema, matrix name {MatrixName()}: could not read schema {aResult}", LogLevel.llError);
            }
        }

        /// <summary>
        /// Returns true when bit 0x04 is set in the request result.
        /// </summary>
        bool OpenMatrix(TEventEntry aBinEventEntry)
        {
            aBinEventEntry.Request(IMB5ProtocolWorld.OpenMatrix(MatrixName()), out var aResult);
            return ((aResult & 0x04) != 0);
        }

        /// <summary>
        /// Asks for the wire type that matches T, so the returned data arrives in the same element
        /// size as the local arrays.
        /// </summary>
        private void ReadData(int aTimeout = 0, CancellationTokenSource aCancellationToken = null)
        {
            var lWireType = (typeof(T) == typeof(double)) ? "double" : "single";

            var buffers = fEventEntryData.Request(IMB5ProtocolWorld.Inquire(lWireType), out var aResult, aTimeout, aCancellationToken);

            if (aResult == 0)
            {
                foreach (var aBuffer in buffers.Buffers)
                {
                    // Each returned buffer is handled exactly as a live event, so the initial load
                    // and later updates share one decoding path.
                    HandleDataEvent(fEventEntryData, new TByteBuffer(aBuffer));
                }
            }
            else
            {
                Log.WriteLn($"ODMatrix4::readData, matrix name {MatrixName()}: could not read data {aResult}", LogLevel.llError);
            }
        }

        /// <summary>
        /// Reads one key at a time until the buffer is used up; each case must consume exactly its
        /// own payload, or the next key is read from the wrong offset.
        /// </summary>
        void HandleDataEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            Guid fID = Guid.Empty;
            lock (Fields) // we use Fields, and we want to update Strides, which may otherwise cause a drawing event and another recalculation of data
                while (aBuffer.Remaining > 0)
                {
                    var key = aBuffer.BB_read_uint32();
                    switch (key)
                    {
                        case IMB5ProtocolWorld.keyMatrixIndexX:
                            var newX = aBuffer.BB_read_vector_data<int>();
                            // The comparison and Rearrange run before index2x is replaced, because
                            // CountX, CountY and DataSize must still describe the old layout at
                            // that point.
                            var onStrideChangedX = (CountX != newX.Length);
                            if (onStrideChangedX)
                                foreach (var el in Fields)
                                {
                                    el.Value?.Rearrange(newX.Length, CountX, newX.Length * CountY);
                                }
                            index2x.Clear();
                            index2x.AddRange(newX);
                            x2index.Clear();
                            // When newX holds an id twice, the later position wins in x2index,
                            // while index2x keeps both entries.
                            for (Int32 ix = 0; ix < CountX; ix++)
                            {
                                x2index[index2x[ix]] = ix;
                            }
                            if (onStrideChangedX) OnStrideChanged?.Invoke(this);
                            break;
                        case IMB5ProtocolWorld.keyMatrixIndexY:
                            var newY = aBuffer.BB_read_vector_data<int>();
                            var onStrideChangedY = (CountY != newY.Length);
                            if (onStrideChangedY)
                                foreach (var el in Fields)
                                {
                                    // For a Y change only the row count changes, so the fields are
                                    // resized without changing the row length CountX.
                                    el.Value?.Rearrange(CountX * newY.Length, DataSize, CountX * newY.Length);
                                    // stride should remain!!!
                                }
                            index2y.Clear();
                            index2y.AddRange(newY);
                            y2index.Clear();
                            for (Int32 iy = 0; iy < CountY; iy++)
                            {
                                y2index[index2y[iy]] = iy;
                            }
                            if (onStrideChangedY) OnStrideChanged?.Invoke(this);
                            break;
                        case IMB5ProtocolWorld.keyMatrixFields:
                            // Only keys that are missing get a null placeholder; keys that already
                            // have a live field are left untouched.
                            foreach (var fieldKey in aBuffer.BB_read_vector_data<uint>())
                            {
                                if (!Fields.ContainsKey(fieldKey))
                                    Fields[fieldKey] = null;
                            }
                            break;
                        case IMB5ProtocolWorld.keyTruncate:
                            // The truncate key's payload is skipped; all four index structures are
                            // then cleared and every field is resized to zero, so DataSize becomes
                            // 0 and OnStrideChanged is always raised.
                            aBuffer.BB_read_skip(key);
                            index2x.Clear();
                            x2index.Clear();
                            index2y.Clear();
                            y2index.Clear();
                            foreach (var el in Fields)
                            {
                                el.Value?.Rearrange(0, 0, 0);
                            }
                            OnStrideChanged?.Invoke(this);
                            break;
                        case IMB5ProtocolWorld.keyMatrixFieldRemoved:
                            var did = aBuffer.BB_read_uint32();
                            if (Fields.Remove(did, out var dField))
                                OnFieldRemoved?.Invoke(this, did, dField);
                            break;
                        default:
                            // Any other key is passed to the event entry together with fID, which
                            // is kept across keys of the same buffer.
                            aEventEntry.HandleStreamKeysOrSkip(aBuffer, key, ref fID);
                            break;
                    }
                }
        }

        // called whenever a (stream) argument is read into a memory (e.g. list) and can be processed
        void HandleDataStreamEnd(object aSender, string aName, Stream stream, bool aCancel)
        {
            // A cancelled stream is dropped without touching any local state.
            if (!aCancel)
            {
#pragma warning disable IDE0031 // Null-Prüfung verwenden
                if (aSender is TEventEntry eventEntry)
#pragma warning restore IDE0031 // Null-Prüfung verwenden
                {
                    // The stream is the MemoryStream returned by HandleDataStreamCreate, so its
                    // whole content is decoded as a single data buffer.
                    HandleDataEvent(eventEntry, new TByteBuffer((stream as MemoryStream).ToArray()));
                }

            }
        }

        MemoryStream HandleDataStreamCreate(object aSender, string aName)
        {
            return new MemoryStream();
        }

        #endregion

        #region properties
        public Int32 CountX => index2x.Count;

        /// <summary>
        /// Fast path for ids numbered 1..n in order: id x sits at position x - 1, so the dictionary
        /// lookup is skipped; for example, with index2x = [1, 2, 3], x = 2 gives ix = 1, while with
        /// [1, 5, 9], x = 5 falls through to x2index.
        /// </summary>
        public bool FindIndexX(int x, out Int32 ix)
        {
            if ((1 <= x) && (x <= index2x.Count) && (index2x[x - 1] == x))
            {
                ix = x - 1;
                return true;
            }
            return x2index.TryGetValue(x, out ix);
        }

        public Int32 CountY => index2y.Count;

        /// <summary>
        /// Same shortcut as FindIndexX, using the Y lists; when the id is not found, iy is 0 and
        /// the result is false.
        /// </summary>
        public bool FindIndexY(int y, out Int32 iy)
        {
            if ((1 <= y) && (y <= index2y.Count) && (index2y[y - 1] == y))
            {
                iy = y - 1;
                return true;
            }
            return y2index.TryGetValue(y, out iy);
        }

        /// <summary>
        /// calculates the number of integers required for all fields in the matrix
        /// </summary>
        public Int32 DataSize => CountX * CountY;

        public UInt64 Fingerprint()
        {
            return IMB5ProtocolWorld.Fingerprint(fEventEntryData);
        }
        #endregion

        #region data coding and decoding

        /// <summary>
        /// The leading separator leaves the top-left cell empty, so the X ids line up with data
        /// rows that start with their Y id; for example, index2x = [1, 2, 5] gives "\t1\t2\t5".
        /// </summary>
        public string MatrixHeaderToCSV(char aSeparator = '\t', CultureInfo aCulture = null)
        {
            if (aCulture == null)
                aCulture = CultureInfo.InvariantCulture;
            return $"{aSeparator}{string.Join(aSeparator, index2x.Select(i => i.ToString(aCulture)))}";
        }

        public string FieldHeaderToCSV(string aFieldName)
        {
            return $"{aFieldName}";
        }

        /// <summary>
        /// Row iy occupies CountX consecutive elements; for example, with CountX = 3 and iy = 2 the
        /// slice is Data[6..9], written after the Y id at index2y[2].
        /// </summary>
        public string DataToCSV(TWDField<T> aField, Int32 iy, char aSeparator = '\t', CultureInfo aCulture = null)
        {
            if (aCulture == null)
                aCulture = CultureInfo.InvariantCulture;
            var start = CountX * iy;
            var ended = start + CountX;
            return $"{index2y[iy].ToString(aCulture)}{aSeparator}{string.Join(aSeparator, aField.Data[start..ended].Select(f => f.ToString(aCulture)))}";
        }

        /// <summary>
        /// Empty entries are dropped, which also removes the empty top-left cell; parts that fail
        /// to parse as integers are skipped without notice, and a null culture leaves parsing to
        /// the current culture.
        /// </summary>
        public static List<int> CSVToMatrixHeader(string aLine, char aSeparator = '\t', CultureInfo aCulture = null)
        {
            var result = new List<int>();
            foreach (var part in aLine.Split(aSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part, aCulture, out var val))
                    result.Add(val);
            }
            return result;
        }

        /// <summary>
        /// Result codes: 1 for a stored data row, 0 for a field-name line, -1 for an empty line, -2
        /// when there is no current field or a value fails to parse, and -3 for an unknown row id.
        /// </summary>
        public static int CSVToData(string aLine, ODMatrix4<T> aMatrix, Func<double, T> aValueConversion, ref TWDField<T> aCurrentField,
            char aSeparator = '\t', CultureInfo aCulture = null)
        {
            int result = 1;

            var lParts = aLine.Split(aSeparator, StringSplitOptions.RemoveEmptyEntries);
            if (lParts.Length <= 0)
                result = -1;
            else if (lParts.Length == 1)
            {
                // A line with one entry is read as a field name; it is registered without adding,
                // so a name missing from Schema leaves aCurrentField null and later rows return
                // -2.
                aCurrentField = aMatrix.RegisterField(lParts[0]);
                result = 0;
            }
            else if (aCurrentField == null)
                result = -2; // no current field to store values in
            else if (int.TryParse(lParts[0], aCulture, out var val))
                if (aMatrix.FindIndexY(val, out var found))
                {
                    // Example: with CountX = 3, row id 7 at Y position 2, and the line
                    // "7\t1.5\t2.5", start = 6 and end = 8, so Data[6] = 1.5 and Data[7] = 2.5.
                    var start = found * aMatrix.CountX;
                    var end = start + lParts.Length - 1;
                    // A line with more values than fit is cut at the end of the array rather than
                    // overflowing it; values beyond CountX spill into the following row.
                    if (end > aCurrentField.Data.Length)
                        end = aCurrentField.Data.Length;
                    for (var i = start; i < end; i++)
                    {
                        // Values are parsed with aCulture, as is the row id.
                        if (double.TryParse(lParts[i - start + 1], NumberStyles.Float | NumberStyles.AllowThousands, aCulture, out var dbl))
                            aCurrentField.Data[i] = aValueConversion(dbl);
                        else
                            result = -2; // could not read value
                                         // NOTE: we will try to process as much as possible!
                    }
                }
                else
                    result = -3; // value not found in matrix
            return result;
        }

        public void MatrixToCSVStream(Stream aStream, char aSeparator = '\t', CultureInfo aCulture = null, Action<double> aOnProgress = null)
        {
            // Only the header is written here; each later line is encoded and written separately,
            // and every line ends with "\n".
            aStream.Write(System.Text.Encoding.UTF8.GetBytes(MatrixHeaderToCSV(aSeparator, aCulture) + "\n"));
            Int32 step = 0;
            // Fields with no live value, or whose key has no schema name, are skipped, but step
            // still counts them.
            foreach (var field in Fields)
            {
                foreach (var schW in Schema)
                {
                    if (schW.Value.key == field.Key && field.Value != null)
                    {
                        aStream.Write(System.Text.Encoding.UTF8.GetBytes(FieldHeaderToCSV(schW.Value.name) + "\n"));
                        for (var j = 0; j < CountY; j++)
                        {
                            aStream.Write(System.Text.Encoding.UTF8.GetBytes(DataToCSV(field.Value, j, aSeparator, aCulture) + "\n"));
                            // Progress counts rows over all fields; for example, with 2 fields and
                            // CountY = 10, row j = 4 of the second field gives (5 + 10) / 20 =
                            // 0.75.
                            aOnProgress?.Invoke((j + 1 + step * CountY) / (double)(CountY * Fields.Count));
                        }
                        break; // schW
                    }
                }
                step++;
            }
        }

        public static void MatrixToBinIndexStream(List<int> aIndex, Stream aStream)
        {
            // Writes the ids as raw 4-byte integers in the machine's native byte order, with no
            // length prefix.
            ReadOnlySpan<int> data = new ReadOnlySpan<int>(aIndex.ToArray());
            aStream.Write(MemoryMarshal.Cast<int, byte>(data).ToArray());
        }

        public static void MatrixToBinFieldStream(T[] aFieldData, Stream aStream)
        {
            // Writes the raw bytes of the field array, Marshal-sized T per element, with no
            // header.
            ReadOnlySpan<T> data = new ReadOnlySpan<T>(aFieldData);
            aStream.Write(MemoryMarshal.Cast<T, byte>(data).ToArray());
        }
        #endregion

        /// <summary>
        /// Converts an existing src matrix to the destination and saves it.
        /// If the destination does not exists, it will be created.
        /// If the destination exists, no new keys will be created.
        /// </summary>
        /// <param name="aConvertValue"></param>
        /// <param name="aSrcBin"></param>
        /// <param name="aSrcBaseCollectionName"></param>
        /// <param name="aSrcDimension"></param>
        /// <param name="aDstBin"></param>
        /// <param name="aDstBaseMatrixName"></param>
        /// <param name="aDstDimension"></param>
        /// <returns></returns>
        public static bool ConvertMatrix(Func<double, T> aConvertValue, TWDBin aSrcBin, string aSrcBaseCollectionName, int aSrcDimension, TWDBin aDstBin, string aDstBaseMatrixName = DEFAULT_MATRIX_NAME, int aDstDimension = -2,
            int aTimeout = 0, CancellationTokenSource aCancellationTokenSource = null)
        {
            // A destination dimension of -2 means it is derived from the source: it is parsed back
            // from the source matrix name when the source dimension is negative, and copied
            // otherwise.
            var lMatrixName = IMB5ProtocolWorld.MatrixFromBaseAndDimension(aSrcBaseCollectionName, aSrcDimension);
            if (aDstDimension == -2)
            {
                if (aSrcDimension < 0)
                {
                    IMB5ProtocolWorld.BaseAndDimensionFromMatrix(lMatrixName, out var lDummy, out aDstDimension);
                }
                else
                {
                    aDstDimension = aSrcDimension;
                }
            }
            // construct target matrix name from base matrix name and destination dimension
            var lMatrixTargetName = IMB5ProtocolWorld.MatrixFromBaseAndDimension(aDstBaseMatrixName, aDstDimension);
            return ConvertMatrix(aConvertValue, aSrcBin, lMatrixName, aDstBin, lMatrixTargetName, aTimeout, aCancellationTokenSource);
        }

        /// <summary>
        /// Converts an existing src matrix to the destination and saves it.
        /// If the destination does not exists, it will be created.
        /// If the destination exists, no new keys will be created.
        /// </summary>
        /// <param name="aConvertValue"></param>
        /// <param name="aSrcBin"></param>
        /// <param name="aSrcCollectionName"></param>
        /// <param name="aDstBin"></param>
        /// <param name="aDstMatrixName"></param>
        /// <returns>false, if cancelled</returns>
        public static bool ConvertMatrix(Func<double, T> aConvertValue, TWDBin aSrcBin, string aSrcCollectionName, TWDBin aDstBin, string aDstMatrixName,
            int aTimeout = 0, CancellationTokenSource aCancellationTokenSource = null)
        {
            // Works in two passes over the same source buffers: the first collects the row and
            // column ids, which build the destination indexes; the second decodes the values,
            // registers destination fields lazily and stores the converted values.
            var lTimer = new TimeThis("matrix conversion", LogMe: true);
            Log.WriteLn($"converting matrix {aSrcBin.Name}.{aSrcCollectionName} -> {aDstBin.Name}.{aDstMatrixName}");
            if (!IMB5ProtocolWorld.BaseAndDimensionFromMatrix(aDstMatrixName, out var aDstBaseName, out var aDstDimension))
            {
                aDstBaseName = aDstMatrixName;
                aDstDimension = -1;
            }
            TWDBin dBin = aDstBin;
            // The destination is truncated when it is constructed, so its indexes are rebuilt only
            // from the ids found in the source.
            ODMatrix4<T> dMatrix = new ODMatrix4<T>(dBin.EventEntry, aDstBaseName, aDstDimension, aTruncate: true); // create from scratch...
            Log.WriteLn($"create dst matrix");
            var srcSchema = new Dictionary<string, TWDSchemaEntry>();
            IMB5ProtocolWorld.SchemaRead(aSrcBin.Connection, aSrcCollectionName, srcSchema);
            // If opening the source collection fails, nothing is copied, and the destination is
            // unlinked before returning false.
            aSrcBin.EventEntry.Request(IMB5ProtocolWorld.Open(aSrcCollectionName), out var dRes);
            if (dRes == 0)
            {
                Log.WriteLn($"read src matrix");
                // determine min/max of both src indexes
                var srcData = aSrcBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection(aSrcBin.Domain + "." + aSrcBin.Name, aSrcCollectionName), true, true).Request(
                    IMB5ProtocolWorld.Inquire(), out var xRes, aTimeout, aCancellationTokenSource);
                bool signalIndex = false;
                int ii = -1, jj = -1, saved_ii = -1, saved_jj = -1;
                // The first id part becomes a Y (row) id and the second an X (column) id; saved_ii
                // and saved_jj only skip repeated ids in a row, since the sorted sets remove
                // duplicates anyway.
                var cntOfObjectID0 = new SortedSet<int>();
                var cntOfObjectID1 = new SortedSet<int>();
                Int32 cii = 0;
                // read indeces from src
                foreach (var aBuffer in srcData.Buffers)
                {
                    var buffer = new TByteBuffer(aBuffer);
                    var _buffer0 = buffer.Offset;
                    while (buffer.Remaining > 0)
                    {
                        var aKey = buffer.BB_read_uint32();
                        if (aKey == IMB5ProtocolEntities.ID) // ObjectID
                        {
                            ODValue3.FromID(buffer.BB_read_guid(), ref ii, ref jj);
                            if (saved_ii != ii)
                                cntOfObjectID0.Add(ii);
                            saved_ii = ii;
                            if (saved_jj != jj)
                                cntOfObjectID1.Add(jj);
                            saved_jj = jj;
                        }
                        else
                        {
                            buffer.BB_read_skip(aKey);
                        }
                        // count ++
                        cii++;
                        if (cii % 100_000 == 0)
                        {
                            Log.Progress($"{cii / 100_000}");
                        }
                        // break if CANCELLED
                        if (aCancellationTokenSource?.IsCancellationRequested == true)
                            break;
                    }
                    buffer.Offset = _buffer0;
                }
                Log.WriteLn($"count {cii / 100_000}");

                // When the two id sets differ in size, a set whose gaps are fewer than a tenth of
                // its range is filled in, and then both sets are merged so rows and columns share
                // one id list; for example, ids 1..20 without 5 have range 20 and count 19, and 1
                // < 2, so 5 is added.
                if (cntOfObjectID0.Count != cntOfObjectID1.Count)
                {
                    var c0Range = cntOfObjectID0.Max() - cntOfObjectID0.Min() + 1;
                    var c1Range = cntOfObjectID1.Max() - cntOfObjectID1.Min() + 1;
                    // Integer division applies here: for a range below 10 the tenth is 0, so no
                    // gaps are filled.
                    if (c0Range > cntOfObjectID0.Count && (c0Range - cntOfObjectID0.Count < (c0Range / 10)))
                        for (int i = cntOfObjectID0.Min(); i <= cntOfObjectID0.Max(); i++)
                            cntOfObjectID0.Add(i);
                    if (c1Range > cntOfObjectID1.Count && (c1Range - cntOfObjectID1.Count < (c1Range / 10)))
                        for (int i = cntOfObjectID1.Min(); i <= cntOfObjectID1.Max(); i++)
                            cntOfObjectID1.Add(i);
                    foreach (var item in cntOfObjectID0)
                        cntOfObjectID1.Add(item);
                    foreach (var item in cntOfObjectID1)
                        cntOfObjectID0.Add(item);
                }

                // The ids are added in ascending order, so positions follow the id order, and the
                // index is signalled once only if something new was added.
                foreach (var item in cntOfObjectID0)
                {
                    if (dMatrix.CheckAddToIndexY(item))
                    {
                        signalIndex = true;
                    }
                }
                foreach (var item in cntOfObjectID1)
                {
                    if (dMatrix.CheckAddToIndexX(item))
                    {
                        signalIndex = true;
                    }
                }
                if (signalIndex)
                {
                    dMatrix.SignalIndex();
                    Log.WriteLn($"updated dst matrix index");
                }
                else
                    Log.WriteLn($"no need to update dst matrix index");

                // read field data via src matrix index
                // convert and populate dst matrix indexes
                TWDField<T> dField = null;
                saved_ii = -1;
                int ix = -1;
                saved_jj = -1;
                int iy = -1;
                var fields = new Dictionary<UInt32, TWDField<T>>();
                cii = 0;
                foreach (var aBuffer in srcData.Buffers)
                {
                    var buffer = new TByteBuffer(aBuffer);
                    // ii and jj are reset for each buffer, but saved_ii and saved_jj are not, so
                    // the cached positions carry over when the next buffer starts with the same
                    // ids.
                    ii = -1;
                    jj = -1;
                    while (buffer.Remaining > 0)
                    {
                        var aKey = buffer.BB_read_uint32();
                        // This key carries a uint64 that is only logged.
                        if (aKey == ((6 << 3) | 0))
                        {
                            var btWorld = buffer.BB_read_uint64();
                            Log.WriteLn($"found object count {btWorld}", LogLevel.llNormal, 1);
                        }
                        else if (aKey == IMB5ProtocolEntities.ID)
                        {
                            ODValue3.FromID(buffer.BB_read_guid(), ref ii, ref jj);
                            if (saved_ii != ii)
                            {
                                // ix receives the Y (row) position and iy the X (column) position;
                                // they are combined below as iy + ix * CountX.
                                dMatrix.FindIndexY(ii, out ix);
                                saved_ii = ii;
                            }
                            if (saved_jj != jj)
                            {
                                dMatrix.FindIndexX(jj, out iy);
                                saved_jj = jj;
                            }
                        }
                        else
                        {
                            // Only keys with wire type 1 (double) are read as doubles and converted.
                            // Every other wire type is skipped, so non-double source fields never
                            // reach the destination.
                            if ((aKey & 7) == 1)
                            {
                                var dblValue = buffer.BB_read_double();
                                // Each source key is resolved once: the source schema supplies the
                                // field name, and the destination field is registered under that
                                // name with the source tag as preferred tag. Keys not found in the
                                // source schema are not cached and are searched again for each
                                // value.
                                if (!fields.TryGetValue(aKey, out dField))
                                {
                                    dField = null;
                                    foreach (var item in srcSchema)
                                    {
                                        if (item.Value.key == aKey)
                                        {
                                            dField = dMatrix.RegisterField(item.Key, true, true, "", TByteBuffer.KeyToTag(aKey));
                                            // A null result is cached as well, so a field that
                                            // could not be created is not tried again, and its
                                            // values are dropped.
                                            fields[aKey] = dField;
                                            if (dField != null)
                                            {
                                                if (dField.Key != aKey) Log.WriteLn($"{item.Key}: key does not match preferred key: {dField.Key} != {aKey}", LogLevel.llWarning, 3);
                                            }
                                            else
                                                Log.WriteLn($"{item.Key}: could not create destination field ({aKey})", LogLevel.llError, 3);
                                            break; // src schema
                                        }
                                    }
                                }
                                if (dField != null)
                                {
                                    // Row-major position; for example, with CountX = 4, Y position
                                    // 2 and X position 3, index = 3 + 2 * 4 = 11.
                                    var index = iy + ix * dMatrix.CountX;
                                    // Stores through the _nl variant, which holds no lock; the
                                    // values reach the store only when SignalAllData is called
                                    // below.
                                    dField.SetValueOnIndex_nl(index, aConvertValue(dblValue));
                                }
                            }
                            else
                            {
                                buffer.BB_read_skip(aKey);
                            }
                        }
                        cii++;
                        if (cii % 100_000 == 0)
                        {
                            Log.Progress($"{cii / 100_000}");
                        }
                        if (aCancellationTokenSource?.IsCancellationRequested == true)
                            break;
                    }
                }
                // A cancelled conversion unlinks the destination without signalling any field
                // data, so only the truncate and index signals sent so far have reached the store.
                if (aCancellationTokenSource?.IsCancellationRequested == true)
                {
                    Log.WriteLn($"operation was cancelled");
                    dMatrix.UnLink();
                    return false;
                }
                Log.WriteLn($"processed field data ({dMatrix.Fields.Count}/{dMatrix.CountX}/{dMatrix.CountY})");
                // export field data list for each field
                foreach (var item in dMatrix.Fields)
                {
                    if (item.Value != null)
                    {
                        Log.WriteLn($"signalling field data for {item.Key} ({item.Value.Data.Length * Marshal.SizeOf<T>()})", LogLevel.llNormal, 1);
                        item.Value.SignalAllData();
                    }
                    else
                        Log.WriteLn($"skipping field data for {item.Key}", LogLevel.llRemark, 1);
                }
                Log.WriteLn($"signalled field data ({dMatrix.Fields.Count}/{dMatrix.CountX}/{dMatrix.CountY})");
                // The destination matrix is only unloaded through the bin here. dMatrix's own
                // event subscriptions are released with UnLink.
                aDstBin.UnloadMatrix(dMatrix.Name, dMatrix.Dimension);
                dMatrix.UnLink();
                Log.WriteLn($"unloaded dst matrix");
                lTimer.Done();
                return true;
            }
            dMatrix.UnLink();
            lTimer.Done();
            return false;
        }

    }
}
