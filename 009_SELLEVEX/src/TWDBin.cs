/*
 * Keeps a client-side handle on one named bin on a message connection, and hands out collection,
 * key/value set and matrix objects that belong to it. The constructor subscribes to the bin's
 * event entry. Its handler decodes keyed buffers and keeps three thread-locked name-to-open-state
 * tables in step, reporting every change through OnStateUpdate. Getter methods cache instances by
 * name and send open requests. The query methods send one inquire request and scan the reply for
 * name keys, descending into any streamed sub-buffers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

namespace SELLEVEX
{
  /// <summary>
  /// Wraps one bin, addressed as Domain plus "." plus the bin name, on a single event entry that
  /// carries both its requests and its incoming state events.
  /// </summary>
  public class TWDBin {

    public const int DEFAULT_COPY_BIN_TIMEOUT = 300;

    /// <summary>
    /// May be null; Domain then falls back to fDomain alone.
    /// </summary>
    protected TWDData fData;
    protected TConnection fConnection;
    protected string fName;
    protected string fDomain;
    protected TEventEntry fEventEntry;
    /// <summary>
    /// Arguments are this bin, an item kind (0 for key/value sets, 1 for collections, 2 for
    /// matrices), the item name, and the new open flag, which is null when the item was removed.
    /// </summary>
    public Action<TWDBin, int, string, bool?>? OnStateUpdate;

    /// <summary>
    /// GetCollection and GetCollectionExt share this cache, so one name maps to one instance
    /// whichever of the two created it.
    /// </summary>
    protected Dictionary<string, TWDCollectionBase> fCollections = new Dictionary<string, TWDCollectionBase>();
    protected Dictionary<string, TWDKeyValueSet> fKeyValueSets = new Dictionary<string, TWDKeyValueSet>();
    protected Dictionary<string, ODMatrix4<double>> fMatrices = new Dictionary<string, ODMatrix4<double>>();
    protected DateTime fLastActive = DateTime.UtcNow;

    public TWDBin(TWDData aData, TConnection aConnection, string aName, string aDomain = "bins")
    {
      fData = aData;
      fConnection = aConnection;
      fName = aName;
      fDomain = aDomain;
      // Domain reads fData and fDomain, so both must be assigned before this line. With a data
      // domain of "x", the default "bins" and name "b", the entry is "x.bins.b".
      fEventEntry = aConnection.EventEntry(Domain + "." + aName, true, true);
      fEventEntry.Subscribe().OnEvent += (aEventEntry, aBuffer) =>
      {
        // These locals persist across the keys of one buffer, so a value read under one key is
        // used by the keys that follow it.
        var lOpenState = false;
        var lColName = string.Empty;
        Guid lStreamKeys = Guid.Empty;
        // A buffer may hold any number of key/value pairs, which are processed in order until
        // nothing remains.
        while (aBuffer.Remaining > 0)
        {
          uint lKey = aBuffer.BB_read_uint32();

          switch(lKey)
          {
            case 152:
              if (!aBuffer.BB_read_bool()) // not a heartbeat response so needs a response
                aEventEntry.SignalEvent(IMB5ProtocolWorld.Heartbeat(true));
              break;

            // Only stores the flag; it takes effect when the next name key (98, 26 or 50) applies
            // it to that name.
            case 112:
              lOpenState = aBuffer.BB_read_bool();
              break;
            // Records the collection name with the most recently read open flag, which is false if
            // no flag key came earlier in this buffer.
            case 98:
              {
                lColName = aBuffer.BB_read_string();
                {
                  lock (CollectionStates)
                  {
                    CollectionStates[lColName] = lOpenState;
                    // The callback runs while the table lock is held, so a subscriber that blocks
                    // here also blocks IsCollectionOpen and later events.
                    OnStateUpdate?.Invoke(this, 1, lColName, lOpenState);
                  }
                }
                break;
              }
            // Deletes the collection's entry and reports a null state, so subscribers can tell a
            // removal from a close.
            case 90:
              {
                lColName = aBuffer.BB_read_string();
                {
                  lock (CollectionStates)
                  {
                    CollectionStates.Remove(lColName);
                    OnStateUpdate?.Invoke(this, 1, lColName, null);
                  }
                }
                break;
              }
            // Same handling as the collection keys, but applied to the key/value set table and
            // reported as kind 0.
            case 26:
              {
                lColName = aBuffer.BB_read_string();
                {
                  lock (KeyValueSetStates)
                  {
                    KeyValueSetStates[lColName] = lOpenState;
                    OnStateUpdate?.Invoke(this, 0, lColName, lOpenState);
                  }
                }
                break;
              }
            case 18:
              {
                lColName = aBuffer.BB_read_string();
                {
                  lock (KeyValueSetStates)
                  {
                    KeyValueSetStates.Remove(lColName);
                    OnStateUpdate?.Invoke(this, 0, lColName, null);
                  }
                }
                break;
              }
            // Same handling again, applied to the matrix table and reported as kind 2.
            case 50:
              {
                lColName = aBuffer.BB_read_string();
                {
                  lock (MatrixStates)
                  {
                    MatrixStates[lColName] = lOpenState;
                    OnStateUpdate?.Invoke(this, 2, lColName, lOpenState);
                  }
                }
                break;
              }
            case 74:
              {
                lColName = aBuffer.BB_read_string();
                {
                  lock (MatrixStates)
                  {
                    MatrixStates.Remove(lColName);
                    OnStateUpdate?.Invoke(this, 2, lColName, null);
                  }
                }
                break;
              }
            default: // stream of keys
              // Unknown keys are either skipped or added to a streamed payload tracked in
              // lStreamKeys. A completed stream is fed back through HandleEvent, so its contents
              // return to this same handler as a fresh buffer.
              fEventEntry.HandleStreamKeysOrSkip(aBuffer, lKey, ref lStreamKeys, (aStream) => {
                fEventEntry.HandleEvent(new TByteBuffer((aStream as MemoryStream).ToArray()));
              });
              break;
          }
        }
      };
    }

    public bool IsOpen { get; internal set; }

    /// <summary>
    /// Answers from the locally tracked table only, without a request. An unknown name reads as
    /// closed, so results depend on the events or InquireStates calls received so far.
    /// </summary>
    public bool IsCollectionOpen(string aName)
    {
      lock (CollectionStates)
      {
        if (CollectionStates.TryGetValue(aName, out var lIsOpen))
          return lIsOpen;
        return false;
      }
    }
    
    public bool OpenCollection(string aName)
    {
      // Synchronous request; the result is true only when the request error is 0.
      EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError);
      return lError == 0;
    }
    public bool CloseCollection(string aName)
    {
      return false;
    }

    /// <summary>
    /// Returns the cached instance for aName, or creates, caches and opens one. The sizing and
    /// projection arguments only matter on first creation; later calls return the existing object
    /// and ignore them.
    /// </summary>
    public TWDCollection<T> GetCollection<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 81920, int aStreamSize = 409600)
    {
      lock (fCollections)
      {
        if (!fCollections.TryGetValue(aName, out var lCollection))
        {
          var lNewCollection = new TWDCollection<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
          fCollections.Add(aName, lNewCollection);

          // Unlike the other paths, the error of this first open request is not checked or logged.
          EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError);

          return lNewCollection;
        }
        
        // An open request is sent again on every call for a known name. Error 64 is logged as a
        // call made on the reader thread.
        EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError2);
        if (lError2 == 64)
          Log.WriteLn("trying to open known collection " + aName + " on the imb reader thread", LogLevel.llError);

        // If the name was first cached with another element type, or through GetCollectionExt,
        // this cast throws InvalidCastException.
        return (TWDCollection<T>)lCollection;
      }
    }

    /// <summary>
    /// Creates a new collection instance with the given name on each call and requests the daemon to open it.
    /// </summary>
    public TWDCollection<T> GetCollectionUnique<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 81920, int aStreamSize = 409600)
    {
      lock (fCollections)
      {
        // The instance is never added to fCollections, so Cleanup does not reach it and the caller
        // owns it.
        var lNewCollection = new TWDCollection<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);

        EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError);
        if (lError == 64)
          Log.WriteLn("trying to open unique collection " + aName + " on the imb reader thread", LogLevel.llError);

        return lNewCollection;
      }
    }

    /// <summary>
    /// Same caching and reopening as GetCollection, but it builds the extended type. The shared
    /// cache means the cast below fails for names first created by GetCollection.
    /// </summary>
    public TWDCollectionExt<T> GetCollectionExt<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 81920, int aStreamSize = 409600)
    {
      lock (fCollections)
      {
        if (!fCollections.TryGetValue(aName, out var lCollection))
        {
          var lNewCollection = new TWDCollectionExt<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
          fCollections.Add(aName, lNewCollection);

          EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError);
          if (lError == 64)
            Log.WriteLn("trying to open ext collection " + aName + " on the imb reader thread", LogLevel.llError);

          return lNewCollection;
        }
        
        EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError2);
        if (lError2 == 64)
          Log.WriteLn("trying to open known ext collection " + aName + " on the imb reader thread", LogLevel.llError);

        return (TWDCollectionExt<T>)lCollection;
      }
    }

    /// <summary>
    /// Creates a new extended collection instance with the given name on each call and requests the daemon to open it.
    /// </summary>
    public TWDCollectionExt<T> GetCollectionExtUnique<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 81920, int aStreamSize = 409600)
    {
      lock (fCollections)
      {
        // Not cached; repeated calls for one name yield separate objects that are all opened under
        // that name.
        var lNewCollection = new TWDCollectionExt<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);

        EventEntry.Request(IMB5ProtocolWorld.Open(aName), out var lError);
        if (lError == 64)
          Log.WriteLn("trying to open unique ext collection " + aName + " on the imb reader thread", LogLevel.llError);

        return lNewCollection;
      }
    }

    
    /// <summary>
    /// Requests the daemon to open the key/value set with the given name.
    /// </summary>
    public bool OpenKeyValueSet(string aName)
    {
      // Uses the alternate open message, which distinguishes key/value sets from collections in
      // the request.
      EventEntry.Request(IMB5ProtocolWorld.OpenAlt(aName), out var lError);
      return lError == 0;
    }
    /// <summary>
    /// Caches per name like GetCollection, and sends an open request on both the first and every
    /// later call.
    /// </summary>
    public TWDKeyValueSet GetKeyValueSet(string aName) {
      lock (fKeyValueSets)
      {
        if (!fKeyValueSets.TryGetValue(aName, out var lWDKeyValueSet))
        {
          var lNewKeyvalueSet = new TWDKeyValueSet(this, aName);
          fKeyValueSets.Add(aName, lNewKeyvalueSet);

          EventEntry.Request(IMB5ProtocolWorld.OpenAlt(aName), out var lError);
          if (lError == 64)
            Log.WriteLn("trying to open key/value set " + aName + " on the imb reader thread", LogLevel.llError);

          return lNewKeyvalueSet;
        }
        
        EventEntry.Request(IMB5ProtocolWorld.OpenAlt(aName), out var lError2);
        if (lError2 == 64)
          Log.WriteLn("trying to open known key/value set " + aName + " on the imb reader thread", LogLevel.llError);

        return lWDKeyValueSet;
      }
    }

    /// <summary>
    /// Returns the cached matrix with the given name or creates a new one.
    /// </summary>
    public  ODMatrix4<double> GetMatrix(string aName)
    {
      lock (fMatrices)
      {
        // A newly created matrix is only cached here; no open request is sent on this path.
        if (!fMatrices.TryGetValue(aName, out var lMatrix))
        {
          var lNewMatrix = new ODMatrix4<double>(this, aName);
          fMatrices.Add(aName, lNewMatrix);
          return lNewMatrix;
        }
        
        // For a matrix already cached, each call re-sends the open request and logs error 64.
        EventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aName), out var lError);
        if (lError == 64)
          Log.WriteLn("trying to open known matrix " + aName + " on the imb reader thread", LogLevel.llError);

        return lMatrix;
      }
    }

    /// <summary>
    /// Requests the daemon to open the matrix with the given name and returns a new matrix instance on each call.
    /// </summary>
    public  ODMatrix4<double> GetMatrixUnique(string aName)
    {
      lock (fMatrices)
      {
        // Opens first, then returns a fresh uncached instance, whatever the request result.
        EventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aName), out var lError);
        if (lError == 64)
          Log.WriteLn("trying to open known matrix " + aName + " on the imb reader thread", LogLevel.llError);

        return new ODMatrix4<double>(this, aName);
      }
    }
    
    /// <summary>
    /// Cleans up cached collections and key/value sets, then unsubscribes, so no further state
    /// events reach this bin after this.
    /// </summary>
    public virtual void Cleanup()
    {
      foreach (var lNameAndCollection in fCollections)
        lNameAndCollection.Value.Cleanup();
      
      foreach (var lNameAndKeyValueSet in fKeyValueSets)
        lNameAndKeyValueSet.Value.Cleanup(); // cleanup internals for independent garbage collection on referencing classes

      fEventEntry.UnSubscribe();
    }

    /// <summary>
    /// Sends key 218 with the target name and waits up to aTimeout before reporting success as
    /// error 0.
    /// </summary>
    public bool CopyBinTo(string aName, int aTimeout = 300)
    {
      EventEntry.Request(TByteBuffer.BB_key_string(218, aName), out var lError, aTimeout);
      return lError == 0;
    }
    /// <summary>
    /// Non-blocking overload: the handler later receives true only when the request completed with
    /// error 0.
    /// </summary>
    public void CopyBinTo(string aName, Action<bool> aRequestHandler, int aTimeout = 300) => EventEntry.Request(TByteBuffer.BB_key_string(218, aName), (aEventEntry, aRequest) =>
    {
      aRequestHandler(aRequest.RequestError == 0);
    }, aTimeout);

    public TWDData Data => fData;
    public TConnection Connection => fConnection;

    public string Name => fName;
    /// <summary>
    /// Computed on each read, so it reflects the data object's current domain.
    /// </summary>
    public string Domain => fData == null ? fDomain : $"{fData.Domain}.{fDomain}";

    public TEventEntry EventEntry => fEventEntry;

    public Dictionary<string, TWDCollectionBase> Collections => fCollections;
    public Dictionary<string, TWDKeyValueSet> KeyValueSets => fKeyValueSets;
    /// <summary>
    /// Filled only by the event handler and read under lock on the table itself; callers that read
    /// these public tables directly should take the same lock.
    /// </summary>
    public readonly Dictionary<string, bool> CollectionStates = new();
    public readonly Dictionary<string, bool> KeyValueSetStates = new();
    public readonly Dictionary<string, bool> MatrixStates = new();

    /// <summary>
    /// Asks for the full state listing and runs each reply buffer through HandleEvent. Every state
    /// table is then updated and OnStateUpdate fires, just as if the events had arrived unprompted.
    /// </summary>
    public void InquireStates()
    {
      // The empty name and NaN arguments are passed the same way by every inquire call in this
      // class.
      var lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(string.Empty, double.NaN, double.NaN), out var lRequestError);
      if (lRequestError == 0)
      {
        foreach (var lBuffer in lResponse.Buffers)
        {
          var lTByteBuffer = new TByteBuffer(lBuffer);
          EventEntry.HandleEvent(lTByteBuffer);
        }
      }
      else if (lRequestError == 64)
      {
        Log.WriteLn("trying to inquire collections / key/value sets states on the imb reader thread", LogLevel.llError);
      }
    }

    /// <summary>
    /// Sends its own inquire request and scans the reply for key 98. The first case-insensitive
    /// name match ends the search with true.
    /// </summary>
    public bool CollectionExists(string aName)
    {
      var lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(string.Empty, double.NaN, double.NaN), out var lRequestError);
      if (lRequestError == 0)
      {
        // Recursive so that streamed sub-buffers, which decode to further buffer lists, are
        // searched in the same way.
        bool lHandleBuffers(TByteBuffers aResponses)
        {
          Guid lStreamKeys = Guid.Empty;
          bool res = false;
          foreach (var lBuffer in aResponses.Buffers)
          {
            var lTByteBuffer = new TByteBuffer(lBuffer);
            // res is set by a nested call from a stream callback, and it stops scanning of the
            // remaining keys in this buffer.
            while (lTByteBuffer.Remaining > 0 && !res)
            {
              uint lKey = lTByteBuffer.BB_read_uint32();
              if (lKey == 98)
              {
                if (lTByteBuffer.BB_read_string().Equals(aName, StringComparison.OrdinalIgnoreCase))
                  return true;
              }
              else
                EventEntry.HandleStreamKeysOrSkip(lTByteBuffer, lKey, ref lStreamKeys, (aStream) =>
                {
                  // A match inside the stream is recorded in res, because the lambda cannot return
                  // from the outer function.
                  if (lHandleBuffers(new TByteBuffers(aStream)))
                    res = true;
                });
            }
            if (res)
              return true;
          }
          return res;
        }

        return lHandleBuffers(lResponse);        
      }
      
      if (lRequestError == 64)
        Log.WriteLn("trying to test if collection " + aName + " exists on the imb reader thread", LogLevel.llError);
      // Any other request failure also returns false, so false alone does not prove the collection
      // is absent.
      return false;
    }
    
    /// <summary>
    /// Same scan as CollectionExists, but it matches names under key 26.
    /// </summary>
    public bool KeyValueSetExists(string aName)
    {
      var lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(string.Empty, double.NaN, double.NaN), out var lRequestError);
      if (lRequestError == 0)
      {
        bool lHandleBuffers(TByteBuffers aResponses)
        {
          Guid lStreamKeys = Guid.Empty;
          bool res = false;
          foreach (var lBuffer in aResponses.Buffers)
          {
            var lTByteBuffer = new TByteBuffer(lBuffer);
            while (lTByteBuffer.Remaining > 0 && !res)
            {
              uint lKey = lTByteBuffer.BB_read_uint32();
              if (lKey == 26)
              {
                if (lTByteBuffer.BB_read_string().Equals(aName, StringComparison.OrdinalIgnoreCase))
                  return true;
                // A non-matching name has already been consumed, so the loop moves on to the next
                // key.
                continue;
              }
              EventEntry.HandleStreamKeysOrSkip(lTByteBuffer, lKey, ref lStreamKeys, (aStream) =>
              {
                if (lHandleBuffers(new TByteBuffers(aStream)))
                  res = true;
              });
            }
            if (res)
              return true;
          }
          return res;
        }

        return lHandleBuffers(lResponse);        
      }
      
      if (lRequestError == 64)
        Log.WriteLn("trying to test if key/value set " + aName + " exists on the imb reader thread", LogLevel.llError);
      return false;
    }
    
    public bool MatrixExists(string aName, int aDimension = -1)
    {
      // The base name and dimension are merged into the single name that key 50 entries carry, and
      // matching uses that name. The default dimension of -1 is passed through unchanged.
      var combinedMatrixName = IMB5ProtocolWorld.MatrixFromBaseAndDimension(aName, aDimension);
      var lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(string.Empty, double.NaN, double.NaN), out var lRequestError);
      if (lRequestError == 0)
      {
        bool lHandleBuffers(TByteBuffers aResponses)
        {
          Guid lStreamKeys = Guid.Empty;
          bool res = false;
          foreach (var lBuffer in aResponses.Buffers)
          {
            var lTByteBuffer = new TByteBuffer(lBuffer);
            while (lTByteBuffer.Remaining > 0 && !res)
            {
              uint lKey = lTByteBuffer.BB_read_uint32();
              if (lKey == 50)
              {
                if (lTByteBuffer.BB_read_string().Equals(combinedMatrixName, StringComparison.OrdinalIgnoreCase))
                  return true;
                continue;
              }
              EventEntry.HandleStreamKeysOrSkip(lTByteBuffer, lKey, ref lStreamKeys, (aStream) =>
              {
                if (lHandleBuffers(new TByteBuffers(aStream)))
                  res = true;
              });
            }
            if (res)
              return true;
          }
          return res;
        }

        return lHandleBuffers(lResponse);        
      }
      
      if (lRequestError == 64)
        Log.WriteLn("trying to test if matrix " + combinedMatrixName + " exists on the imb reader thread", LogLevel.llError);
      return false;
    }

    [Obsolete("ListOfCollectionsAndKeyValueSets is deprecated, please use ListOfItems instead, it also supports matrices.")]
    public bool ListOfCollectionsAndKeyValueSets(List<string>? aCollectionNames, List<string>? aKeyValueSetNames)
    {
      var lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(string.Empty, double.NaN, double.NaN), out var lRequestError);
      if (lRequestError == 0)
      {
        void lHandleBuffers(TByteBuffers aResponses)
        {
          Guid lStreamKeys = Guid.Empty;
          foreach (var lBuffer in aResponses.Buffers)
          {
            var lTByteBuffer = new TByteBuffer(lBuffer);
            // Reads every key without stopping early, so all names are appended in reply order,
            // including any from nested streams.
            while (lTByteBuffer.Remaining > 0)
            {
              string lName;
              uint lKey = lTByteBuffer.BB_read_uint32();
              switch (lKey)
              {
                case 26:
                {
                  lName = lTByteBuffer.BB_read_string();
                  aKeyValueSetNames?.Add(lName);
                  continue;
                }
                case 98:
                {
                  lName = lTByteBuffer.BB_read_string();
                  aCollectionNames?.Add(lName);
                  continue;
                }
              }
              // Runs only for keys other than 26 and 98, since those cases continue the loop
              // directly.
              EventEntry.HandleStreamKeysOrSkip(lTByteBuffer, lKey, ref lStreamKeys, (aStream) => lHandleBuffers(new TByteBuffers(aStream)));
            }
          }
        }

        lHandleBuffers(lResponse);        
        return true;
      }
      
      if (lRequestError == 64)
        Log.WriteLn("trying list collections and key/value sets on the imb reader thread", LogLevel.llError);
      return false;
    }

    /// <summary>
    /// Like the deprecated method, but it also collects matrix names under key 50. Lists passed as
    /// null are skipped, and nothing is cleared first, so names are appended to existing entries.
    /// </summary>
    public bool ListOfItems(List<string>? aCollectionNames, List<string>? aKeyValueSetNames, List<string>? aMatrixNames)
    {
      var lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(string.Empty, double.NaN, double.NaN), out var lRequestError);
      if (lRequestError == 0)
      {
        void lHandleBuffers(TByteBuffers aResponses)
        {
          Guid lStreamKeys = Guid.Empty;
          foreach (var lBuffer in aResponses.Buffers)
          {
            var lTByteBuffer = new TByteBuffer(lBuffer);
            while (lTByteBuffer.Remaining > 0)
            {
              string lName;
              uint lKey = lTByteBuffer.BB_read_uint32();
              switch (lKey)
              {
                case 26:
                {
                  lName = lTByteBuffer.BB_read_string();
                  aKeyValueSetNames?.Add(lName);
                  continue;
                }
                case 50:
                {
                  lName = lTByteBuffer.BB_read_string();
                  aMatrixNames?.Add(lName);
                  continue;
                }
                case 98:
                {
                  lName = lTByteBuffer.BB_read_string();
                  aCollectionNames?.Add(lName);
                  continue;
                }
              }
              EventEntry.HandleStreamKeysOrSkip(lTByteBuffer, lKey, ref lStreamKeys, (aStream) => lHandleBuffers(new TByteBuffers(aStream)));
            }
          }
        }

        lHandleBuffers(lResponse);        
        // True means the request succeeded, even when no names were found.
        return true;
      }
      
      if (lRequestError == 64)
        Log.WriteLn("trying list collections and key/value sets on the imb reader thread", LogLevel.llError);
      return false;
    }

    /// <summary>
    /// removes a collection from the partition
    /// </summary>
    public bool RemoveCollection(string aName)
    {
      // Uses the plain removal message; the alternate and matrix variants below select other item
      // kinds.
      EventEntry.Request(IMB5ProtocolWorld.Remove(aName), out var lError);
      if (lError == 64)
        Log.WriteLn("trying to remove collection " + aName + " on the imb reader thread", LogLevel.llError);
      return lError == 0;
    }

    /// <summary>
    /// copies the current bin to a bin with the given name
    /// </summary>
    public bool CopyBin(string aName)
    {
      // Same key as CopyBinTo, but the default timeout of the request is used.
      var lResponse = EventEntry.Request(TByteBuffer.BB_key_string(218, aName), out var lRequestError);
      if (lRequestError == 64)
        Log.WriteLn($"trying to copy bin {Name} to {aName} on the imb reader thread", LogLevel.llError);
      // Success needs both a zero error and key 218 echoed in the response.
      return lRequestError == 0 && lResponse.ContainsKey(218);
    }

    /// <summary>
    /// removes a keyvalueset from the partition
    /// </summary>
    public bool RemoveKeyValueSet(string aName)
    {
      // Alternate removal message for key/value sets, the counterpart of OpenAlt.
      EventEntry.Request(IMB5ProtocolWorld.RemoveAlt(aName), out var lError);
      if (lError == 64)
        Log.WriteLn("trying to remove key/value set " + aName + " on the imb reader thread", LogLevel.llError);
      return lError == 0;
    }
    
    /// <summary>
    /// unloads the given matrix at the given dimension
    /// </summary>
    public bool UnloadMatrix(string aMatrixBaseName, int aDimension)
    {
      // Key 258 carries the combined base-and-dimension name, built the same way as in
      // MatrixExists. Error 64 is not logged here.
      EventEntry.Request(TByteBuffer.BB_key_string(258, IMB5ProtocolWorld.MatrixFromBaseAndDimension(aMatrixBaseName, aDimension)), out var lError);
      return lError == 0;
    }
    
    /// <summary>
    /// removes the given matrix
    /// </summary>
    public bool RemoveMatrix(string aName)
    {
      // Takes the matrix name as given, without combining it with a dimension.
      EventEntry.Request(IMB5ProtocolWorld.RemoveMatrix(aName), out var lError);
      if (lError == 64)
        Log.WriteLn("trying to remove matrix " + aName + " on the imb reader thread", LogLevel.llError);
      return lError == 0;
    }
  }

}
