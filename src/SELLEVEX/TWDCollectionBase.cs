/*
 * Reads from and writes to a networked collection through two event entries, one carrying data and
 * one carrying the schema that maps attribute names to numeric keys. Construction subscribes to
 * the schema, reads it synchronously, then subscribes to data, installs handlers that collect
 * incoming streams in memory, and finally announces the projection. Writers call the SetValue
 * overloads, which append keyed records to the shared fBuffers under lock(this), inserting object
 * ID and timestamp records only when these change. Commit flushes that buffer as one event or
 * stream. Inquire and InquireTimestamps replay their responses through HandleCollectionDataEvent,
 * the same handler used for live events and completed streams; the base handler only gathers
 * timestamps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SELLEVEX
{
  public class TWDCollectionBase
  {
    #region Constants
    /// <summary>
    /// Pending-buffer threshold: CheckCommit flushes once fBuffers.TotalRemaining exceeds the
    /// commit size, which defaults to this value.
    /// </summary>
    public const int imbCollectionCommitSize = 81920;
    /// <summary>
    /// Encoded complex values longer than the stream size are sent on their own through
    /// StreamValueBytes; Commit also passes the stream size to SignalEventOrStream.
    /// </summary>
    public const int imbCollectionStreamSize = 409600;
    public const int DefaultRequestTimeout = 0;
    #endregion
    #region Fields
    protected string fProjection;
    protected TWDBin fBin;
    protected string fName;
    protected TEventEntry fEventEntryData;
    protected TEventEntry fEventEntrySchema;
    protected Dictionary<string, TWDSchemaEntry> fSchema = new Dictionary<string, TWDSchemaEntry>();
    /// <summary>
    /// Raised only for timestamps not already in fTimestamps, because HandleCollectionDataEvent
    /// fires it only when SortedSet.Add returns true.
    /// </summary>
    public Action<TWDCollectionBase, double> OnNewTimestamp;
    protected SortedSet<double> fTimestamps = new SortedSet<double>();
    /// <summary>
    /// NaN means no lower bound was given; TestTimeStamp then accepts only NaN timestamps.
    /// </summary>
    protected double fTimeStampLowerIncluding = double.NaN;
    protected double fTimeStampUpperExcluding = double.NaN;
    /// <summary>
    /// Outgoing records not yet committed; SetValue, SetNoValue and Commit touch them only under
    /// lock(this).
    /// </summary>
    protected TByteBuffers fBuffers = new TByteBuffers();
    /// <summary>
    /// When true, timestamp state restarts at every object switch; when false, batches are
    /// bracketed by TimeStampInitOnObjectId markers instead.
    /// </summary>
    protected bool fTimeStampInitOnObjectID;
    /// <summary>
    /// Last timestamp written into fBuffers, which lets CheckTimeStamp skip repeated timestamp
    /// records.
    /// </summary>
    protected double fLastTimeStamp;
    protected int fCommitSize;
    protected int fStreamSize;
    /// <summary>
    /// Object whose ID record was last written to fBuffers; reset to Guid.Empty by Commit so the
    /// next write emits the ID again.
    /// </summary>
    protected Guid fCurrentObjectID;
    #endregion
    #region Static methods
    #endregion
    public TWDCollectionBase(TWDBin aBin, string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = TWDCollectionBase.imbCollectionCommitSize, int aStreamSize = TWDCollectionBase.imbCollectionStreamSize)
    {
      // fBin must be assigned before Init, because Domain, used to build the event name, reads
      // fBin.
      fBin = aBin;
      Init(aBin.Connection, IMB5ProtocolWorld.EventNameCollection(Domain, aName), aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize, null);
     }
    /// <summary>
    /// Used without a bin: Bin stays null and Domain is empty; a non-null aSchemaEventNameOverride
    /// replaces the derived schema event name.
    /// </summary>
    public TWDCollectionBase(TConnection aConnection, string aEventName, string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = TWDCollectionBase.imbCollectionCommitSize, int aStreamSize = TWDCollectionBase.imbCollectionStreamSize, string aSchemaEventNameOverride = null)
    {
      fBin = null;
      Init(aConnection, aEventName, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize, aSchemaEventNameOverride);
    }
    /// <summary>
    /// Order matters: the schema is read before data is subscribed, and Projection is set last
    /// because its setter signals on fEventEntryData, which must already exist.
    /// </summary>
    protected void Init(TConnection aConnection, string aEventName, string aName, string aProjection, bool aTimeStampInitOnObjectID, int aCommitSize, int aStreamSize, string aSchemaEventNameOverride)
    {
      fCommitSize = aCommitSize;
      fStreamSize = aStreamSize;
      fCurrentObjectID = Guid.Empty;
      fLastTimeStamp = double.NaN;
      fTimeStampInitOnObjectID = aTimeStampInitOnObjectID;
      fName = aName;
      string tSchemaName = aSchemaEventNameOverride ?? IMB5ProtocolWorld.EventNameCollection("schema", IMB5ProtocolWorld.CollectionNameToSchemaName(fName, true));
      fEventEntrySchema = aConnection.EventEntry(tSchemaName, true, true);
      fEventEntrySchema.Subscribe().OnEvent += HandleSchemaEvent;
      // ReadSchema throws on any status other than stOK, so construction fails when the schema
      // cannot be read.
      ReadSchema();
      fEventEntryData = aConnection.EventEntry(aEventName, true, true);
      fEventEntryData.Subscribe().OnEvent += HandleCollectionDataEvent;
      fEventEntryData.OnStreamCreate += HandleCollectionDataStreamCreate;
      fEventEntryData.OnStreamEnd += HandleCollectionDataStreamEnd;
      // Assigned through the property so that a non-empty projection is signalled to the data
      // event.
      Projection = aProjection;
    }
    /// <summary>
    /// Detaches the data and schema handlers added in Init when the object is finalized.
    /// </summary>
    ~TWDCollectionBase()
    {
      fEventEntryData.OnEvent -= HandleCollectionDataEvent;
      fEventEntryData.OnStreamCreate -= HandleCollectionDataStreamCreate;
      fEventEntryData.OnStreamEnd -= HandleCollectionDataStreamEnd;
      fEventEntrySchema.OnEvent -= HandleSchemaEvent;
    }
    #region Properties
    public string Projection 
    {
      get
      {
        return fProjection;
      }
      set 
      {
        fProjection = value;
        // An empty projection is stored but not signalled.
        if (value.Length > 0) fEventEntryData.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolEntities.Projection, fProjection));
      }
    }
    #endregion
    /// <summary>
    /// Pending writes are committed first, while the data entry is still published; the
    /// subscriptions are dropped afterwards.
    /// </summary>
    public virtual void Cleanup()
    {
      Commit();
      fEventEntryData.UnSubscribe();
      fEventEntryData.UnPublish();
      fEventEntryData.UnRespond();
      fEventEntrySchema.UnSubscribe();
    }
    /// <summary>
    /// Target is "bin/collection" when a bin name is given, otherwise just the collection name; for
    /// example Copy("roads", "b2") sends "b2/roads". Returns true only for status stOK.
    /// </summary>
    public bool Copy(string aCollectionName, string aBinName = null)
    {
      byte[] tBody = TByteBuffer.BB_join(new byte[][]
      {
        TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, (String.IsNullOrEmpty(aBinName) ? "" : aBinName + "/") + aCollectionName)
      });
      int tResult;
      fEventEntryData.Request(tBody, out tResult);
      return tResult == IMB5ProtocolConstants.stOK;
    }

    public ulong Fingerprint()
    {
      return IMB5ProtocolWorld.Fingerprint(fEventEntryData);
    }

    /// <summary>
    /// False in the base class; a subclass that returns true is registered as responder by Inquire
    /// through EnableSource.
    /// </summary>
    public virtual bool IsSource
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Stores the timestamp bounds, requests data, and replays each response buffer through
    /// HandleCollectionDataEvent. Returns false on a non-OK status, but the source is still
    /// enabled.
    /// </summary>
    public bool Inquire(string aQuery = "", double aTimeStampLowerIncluding = double.NaN, double aTimeStampUpperExcluding = double.NaN, int aRequestTimeout = DefaultRequestTimeout)
    {
      bool lResult = false;
      // The bounds are stored before the request so that handlers run during the replay can filter
      // against them with TestTimeStamp.
      fTimeStampLowerIncluding = aTimeStampLowerIncluding;
      fTimeStampUpperExcluding = aTimeStampUpperExcluding;
      TByteBuffers tResponses = fEventEntryData.Request(IMB5ProtocolWorld.Inquire(aQuery, aTimeStampLowerIncluding, aTimeStampUpperExcluding), out int tResult, aRequestTimeout);
      if (tResult == IMB5ProtocolConstants.stOK)
      {
        foreach (byte[] lResponse in tResponses.Buffers)
        {
          TByteBuffer tBuf = new TByteBuffer(lResponse);
          HandleCollectionDataEvent(fEventEntryData, tBuf);
        }
        lResult = true;
      }
      // Runs whatever the request result was.
      if (IsSource) EnableSource();
      return lResult;
    }
    public void EnableSource()
    {
      // An existing responder is removed first, so repeated calls do not stack multiple
      // HandleCollectionInquire handlers.
      if (fEventEntryData.IsResponder) fEventEntryData.UnRespond().OnRequest -= HandleCollectionInquire;
      fEventEntryData.Respond().OnRequest += HandleCollectionInquire;
    }

    /// <summary>
    /// Sends QueryTimestamp with 1 or 0 for aForceReRead. On stOK the local set is cleared and
    /// refilled from the replayed wtTimeStamp records, so OnNewTimestamp fires again for each one.
    /// On failure the old set is returned unchanged. The live set is returned, not a copy.
    /// </summary>
    public SortedSet<double> InquireTimestamps(bool aForceReRead = false, int aRequestTimeout = DefaultRequestTimeout)
    {
      TByteBuffers tResponses = fEventEntryData.Request(TByteBuffer.BB_key_double(IMB5ProtocolEntities.QueryTimestamp, aForceReRead ? 1 : 0), out int tResult, aRequestTimeout);
      if (tResult == IMB5ProtocolConstants.stOK)
      {
        fTimestamps.Clear();
        foreach (byte[] lResponse in tResponses.Buffers)
        {
          TByteBuffer tBuf = new TByteBuffer(lResponse);
          HandleCollectionDataEvent(fEventEntryData, tBuf);
        }
      }
      return fTimestamps;
    }

    public void ReadSchema()
    {
      TByteBuffers tResponses = fEventEntrySchema.Request(IMB5ProtocolWorld.Inquire(), out int tResult);
      if (tResult == IMB5ProtocolConstants.stOK)
      {
        readSchema(tResponses);
      }
      else
      {
        throw new Exception("TWDCollectionBase.readSchema, collection " + fName + ": could not read schema " + tResult.ToString());
      }
      // The responses are cleared once the schema has been parsed.
      tResponses?.Clear();
    }
    /// <summary>
    /// Each response is a run of tagged fields: Name, Type and Options are remembered, and a Key
    /// field stores an entry under the most recent name. For this reason Key must follow the other
    /// fields of its attribute. The remembered strings carry over to later keys in the same buffer.
    /// </summary>
    private void readSchema(TByteBuffers aResponses)
    {
      Guid lStreamID = Guid.Empty;
      foreach (byte[] lResponse in aResponses.Buffers)
      {
        TByteBuffer lBuffer = new TByteBuffer(lResponse);
        string lSchemaAttributeName = "";
        string lSchemaAttributeType = "";
        string lSchemaAttributeOptions = "";
        while (lBuffer.Remaining > 0)
        {
          uint lWireType = lBuffer.BB_read_uint32();
          switch (lWireType)
          {
            case IMB5ProtocolEntities.Name:
              {
                lSchemaAttributeName = lBuffer.BB_read_string();
                break;
              }
            case IMB5ProtocolEntities.Type:
              {
                lSchemaAttributeType = lBuffer.BB_read_string();
                break;
              }
            case IMB5ProtocolEntities.Options:
              {
                lSchemaAttributeOptions = lBuffer.BB_read_string();
                break;
              }
            case IMB5ProtocolEntities.Key:
              {
                uint lSchemaAttributeKey = lBuffer.BB_read_uint32();
                // Key 0 is rejected and traced, which matches RegisterAttributeName returning 0
                // for an unknown field.
                if (lSchemaAttributeKey != 0)
                {
                  // An existing entry with the same name is overwritten.
                  fSchema[lSchemaAttributeName] = new TWDSchemaEntry
                  {
                    key = lSchemaAttributeKey,
                    type = lSchemaAttributeType,
                    options = lSchemaAttributeOptions,
                    name = lSchemaAttributeName
                  };
                }
                else
                {
                  Trace.WriteLine(">> Ignoring invalid key for " + lSchemaAttributeName + " in schema on " + fName);
                }
                break;
              }
            default:
              {
                // Other wire types are either stream control data, whose assembled content is
                // parsed recursively by the callback, or are skipped.
                fEventEntrySchema.HandleStreamKeysOrSkip(lBuffer, lWireType, ref lStreamID, (aStream) =>
                  {
                    readSchema(new TByteBuffers(aStream));
                  }
                  );
                break;
              }
          }
        }
      }
    }
    /// <summary>
    /// Signals truncation of the collection and forgets all locally known timestamps.
    /// </summary>
    public virtual void Truncate()
    {
      fEventEntryData.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolEntities.Truncate, ""));
      fTimestamps.Clear();
    }
    public virtual void TruncateTimestamped(int aTimestampGroup)
    {
      fEventEntryData.SignalEvent(TByteBuffer.BB_key_int32(IMB5ProtocolEntities.TruncateTimestamped, aTimestampGroup));
      // Timestamps are matched by their integer part, because the cast truncates toward zero; with
      // group 3, the values 3.0 and 3.7 are removed but 4.0 stays.
      fTimestamps.RemoveWhere((aValue) => { return (int)aValue == aTimestampGroup; });
    }
    /// <summary>
    /// Unlike Copy, the name is sent exactly as given. The status stMonitorReaderThread is logged
    /// as an error, which the message ties to calling this on the reader thread.
    /// </summary>
    public bool CopyCollection(string aName)
    {
      fEventEntryData.Request(TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, aName), out int tResult);
      if (tResult == IMB5ProtocolConstants.stMonitorReaderThread) 
      {
        Log.WriteLn($"trying to copy collection {Name} in {Bin.Name} to {aName} on the imb reader thread", LogLevel.llError);
      }
      return tResult == IMB5ProtocolConstants.stOK;
    }

    /// <summary>
    /// When a stream ends without being cancelled, its collected bytes are processed exactly like a
    /// single data event. This relies on the stream being the MemoryStream that
    /// HandleCollectionDataStreamCreate supplies.
    /// </summary>
    private void HandleCollectionDataStreamEnd(object aSender, string aName, System.IO.Stream stream, bool aCancel)
    {
      if (!aCancel)
      {
        TEventEntry lEventEntry = aSender as TEventEntry;
        if (lEventEntry != null)
        {
          HandleCollectionDataEvent(lEventEntry, new TByteBuffer((stream as System.IO.MemoryStream).ToArray()));
        }
      }
    }

    /// <summary>
    /// Every incoming data stream is buffered fully in memory until OnStreamEnd.
    /// </summary>
    private System.IO.Stream HandleCollectionDataStreamCreate(object aSender, string aName)
    {
      return new System.IO.MemoryStream();
    }
    #region Properties
    public TWDBin Bin
    {
      get
      {
        return fBin;
      }
    }
    public string Name
    {
      get
      {
        return fName;
      }
    }
    public string Domain
    {
      get
      {
        // For a bin with domain "d" and name "b" this yields "d.b".
        return fBin == null ? "" : (fBin.Domain + "." + fBin.Name);
      }
    }
    #endregion
    #region Properties (public)
    /// <summary>
    /// Enables schema updates common to all collections
    /// </summary>
    public static bool SchemaUpdateAllowed { get; set; } = true;
    #endregion
    #region Methods (public)
    /// <summary>
    /// Always signals usage first. A known name returns its stored key even when the type differs,
    /// though the case-insensitive mismatch is logged. An unknown name gets a new key from the
    /// schema service only when SchemaUpdateAllowed is set; otherwise it returns 0.
    /// </summary>
    public uint RegisterAttributeName(string aName, uint aWireType, string aType, string aOptions = "")
    {
      IMB5ProtocolWorld.SchemaSignalUsage(fEventEntrySchema, aName, aType);
      if (fSchema.TryGetValue(aName, out TWDSchemaEntry lSchemaEntry))
      {
        if (!lSchemaEntry.type.Equals(aType, StringComparison.OrdinalIgnoreCase))
        {
          Log.WriteLn($"Schema {Name}: {aName} ({TByteBuffer.WireTypeToStr(aWireType)}): field type mismatch {aType} != {lSchemaEntry.type}", LogLevel.llError);
        }
        return lSchemaEntry.key;
      }
      else
      {
        if (SchemaUpdateAllowed)
        {
          uint lKey = IMB5ProtocolWorld.SchemaReadKeyOnName(fEventEntrySchema, aName, aWireType, aType, aOptions);
          Log.WriteLn($"Schema {Name}: {aName} ({TByteBuffer.WireTypeToStr(aWireType)}, {aType}): field added to schema -> key {lKey}", LogLevel.llWarning);
          return lKey;
        }
        else
        {
          Log.WriteLn($"Schema {Name}: {aName} ({TByteBuffer.WireTypeToStr(aWireType)}, {aType}): field NOT found and updates not allowed (switch AllowSchemaUpdates)", LogLevel.llError);
          return 0;
        }
      }
    }

    /// <summary>
    /// Without a lower bound, only NaN timestamps pass. With lower 10 and no upper bound, only
    /// exactly 10 passes. With lower 10 and upper 20, values 10 through 19.99… pass but 20 does
    /// not. A NaN timestamp fails whenever a lower bound is set.
    /// </summary>
    protected bool TestTimeStamp(double aTimeStamp)
    {
      if (double.IsNaN(fTimeStampLowerIncluding))
      {
        return double.IsNaN(aTimeStamp);
      }
      else
      {
        if (!double.IsNaN(aTimeStamp))
        {
          if (fTimeStampLowerIncluding <= aTimeStamp)
          {
            return double.IsNaN(fTimeStampUpperExcluding) ? aTimeStamp == fTimeStampLowerIncluding : aTimeStamp < fTimeStampUpperExcluding;
          }
          else
          {
            return false;
          }
        }
        else
        {
          return false;
        }
      }
    }
    /// <summary>
    /// A TimeStamp record is appended only when the value differs from the last written one
    /// according to SameTimeStamp, so consecutive values with the same time share one record.
    /// </summary>
    public void CheckTimeStamp(double aTimeStamp)
    {
      if (!TWDTimeStamp.SameTimeStamp(aTimeStamp, fLastTimeStamp))
      {
        fBuffers.Add(TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, aTimeStamp));
        fLastTimeStamp = aTimeStamp;
      }
    }
    /// <summary>
    /// In init-on-object mode, a commit may happen here and the last timestamp is reset for the new
    /// object. In the other mode, a fresh batch, which exists only if CheckCommit actually
    /// committed, opens with a false TimeStampInitOnObjectId marker and has the timestamp written
    /// again. Then the optional class and an ID or NoObject record follow.
    /// </summary>
    protected void SwitchObject(Guid aID, bool aNoObject, double aTimeStamp = double.NaN, string aClassName = "")
    {
      if (fTimeStampInitOnObjectID)
      {
        CheckCommit();
        fLastTimeStamp = double.NaN;
      }
      else
      {
        if (CheckCommit())
        {
          // Commit closes each batch with the matching true marker.
          fBuffers.Add(TByteBuffer.BB_key_bool(IMB5ProtocolEntities.TimeStampInitOnObjectId, false));
          fLastTimeStamp = double.NaN;
          CheckTimeStamp(aTimeStamp);
        }
      }
      if (aClassName.Length > 0)
      {
        fBuffers.Add(TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, aClassName));
      }
      fBuffers.Add(TByteBuffer.BB_key_guid(aNoObject ? IMB5ProtocolEntities.NoObject : IMB5ProtocolEntities.ID, aID));
    }

    /// <summary>
    /// Shared pattern of every typed overload: under lock, switch object if the ID differs, store
    /// the value into the caller's field, add the timestamp if it changed, then append the keyed
    /// record. The value is returned for chained assignment.
    /// </summary>
    public string SetValue(Guid aID, uint aKey, ref string aField, string aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_string(aKey, aValue));
      }
      return aValue;
    }
    public bool SetValue(Guid aID, uint aKey, ref bool aField, bool aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_bool(aKey, aValue));
      }
      return aValue;
    }
    public double SetValue(Guid aID, uint aKey, ref double aField, double aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_double(aKey, aValue));
      }
      return aValue;
    }

    public System.Guid SetValue(System.Guid aID, uint aKey, ref System.Guid aField, System.Guid aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_guid(aKey, aValue));
      }
      return aValue;
    }
    /// <summary>
    /// For the nullable overloads, a null value writes a NoValue record carrying the attribute key
    /// instead of a value record.
    /// </summary>
    public System.Guid? SetValue(System.Guid aID, uint aKey, ref System.Guid? aField, System.Guid? aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        if (aValue.HasValue)
        {
          fBuffers.Add(TByteBuffer.BB_key_guid(aKey, aValue.HasValue ? aValue.Value : Guid.Empty));
        }
        else
        {
          fBuffers += TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.NoValue, aKey);
        }
      }
      return aValue;
    }
    public int SetValue(Guid aID, uint aKey, ref int aField, int aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_int32(aKey, aValue));
      }
      return aValue;
    }
    public int? SetValue(Guid aID, uint aKey, ref int? aField, int? aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        if (aValue.HasValue)
        {
          fBuffers.Add(TByteBuffer.BB_key_int32(aKey, aValue.Value));
        }
        else
        {
          fBuffers.Add(TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.NoValue, aKey));
        }
      }
      return aValue;
    }
    public uint? SetValue(Guid aID, uint aKey, ref uint? aField, uint? aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        if (aValue.HasValue)
        {
          fBuffers.Add(TByteBuffer.BB_key_uint32(aKey, aValue.Value));
        }
        else
        {
          fBuffers.Add(TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.NoValue, aKey));
        }
      }
      return aValue;
    }
    public long SetValue(Guid aID, uint aKey, ref long aField, long aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_int64(aKey, aValue));
      }
      return aValue;
    }
    public float SetValue(Guid aID, uint aKey, ref float aField, float aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_single(aKey, aValue));
      }
      return aValue;
    }
    public uint SetValue(Guid aID, uint aKey, ref uint aField, uint aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_uint32(aKey, aValue));
      }
      return aValue;
    }
    public ulong SetValue(Guid aID, uint aKey, ref ulong aField, ulong aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_uint64(aKey, aValue));
      }
      return aValue;
    }
    public byte[] SetValue(Guid aID, uint aKey, ref byte[] aField, byte[] aValue, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        aField = aValue;
        CheckTimeStamp(aTimeStamp);
        fBuffers.Add(TByteBuffer.BB_key_bytes(aKey, aValue));
      }
      return aValue;
    }
    /// <summary>
    /// Encoding happens outside the lock, and a null value encodes as an empty array. A value of up
    /// to fStreamSize bytes is buffered; a larger one is signalled right away as its own stream,
    /// ahead of any buffered records not yet committed and without touching fCurrentObjectID.
    /// </summary>
    public TWDComplexValue SetValue(Guid aID, uint aKey, TWDComplexValue aValue, double aTimeStamp = double.NaN, string aClassName = "")
    {
      byte[] lBytes = aValue == null ? [] : aValue.Encode();
      if (lBytes.Length <= fStreamSize)
      {
        lock (this)
        {
          if (fCurrentObjectID != aID)
          {
            fCurrentObjectID = aID;
            SwitchObject(aID, false, aTimeStamp);
          }
          CheckTimeStamp(aTimeStamp);
          if (aClassName.Length > 0)
          {
            fBuffers += TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, aClassName);
          }
          fBuffers += TByteBuffer.BB_key_bytes(aKey, lBytes);
        }
      }
      else
      {
        StreamValueBytes(aID, aKey, lBytes, aTimeStamp, aClassName);
      }
      return aValue;
    }
    /// <summary>
    /// Same as SetValue for complex values, except that the class record is always written and is
    /// taken from aValue.FieldType.
    /// </summary>
    public TWDComplexValue SetValueDynamic(Guid aID, uint aKey, TWDComplexValue aValue, double aTimeStamp = double.NaN)
    {
      byte[] lBytes = aValue == null ? [] : aValue.Encode();
      if (lBytes.Length <= fStreamSize)
      {
        lock (this)
        {
          if (fCurrentObjectID != aID)
          {
            fCurrentObjectID = aID;
            SwitchObject(aID, false, aTimeStamp);
          }
          CheckTimeStamp(aTimeStamp);
          fBuffers += TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, aValue.FieldType);
          fBuffers += TByteBuffer.BB_key_bytes(aKey, lBytes);
        }
      }
      else
      {
        StreamValueBytes(aID, aKey, lBytes, aTimeStamp, aValue.FieldType);
      }
      return aValue;
    }
    /// <summary>
    /// Marks the attribute as having no value by writing a NoValue record that carries its key.
    /// </summary>
    public void SetNoValue(Guid aID, uint aKey, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        if (fCurrentObjectID != aID)
        {
          fCurrentObjectID = aID;
          SwitchObject(aID, false, aTimeStamp);
        }
        CheckTimeStamp(aTimeStamp);
        fBuffers += TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.NoValue, aKey);
      }
    }
    /// <summary>
    /// Builds a complete record so the stream can be read on its own: the ID, a timestamp only when
    /// IsTimeStamp accepts it, a class only when one is given, then the value. It is signalled
    /// under the stream name "value".
    /// </summary>
    public void StreamValueBytes(Guid aID, uint aKey, byte[] aValue, double aTimeStamp = double.NaN, string aClassName = "")
    {
      using (System.IO.MemoryStream lStream = new System.IO.MemoryStream(TByteBuffer.BB_join(new byte[][]
      {
        TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, aID),
        TWDTimeStamp.IsTimeStamp(aTimeStamp) ? TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, aTimeStamp) : null,
        aClassName.Length > 0 ? TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, aClassName) : null,
        TByteBuffer.BB_key_bytes(aKey, aValue),
      })))
      {
        fEventEntryData.SignalStream("value", lStream);
      }
    }
    #endregion
    #region Properties (protected)
    /// <summary>
    /// The live dictionary is returned, so changes made by schema events are visible to callers.
    /// </summary>
    public Dictionary<string, TWDSchemaEntry> Schema
    {
      get
      {
        return fSchema;
      }
    }
    public TEventEntry EventEntry
    {
      get
      {
        return fEventEntryData;
      }
    }
    public TEventEntry EventEntrySchema
    {
      get
      {
        return fEventEntrySchema;
      }
    }

    #endregion
    #region Methods (protected)
    /// <summary>
    /// Base parser: wtTimeStamp records add to Timestamps, and every other wire type is skipped by
    /// its type. Subclasses override this to read actual values.
    /// </summary>
    protected virtual void HandleCollectionDataEvent(TStreamCache aStreamCache, TByteBuffer aBuffer)
    {
      while (aBuffer.Remaining > 0)
      {
        uint lWireType = aBuffer.BB_read_uint32();
        switch (lWireType)
        {
          case IMB5ProtocolConstants.wtTimeStamp:
            {
              double tTimeStamp = aBuffer.BB_read_double();
              if (Timestamps.Add(tTimeStamp))
              {
                OnNewTimestamp?.Invoke(this, tTimeStamp);
              }
              break;
            }
          default:
            {
              aBuffer.BB_read_skip(lWireType);
              break;
            }
        }
      }
    }
    /// <summary>
    /// Returns no response in the base class; source subclasses override it to answer inquiries.
    /// </summary>
    protected virtual byte[] HandleCollectionInquire(TEventEntry aEventEntry, Guid aRequestID, TByteBuffer aRequestData, ref bool aDone)
    {
      return null;
    }
    /// <summary>
    /// Handles live schema updates with the same tag parsing as readSchema, but a key of 0 is
    /// stored too and the entry's name field is left unset. Streamed content is parsed by recursive
    /// calls.
    /// </summary>
    protected void HandleSchemaEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
    {
      string lSchemaAttributeName = "";
      string lSchemaAttributeType = "";
      string lSchemaAttributeOptions = "";
      uint lSchemaAttributeKey;
      Guid lStreamID = Guid.Empty;
      while (aBuffer.Remaining > 0)
      {
        uint lWireType = aBuffer.BB_read_uint32();
        switch (lWireType)
        {
          case IMB5ProtocolEntities.Name:
            {
              lSchemaAttributeName = aBuffer.BB_read_string();
              break;
            }
          case IMB5ProtocolEntities.Type:
            {
              lSchemaAttributeType = aBuffer.BB_read_string();
              break;
            }
          case IMB5ProtocolEntities.Options:
            {
              lSchemaAttributeOptions = aBuffer.BB_read_string();
              break;
            }
          case IMB5ProtocolEntities.Key:
            {
              lSchemaAttributeKey = aBuffer.BB_read_uint32();
              fSchema[lSchemaAttributeName] = new TWDSchemaEntry
              {
                key = lSchemaAttributeKey,
                type  = lSchemaAttributeType,
                options = lSchemaAttributeOptions
              };
              break;
            }
          default:
            {
              aEventEntry.HandleStreamKeysOrSkip(aBuffer, lWireType, ref lStreamID, (aStream)=>
                {
                  HandleSchemaEvent(aEventEntry, new TByteBuffer((aStream as System.IO.MemoryStream).ToArray()));
                }
                );
              break;
            }
        }
      }
    }
    #endregion
    #region Methods (protected)
    /// <summary>
    /// Under lock, and only when records are pending: closes the batch with the
    /// TimeStampInitOnObjectId=true marker when not in init-on-object mode, then signals it as an
    /// event or stream depending on fStreamSize. It then clears the buffer and resets the current
    /// object so the next write emits its ID again.
    /// </summary>
    public void Commit()
    {
      lock (this)
      {
        if (fBuffers?.TotalRemaining > 0)
        {
          if (!fTimeStampInitOnObjectID)
          {
            fBuffers.Add(TByteBuffer.BB_key_bool(IMB5ProtocolEntities.TimeStampInitOnObjectId, true));
          }
          fEventEntryData.SignalEventOrStream(fBuffers.Join(), fStreamSize);
          fBuffers.Clear();
          fCurrentObjectID = Guid.Empty;
        }
      }
    }
    /// <summary>
    /// Has no lock of its own; it is reached from SwitchObject inside the writers' lock, and
    /// Commit's lock(this) re-enters on the same thread. Because it runs only at object switches,
    /// with the default 81920 a buffer holding 81921 bytes is flushed when the next object starts.
    /// </summary>
    public bool CheckCommit()
    {
      if (fBuffers.TotalRemaining > fCommitSize)
      {
        Commit();
        return true;
      }
      return false;
    }
    #endregion
    /// <summary>
    /// The live set is returned; Truncate, TruncateTimestamped and InquireTimestamps change it in
    /// place.
    /// </summary>
    public SortedSet<double> Timestamps
    {
      get
      {
        return fTimestamps;
      }
    }
    public bool TimeStampInitOnObjectID
    {
      get
      {
        return fTimeStampInitOnObjectID;
      }
      set
      {
        fTimeStampInitOnObjectID = value;
      }
    }
  }
}
