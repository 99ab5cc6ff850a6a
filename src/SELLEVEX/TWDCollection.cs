using System;
using System.Collections.Generic;
using System.IO;

namespace SELLEVEX
{
  /// <summary>
  /// A collection whose objects of type T are kept in Objects by ID. Fields are registered with a
  /// handler that sets the decoded value on the object; events and inquire answers are decoded
  /// into the objects, and the callbacks below tell what happened. Values are written with the
  /// base class's SetValue and sent on Commit.
  /// </summary>
  public class TWDCollection<T> : TWDCollectionBase
  {
    /// <summary>
    /// An object's fields arrived; the flag tells whether any registered field was among them.
    /// </summary>
    public Action<TWDCollection<T>, Guid, T, bool>? OnObjectCommit;
    /// <summary>
    /// An object was removed remotely.
    /// </summary>
    public Action<TWDCollection<T>, Guid>? OnNoObject;
    /// <summary>
    /// Makes the object for a new ID and class name; without it T's parameterless constructor is
    /// used.
    /// </summary>
    public Func<TWDCollection<T>, Guid, string, T>? OnObject;
    /// <summary>
    /// Encodes an object when this collection answers an inquire as a source; null leaves it out.
    /// </summary>
    public Func<TWDCollection<T>, Guid, T, byte[]?>? OnInquireObject;
    /// <summary>
    /// All objects were removed.
    /// </summary>
    public Action<TWDCollection<T>>? OnTruncate;
    /// <summary>
    /// A whole event or inquire answer was processed.
    /// </summary>
    public Action<TWDCollection<T>>? OnFrameCommit;

    public Dictionary<Guid, T> Objects { get; } = new Dictionary<Guid, T>();
    public object ObjectsLock => Objects;

    // decoders of the registered fields: they read the value and hand it to the field's handler
    private delegate void TFieldDecoder(Guid aID, T aObject, uint aKey, double aTimeStamp, TByteBuffer aBuffer, string aClassName);
    private readonly Dictionary<uint, TFieldDecoder> fFieldDecoders = new Dictionary<uint, TFieldDecoder>();
    private Guid fStreamID = Guid.Empty;

    public TWDCollection(TWDBin aBin, string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = imbCollectionCommitSize, int aStreamSize = imbCollectionStreamSize)
      : base(aBin, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize)
    {
    }

    public TWDCollection(TConnection aConnection, string aEventName, string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = imbCollectionCommitSize, int aStreamSize = imbCollectionStreamSize, string? aSchemaEventNameOverride = null)
      : base(aConnection, aEventName, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize, aSchemaEventNameOverride)
    {
    }

    #region fields

    private uint RegisterField(string aName, uint aWireType, string aType, string aOptions, TFieldDecoder aDecoder)
    {
      uint lKey = RegisterAttributeName(aName, aWireType, aType, aOptions);
      if (lKey != 0)
        lock (fFieldDecoders)
          fFieldDecoders[lKey] = aDecoder;
      return lKey;
    }

    /// <summary>
    /// Register_field_string, _double and _int32 also take a fourth argument, which the layer
    /// classes pass as null; it is not used. A null aOptions is sent as no options.
    /// </summary>
    public uint Register_field_string(string aName, Action<Guid, T, uint, double, string> aHandler, string? aOptions = "", object? aTag = null)
    {
      return RegisterField(aName, TByteBuffer.wtLengthDelimited, "string", aOptions ?? "", (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_string()));
    }

    public uint Register_field_double(string aName, Action<Guid, T, uint, double, double> aHandler, string? aOptions = "", object? aTag = null)
    {
      return RegisterField(aName, TByteBuffer.wt64Bit, "double", aOptions ?? "", (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_double()));
    }

    public uint Register_field_single(string aName, Action<Guid, T, uint, double, float> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wt32Bit, "single", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_single()));
    }

    public uint Register_field_int32(string aName, Action<Guid, T, uint, double, int> aHandler, string? aOptions = "", object? aTag = null)
    {
      return RegisterField(aName, TByteBuffer.wtVarInt, "int32", aOptions ?? "", (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_int32()));
    }

    public uint Register_field_int64(string aName, Action<Guid, T, uint, double, long> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtVarInt, "int64", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_int64()));
    }

    public uint Register_field_uint32(string aName, Action<Guid, T, uint, double, uint> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtVarInt, "uint32", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_uint32()));
    }

    public uint Register_field_uint64(string aName, Action<Guid, T, uint, double, ulong> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtVarInt, "uint64", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_uint64()));
    }

    public uint Register_field_bool(string aName, Action<Guid, T, uint, double, bool> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtVarInt, "bool", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_bool()));
    }

    public uint Register_field_guid(string aName, Action<Guid, T, uint, double, Guid> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtLengthDelimited, "guid", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_guid()));
    }

    public uint Register_field_bytes(string aName, Action<Guid, T, uint, double, byte[]> aHandler, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtLengthDelimited, "bytes", aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_bytes()));
    }

    /// <summary>
    /// A complex value: the handler gets its bytes and the class name that was sent before it.
    /// aType is the schema type, as "complex:geometry".
    /// </summary>
    public uint Register_field_complex(string aName, Action<Guid, T, uint, double, byte[], string> aHandler, string aType, string aOptions = "")
    {
      return RegisterField(aName, TByteBuffer.wtLengthDelimited, aType, aOptions, (i, o, k, t, b, c) => aHandler(i, o, k, t, b.BB_read_bytes(), c));
    }

    #endregion

    #region objects

    /// <summary>
    /// The object for aID, made and kept when new.
    /// </summary>
    public T SetObject(Guid aID)
    {
      lock (ObjectsLock)
      {
        if (!Objects.TryGetValue(aID, out T? lObject))
          lObject = NewObject(aID, "")!;
        return lObject;
      }
    }

    /// <summary>
    /// Removes the object here and queues its removal, which Commit sends.
    /// </summary>
    public bool SetNoObject(Guid aID, double aTimeStamp = double.NaN)
    {
      lock (this)
      {
        SwitchObject(aID, true, aTimeStamp);
        fCurrentObjectID = Guid.Empty;
      }
      return RemoveObject(aID);
    }

    /// <summary>
    /// Makes and keeps the object of a new ID (through OnObject when set).
    /// </summary>
    protected virtual T? NewObject(Guid aID, string aClassName)
    {
      T? lObject;
      if (OnObject != null)
        lObject = OnObject(this, aID, aClassName);
      else
        lObject = Activator.CreateInstance<T>();
      if (lObject != null)
        Objects[aID] = lObject;
      return lObject;
    }

    protected virtual T? FindObject(Guid aID, string aClassName)
    {
      lock (ObjectsLock)
        return Objects.TryGetValue(aID, out T? lObject) ? lObject : NewObject(aID, aClassName);
    }

    protected virtual bool RemoveObject(Guid aID)
    {
      lock (ObjectsLock)
        return Objects.Remove(aID);
    }

    protected virtual void ClearObjects()
    {
      lock (ObjectsLock)
        Objects.Clear();
    }

    protected virtual void SignalObjectCommit(Guid aID, T? aObject, bool aFieldChanged)
    {
      OnObjectCommit?.Invoke(this, aID, aObject!, aFieldChanged);
    }

    protected virtual void SignalNoObject(Guid aID)
    {
      OnNoObject?.Invoke(this, aID);
    }

    protected virtual void SignalTruncate()
    {
      OnTruncate?.Invoke(this);
    }

    protected virtual void SignalFrameCommit()
    {
      OnFrameCommit?.Invoke(this);
    }

    #endregion

    #region incoming

    public override bool IsSource => OnInquireObject != null;

    /// <summary>
    /// Decodes objects: an ID starts an object (its timestamp starting empty unless the sender
    /// switched TimeStampInitOnObjectId off), values of registered fields within the inquired
    /// period go to their handlers, and the object is committed at the next ID or the end.
    /// </summary>
    protected override void HandleCollectionDataEvent(TStreamCache aStreamCache, TByteBuffer aBuffer)
    {
      Guid lID = Guid.Empty;
      T? lObject = default;
      bool lInObject = false;
      bool lFieldChanged = false;
      bool lInitOnObjectID = true;
      double lTimeStamp = double.NaN;
      string lClassName = "";
      while (aBuffer.Remaining > 0)
      {
        uint lKey = aBuffer.BB_read_uint32();
        switch (lKey)
        {
          case IMB5ProtocolEntities.ID:
            if (lInObject)
              SignalObjectCommit(lID, lObject, lFieldChanged);
            lID = aBuffer.BB_read_guid();
            if (lInitOnObjectID)
              lTimeStamp = double.NaN;
            lObject = FindObject(lID, lClassName);
            lClassName = "";
            lInObject = true;
            lFieldChanged = false;
            break;
          case IMB5ProtocolEntities.NoObject:
            if (lInObject)
              SignalObjectCommit(lID, lObject, lFieldChanged);
            lInObject = false;
            lID = aBuffer.BB_read_guid();
            RemoveObject(lID);
            SignalNoObject(lID);
            break;
          case IMB5ProtocolEntities.TimeStamp:
            lTimeStamp = aBuffer.BB_read_double();
            if (!double.IsNaN(lTimeStamp) && Timestamps.Add(lTimeStamp))
              OnNewTimestamp?.Invoke(this, lTimeStamp);
            break;
          case IMB5ProtocolEntities.TimeStampInitOnObjectId:
            lInitOnObjectID = aBuffer.BB_read_bool();
            break;
          case IMB5ProtocolEntities.TypeClass:
            lClassName = aBuffer.BB_read_string();
            break;
          case IMB5ProtocolEntities.Truncate:
            aBuffer.BB_read_skip(lKey);
            lInObject = false;
            ClearObjects();
            Timestamps.Clear();
            SignalTruncate();
            break;
          case IMB5ProtocolEntities.TruncateTimestamped:
            int lGroup = aBuffer.BB_read_int32();
            Timestamps.RemoveWhere((aValue) => (int)aValue == lGroup);
            break;
          case IMB5ProtocolEntities.Projection:
            fProjection = aBuffer.BB_read_string();
            break;
          default:
            TFieldDecoder? lDecoder;
            lock (fFieldDecoders)
              fFieldDecoders.TryGetValue(lKey, out lDecoder);
            if (lDecoder != null && lInObject && TestTimeStamp(lTimeStamp))
            {
              lDecoder(lID, lObject!, lKey, lTimeStamp, aBuffer, lClassName);
              lFieldChanged = true;
              lClassName = "";
            }
            else if (TStreamCache.IsStreamKey(lKey))
              aStreamCache.HandleStreamKeysOrSkip(aBuffer, lKey, ref fStreamID, (aStream) => HandleCollectionDataEvent(aStreamCache, new TByteBuffer(aStream)));
            else
              aBuffer.BB_read_skip(lKey);
            break;
        }
      }
      if (lInObject)
        SignalObjectCommit(lID, lObject, lFieldChanged);
      SignalFrameCommit();
    }

    /// <summary>
    /// Answers an inquire with the objects that OnInquireObject encodes.
    /// </summary>
    protected override byte[]? HandleCollectionInquire(TEventEntry aEventEntry, Guid aRequestID, TByteBuffer aRequestData, ref bool aDone)
    {
      TByteBuffers lAnswer = new TByteBuffers();
      Func<TWDCollection<T>, Guid, T, byte[]?>? lOnInquireObject = OnInquireObject;
      if (lOnInquireObject != null)
      {
        lock (ObjectsLock)
        {
          foreach (KeyValuePair<Guid, T> lPair in Objects)
          {
            foreach (Func<TWDCollection<T>, Guid, T, byte[]?> lHandler in lOnInquireObject.GetInvocationList())
              lAnswer.Add(lHandler(this, lPair.Key, lPair.Value));
          }
        }
      }
      aDone = true;
      return lAnswer.TotalRemaining > 0 ? lAnswer.Join() : null;
    }

    #endregion
  }
}
