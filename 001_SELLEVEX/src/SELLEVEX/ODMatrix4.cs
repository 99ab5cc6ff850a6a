/*
 * Keeps a local copy of a two-dimensional matrix of numeric fields held in a bin on an IMB5
 * connection, and keeps it in step with other clients through one schema event entry and one data
 * event entry. Each constructor subscribes to the schema entry, reads the schema, opens the
 * matrix, subscribes to the data entry and then inquires the current content. That content passes
 * through the same HandleDataEvent handler as live updates. Index vectors, field announcements,
 * truncation and removals all change the shared index lists and the Fields map under a lock on
 * Fields, and each field holds CountX * CountY values with x varying fastest. CSV and raw binary
 * helpers write that layout out or read rows back in, and the static ConvertMatrix fills a
 * destination matrix from a source collection in two passes over its records.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static SELLEVEX.IMB5ProtocolWorld;

namespace SELLEVEX
{
    // odmatrix is bin-matrix compatible (=has same nr of values, nr-x-coors, nr-y coords)

    public class ODMatrix4<T> where T : struct, IConvertible
    {
        /// <summary>
        /// Base name that the first ConvertMatrix overload uses for the destination when the caller
        /// gives none.
        /// </summary>
        public const string DEFAULT_MATRIX_NAME = "TRAF_ODMATRIX";

        // definition
        public readonly string Name;
        /// <summary>
        /// Dimension is kept apart from Name; MatrixName recombines the two into the full matrix
        /// name used for events and for opening.
        /// </summary>
        public readonly int Dimension;


        /// <summary>
        /// Returns 1 as soon as any schema entry key has 1 in its low three bits, otherwise 5, so
        /// an empty schema yields 5; the constructor's error text calls 5 single and 1 double.
        /// </summary>
        public static uint GetMatrixType(Dictionary<string, TWDSchemaEntry> aSchema)
        {
            // Only the first matching entry matters; the remaining entries are not inspected once
            // one matches.
            foreach (var schemaEntry in aSchema)
                if ((schemaEntry.Value.key & 7u) == 1u)
                    return 1u;
            return 5u;
        }

        // schema
        public readonly Dictionary<string, TWDSchemaEntry> Schema = [];

        // index
        public readonly List<int> index2x = [];
        /// <summary>
        /// Reverse of index2x: for every position i, x2index[index2x[i]] == i, which
        /// HandleDataEvent and CheckAddToIndexX both maintain.
        /// </summary>
        public readonly Dictionary<int, int> x2index = [];
        /// <summary>
        /// Ordered list of y coordinate values; a value's position is its row number in every
        /// field's data.
        /// </summary>
        public readonly List<int> index2y = [];
        /// <summary>
        /// Reverse of index2y, kept in step the same way as x2index.
        /// </summary>
        public readonly Dictionary<int, int> y2index = [];

        // data
        public readonly Dictionary<uint, TWDField<T>?> Fields = [];
        /// <summary>
        /// Value with which AddFieldOnKey creates every new field.
        /// </summary>
        public readonly T fInitialValue;


        /// <summary>
        /// Raised from inside the lock on Fields when the length of an index vector changes or the
        /// matrix is truncated, after fields have been rearranged and the index rebuilt.
        /// </summary>
        public Action<ODMatrix4<T>>? OnStrideChanged;
        /// <summary>
        /// Raised from inside the lock on Fields when a remote removal (key 104) drops a key that
        /// was present locally.
        /// </summary>
        public Action<ODMatrix4<T>, uint, TWDField<T>>? OnFieldRemoved;
        /// <summary>
        /// Set by the constructors and cleared by UnLink; methods that dereference it with ! must
        /// run before UnLink.
        /// </summary>
        private TEventEntry? fEventEntrySchema = null;
        /// <summary>
        /// Data event entry shared by all fields; AddFieldOnKey, Truncate, RemoveField, the Signal
        /// methods and RequestField all dereference it, so they fail after UnLink.
        /// </summary>
        private TEventEntry? fEventEntryData = null;
        /// <summary>
        /// The schema handler is kept in a field so that UnLink can remove exactly the same
        /// delegate instance it added.
        /// </summary>
        private readonly Action<TEventEntry, TByteBuffer> fEventEntrySchemaLambda;


        #region Constructors

        /// <summary>
        /// Opens a matrix on a bin object. With aDimension left at int.MinValue the dimension is
        /// decoded from aName, and a name that cannot be decoded throws. The stored field types
        /// must match T (float needs type 5, anything else needs type 1), or it logs and throws.
        /// </summary>
        public ODMatrix4(TWDBin aBin, T aInitialValue, string aName, int aDimension = int.MinValue, bool aTruncate = false)
        {
            if (aDimension == int.MinValue)
            {
                // On success Name loses its dimension part, but the schema and open calls below
                // still use the undecoded aName.
                if (BaseAndDimensionFromMatrix(aName, out string name_without_dimension, out int dimension))
                {
                    Name = name_without_dimension;
                    Dimension = dimension;
                }
                else
                {
                    Name = aName;
                    Dimension = 1;
                    // Name and Dimension are assigned before the throw because readonly fields
                    // must be set on every constructor path the compiler sees.
                    throw new Exception("matrix name " + aName + " cannot be decoded to base name and dimension");
                }
            }
            else
            {
                Name = aName;
                Dimension = aDimension;
            }

            fInitialValue = aInitialValue;

            // The schema subscription comes first so that schema updates arriving during the read
            // below also reach Schema.
            fEventEntrySchema = aBin.Connection.EventEntry(EventNameSchema("schema", aName), true, true);
            fEventEntrySchemaLambda = (TEventEntry eventEntry, TByteBuffer aBuffer) => SchemaHandleUpdate(aBuffer, Schema);
            fEventEntrySchema.Subscribe().OnEvent += fEventEntrySchemaLambda;
            // The type check below depends on Schema being filled here; if the read fails Schema
            // stays empty and GetMatrixType returns 5.
            ReadSchema();
            var matrixtype = GetMatrixType(Schema);
            // True exactly when T is float and the type is 1, or T is not float and the type is 5.
            if ((typeof(T) == typeof(float)) ^ (matrixtype == 5u))
            {
                string exmsg = "matrix fields for " + aName + " are of type " + (matrixtype == 5u ? "single" : "double") + " but matrix itself is NOT";
                Log.WriteLn(exmsg, LogLevel.llError);
                throw new Exception(exmsg);
            }
            // The matrix is opened before the data entry is created and read; the result of the
            // open call is not checked.
            OpenMatrix(aBin.EventEntry);
            // The data event name is made from the bin's domain and name plus the full matrix
            // name.
            fEventEntryData = aBin.Connection.EventEntry(EventNameMatrix(aBin.Domain + "." + aBin.Name, MatrixName()), true, true);
            fEventEntryData.Subscribe().OnEvent += HandleDataEvent;
            // Truncate needs fEventEntryData, so it can only run after the assignment above; it is
            // signalled before the initial read.
            if (aTruncate)
                Truncate();
            // The initial read feeds the index vectors and field announcements into the same
            // handler that processes live events.
            ReadData();
        }

        /// <summary>
        /// Opens a matrix given the bin's event entry. A non-negative aDimension is used as given;
        /// otherwise it is decoded from aName, and an undecodable name is kept whole with the
        /// negative dimension instead of throwing. It does not check field types, and it also
        /// accepts data delivered as streams.
        /// </summary>
        public ODMatrix4(TEventEntry aBinEventEntry, string aName, int aDimension = -1, bool aTruncate = false)
        {
            if (aDimension >= 0)
            {
                Name = aName;
                Dimension = aDimension;
            }
            else
            {
                // Decoding strips the dimension from Name, while the schema event below still uses
                // the full aName.
                if (BaseAndDimensionFromMatrix(aName, out string name_without_dimension, out int dimension))
                {
                    Name = name_without_dimension;
                    Dimension = dimension;
                }
                else
                {
                    Name = aName;
                    Dimension = aDimension;
                }
            }

            // Subscribe to the schema before reading it so that later updates also land in Schema.
            fEventEntrySchema = aBinEventEntry.Connection.EventEntry(EventNameSchema("schema", aName), true, true); ;
            fEventEntrySchemaLambda = (TEventEntry eventEntry, TByteBuffer aBuffer) => SchemaHandleUpdate(aBuffer, Schema);
            fEventEntrySchema.Subscribe().OnEvent += fEventEntrySchemaLambda;
            ReadSchema();
            OpenMatrix(aBinEventEntry);
            // The data event name comes from the bin entry's own event name and the full matrix
            // name.
            fEventEntryData = aBinEventEntry.Connection.EventEntry(EventNameMatrix(aBinEventEntry.EventName, MatrixName()), false, true);
            // Streamed data is collected in a MemoryStream and handed to HandleDataEvent only when
            // the stream ends.
            fEventEntryData.OnStreamCreate += HandleDataStreamCreate;
            fEventEntryData.OnStreamEnd += HandleDataStreamEnd;
            fEventEntryData.Subscribe().OnEvent += HandleDataEvent;
            // As in the other constructor, truncation is signalled before the initial read.
            if (aTruncate)
                Truncate();
            ReadData();
        }

        /// <summary>
        /// Releases subscriptions when the object is collected; UnLink tolerates a second call
        /// because it nulls the entries it releases.
        /// </summary>
        ~ODMatrix4()
        {
            UnLink();
        }

        /// <summary>
        /// Unlinks every materialised field, then unsubscribes from both event entries. Afterwards
        /// any method that uses the data entry throws, so this must be the last call on the
        /// instance.
        /// </summary>
        public void UnLink()
        {
            // Fields entries that are only announced keys hold null and are skipped by the ?.
            // call.
            if (Fields is not null)
                foreach (var keyvalue in Fields)
                    keyvalue.Value?.UnLink();
            if (fEventEntrySchema is not null)
            {
                // The stored lambda is needed here because a new lambda instance would not match
                // the subscribed delegate.
                fEventEntrySchema.UnSubscribe().OnEvent -= fEventEntrySchemaLambda;
                fEventEntrySchema = null;
            }
            // Both stream handlers are removed as well; the first constructor never added them,
            // and removing an absent handler has no effect.
            if (fEventEntryData is not null)
            {
                fEventEntryData.UnSubscribe().OnEvent -= HandleDataEvent;
                fEventEntryData.OnStreamCreate -= HandleDataStreamCreate;
                fEventEntryData.OnStreamEnd -= HandleDataStreamEnd;
                fEventEntryData = null;
            }
        }

        #endregion


        #region self-informational methods

        /// <summary>
        /// Recombines Name and Dimension into the full name used when opening the matrix and naming
        /// its data event.
        /// </summary>
        public string MatrixName()
        {
            return MatrixFromBaseAndDimension(Name, Dimension);
        }

        /// <summary>
        /// Returns the local field for a schema name, creating it when needed. A name known to the
        /// schema but without a materialised field is requested from the server and then created.
        /// An unknown name is added to the schema only when aAddWhenNotExists is set, and otherwise
        /// null is returned.
        /// </summary>
        public TWDField<T>? RegisterField(string aFieldName, bool aAddWhenNotExists = false, bool aInquireData = true, string aWorldOptions = "", uint aPreferredTag = 0, int aTimeout = 0, CancellationTokenSource? aCancellationToken = null)
        {
            if (Schema.TryGetValue(aFieldName, out TWDSchemaEntry? value))
            {
                // A key can be present with a null value when it was announced through a key-266
                // event but not yet materialised here.
                if (Fields.TryGetValue(value.key, out TWDField<T>? Field))
                {
                    if (Field is not null)
                        return Field;
                    // The result of the request is not checked; the field is created locally
                    // whatever the outcome.
                    RequestField(value.key, aTimeout, aCancellationToken);
                    return AddFieldOnKey(value.key, aInquireData);
                }
                else
                {
                    RequestField(value.key, aTimeout, aCancellationToken);
                    return AddFieldOnKey(value.key, aInquireData);
                }
            }
            else
            {
                // Unknown names are only registered in the schema when the caller asks for it.
                if (aAddWhenNotExists)
                {
                    // Derives the world type and wire type from T so that the new schema entry
                    // matches this matrix's value type.
                    var type = TypeToWorldTypeAndWireType<T>(out uint wireType);
                    // Obtains a key for the name from the schema event entry, passing
                    // aPreferredTag through; the key may differ from the preferred one, which
                    // ConvertMatrix logs.
                    uint newfield_key = SchemaReadKeyOnName(fEventEntrySchema, aFieldName, wireType, type, aWorldOptions, aPreferredTag);
                    Log.WriteLn("requesting new field " + aFieldName + " (" + newfield_key + ") on matrix " + Name + ", NOT in schema");
                    RequestField(newfield_key, aTimeout, aCancellationToken);
                    return AddFieldOnKey(newfield_key, aInquireData);
                }
                // Name not in the schema and adding not requested.
                return null;
            }
        }

        /// <summary>
        /// Key-based variant of RegisterField. An existing or announced key is returned or
        /// materialised. An absent key is created only when aAddWhenNotExists is set and the key
        /// appears in the schema; every other case logs a warning and returns null.
        /// </summary>
        public TWDField<T>? RegisterField(uint aFieldKey, bool aAddWhenNotExists = false, bool aInquireData = true, int aTimeout = 0, CancellationTokenSource? aCancellationToken = null)
        {
            if (Fields.TryGetValue(aFieldKey, out TWDField<T>? Field))
            {
                if (Field is not null)
                    return Field;
                RequestField(aFieldKey, aTimeout, aCancellationToken);
                return AddFieldOnKey(aFieldKey, aInquireData);
            }
            else
                if (aAddWhenNotExists)
                {
                    // Linear scan over the schema values, because Schema is keyed by name rather
                    // than by key.
                    foreach (var entry in Schema.Values)
                        if (entry.key == aFieldKey)
                        {
                            RequestField(entry.key, aTimeout, aCancellationToken);
                            return AddFieldOnKey(entry.key, aInquireData);
                        }
                    Log.WriteLn("requesting new field on key " + aFieldKey + " on matrix " + Name + ", but key is NOT in schema", LogLevel.llWarning);
                    return null;
                }
                else
                {
                    Log.WriteLn("requesting new field on key " + aFieldKey + " on matrix " + Name + ", but key does NOT already exist", LogLevel.llWarning);
                    return null;
                }
        }

        /// <summary>
        /// Creates a field sized to the current DataSize and stores it, replacing any existing
        /// entry for the key. It should therefore be called only once the index is complete,
        /// because a field's length follows CountX * CountY at creation time.
        /// </summary>
        public TWDField<T> AddFieldOnKey(uint aFieldKey, bool aInquireData = true)
        {
            // The field gets the shared data event entry, so all fields publish and receive on the
            // same event.
            TWDField<T> field = new(fEventEntryData!, aFieldKey, DataSize, fInitialValue, aInquireData);
            // The lock matches the one HandleDataEvent holds, so event handling never sees the map
            // half-updated.
            lock (Fields)
            {
                Fields[aFieldKey] = field;
                return field;
            }
        }

        /// <summary>
        /// Signals key 34 with an empty string; when handled, key 34 clears both indices and
        /// shrinks every field to zero.
        /// </summary>
        public void Truncate()
        {
            fEventEntryData!.SignalEvent(TByteBuffer.BB_key_string(34u, ""));
        }

        /// <summary>
        /// Removes the field locally, then always signals key 104 with its key so that other
        /// clients drop it too. It returns whether the key was present locally.
        /// </summary>
        public bool RemoveField(uint aFieldKey)
        {
            bool res = false;
            lock (Fields)
            {
                res = Fields.Remove(aFieldKey);
            }
            // The signal is sent outside the lock and whether or not the key existed locally.
            fEventEntryData!.SignalEvent(TByteBuffer.BB_key_uint32(104u, aFieldKey));
            return res;
        }

        /// <summary>
        /// Publishes the whole x index under key 274 and the whole y index under key 282 in one
        /// buffer.
        /// </summary>
        public void SignalIndex()
        {
            lock (Fields)
            {
                // The x vector goes first so that a receiver handling 282 already has the new
                // CountX when it computes the y rearrangement.
                fEventEntryData!.SignalEventOrStream(
                    TByteBuffer.BB_join([
                        TByteBuffer.BB_key_vector_data(274, index2x.ToArray()),
                        TByteBuffer.BB_key_vector_data(282, index2y.ToArray())
                    ])
                );
            }
        }

        /// <summary>
        /// Announces field keys under key 266; receivers add null placeholders for keys they do not
        /// yet hold.
        /// </summary>
        public void SignalNewFields(List<uint> aNewFieldKeys)
        {
            fEventEntryData!.SignalEventOrStream(
                TByteBuffer.BB_key_vector_data(266, aNewFieldKeys.ToArray())
            );
        }

        /// <summary>
        /// Asks the data entry for a single field using the same key-266 vector format, and returns
        /// true only when the request result code is 0.
        /// </summary>
        public bool RequestField(uint aFieldKey, int aTimeout = 0, CancellationTokenSource? aCancellationToken = null)
        {
            uint[] keys = [aFieldKey];
            fEventEntryData!.Request(
                TByteBuffer.BB_key_vector_data(266, keys),
                out int r,
                aTimeout,
                aCancellationToken
            );
            return r == 0;
        }

        /// <summary>
        /// Appends x to the index if it is new, giving it the next position; for example, with
        /// index2x = [10, 20], adding 30 maps 30 to 2. Fields are neither resized nor signalled, so
        /// callers add all values before creating fields and then call SignalIndex.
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

        /// <summary>
        /// Same as CheckAddToIndexX for the y index.
        /// </summary>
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


        #region internal implementation methods

        /// <summary>
        /// Inquires the full schema and merges every returned buffer into Schema. A non-zero result
        /// only logs an error and leaves Schema as it was.
        /// </summary>
        private void ReadSchema()
        {
            TByteBuffers bl = fEventEntrySchema!.Request(Inquire(), out int r);
            if (r == 0)
            {
                foreach (var b in bl.Buffers)
                    SchemaHandleUpdate(new TByteBuffer(b), Schema);
            }
            else
                Log.WriteLn("ODMatrix4::readSchema, matrix name " + MatrixName() + ": could not read schema " + r, LogLevel.llError);
        }

        /// <summary>
        /// Sends an open request for the full matrix name on the bin entry and reports whether bit
        /// 4 of the result is set.
        /// </summary>
        private bool OpenMatrix(TEventEntry aBinEventEntry)
        {
            aBinEventEntry.Request(IMB5ProtocolWorld.OpenMatrix(MatrixName()), out int r);
            return (r & 4) != 0;
        }

        /// <summary>
        /// Inquires the current matrix content, asking for "double" when T is double and "single"
        /// for every other T, then replays each returned buffer through HandleDataEvent.
        /// </summary>
        private void ReadData(int aTimeout = 0, CancellationTokenSource? aCancellationToken = null)
        {
            TByteBuffers bl = fEventEntryData!.Request(
                Inquire((typeof(T) == typeof(double)) ? "double" : "single"),
                out int r,
                aTimeout,
                aCancellationToken
            );
            // On failure the index and fields stay as they were, and only an error is logged.
            if (r == 0)
            {
                foreach (var b in bl.Buffers)
                    HandleDataEvent(fEventEntryData, new TByteBuffer(b));
            }
            else
                Log.WriteLn("ODMatrix4::readData, matrix name " + MatrixName() + ": could not read data " + r, LogLevel.llError);
        }

        /// <summary>
        /// Decodes one buffer as a sequence of keyed items until it is exhausted, applying each to
        /// the shared index and fields under the lock on Fields. Keys it does not handle itself are
        /// passed to the event entry, which either processes them as stream keys or skips them.
        /// </summary>
        private void HandleDataEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            // The stream id is carried across items in the same buffer through the ref argument of
            // HandleStreamKeysOrSkip.
            Guid aStreamGUID = Guid.Empty;
            lock (Fields)
            {
                while (aBuffer.Remaining > 0)
                {
                    uint key = aBuffer.BB_read_uint32();
                    switch (key)
                    {
                        case 274:
                            {
                                // A new x index vector. A change in length (the stride) rearranges
                                // every field; the same length with different values only relabels
                                // positions.
                                int[] newXs = aBuffer.BB_read_vector_data<int>();
                                bool HasChangedStride = CountX != newXs.Length;
                                if (HasChangedStride)
                                {
                                    // Arguments are the new CountX, the old CountX and the new
                                    // size computed with the old CountY. For example, with a 3x2
                                    // matrix and 4 new x values the call is Rearrange(4, 3, 8).
                                    int strideFactor = newXs.Length;
                                    foreach (var keyvalue in Fields)
                                        keyvalue.Value?.Rearrange(strideFactor, CountX, strideFactor * CountY);
                                }
                                index2x.Clear();
                                index2x.AddRange(newXs);
                                x2index.Clear();
                                // Rebuilds the reverse map; with duplicate values in the vector
                                // the last position wins.
                                for (int i = 0; i < CountX; i++)
                                    x2index[index2x[i]] = i;
                                if (HasChangedStride && OnStrideChanged is not null)
                                    OnStrideChanged.Invoke(this);
                            }
                            break;

                        case 282:
                            {
                                // A new y index vector. Only the number of rows changes here, so
                                // the stride passed stays CountX times the new row count.
                                int[] newYs = aBuffer.BB_read_vector_data<int>();
                                bool HasChangedStride = CountY != newYs.Length;
                                if (HasChangedStride)
                                {
                                    // With CountX 4, CountY 2 and 3 new y values the call is
                                    // Rearrange(12, 8, 12): the old 8 values are kept and the size
                                    // grows to 12.
                                    int strideFactor = CountX * newYs.Length;
                                    foreach (var keyvalue in Fields)
                                        keyvalue.Value?.Rearrange(strideFactor, DataSize, strideFactor);
                                }
                                index2y.Clear();
                                index2y.AddRange(newYs);
                                y2index.Clear();
                                for (int i = 0; i < CountY; i++)
                                    y2index[index2y[i]] = i;
                                if (HasChangedStride && OnStrideChanged is not null)
                                    OnStrideChanged.Invoke(this);
                            }
                            break;

                        case 266:
                            {
                                // Announced keys get null placeholders; keys already present,
                                // whether materialised or not, are left untouched.
                                uint[] newKeys = aBuffer.BB_read_vector_data<uint>();
                                foreach (uint newKey in newKeys)
                                    if (!Fields.ContainsKey(newKey))
                                        Fields[newKey] = null;
                            }
                            break;

                        case 34:
                            {
                                // The key-34 payload is skipped; its presence alone triggers the
                                // reset.
                                aBuffer.BB_read_skip(key);
                                // old content may be overwritten beyond new end
                                index2x.Clear();
                                // All four index structures are cleared, so CountX, CountY and
                                // DataSize all become 0.
                                x2index.Clear();
                                index2y.Clear();
                                y2index.Clear();
                                // Every materialised field is shrunk to zero length to match the
                                // empty index.
                                foreach (var keyvalue in Fields)
                                    keyvalue.Value?.Rearrange(0, 0, 0);
                                // Raised unconditionally, even when the matrix was already empty.
                                if (OnStrideChanged is not null)
                                    OnStrideChanged.Invoke(this);
                            }
                            break;

                        case 104:
                            uint fieldKeyToRemove = aBuffer.BB_read_uint32();
                            // The callback fires only for keys present locally, and it receives
                            // the value stored there.
                            if (Fields.Remove(fieldKeyToRemove, out TWDField<T>? fieldToRemove))
                                OnFieldRemoved?.Invoke(this, fieldKeyToRemove, fieldToRemove);
                            break;

                        default:
                            // Anything else, such as stream bookkeeping or unknown items, is left
                            // to the event entry so that parsing stays aligned with the buffer.
                            aEventEntry.HandleStreamKeysOrSkip(aBuffer, key, ref aStreamGUID);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Replays a completed, non-cancelled stream as one data buffer; it relies on the stream
        /// being the MemoryStream that HandleDataStreamCreate returned.
        /// </summary>
        private void HandleDataStreamEnd(object? aSender, string aName, Stream stream, bool aCancel)
        {
            if (!aCancel && (aSender is TEventEntry eventEntry))
                HandleDataEvent(eventEntry, new TByteBuffer((stream as MemoryStream)!.ToArray()));
        }

        /// <summary>
        /// Gives each incoming data stream an in-memory buffer that is read back whole when the
        /// stream ends.
        /// </summary>
        private MemoryStream? HandleDataStreamCreate(object? aSender, string aName)
        {
            return new MemoryStream();
        }

        #endregion


        #region property helpers

        /// <summary>
        /// Number of x positions, which is also the row stride inside every field's data.
        /// </summary>
        public int CountX => index2x.Count;

        /// <summary>
        /// Finds the position of coordinate value x. The fast path covers an index that starts as
        /// 1, 2, 3, and so on: for x = 5 with index2x[4] == 5 it returns 4 without a lookup.
        /// Otherwise it uses x2index. On a miss it returns false with ix set to 0.
        /// </summary>
        public bool FindIndexX(int x, out int ix)
        {
            if ((1 <= x) && (x <= index2x.Count) && (index2x[x - 1] == x))
            {
                ix = x - 1;
                return true;
            }
            // TryGetValue sets ix to 0 when the value is not found.
            if (x2index.TryGetValue(x, out ix))
                return true;
            return false;
        }

        /// <summary>
        /// Number of y positions, which is the number of rows in every field's data.
        /// </summary>
        public int CountY => index2y.Count;

        /// <summary>
        /// Same lookup as FindIndexX for y, including the 1-based fast path and iy = 0 on a miss.
        /// </summary>
        public bool FindIndexY(int y, out int iy)
        {
            if ((1 <= y) && (y <= index2y.Count) && (index2y[y - 1] == y))
            {
                iy = y - 1;
                return true;
            }
            if (y2index.TryGetValue(y, out iy))
                return true;
            return false;
        }

        /// <summary>
        /// Number of values each field holds; a value sits at x + y * CountX.
        /// </summary>
        public int DataSize => CountX * CountY;

        /// <summary>
        /// Asks the protocol layer for a fingerprint of the data event entry; it requires the entry
        /// not to have been unlinked.
        /// </summary>
        public ulong Fingerprint()
        {
            return IMB5ProtocolWorld.Fingerprint(fEventEntryData!);
        }

        #endregion


        #region CSV operations

        // read/write CSV implementation is simple and localized due-to specialities of data model of fields in .fma + csv

        public string MatrixHeaderToCSV(char aSeparator = '\t', CultureInfo? aCulture = null)
        {
            if (aCulture is null)
                aCulture = CultureInfo.InvariantCulture;
            // The header starts with the separator to leave an empty top-left cell, then lists the
            // x values; with x values 1, 2 and 5 and a tab separator it is "\t1\t2\t5".
            return aSeparator + string.Join(aSeparator, index2x.Select(i => i.ToString(aCulture)));
        }

        /// <summary>
        /// A field block in the CSV starts with a line holding only the field name.
        /// </summary>
        public string FieldHeaderToCSV(string aFieldName)
        {
            return aFieldName;
        }

        /// <summary>
        /// Builds one CSV row: the y value of row iy followed by that row's CountX values from the
        /// field.
        /// </summary>
        public string DataToCSV(TWDField<T> aField, int iy, char aSeparator = '\t', CultureInfo? aCulture = null)
        {
            if (aCulture is null)
                aCulture = CultureInfo.InvariantCulture;
            // Row iy starts at CountX * iy; with CountX 4 and iy 2 the slice covers positions 8 up
            // to 11.
            int offset = (CountX * iy);
            int end = offset + CountX;
            return index2y[iy].ToString(aCulture) + aSeparator + string.Join(aSeparator, aField.Data[offset..end].Select(f => f.ToString(aCulture)));
        }

        /// <summary>
        /// Parses a header line into x values. Empty cells, including the leading top-left cell,
        /// are dropped, and cells that do not parse as integers are skipped silently. The result is
        /// returned and not applied to any matrix.
        /// </summary>
        public static List<int> CSVToMatrixHeader(string aLine, char aSeparator = '\t', CultureInfo? aCulture = null)
        {
            List<int> index = [];
            foreach (var header_item in aLine.Split(aSeparator, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(header_item, aCulture, out int parsed))
                    index.Add(parsed);
            return index;
        }

        /// <summary>
        /// Parses one CSV line into aMatrix. A line with one cell selects the current field by
        /// name. A longer line writes one row of the current field, with the row chosen by the y
        /// value in its first cell. It returns 0 for a field line, 1 for a row, -1 for an empty
        /// line, -2 when there is no current field or some value failed to parse, and -3 when the y
        /// value is not in the index.
        /// </summary>
        public static int CSVToData(
            string aLine,
            ODMatrix4<T> aMatrix,
            Func<double, T> aValueConversion,
            ref TWDField<T>? aCurrentField,
            char aSeparator = '\t',
            CultureInfo? aCulture = null
        )
        {
            int res = 1;
            // Empty cells are removed, so a row with blank values shifts its later values to the
            // left.
            string[] fields = aLine.Split(aSeparator, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length > 0)
                if (fields.Length == 1)
                {
                    // The field is looked up without adding it, so a name missing from the schema
                    // leaves aCurrentField null and the rows after it return -2.
                    aCurrentField = aMatrix.RegisterField(fields[0], false, true);
                    res = 0;
                }
                else if (aCurrentField is null)
                    res = -2;
                else
                {
                    if (int.TryParse(fields[0], aCulture, out int y))
                        if (aMatrix.FindIndexY(y, out int iy))
                        {
                            // Values are written from the start of row iy; a row with fewer cells
                            // than CountX fills only its first columns.
                            int start_index = iy * aMatrix.CountX;
                            int end_index = start_index + (fields.Length - 1);
                            // The end is clipped to the field length; for example with Data length
                            // 6, start 3 and 4 values the end goes from 7 to 6.
                            if (end_index > aCurrentField!.Data.Length)
                                end_index = aCurrentField!.Data.Length;

                            // A value that fails to parse is skipped and its cell left unchanged,
                            // while the remaining values are still written.
                            for (int i = start_index; i < end_index; i++)
                                if (double.TryParse(fields[i - start_index + 1], aCulture, out double d))
                                    aCurrentField!.Data[i] = aValueConversion(d);
                                else
                                    res = -2;
                        }
                        else
                            res = -3;
                }
            else
                res = -1;
            return res;
        }

        /// <summary>
        /// Writes the whole matrix as UTF-8 CSV with '\n' line ends: the x header, then for each
        /// materialised field found in the schema its name line followed by one line per y.
        /// </summary>
        public void MatrixToCSVStream(Stream aStream, char aSeparator = '\t', CultureInfo? aCulture = null, Action<double>? aOnProgress = null)
        {
            aStream.Write(Encoding.UTF8.GetBytes(MatrixHeaderToCSV(aSeparator, aCulture) + '\n'));
            int processed_field_nr = 0;
            // Fields are written in the order of the Fields map; a key missing from the schema or
            // holding null writes nothing.
            foreach (var fielditem in Fields)
            {
                // The field name is found by a linear search of the schema on the field's key.
                foreach (var schemaitem in Schema)
                    if (schemaitem.Value.key == fielditem.Key && fielditem.Value is not null)
                    {
                        aStream.Write(Encoding.UTF8.GetBytes(FieldHeaderToCSV(schemaitem.Value.name) + '\n'));
                        for (int y = 0; y < CountY; y++)
                        {
                            aStream.Write(Encoding.UTF8.GetBytes(DataToCSV(fielditem.Value!, y, aSeparator, aCulture) + '\n'));
                            // Progress is the share of rows written over all fields; with 2
                            // fields, CountY 10 and y = 4 in the second field it is (5 + 10) / 10
                            // / 2 = 0.75.
                            if (aOnProgress is not null)
                                aOnProgress((double)(y + 1 + processed_field_nr * CountY) / CountY / Fields.Count);
                        }
                        break;
                    }
                // Skipped fields still advance the counter, so progress can stay below 1 at the
                // end.
                processed_field_nr++;
            }
        }

        /// <summary>
        /// Writes the index values as raw 32-bit integers in the host's byte order, 4 bytes per
        /// value and with no header or length.
        /// </summary>
        public static void MatrixToBinIndexStream(List<int> aIndex, Stream aStream)
        {
            ReadOnlySpan<int> span = new(aIndex.ToArray());
            aStream.Write(MemoryMarshal.Cast<int, byte>(span).ToArray());
        }

        /// <summary>
        /// Writes field values as their raw in-memory bytes, Marshal-sized per value, in the same
        /// layout the field holds (x fastest).
        /// </summary>
        public static void MatrixToBinFieldStream(T[] aFieldData, Stream aStream)
        {
            ReadOnlySpan<T> span = new(aFieldData);
            aStream.Write(MemoryMarshal.Cast<T, byte>(span).ToArray());
        }

        #endregion


        #region static operations

        /// <summary>
        /// Builds full source and destination matrix names from base names and dimensions, then
        /// converts through the name-based overload.
        /// </summary>
        public static bool ConvertMatrix(Func<double, T> aConvertValue, TWDBin aSrcBin, string aSrcBaseCollectionName, int aSrcDimension, TWDBin aDstBin, string aDstBaseMatrixName = DEFAULT_MATRIX_NAME, int aDstDimension = -2, int aTimeout = 0, CancellationTokenSource? aCancellationTokenSource = null)
        {
            string src_matrix_name = MatrixFromBaseAndDimension(aSrcBaseCollectionName, aSrcDimension);
            string dst_matrix_name;
            // -2 means the destination dimension was not given. It is then taken from the source
            // dimension, or, if that is negative, decoded from the composed source name.
            if (aDstDimension == -2)
            {
                if (aSrcDimension < 0)
                    BaseAndDimensionFromMatrix(src_matrix_name, out string _, out aDstDimension);
                else
                    aDstDimension = aSrcDimension;
            }
            // With the defaults and source dimension 3, the destination name is built from
            // TRAF_ODMATRIX and 3.
            dst_matrix_name = MatrixFromBaseAndDimension(aDstBaseMatrixName, aDstDimension);

            return ConvertMatrix(
                aConvertValue,
                aSrcBin,
                src_matrix_name,
                aDstBin,
                dst_matrix_name,
                aTimeout,
                aCancellationTokenSource
            );
        }

        /// <summary>
        /// Copies a source collection into a destination matrix. The destination is opened and
        /// truncated and the source is read once. A first pass collects the coordinate sets and
        /// builds the destination index, and a second pass registers fields and writes converted
        /// values. Finally all fields are published, and the matrix is unloaded and unlinked. It
        /// returns false when the destination name cannot be decoded, the source cannot be opened,
        /// or the operation is cancelled.
        /// </summary>
        public static bool ConvertMatrix(Func<double, T> aConvertValue, TWDBin aSrcBin, string aSrcCollectionName, TWDBin aDstBin, string aDstMatrixName, int aTimeout = 0, CancellationTokenSource? aCancellationTokenSource = null)
        {
            var timer = new TimeThis("matrix conversion");
            Log.WriteLn("converting matrix " + aSrcBin.Name + "." + aSrcCollectionName + " -> " + aDstBin.Name + "." + aDstMatrixName, LogLevel.llNormal);
            // The destination name must decode into base and dimension; otherwise nothing is
            // opened and false is returned.
            if (BaseAndDimensionFromMatrix(aDstMatrixName, out string dstmatrixbase, out int dstmatrixdimension))
            {
                // open dest-matrix
                ODMatrix4<T> dstmatrix = new(aDstBin.EventEntry, dstmatrixbase, dstmatrixdimension, true);
                // The destination was opened with truncation, so its index is rebuilt below from
                // the source coordinates.
                Log.WriteLn("create dst matrix");

                // open src-matrix
                Dictionary<string, TWDSchemaEntry> srcschema = [];
                // The source schema maps field names to keys; the second pass uses it to name
                // destination fields.
                SchemaRead(aSrcBin.Connection, aSrcCollectionName, srcschema);
                aSrcBin.EventEntry.Request(Open(aSrcCollectionName), out int openResult);
                // On failure the destination already opened is unlinked so that its subscriptions
                // do not remain.
                if (openResult != 0)
                {
                    dstmatrix.UnLink();
                    timer.Done();
                    return false;
                }
                Log.WriteLn("read src matrix");
                // All source records are fetched once and both passes iterate over the same
                // buffers.
                var srclines = aSrcBin.Connection.EventEntry(EventNameCollection(aSrcBin.Domain + "." + aSrcBin.Name, aSrcCollectionName), true, true).Request(Inquire(), out _, aTimeout, aCancellationTokenSource);

                // analyze src matrix index
                bool dstmatrixindexchanged = false;
                // In this first pass the first coordinate from each id is collected into
                // ysavailable and the second into xsavailable.
                int xvalue = -1;
                int x = -1; // index of current x-value
                int lastxvalue = -1;
                int lastx = -1;
                // Sorted sets remove duplicates and keep coordinates ascending, which fixes the
                // order of the destination index.
                SortedSet<int> ysavailable = [];
                SortedSet<int> xsavailable = [];
                int srclinescount = 0;
                foreach (var buffer in srclines.Buffers)
                {
                    TByteBuffer src_bb = new(buffer);
                    int savedoffset = src_bb.Offset;
                    while (src_bb.Remaining > 0)
                    {
                        // Every key counts toward the progress counter, so progress is logged once
                        // for every 100000 keys, not records.
                        uint key = src_bb.BB_read_uint32();
                        if (key == 0x62)
                        {
                            // FromID splits the record's guid into two integer coordinates through
                            // its ref parameters.
                            ODValue3.FromID(src_bb.BB_read_guid(), ref xvalue, ref x);
                            if (lastxvalue != xvalue)
                            {
                                ysavailable.Add(xvalue);
                                lastxvalue = xvalue; // just a speedup
                            }
                            if (lastx != x)
                            {
                                xsavailable.Add(x);
                                lastx = x; // just a speedup
                            }
                        }
                        else
                            src_bb.BB_read_skip(key);
                        srclinescount++;
                        if (srclinescount % 100000 == 0)
                            Log.Progress((srclinescount / 100000).ToString());
                        // Cancellation stops reading the current buffer; the result is checked
                        // again after the second pass.
                        if (aCancellationTokenSource?.IsCancellationRequested == true)
                            break;
                    }
                    src_bb.Offset = savedoffset;
                }
                Log.WriteLn("count " + (srclinescount / 100000).ToString());

                // complete incomplete matrix headers
                if (ysavailable.Count != xsavailable.Count)
                {
                    // The gap filling below runs only when the two coordinate sets differ in size.
                    int xerange = xsavailable.Max() - xsavailable.Min() + 1;
                    int yerange = ysavailable.Max() - ysavailable.Min() + 1;
                    // Fills gaps when fewer than a tenth of the range is missing: xs 1..100 with 5
                    // missing gives range 100 and 5 < 10, so all of 1..100 are added.
                    if ((xerange > xsavailable.Count) && (xerange - xsavailable.Count < xerange / 10))
                    {
                        for (int i = xsavailable.Min(); i <= xsavailable.Max(); i++)
                            xsavailable.Add(i);
                    }
                    if ((yerange > ysavailable.Count) && (yerange - ysavailable.Count < yerange / 10))
                    {
                        for (int i = ysavailable.Min(); i <= ysavailable.Max(); i++)
                            ysavailable.Add(i);
                    }
                    // Each set then receives the other's values, so both end up equal and the
                    // destination index becomes square.
                    foreach (var ycoord in ysavailable)
                        xsavailable.Add(ycoord);
                    foreach (var xcoord in xsavailable)
                        ysavailable.Add(xcoord);
                }

                // add ids to dst matrix index
                foreach (var yvalue in ysavailable)
                    if (dstmatrix.CheckAddToIndexY(yvalue))
                        dstmatrixindexchanged = true;
                // Y values are added before x values; each returns true only for a value new to
                // the destination index.
                foreach (var xvalue_ in xsavailable)
                    if (dstmatrix.CheckAddToIndexX(xvalue_))
                        dstmatrixindexchanged = true;

                // informa already connected clients on matrix index
                if (dstmatrixindexchanged)
                {
                    // Clients already connected learn the new index in one message before any
                    // field data is sent.
                    dstmatrix.SignalIndex();
                    Log.WriteLn("updated dst matrix index");
                }
                else
                    Log.WriteLn("no need to update dst matrix index");

                // read data
                xvalue = -1;
                // Reset for the second pass, in which y and x hold index positions and xvalue and
                // lastx cache the last coordinates looked up.
                int y = -1;  // index of current y-value
                lastx = -1;
                x = -1;      // index of current x-value

                // optimize memory allocation of fields
                Dictionary<uint, TWDField<T>?> dstfields = [];

                // fill data
                srclinescount = 0;
                // Each buffer is decoded again from the start, with the index now complete.
                foreach (var buffer in srclines.Buffers)
                {
                    TByteBuffer src_bb = new(buffer);
                    int ycoord = -1;
                    int xcoord = -1;
                    while (src_bb.Remaining > 0)
                    {
                        uint key = src_bb.BB_read_uint32();
                        // An object count item is only logged.
                        if (key == 0x30)
                        {
                            ulong objectcount = src_bb.BB_read_uint64();
                            Log.WriteLn($"found object count {objectcount}", LogLevel.llNormal, 1);
                        }
                        else if (key == 0x62)
                        {
                            // Here the first coordinate is looked up in the y index and the second
                            // in the x index, matching the first pass; the cache skips lookups
                            // while a coordinate repeats.
                            ODValue3.FromID(src_bb.BB_read_guid(), ref ycoord, ref xcoord);
                            if (xvalue != ycoord)
                            {
                                dstmatrix.FindIndexY(ycoord, out y);
                                xvalue = ycoord; // just a speedup
                            }
                            if (lastx != xcoord)
                            {
                                dstmatrix.FindIndexX(xcoord, out x);
                                lastx = xcoord; // just a speedup
                            }
                        }
                        else
                            if ((key & 7u) == 1u)
                            {
                                // Keys whose low three bits are 1 carry a double value, which is
                                // converted to T before it is stored.
                                double dvalue = src_bb.BB_read_double();
                                // Each source key is resolved once; the result, even null, is
                                // cached in dstfields so the schema is not searched again.
                                if (!dstfields.TryGetValue(key, out TWDField<T>? dstfield))
                                {
                                    dstfield = null;
                                    foreach (var schemaitem in srcschema)
                                        if (schemaitem.Value.key == key)
                                        {
                                            // The destination field is registered by the source
                                            // name, with adding allowed and the source key's tag
                                            // as the preferred tag, so it is created at the
                                            // now-complete DataSize.
                                            dstfield = dstmatrix.RegisterField(schemaitem.Key, true, true, "", TByteBuffer.KeyToTag(key));
                                            // A null result is cached too, so values for a key
                                            // that could not be created are dropped without
                                            // retrying.
                                            dstfields[key] = dstfield;
                                            if (dstfield is not null)
                                            {
                                                // The schema may assign a different key than the
                                                // preferred one; this is only logged, and values
                                                // still go to the returned field.
                                                if (dstfield.Key != key)
                                                    Log.WriteLn(schemaitem.Key + ": key does not match preferred key: " + dstfield.Key + " != " + key, LogLevel.llWarning, 3);
                                            }
                                            else
                                                Log.WriteLn(schemaitem.Key + ": could not create destination field (" + key + ")", LogLevel.llError, 3);
                                            break;
                                        }
                                }
                                if (dstfield is not null)
                                {
                                    // Row-major position: x column plus y row times CountX, for
                                    // example x 2, y 3 and CountX 10 give 32.
                                    int index = x + y * dstmatrix.CountX;
                                    // Values are set locally only; they are published in one step
                                    // per field after the pass.
                                    dstfield.SetValueOnIndex_nl(index, aConvertValue(dvalue));
                                }
                            }
                            else
                                src_bb.BB_read_skip(key);

                        srclinescount++;
                        if (srclinescount % 100000 == 0)
                            Log.Progress((srclinescount / 100000).ToString());
                        if (aCancellationTokenSource?.IsCancellationRequested == true)
                            break;
                    }
                }

                // A cancelled conversion unlinks the destination without publishing or unloading
                // it.
                if (aCancellationTokenSource?.IsCancellationRequested == true)
                {
                    Log.WriteLn("operation was cancelled");
                    dstmatrix.UnLink();
                    return false;
                }

                Log.WriteLn($"processed field data ({dstmatrix.Fields.Count}/{dstmatrix.CountX}/{dstmatrix.CountY})");
                // Only materialised fields are published; null entries are announced keys that
                // this conversion did not create.
                foreach (var item in dstmatrix.Fields)
                    if (item.Value is not null)
                    {
                        Log.WriteLn("signalling field data for " + item.Key + $" ({item.Value.Data.Length * Marshal.SizeOf<T>()})", LogLevel.llNormal, 1);
                        // Sends the field's complete data to other clients on the data event
                        // entry.
                        item.Value.SignalAllData();
                    }
                    else
                        Log.WriteLn("skipping field data for " + item.Key, LogLevel.llRemark, 1);
                Log.WriteLn($"signalled field data ({dstmatrix.Fields.Count}/{dstmatrix.CountX}/{dstmatrix.CountY})");

                // close dst matrix
                aDstBin.UnloadMatrix(dstmatrix.Name, dstmatrix.Dimension);
                // The bin is told to unload the matrix before the local subscriptions are
                // released.
                dstmatrix.UnLink();
                Log.WriteLn("unloaded dst matrix");

                // Reached only after every field has been signalled and the matrix unloaded.
                timer.Done();
                return true;
            }
            // Reached when the destination name could not be split into base name and dimension.
            timer.Done();
            return false;
        }

        #endregion
    }
}
