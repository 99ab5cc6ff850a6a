/*
 * Keeps a matrix of typed value fields indexed by integer x and y identifiers, kept in step with
 * two event entries: one carrying the schema that maps field names to keys, and one carrying
 * matrix data. The constructors first resolve name and dimension. They then subscribe to schema
 * updates, read the schema, open the matrix on the bin, subscribe to data, optionally truncate,
 * and read the current data. Every incoming data buffer, live or inquired, passes through
 * HandleDataEvent, which rebuilds the index lists and maps and resizes the fields. CSV and binary
 * helpers export or import data stored row by row, with y selecting the row and x the column.
 * ConvertMatrix fills a double matrix from a keyed collection in two passes over its buffers.
 */
namespace SELLEVEX;

public class ODMatrix4<T> where T : struct, IConvertible
{
    /// <summary>
    /// Used as the default destination base name by the five-argument ConvertMatrix overload.
    /// </summary>
    public const string DEFAULT_MATRIX_NAME = "TRAF_ODMATRIX";

    public readonly string     Name;
    /// <summary>
    /// Either decoded from the matrix name or passed in; MatrixName combines it with Name to form
    /// the name used for the data event and for opening the matrix.
    /// </summary>
    public readonly int        Dimension;

    /// <summary>
    /// Maps field name to schema entry, whose key is what Fields is keyed on; filled by ReadSchema
    /// and by schema update events, both through SchemaHandleUpdate.
    /// </summary>
    public readonly Dictionary<string, TWDSchemaEntry>      Schema = new();
    /// <summary>
    /// Position i holds the x identifier of column i; x2index is the inverse map and must be kept
    /// in step, which CheckAddToIndexX and HandleDataEvent do together.
    /// </summary>
    public readonly List<int>                               index2x = new();
    public readonly Dictionary<int, int>                    x2index = new();
    /// <summary>
    /// Position i holds the y identifier of row i; y2index is its inverse, maintained the same way
    /// as the x pair.
    /// </summary>
    public readonly List<int>                               index2y = new();
    public readonly Dictionary<int, int>                    y2index = new();
    /// <summary>
    /// Assigned only by the constructor that takes a TWDBin; the other constructor leaves it at the
    /// default of T.
    /// </summary>
    public readonly T                                       fInitialValue;
    /// <summary>
    /// Keyed by schema key; a null value marks a key announced under 266 but not yet loaded, which
    /// RegisterField turns into a real field. Also serves as the lock object for data handling,
    /// adding, removing and index signalling.
    /// </summary>
    public readonly Dictionary<uint, TWDField<T>>           Fields = new();

    /// <summary>
    /// Raised when the x or y index length changes or a truncate arrives, because the row stride
    /// CountX and the data size then change.
    /// </summary>
    public Action<ODMatrix4<T>>                             OnStrideChanged;
    /// <summary>
    /// Raised when a removal under key 104 arrives for a key present in Fields; the field passed
    /// may be null if it was only a placeholder.
    /// </summary>
    public Action<ODMatrix4<T>, uint, TWDField<T>>          OnFieldRemoved;

    private TEventEntry                                     fEventEntrySchema;
    private TEventEntry                                     fEventEntryData;
        
    /// <summary>
    /// Kept in a field so UnLink can detach exactly the same delegate instance it attached.
    /// </summary>
    private readonly Action<TEventEntry,TByteBuffer>        fEventEntrySchemaLambda;

    /// <summary>
    /// int.MinValue for aDimension means decode base name and dimension from aName; a name that
    /// cannot be decoded throws from the constructor.
    /// </summary>
    public ODMatrix4(TWDBin aBin, string aName, T aInitialValue, int aDimension = int.MinValue, bool aTruncate=false)
    {
        if ( aDimension == int.MinValue )
        {
            if ( IMB5ProtocolWorld.BaseAndDimensionFromMatrix(aName, out var baseName, out var dimension) )
            {
                Name = baseName;
                Dimension = dimension;
            }
            else
            {
                Name = aName;
                Dimension = 1;
                throw new Exception($"matrix name {aName} cannot be decoded to base name and dimension");
            }
        }
        else
        {
            Name = aName;
            Dimension = aDimension;
        }
        this.fInitialValue = aInitialValue;

        // The schema event name is built from aName as given, not from the decoded base name.
        fEventEntrySchema = aBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameSchema("schema",aName));

        fEventEntrySchemaLambda = (eventEntry,aBuffer) => { IMB5ProtocolWorld.SchemaHandleUpdate(aBuffer,Schema); };
        // Subscribing before ReadSchema lets later schema updates land in the same Schema
        // dictionary that the inquiry fills.
        fEventEntrySchema.Subscribe().OnEvent += fEventEntrySchemaLambda;

        // The schema must be read before RegisterField can resolve names, and OpenMatrix uses
        // MatrixName, so Name and Dimension must already be set.
        ReadSchema();
        OpenMatrix(aBin.EventEntry);

        // The data event name is prefixed with the bin's domain and name joined by a dot.
        this.fEventEntryData = aBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix(aBin.Domain + "." + aBin.Name,MatrixName(),0));
        this.fEventEntryData.Subscribe().OnEvent += this.HandleDataEvent;
        // Truncate is signalled before ReadData, so the inquiry is sent after the truncate
        // request.
        if ( aTruncate )
            Truncate();
        ReadData();
    }

    /// <summary>
    /// A negative aDimension (default -1) means decode from aName; unlike the other constructor, a
    /// failed decode does not throw and keeps aName with the negative dimension.
    /// </summary>
    public ODMatrix4(TEventEntry aBinEventEntry, string aName, int aDimension = -1, bool aTruncate=false)
    {
        if ( aDimension >= 0 )
        {
            Name = aName;
            Dimension = aDimension;
        }
        else if ( IMB5ProtocolWorld.BaseAndDimensionFromMatrix(aName, out var baseName, out var dimension) )
        {
            Name = baseName;
            Dimension = dimension;
        }
        else
        {
            Name = aName;
            Dimension = aDimension;
        }

        fEventEntrySchema = aBinEventEntry.Connection.EventEntry(IMB5ProtocolWorld.EventNameSchema("schema",aName));

        fEventEntrySchemaLambda = (eventEntry,aBuffer) => { IMB5ProtocolWorld.SchemaHandleUpdate(aBuffer,Schema); };
        fEventEntrySchema.Subscribe().OnEvent += fEventEntrySchemaLambda;

        ReadSchema();
        OpenMatrix(aBinEventEntry);

        // Unlike the TWDBin constructor, this one also attaches stream handlers, so data delivered
        // as a stream is collected into memory and then handled like a single event.
        this.fEventEntryData = aBinEventEntry.Connection.EventEntry(IMB5ProtocolWorld.EventNameMatrix(aBinEventEntry.EventName,MatrixName(),0),false,true);
        fEventEntryData.OnStreamCreate += HandleDataStreamCreate;
        fEventEntryData.OnStreamEnd += HandleDataStreamEnd;
        this.fEventEntryData.Subscribe().OnEvent += this.HandleDataEvent;

        if ( aTruncate )
            Truncate();
        ReadData();
    }

    /// <summary>
    /// Finalizer delegates to UnLink; UnLink nulls both event entries, so a call after an explicit
    /// UnLink only re-unlinks the fields.
    /// </summary>
    ~ODMatrix4()
    {
        UnLink();
    }

    /// <summary>
    /// Unlinks each loaded field, then detaches every handler attached by the constructors. The
    /// event entries are set to null so a repeated call skips them.
    /// </summary>
    public void UnLink()
    {
        if ( this.Fields != null )
            foreach ( KeyValuePair<uint,TWDField<T>> pair in this.Fields )
                pair.Value?.UnLink();
        if ( this.fEventEntrySchema != null )
        {
            this.fEventEntrySchema.UnSubscribe().OnEvent -= fEventEntrySchemaLambda;
            this.fEventEntrySchema = null;
        }

        if ( this.fEventEntryData != null )
        {
            this.fEventEntryData.UnSubscribe().OnEvent -= this.HandleDataEvent;
            this.fEventEntryData.OnStreamCreate -= HandleDataStreamCreate;
            this.fEventEntryData.OnStreamEnd -= HandleDataStreamEnd;
            this.fEventEntryData = null;
        }
    }

    /// <summary>
    /// Result feeds the data event name, the OpenMatrix request and log messages.
    /// </summary>
    public string MatrixName()
    {
        return IMB5ProtocolWorld.MatrixFromBaseAndDimension(Name, Dimension);
    }

    /// <summary>
    /// A name found in the schema returns the loaded field if there is one; otherwise the key is
    /// requested and a new field created. An unknown name is added to the schema only when
    /// aAddWhenNotExists is true, otherwise null is returned. The boolean from RequestField is not
    /// used, so the field is created either way.
    /// </summary>
    public TWDField<T>? RegisterField(string aFieldName, T aInitialValue, bool aAddWhenNotExists=false, bool aInquireData = true, string aWorldOptions = "", uint aPreferredTag=0, int aTimeout=0, CancellationTokenSource? aCancellationToken = null)
    {
        if ( Schema.TryGetValue(aFieldName,out var entry) )
        {
            if ( Fields.TryGetValue(entry.key,out var element) )
            {
                if ( element != null )
                {
                    return element;
                }
                else
                {
                    RequestField(entry.key, aTimeout, aCancellationToken);
                    return AddFieldOnKey(entry.key,aInitialValue, aInquireData);
                }
            }
            else
            {
                RequestField(entry.key, aTimeout, aCancellationToken);
                return AddFieldOnKey(entry.key,aInitialValue, aInquireData);
            }
        }
        else if ( aAddWhenNotExists )
        {
            // The world type and wire type derived from T, plus the preferred tag, go to
            // SchemaReadKeyOnName, which returns the key for the name.
            var type = IMB5ProtocolWorld.TypeToWorldTypeAndWireType<T>(out var wireType);
            var key = IMB5ProtocolWorld.SchemaReadKeyOnName(fEventEntrySchema,aFieldName,wireType,type,aWorldOptions,aPreferredTag);
            Log.WriteLn($"requesting new field {aFieldName} ({key}) on matrix {Name}, NOT in schema");
            // inquire data after adding field
            RequestField(key,aTimeout,aCancellationToken);
            return AddFieldOnKey(key,aInitialValue,aInquireData);
        }
        else
        {
            return null;
        }
    }

    /// <summary>request a known field that was exclusively removed with removeField(), and not with unregisterField()</summary>
    /// <param name="aAddWhenNotExists">when true, creates a new field on the requested key, and searches the schema to list the corresponding element with that key in fields. expensive operation!</param>
    public TWDField<T>? RegisterField(uint aFieldKey, T aInitialValue, bool aAddWhenNotExists=false, bool aInquireData = true, int aTimeout=0, CancellationTokenSource? aCancellationToken = null)
    {
        // A key present with a null value is a placeholder from a 266 announcement, so it is
        // requested and a field is built in its place.
        if ( Fields.TryGetValue(aFieldKey,out var element) )
        {
            if ( element != null )
            {
                return element;
            }
            else
            {
                RequestField(aFieldKey, aTimeout, aCancellationToken);
                return AddFieldOnKey(aFieldKey, aInitialValue, aInquireData);
            }
        }
        else if ( aAddWhenNotExists )
        {
            // find name on schema
            foreach ( var entry in Schema.Values )
            {
                // Linear scan over all schema entries, which is why the doc comment calls this
                // expensive.
                if ( entry.key == aFieldKey )
                {
                    // inquire data after adding field
                    RequestField(entry.key,aTimeout,aCancellationToken);
                    return AddFieldOnKey(entry.key,aInitialValue,aInquireData);
                }
            }
            // no entry in schema found
            Log.WriteLn($"requesting new field on key {aFieldKey} on matrix {Name}, but key is NOT in schema", LogLevel.llWarning);
            return null;
        }
        else 
        {
            Log.WriteLn($"requesting new field on key {aFieldKey} on matrix {Name}, but key does NOT already exist", LogLevel.llWarning);
            return null;
        }
    }

    /// <summary>
    /// The field is sized to DataSize at the moment of creation, so indexes must be filled before
    /// fields are added. An existing entry for the key, loaded or not, is replaced.
    /// </summary>
    public TWDField<T> AddFieldOnKey(uint aFieldKey, T aInitialValue, bool aInquireData = true)
    {
        TWDField<T> field = new TWDField<T>(fEventEntryData,aFieldKey,DataSize, aInitialValue, aInquireData);
        // Only the insertion is locked; the field itself is constructed outside the lock.
        lock ( Fields )
        {
            Fields[aFieldKey] = field;
            return field;
        }
    }

    /// <summary>
    /// Signals the message that HandleDataEvent handles under key 34; local indexes and fields
    /// change only when that message is handled.
    /// </summary>
    public void Truncate()
    {
        fEventEntryData.SignalEvent(TByteBuffer.BB_key_string(34u,""));
    }

    /// <summary>
    /// Returns whether the key existed locally, but the removal under 104 is signalled either way.
    /// If that message comes back through HandleDataEvent, the key is already gone and
    /// OnFieldRemoved is not raised for it.
    /// </summary>
    public bool RemoveField(uint aFieldKey)
    {
        bool r=false;
        lock ( Fields )
        {
            r = Fields.Remove(aFieldKey);
        }
        fEventEntryData.SignalEvent(TByteBuffer.BB_key_uint32(104u,aFieldKey));
        return r;
    }

    public void SignalIndex()
    {
        // Locking Fields keeps HandleDataEvent from replacing the index lists while they are
        // copied by ToArray.
        lock ( Fields )
        {
            // Both lists go in one buffer under keys 274 and 282, the same keys HandleDataEvent
            // reads to rebuild index2x and index2y.
            var bb = TByteBuffer.BB_join(
                TByteBuffer.BB_key_vector_data(274u, index2x.ToArray()),
                TByteBuffer.BB_key_vector_data(282u, index2y.ToArray())
                );
            fEventEntryData.SignalEventOrStream(bb,100*4096);
        }
    }
    
    /// <summary>
    /// Receivers of key 266 add null placeholders for keys they do not yet have.
    /// </summary>
    public void SignalNewFields(List<uint> aNewFieldKeys)
    {
        var bb = TByteBuffer.BB_key_vector_data(266u,aNewFieldKeys.ToArray());
        fEventEntryData.SignalEventOrStream(bb, 100*4096);
    }

    /// <summary>
    /// Sends a one-key vector under 266 as a request and reports success only when the returned
    /// status is 0.
    /// </summary>
    public bool RequestField(uint aFieldKey, int aTimeout=0, CancellationTokenSource? aCancellationToken = null)
    {
        var keys = new List<uint>() { aFieldKey };
        var bb = TByteBuffer.BB_key_vector_data(266u,keys.ToArray());
        fEventEntryData.Request(bb, out var status, aTimeout, aCancellationToken);
        return status == 0;
    }

    /// <summary>
    /// Appends a new identifier at the next position and maps it back; returns false for a known
    /// identifier. Example: index2x [10,20], adding 30 gives x2index[30]=2. Existing fields are not
    /// resized.
    /// </summary>
    public bool CheckAddToIndexX(int aValue)
    {
        if ( !x2index.ContainsKey(aValue) )
        {
            x2index[aValue] = index2x.Count;
            index2x.Add(aValue);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same as CheckAddToIndexX for the row identifiers.
    /// </summary>
    public bool CheckAddToIndexY(int aValue)
    {
        if ( !y2index.ContainsKey(aValue) )
        {
            y2index[aValue] = index2y.Count;
            index2y.Add(aValue);
            return true;
        }
        return false;
    }

    public int CountX => index2x.Count;

    /// <summary>
    /// Fast path for identifiers numbered 1..n in order: identifier x then sits at position x-1.
    /// Example: index2x [1,2,5]: x=2 matches index2x[1], so ix=1; x=3 fails the check against 5 and
    /// falls back to x2index, which has no 3, so the result is false.
    /// </summary>
    public bool FindIndexX(int x, out int ix)
    {
        
        int count = index2x.Count;
        if ( 1 <= x && x <= count ) // x <= max index in index2x
        {
            if ( x==index2x[x-1] ) // test to be sure ...
            {
                ix = x - 1;
                return true;
            }
        }
        return x2index.TryGetValue(x,out ix);
    }

    public int CountY => index2y.Count;

    /// <summary>
    /// Same two-step lookup as FindIndexX, against index2y and y2index.
    /// </summary>
    public bool FindIndexY(int y, out int iy)
    {
        int count = index2y.Count;
        if ( 1 <= y && y <= count )
        {
            if ( y==index2y[y-1] )
            {
                iy = y - 1;
                return true;
            }
        }
        return y2index.TryGetValue(y,out iy);
    }


    /// <summary>
    /// Cell (ix, iy) lives at iy*CountX + ix in each field's data, the layout used by DataToCSV,
    /// CSVToData and ConvertMatrix.
    /// </summary>
    public int DataSize => CountX * CountY;

    public ulong Fingerprint()
    {
        return IMB5ProtocolWorld.Fingerprint(fEventEntryData);
    }

    /// <summary>
    /// The line starts with a separator so the column identifiers line up after the row identifier
    /// column. Example: x identifiers [1,2] with tab give "\t1\t2".
    /// </summary>
    public string MatrixHeaderToCSV(char aSeparator = '\t', System.Globalization.CultureInfo? aCulture = null)
    {
        aCulture ??= System.Globalization.CultureInfo.InvariantCulture;
        return aSeparator + string.Join(aSeparator, index2x.Select(i => i.ToString(aCulture)));
    }

    /// <summary>
    /// A field name alone on its line is what CSVToData recognises as a field header, since it
    /// splits into one item.
    /// </summary>
    public string FieldHeaderToCSV(string aFieldName)
    {
        return aFieldName;
    }

    /// <summary>
    /// Writes row iy, prefixed by its y identifier. Example: CountX=3, iy=2 takes Data[6..9), which
    /// is elements 6, 7 and 8. iy must be below CountY, and the field data must hold at least
    /// DataSize values.
    /// </summary>
    public string DataToCSV(TWDField<T> aField, int iy, char aSeparator = '\t', System.Globalization.CultureInfo? aCulture = null)
    {
        aCulture ??= System.Globalization.CultureInfo.InvariantCulture;

        int offset = CountX * iy;
        int end    = offset + CountX;
        return index2y[iy].ToString(aCulture) + aSeparator + string.Join(aSeparator, aField.Data[offset..end].Select(i => i.ToString(aCulture)));
    }

    /// <summary>
    /// RemoveEmptyEntries drops the empty item left by the header's leading separator; items that
    /// are not integers are dropped without notice. The culture is not defaulted here, unlike the
    /// writers, and the result is returned without being applied to any matrix.
    /// </summary>
    public static List<int> CSVToMatrixHeader(string aLine, char aSeparator = '\t', System.Globalization.CultureInfo? aCulture = null)
    {
        var l = new List<int>();
        var items = aLine.Split(aSeparator,StringSplitOptions.RemoveEmptyEntries);
        foreach ( var item in items )
        {
            if ( int.TryParse(item,aCulture,out var value) )
                l.Add(value);
        }
        return l;
    }
    /// <summary>
    /// returns 0 when a line with a field name is read into currentField, data must be read next lines
    /// returns 1 when a data line is read into currentField
    /// returns -1 when line is to short, and could not be processed
    /// returns -2 when line is partially processed, but some items could not be interpreted
    /// returns -3 when y index is not found
    /// </summary>
    public static int CSVToData(string aLine, ODMatrix4<double> aMatrix, ref TWDField<double> aCurrentField, char aSeparator = '\t', System.Globalization.CultureInfo? aCulture = null)
    {
        int? status = 1;
        var items = aLine.Split(aSeparator,StringSplitOptions.RemoveEmptyEntries);
        if ( items.Length > 0 )
        {
            // A one-item line is read as a field name. RegisterField is called without
            // aAddWhenNotExists, so a name missing from the schema yields a null current field,
            // and the data lines after it return -1.
            if ( items.Length == 1 )
            {
                // we assume items[0] to be a field name
                // read a new field into aCurrentField
                aCurrentField = aMatrix.RegisterField(items[0], double.NaN);
                status = 0;
            }
            else // check if items[0] is an index, and the rest is data
            {
                if ( aCurrentField == null )
                {
                    status = -1;
                }
                else if ( int.TryParse(items[0],aCulture,out var index) )
                {
                    // The first item is the y identifier written by DataToCSV, converted back to a
                    // row position.
                    if ( aMatrix.FindIndexY(index,out var offsetIndexY) )
                    {
                        // itemCount is the start offset of that row and end is bounded by the data
                        // length. Example: row 1, CountX=3, line with label plus 3 values gives
                        // itemCount 3 and end 6, filling Data[3..5] from items 1 to 3.
                        int itemCount = offsetIndexY * aMatrix.CountX;
                        int end = itemCount + items.Length - 1;
                        if ( end > aCurrentField.Data.Length )
                            end = aCurrentField.Data.Length;
                        for ( int i = itemCount; i < end; i++ )
                        {
                            // An item that fails to parse leaves its cell unchanged and sets -2,
                            // but the remaining items are still processed.
                            if ( double.TryParse(items[i-itemCount+1],System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,aCulture,out var value) )
                                aCurrentField.Data[i] = value;
                            else
                            {
                                status = -2;
                            }
                        }
                    }
                    else
                    {
                        status = -3;
                    }
                }
            }
        }
        else
        {
            status = -1;
        }

        return status ?? 1;
    }

    /// <summary>
    /// Each loaded field that has a schema entry is written as a name line followed by CountY data
    /// lines. index counts every entry in Fields, including placeholders and fields without a
    /// schema name. Progress is therefore measured against CountY*Fields.Count. Example: CountY=10,
    /// two fields, second field's fifth row gives (5+10)/20 = 0.75. Fields is iterated without
    /// taking its lock.
    /// </summary>
    public void MatrixToCSVStream(Stream aStream, char aSeparator = '\t', System.Globalization.CultureInfo? aCulture = null, Action<double>? aOnProgress = null )
    {
        aStream.Write(System.Text.Encoding.UTF8.GetBytes(MatrixHeaderToCSV(aSeparator,aCulture) + '\n'));
        int index=0;
        foreach ( var zKeyValuePair in Fields )
        {
            foreach ( var zKVP in Schema )
            {
                if ( zKVP.Value.key == zKeyValuePair.Key && zKeyValuePair.Value != null )
                {
                    aStream.Write(System.Text.Encoding.UTF8.GetBytes(FieldHeaderToCSV(zKVP.Value.name) + '\n'));
                    for ( int row_index=0; row_index < CountY; row_index++ )
                    {
                        aStream.Write(System.Text.Encoding.UTF8.GetBytes(DataToCSV(zKeyValuePair.Value,row_index,aSeparator,aCulture) + '\n'));
                        // The "is 0" test avoids dividing by zero when there are no rows or
                        // fields.
                        aOnProgress?.Invoke(CountY * Fields.Count is 0 ? 0.0 : (double)(row_index+1 + index*CountY) / (double)(CountY*Fields.Count));
                    }
                    break;
                }
            }
            index++;
        }
    }

    /// <summary>
    /// Writes the identifiers as raw 4-byte ints in the machine's byte order, with no length or
    /// header.
    /// </summary>
    public static void MatrixToBinIndexStream(List<int> aIndex, Stream aStream)
    {
        aStream.Write(System.Runtime.InteropServices.MemoryMarshal.Cast<int,byte>(aIndex.ToArray().AsSpan()).ToArray());
    }
    /// <summary>
    /// Writes the field values as raw memory of T, with no length prefix, so a reader needs CountX
    /// and CountY from elsewhere.
    /// </summary>
    public static void MatrixToBinFieldStream(T[] aFieldData, Stream aStream)
    {
        aStream.Write(System.Runtime.InteropServices.MemoryMarshal.Cast<T,byte>(aFieldData.AsSpan()).ToArray());
    }

    /// <summary>
    /// Each buffer returned by the schema inquiry is applied to Schema; on a nonzero status only an
    /// error is logged and Schema keeps what it had.
    /// </summary>
    private void ReadSchema()
    {
        var buffers = fEventEntrySchema.Request(IMB5ProtocolWorld.Inquire(),out var status);
        if ( status == 0 )
        {
            foreach ( var zBytes in buffers.Buffers )
            {
                IMB5ProtocolWorld.SchemaHandleUpdate(new TByteBuffer(zBytes),Schema);
            }
        }
        else
        {
            Log.WriteLn($"ODMatrix4::readSchema, matrix name {MatrixName()}: could not read schema {status}",LogLevel.llError);
        }
    }

    /// <summary>
    /// Returns whether the value 4 bit is set in the reply status; neither constructor uses the
    /// result.
    /// </summary>
    private bool OpenMatrix(TEventEntry aBinEventEntry)
    {
        aBinEventEntry.Request(IMB5ProtocolWorld.OpenMatrix(MatrixName()),out var status);
        return (status & 4) != 0;
    }

    /// <summary>
    /// Replays each inquired buffer through HandleDataEvent, so initial data takes the same path as
    /// live events.
    /// </summary>
    private void ReadData(int aTimeout = 0, CancellationTokenSource? aCancellationToken = null)
    {
        var buffers = fEventEntryData.Request(IMB5ProtocolWorld.Inquire(),out var status,aTimeout,aCancellationToken);
        if ( status == 0 )
        {
            foreach ( var zBytes in buffers.Buffers )
            {
                HandleDataEvent(fEventEntryData,new TByteBuffer(zBytes));
            }
        }
        else
        {
            Log.WriteLn($"ODMatrix4::readData, matrix name {MatrixName()}: could not read data {status}",LogLevel.llError);
        }
    }

    /// <summary>
    /// Reads key/value pairs until the buffer is exhausted, holding the Fields lock throughout.
    /// Keys it does not handle go to HandleStreamKeysOrSkip with a stream id shared across the
    /// whole buffer.
    /// </summary>
    void HandleDataEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
    {
        var streamID = Guid.Empty;
        lock ( Fields )
        {
            while ( aBuffer.Remaining > 0 )
            {
                var key = aBuffer.BB_read_uint32();
                switch ( key )
                {
                    case 274: // index to x
                    {
                        var xIndex = aBuffer.BB_read_vector_data<int>();
                        // On a length change, every loaded field is rearranged before the index is
                        // replaced, passing new CountX, old CountX and new size. Example: CountX 3
                        // to 4 with CountY 2 calls Rearrange(4,3,8). A same-length update replaces
                        // identifiers without rearranging or raising OnStrideChanged.
                        var resized = CountX != xIndex.Length;
                        if ( resized )
                        {
                            foreach ( KeyValuePair<uint,TWDField<T>> pair in Fields )
                                pair.Value?.Rearrange(xIndex.Length,CountX,xIndex.Length*CountY);
                        }
                        index2x.Clear();
                        index2x.AddRange(xIndex);
                        x2index.Clear();
                        // The map is rebuilt from scratch; if an identifier appears twice, its
                        // later position wins.
                        for ( int i=0; i<CountX; i++ )
                        {
                            x2index[index2x[i]] = i;
                        }
                        if ( resized )
                            OnStrideChanged?.Invoke(this);
                    }
                    break;
                    case 282: // index to y
                    {
                        var yIndex = aBuffer.BB_read_vector_data<int>();
                        // Same pattern for rows: arguments are new size, current DataSize and new
                        // size. Example: CountX 4, CountY 2 to 3 calls Rearrange(12,8,12).
                        var resized = CountY != yIndex.Length;
                        if ( resized )
                        {
                            foreach ( KeyValuePair<uint,TWDField<T>> pair in Fields )
                                pair.Value?.Rearrange(CountX*yIndex.Length,DataSize,CountX*yIndex.Length);
                        }
                        index2y.Clear();
                        index2y.AddRange(yIndex);
                        y2index.Clear();
                        for ( int i=0; i<CountY; i++ )
                        {
                            y2index[index2y[i]] = i;
                        }
                        if ( resized )
                            OnStrideChanged?.Invoke(this);
                    }
                    break;
                    case 266: // array of field keys on schema
                    {
                        var newFieldKeys = aBuffer.BB_read_vector_data<uint>();
                        foreach ( var key2 in newFieldKeys ) // emty elements refer to new schema entry in idl/schema, can be request on demand.
                        {
                            // Only missing keys get a null placeholder, so loaded fields are kept.
                            if ( !Fields.ContainsKey(key2) )
                            {
                                Fields[key2] = null;
                            }
                        }
                    }
                    break;
                    case 34: // truncate, empty string
                    {
                        // Skips the empty string value, clears all four index structures, shrinks
                        // every loaded field to zero and raises OnStrideChanged even if the matrix
                        // was already empty.
                        aBuffer.BB_read_skip(key);
                        index2x.Clear();
                        x2index.Clear();
                        index2y.Clear();
                        y2index.Clear();
                        foreach ( var pair in Fields )
                        {
                            pair.Value?.Rearrange(0,0,0);
                        }
                        OnStrideChanged?.Invoke(this);
                    }
                    break;
                    case 104: // removal of field by key
                    {
                        var fieldKey = aBuffer.BB_read_uint32();
                        // Removes a loaded field or a placeholder alike; nothing is raised when
                        // the key is unknown.
                        if ( Fields.Remove(fieldKey, out var field) )
                        {
                            OnFieldRemoved?.Invoke(this,fieldKey,field);
                        }
                    }                    
                    break;
                    default:
                    {
                        aEventEntry.HandleStreamKeysOrSkip(aBuffer, key,ref streamID);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A completed stream, buffered in the MemoryStream from HandleDataStreamCreate, is handled as
    /// one data event; a cancelled stream is discarded.
    /// </summary>
    void HandleDataStreamEnd(object aSender, string aName, Stream stream, bool aCancel)
    {
        if ( !aCancel )
        {
            var eventEntry = aSender as TEventEntry;
            if ( eventEntry != null )
                HandleDataEvent(eventEntry, new TByteBuffer((stream as MemoryStream).ToArray()));
        }
    }

    /// <summary>
    /// A fresh MemoryStream per incoming stream, which HandleDataStreamEnd relies on when it casts
    /// the stream.
    /// </summary>
    MemoryStream? HandleDataStreamCreate(object aSender, string aName) => new MemoryStream();

    /// <summary>
    /// aDstDimension -2 means take the source dimension. When aSrcDimension is negative, it is
    /// decoded from the composed source name instead.
    /// </summary>
    public static bool ConvertMatrix(TWDBin aSrcBin, string aSrcBaseCollectionName, int aSrcDimension, TWDBin aDstBin, string aDstBaseMatrixName = DEFAULT_MATRIX_NAME, int aDstDimension = -2, int aTimeout=0, CancellationTokenSource? aCancellationTokenSource = null)
    {
        var srcMatrixName = IMB5ProtocolWorld.MatrixFromBaseAndDimension(aSrcBaseCollectionName,aSrcDimension);
        if ( aDstDimension == -2 )
        {
            if ( aSrcDimension < 0 )
            {
                IMB5ProtocolWorld.BaseAndDimensionFromMatrix(srcMatrixName,out var _,out aDstDimension);
            }
            else
            {
                aDstDimension = aSrcDimension;
            }
        }
        var dstMatrixName = IMB5ProtocolWorld.MatrixFromBaseAndDimension(aDstBaseMatrixName,aDstDimension);
        return ConvertMatrix(aSrcBin,srcMatrixName,aDstBin,dstMatrixName,aTimeout,aCancellationTokenSource);
    }
    
    /// <summary>
    /// Builds a fresh double matrix from a keyed collection. The destination is created with
    /// truncation, the source schema and collection are read, and a first pass over the buffers
    /// collects identifiers and fills the indexes. A second pass writes values into fields, after
    /// which every loaded field is signalled and the destination is unloaded. Returns false when
    /// the destination name cannot be decoded, the source cannot be opened, or the operation is
    /// cancelled.
    /// </summary>
    public static bool ConvertMatrix(TWDBin aSrcBin, string aSrcCollectionName, TWDBin aDstBin, string aDstMatrixName, int aTimeout=0, CancellationTokenSource? aCancellationTokenSource = null)
    {
        var tm = new TimeThis("matrix conversion");
        Log.WriteLn($"converting matrix {aSrcBin.Name}.{aSrcCollectionName} -> {aDstBin.Name}.{aDstMatrixName}");

        (string baseName, int dimension) = (null,0);
        if ( IMB5ProtocolWorld.BaseAndDimensionFromMatrix(aDstMatrixName,out baseName, out dimension) )
        {
            // aTruncate true makes the constructor signal a truncate before its initial data read.
            var dstMatrix = new ODMatrix4<double>(aDstBin.EventEntry,baseName,dimension,true);
            Log.WriteLn("create dst matrix");
            
            // read the schema of the collection into dictionary
            var srcKeys = new Dictionary<string,TWDSchemaEntry>();
            // Source field names and keys are needed to name destination fields in the second
            // pass.
            IMB5ProtocolWorld.SchemaRead(aSrcBin.Connection,aSrcCollectionName,srcKeys);

            // open collection
            aSrcBin.EventEntry.Request(IMB5ProtocolWorld.Open(aSrcCollectionName),out var openStatus);
            if ( openStatus == 0 )
            {
                Log.WriteLn("read src matrix");
                var bufferSrc = aSrcBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection(aSrcBin.Domain + "." + aSrcBin.Name,aSrcCollectionName),true,true).Request(IMB5ProtocolWorld.Inquire(),out var status,aTimeout,aCancellationTokenSource);
                var updated = false;
                int xID = -1;
                int xIndex = -1;
                int yID = -1;
                int yIndex = -1;
                var xIDs = new SortedSet<int>();
                var yIDs = new SortedSet<int>();
                int progressCount = 0;
                // create x and y indices in matrix
                foreach ( var zBuffer in bufferSrc.Buffers )
                {
                    var buffer = new TByteBuffer(zBuffer);
                    // The offset is restored after the first pass, though the second pass wraps
                    // each buffer anew.
                    var savedOffset = buffer.Offset;
                    while ( buffer.Remaining > 0 )
                    {
                        var key = buffer.BB_read_uint32();
                        if ( key == ((12<<3)|0x02) ) // ID : object trafnet keys
                        {
                            // FromID fills xID and yID from the record's guid. The cached xIndex
                            // and yIndex skip the set insert when consecutive records repeat an
                            // identifier; the sets would ignore duplicates anyway.
                            ODValue3.FromID(buffer.BB_read_guid(),ref xID,ref yID); // ODValue3 structure -> x,y indices
                            if ( xIndex != xID )
                            {
                                xIDs.Add(xID);
                                xIndex = xID;
                            }
                            if ( yIndex != yID )
                            {
                                yIDs.Add(yID);
                                yIndex = yID;
                            }
                        }
                        else
                        {
                            buffer.BB_read_skip(key);
                        }
                        progressCount++;
                        // Progress counts keys read, not records, and is logged every 100000 keys.
                        if ( progressCount % 100000 == 0 )
                            Log.Progress($"{progressCount/100000}");
                        // Cancellation breaks out of the current buffer only; each later buffer
                        // then reads one key before the check breaks again.
                        if ( aCancellationTokenSource?.IsCancellationRequested ?? false )
                            break;
                    }

                    buffer.Offset = savedOffset;
                }
                Log.WriteLn($"count {progressCount/100000}");
                // Source x identifiers become destination rows and source y identifiers become
                // columns, added in ascending order. For contiguous identifiers 1..n, this lets
                // FindIndexX and FindIndexY use their fast path.
                foreach ( var zID in xIDs )
                {
                    if ( dstMatrix.CheckAddToIndexY(zID) ) updated = true;
                }
                foreach ( var zID in yIDs )
                {
                    if ( dstMatrix.CheckAddToIndexX(zID) ) updated = true;
                }
                // Indexes are filled before any destination field exists, so fields created in the
                // second pass get the full DataSize.
                if ( updated )
                {
                    dstMatrix.SignalIndex();
                    Log.WriteLn("updated dst matrix index");
                }
                else
                {
                    Log.WriteLn("no need to update dst matrix index");
                }
                // The identifier caches and their offsets are reset for the second pass and then
                // persist across buffers.
                xIndex = -1;
                int xOffset = -1;
                yIndex = -1;
                int yOffset = -1;
                var dstFields = new Dictionary<uint,TWDField<double>>();
                progressCount = 0;
                foreach ( var zBuffer in bufferSrc.Buffers )
                {
                    var buffer = new TByteBuffer(zBuffer);
                    // Only the decoded identifiers are reset per buffer; the cached offsets from
                    // the previous buffer remain.
                    xID = -1;
                    yID = -1;
                    while ( buffer.Remaining > 0 )
                    {
                        var key = buffer.BB_read_uint32();
                        if ( key == (6<<3) ) // traffic volume : informs about total volume that the collection concerns
                        {
                            var totalVolume = buffer.BB_read_uint64();
                            Log.WriteLn($"found object count {totalVolume}",LogLevel.llNormal,1);
                        }
                        else if ( key == ((12<<3) | 0x02) ) // ID : object trafnet keys
                        {
                            ODValue3.FromID(buffer.BB_read_guid(),ref xID,ref yID);
                            if ( xIndex != xID )
                            {
                                // The lookups mirror the first pass: xID selects the row via
                                // FindIndexY and yID the column via FindIndexX; their return
                                // values are not checked.
                                dstMatrix.FindIndexY(xID,out xOffset);
                                xIndex = xID;
                            }
                            if ( yIndex != yID )
                            {
                                dstMatrix.FindIndexX(yID,out yOffset);
                                yIndex = yID;
                            }
                        }
                        else if ( (key & 7) == 1 )
                        {
                            // Keys whose low three bits equal 1 are read as doubles, and the key
                            // selects the destination field.
                            var value = buffer.BB_read_double();
                            // dstFields caches the field per source key, including a null result,
                            // so a key that failed to create a field is not retried. A key absent
                            // from srcKeys is not cached, so its schema search repeats for every
                            // value.
                            if ( !dstFields.TryGetValue(key,out var dstField) )
                            {
                                dstField = null;
                                foreach ( var zEntry in srcKeys )
                                {
                                    if ( zEntry.Value.key == key )
                                    {
                                        // aAddWhenNotExists is true and the preferred tag comes
                                        // from the source key. The destination may still hand out
                                        // a different key, which is only logged.
                                        dstField = dstMatrix.RegisterField(zEntry.Key,double.NaN,true,true,"",TByteBuffer.KeyToTag(key),0);
                                        dstFields[key] = dstField;
                                        if ( dstField != null )
                                        {
                                            if ( dstField.Key == key )
                                                break;
                                            else
                                                Log.WriteLn($"{zEntry.Key}: key does not match preferred key: {dstField.Key} != {key}",LogLevel.llWarning,3);
                                        }
                                        else
                                        {
                                            Log.WriteLn($"{zEntry.Key}: could not create destination field ({key})",LogLevel.llError,3);
                                        }
                                        break;
                                    }
                                }
                            }
                            if ( dstField != null )
                            {
                                // Row xOffset, column yOffset. Example: CountX=5, xOffset 2,
                                // yOffset 3 gives offset 13.
                                int offset = yOffset + xOffset * dstMatrix.CountX;
                                dstField.SetValueOnIndex_nl(offset,value);
                            }
                        }
                        else
                        {
                            buffer.BB_read_skip(key);
                        }
                        progressCount++;
                        if ( progressCount % 100000 == 0 )
                            Log.Progress($"{progressCount/100000}");
                        if ( aCancellationTokenSource?.IsCancellationRequested ?? false )
                            break;
                    }
                }
                // On cancellation, the destination is unlinked without signalling data or
                // unloading it.
                if ( aCancellationTokenSource?.IsCancellationRequested ?? false )
                {
                    Log.WriteLn("operation was cancelled");
                    dstMatrix.UnLink();
                    return false;
                }

                Log.WriteLn($"processed field data ({dstMatrix.Fields.Count}/{dstMatrix.CountX}/{dstMatrix.CountY})");
                // signal data values on new fields
                foreach ( var z in dstMatrix.Fields )
                {
                    if ( z.Value != null )
                    {
                        Log.WriteLn($"signalling field data for {z.Key} ({z.Value.Data.Length * System.Runtime.InteropServices.Marshal.SizeOf<T>()})",LogLevel.llNormal,1);
                        z.Value.SignalAllData();
                    }
                    else
                    {
                        Log.WriteLn($"skipping field data for {z.Key}",LogLevel.llRemark,1);
                    }
                }
                Log.WriteLn($"signalled field data ({dstMatrix.Fields.Count}/{dstMatrix.CountX}/{dstMatrix.CountY})");

                // After signalling, the destination matrix is unloaded from its bin and this
                // instance is detached from its event entries.
                aDstBin.UnloadMatrix(dstMatrix.Name,dstMatrix.Dimension);
                dstMatrix.UnLink();
                Log.WriteLn("unloaded dst matrix");
                tm.Done();

                return true;
            }
            // Reached when opening the source collection returns a nonzero status.
            dstMatrix.UnLink();
            tm.Done();
            return false;
        }
        // Reached when the destination matrix name cannot be decoded to base name and dimension.
        tm.Done();
        return false;
    }
}
