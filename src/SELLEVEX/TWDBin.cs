/*
 * Wraps one named bin on a connection and keeps track of the collections, key/value sets and
 * matrices it holds. The constructor subscribes to an event entry named from Domain and the bin
 * name. Its handler reads keyed fields from each incoming buffer into three state dictionaries and
 * calls OnStateUpdate for every change. The Get methods cache wrapper objects per name under a
 * lock on the owning dictionary, and most of them send an open request on every call. The Exists
 * and List methods send a fresh inquire request and walk the keyed response buffers, recursing
 * into nested streams. Cleanup releases the cached collection and key/value set wrappers and the
 * log collection, then unsubscribes from the bin's event entry.
 */
using Oroboros.core;
using System;
using System.Collections.Generic;

namespace SELLEVEX
{
    public class TWDBin 
    {
        /// <summary>
        /// Parent data object; may be null, in which case Domain is fDomain alone instead of being
        /// prefixed with the data domain.
        /// </summary>
        protected TWDData                                   fData;
        protected TConnection                               fConnection;
        protected string                                    fName;
        protected string                                    fDomain;
        protected TEventEntry                               fEventEntry;
        /// <summary>
        /// Shared by GetCollection and GetCollectionExt, so a name cached through one of them comes
        /// back through the other as null from the `as` cast. Callers enumerating it should lock on
        /// it the way the Get methods do.
        /// </summary>
        protected Dictionary<string, TWDCollectionBase>     fCollections = new Dictionary<string, TWDCollectionBase>();
        protected Dictionary<string, TWDKeyValueSet>        fKeyValueSets = new Dictionary<string, TWDKeyValueSet>();
        /// <summary>
        /// Double and float matrices live in separate caches, so the same name can have one wrapper
        /// of each element type.
        /// </summary>
        protected Dictionary<string, ODMatrix4<double>>     fMatricesDouble = new Dictionary<string, ODMatrix4<double>>();
        protected Dictionary<string, ODMatrix4<float>>      fMatricesFloat = new Dictionary<string, ODMatrix4<float>>();

        /// <summary>
        /// Created lazily by the first AddToBinLog call and released and cleared by Cleanup, so
        /// logging after Cleanup builds it again.
        /// </summary>
        protected TWDCollectionBase                         fScenarioLog;

        protected DateTime                                  fLastActive = DateTime.UtcNow;

        /// <summary>
        /// Written by the subscription handler and read by IsCollectionOpen, always under a lock on
        /// the dictionary itself. True means the last reported state was open; a missing key means
        /// the item was removed or never reported. Outside readers must take the same lock.
        /// </summary>
        public readonly Dictionary<string, bool>            CollectionStates = new Dictionary<string, bool>();
        public readonly Dictionary<string, bool>            KeyValueSetStates = new Dictionary<string, bool>();
        public readonly Dictionary<string, bool>            MatrixStates = new Dictionary<string, bool>();
        

        /// <summary>
        /// Default timeout for CopyBinTo, passed straight to EventEntry.Request.
        /// </summary>
        public const int DEFAULT_COPY_BIN_TIMEOUT = 300;

        // optional added state update handler -  upon BIN state changes (e.g. collections are opened or closed) 
        public Action<TWDBin, int, string, bool?>             OnStateUpdate;

        //
        public TWDBin(TWDData aData, TConnection aConnection, string aName, string aDomain = "bins")
        {
            fData = aData;
            fConnection = aConnection;
            fName = aName;
            fDomain = aDomain;
            // Domain is read here, so fData and fDomain must already be assigned above. With data
            // domain "x", the default "bins" and name "b1", the entry is "x.bins.b1".
            fEventEntry = aConnection.EventEntry(Domain + "." + aName, true, true);

            // Each buffer is a run of key/value fields read until none remain. A keyOpen field
            // sets the flag used by every item-name field after it in the same buffer, so the flag
            // has to come first; it starts as false for each event.
            fEventEntry.Subscribe().OnEvent += (aEventEntry, aBuffer) =>
            {
                bool lOpen = false;
                string lName;
                // Carries the stream id between successive calls in the default branch, so stream
                // fields that belong together are matched up.
                Guid lUUID = Guid.Empty;

                while(aBuffer.Remaining > 0)
                {
                    uint lKey = aBuffer.BB_read_uint32();
                    switch (lKey)
                    {
                        case IMB5ProtocolWorld.keyHeartbeat:
                            // A false value asks for a heartbeat, and it is answered on the same
                            // entry with true. A true value is an answer and is ignored.
                            if(aBuffer.BB_read_bool() == false) // false is a heartbeat request
                            {
                                aEventEntry.SignalEvent(IMB5ProtocolWorld.Heartbeat(true)); // answer 
                            }
                            break;
                        case IMB5ProtocolWorld.keyOpen:
                            lOpen = aBuffer.BB_read_bool();

                            break;
                        case IMB5ProtocolWorld.keyCollection:
                            lName = aBuffer.BB_read_string();
                            lock (CollectionStates)
                            {
                                // OnStateUpdate runs while the lock is held, so a slow handler
                                // blocks IsCollectionOpen and the other readers of this
                                // dictionary. The int argument is 1 for collections, 0 for
                                // key/value sets and 2 for matrices.
                                CollectionStates[lName] = lOpen;
                                OnStateUpdate?.Invoke(this, 1, lName, lOpen);
                            }
                            break;
                        case IMB5ProtocolWorld.keyCollectionRemoved:
                            lName = aBuffer.BB_read_string();
                            lock (CollectionStates)
                            {
                                // Removing an unknown name leaves the dictionary unchanged, but
                                // the handler is still notified, with null as the state to mark
                                // the removal.
                                CollectionStates.Remove(lName);
                                OnStateUpdate?.Invoke(this, 1, lName, null);
                            }
                            break;
                        case IMB5ProtocolWorld.keyKeyValueSet:
                            lName = aBuffer.BB_read_string();
                            lock (KeyValueSetStates)
                            {
                                KeyValueSetStates[lName] = lOpen;
                                OnStateUpdate?.Invoke(this, 0, lName, lOpen);
                            }
                            break;
                        case IMB5ProtocolWorld.keyKeyValueSetRemoved:
                            lName = aBuffer.BB_read_string();
                            lock (KeyValueSetStates)
                            {
                                KeyValueSetStates.Remove(lName);
                                OnStateUpdate?.Invoke(this, 0, lName, null);
                            }
                            break;
                        case IMB5ProtocolWorld.keyMatrix:
                            lName = aBuffer.BB_read_string();
                            lock (MatrixStates)
                            {
                                MatrixStates[lName] = lOpen;
                                OnStateUpdate?.Invoke(this, 2, lName, lOpen);
                            }
                            break;
                        case IMB5ProtocolWorld.keyMatrixRemoved:
                            lName = aBuffer.BB_read_string();
                            lock (MatrixStates)
                            {
                                MatrixStates.Remove(lName);
                                OnStateUpdate?.Invoke(this, 2, lName, null);
                            }
                            break;
                        default:
                            // Any other key is handed to HandleStreamKeysOrSkip. When a stream
                            // finishes, its bytes are fed back through HandleEvent, which
                            // re-enters this handler with the streamed content as a new buffer.
                            EventEntry.HandleStreamKeysOrSkip(aBuffer, lKey, ref lUUID, (a) => EventEntry.HandleEvent(new TByteBuffer((a as System.IO.MemoryStream).ToArray())));
                            break;
                    }
                }
            };
        }

        /// <summary>
        /// The setter is internal and nothing here sets it, so its value depends on the assembly's
        /// other code.
        /// </summary>
        public bool     IsOpen { get; internal set; }
        
        public bool     IsCollectionOpen(string aName)
        {
            lock(CollectionStates)
            {
                bool open;
                // A name that was never reported gives false, the same as one reported closed.
                if (CollectionStates.TryGetValue(aName, out open) == true)
                    return open;
                return false;
            }
        }

        public bool     OpenCollection(string aName)
        {
            int error;
            // Only sends the open request and creates no wrapper; the result is true only when the
            // request error is zero.
            EventEntry.Request(IMB5ProtocolWorld.Open(aName), out error);
            return error == 0;
        }

        public bool     CloseCollection(string aName)
        {
            return false;
        }

        /// <summary>
        /// On the first call for a name, creates a wrapper, caches it and sends an open request.
        /// Later calls send the open request again and return the cached instance. The commit and
        /// stream sizes (81920 and 409600 by default) are passed through to the constructor
        /// unchanged.
        /// </summary>
        public TWDCollection<T> GetCollection<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 0x14000, int aStreamSize = 0x64000)
        {
            TWDCollectionBase lTmp;
            lock (fCollections)
            {
                if(fCollections.TryGetValue(aName, out lTmp) == false)
                {
                    TWDCollection<T> res = new TWDCollection<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
                    fCollections.Add(aName, res);
                    // The request result is not checked on this path; the new wrapper is returned
                    // whatever the outcome.
                    EventEntry.Request(IMB5ProtocolWorld.Open(aName), out int lRes);

                    return res;
                }
                else
                {
                    EventEntry.Request(IMB5ProtocolWorld.Open(aName), out int error);

                    // As the log text says, this error marks a request made on the reader thread.
                    // It is only logged, and the cached instance is still returned.
                    if (error == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open known collection {aName} on the imb reader thread", LogLevel.llError);
                    }
                }

                // Gives null if the cached entry is not a TWDCollection<T> for this T, for example
                // one created through GetCollectionExt or with another type argument.
                return lTmp as TWDCollection<T>;
            }
        }

        /// <summary>
        /// Builds a new wrapper on every call and never caches it, so Cleanup never reaches it and
        /// the caller must release it. The lock only serializes the call with the other collection
        /// methods.
        /// </summary>
        public TWDCollection<T> GetCollectionUnique<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 0x14000, int aStreamSize = 0x64000)
        {
            lock(fCollections)
            {
                var lRes = new TWDCollection<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
                EventEntry.Request(IMB5ProtocolWorld.Open(aName), out int error);

                if (error == TRequest.reRequestOnIMBReaderThread)
                {
                    Log.WriteLn($"trying to open unique collection {aName} on the imb reader thread", LogLevel.llError);
                }
                return lRes;
            }
        }

        /// <summary>
        /// Same flow as GetCollection but builds a TWDCollectionExt&lt;T&gt;, and here both
        /// branches log a reader-thread error.
        /// </summary>
        public TWDCollectionExt<T> GetCollectionExt<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 0x14000, int aStreamSize = 0x64000)
        {
            TWDCollectionBase lTmp;
            lock (fCollections)
            {
                if(fCollections.TryGetValue(aName, out lTmp) == false)
                {
                    TWDCollectionExt<T> res = new TWDCollectionExt<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
                    fCollections.Add(aName, res);
                    EventEntry.Request(IMB5ProtocolWorld.Open(aName), out int error);

                    if (error == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open ext collection {aName} on the imb reader thread", LogLevel.llError);
                    }

                    return res;
                }
                else
                {
                    EventEntry.Request(IMB5ProtocolWorld.Open(aName), out int error);

                    if (error == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open known ext collection {aName} on the imb reader thread", LogLevel.llError);
                    }
                }

                // Null when the name was first cached as a plain TWDCollection<T> or with another
                // T.
                return lTmp as TWDCollectionExt<T>;
            }
        }

        /// <summary>
        /// Uncached counterpart of GetCollectionExt; every call returns a new wrapper that the
        /// caller owns.
        /// </summary>
        public TWDCollectionExt<T> GetCollectionExtUnique<T>(string aName, string aProjection = "", bool aTimeStampInitOnObjectID = true, int aCommitSize = 0x14000, int aStreamSize = 0x64000)
        {
            lock (fCollections)
            {
                var lRes = new TWDCollectionExt<T>(this, aName, aProjection, aTimeStampInitOnObjectID, aCommitSize, aStreamSize);
                EventEntry.Request(IMB5ProtocolWorld.Open(aName), out int error);

                if (error == TRequest.reRequestOnIMBReaderThread)
                {
                    Log.WriteLn($"trying to open unique ext collection {aName} on the imb reader thread", LogLevel.llError);
                }
                return lRes;
            }
        }

        /// <summary>
        /// Key/value sets are opened with OpenAlt instead of Open; true only when the request error
        /// is zero.
        /// </summary>
        public bool         OpenKeyValueSet(string aName)
        {
            EventEntry.Request(IMB5ProtocolWorld.OpenAlt(aName), out int error);
            return error == 0;
        }

        /// <summary>
        /// Creates, caches and opens a wrapper on the first call for a name. Later calls send
        /// OpenAlt again and return the cached wrapper, logging when the request was made on the
        /// reader thread.
        /// </summary>
        public TWDKeyValueSet      GetKeyValueSet(string aName)
        {
            lock(fKeyValueSets)
            {
                TWDKeyValueSet lTmp;
                if(fKeyValueSets.TryGetValue(aName, out lTmp) == false)
                {
                    var lRes = new TWDKeyValueSet(this, aName);
                    fKeyValueSets.Add(aName, lRes);
                    EventEntry.Request(IMB5ProtocolWorld.OpenAlt(aName), out int err);

                    if (err == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open key/value set {aName} on the imb reader thread", LogLevel.llError);
                    }

                    return lRes;
                }

                EventEntry.Request(IMB5ProtocolWorld.OpenAlt(aName), out int error);

                if (error == TRequest.reRequestOnIMBReaderThread)
                {
                    Log.WriteLn($"trying to open known key/value set {aName} on the imb reader thread", LogLevel.llError);
                }

                return lTmp;
            }

        }

        /// <summary>
        /// A new wrapper starts with NaN as its initial value and is cached. The open request is
        /// sent only when the name is already cached, so the first call for a name sends none.
        /// </summary>
        public ODMatrix4<double>        GetMatrixDouble(string aName)
        {
            ODMatrix4<double> lTmp;
            lock (fMatricesDouble)
            {
                if(fMatricesDouble.TryGetValue(aName, out lTmp) == false)
                {
                    lTmp = new ODMatrix4<double>(this, double.NaN, aName);
                    fMatricesDouble.Add(aName, lTmp);
                }
                else
                {
                    // request opening of matrix
                    EventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aName), out int err);

                    if(err == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open known matrix {aName} on the imb reader thread", LogLevel.llError);
                    } 
                }
            }

            return lTmp;
        }

        /// <summary>
        /// Float counterpart of GetMatrixDouble, with its own cache and float.NaN as the initial
        /// value.
        /// </summary>
        public ODMatrix4<float>         GetMatrixFloat(string aName)
        {
            ODMatrix4<float> lTmp;
            lock (fMatricesFloat)
            {
                if (fMatricesFloat.TryGetValue(aName, out lTmp) == false)
                {
                    lTmp = new ODMatrix4<float>(this, float.NaN, aName);
                    fMatricesFloat.Add(aName, lTmp);
                }
                else
                {
                    // request opening of matrix
                    EventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aName), out int err);
                    
                    if (err == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open known matrix {aName} on the imb reader thread", LogLevel.llError);
                    } 
                }
            }

            return lTmp;
        }

        /// <summary>
        /// Takes the double-cache lock, then the float-cache lock. Any other code that holds both
        /// must take them in the same order, or two threads can deadlock. The result is never
        /// cached, so the caller owns it.
        /// </summary>
        public ODMatrix4<T>             GetMatrixUnique<T>(string aName, T aInitialValue) where T : struct, IConvertible
        {
            lock (fMatricesDouble)
            {
                lock (fMatricesFloat)
                {
                    // request opening of matrix
                    EventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aName), out int err);

                    if (err == TRequest.reRequestOnIMBReaderThread)
                    {
                        Log.WriteLn($"trying to open known matrix {aName} on the imb reader thread", LogLevel.llError);
                    } 


                    var lRes = new ODMatrix4<T>(this, aInitialValue, aName);
                    return lRes;
                }
            }
        }

        /// <summary>
        /// Releases the collection and key/value set wrappers first, then the log collection, and
        /// unsubscribes last. That order lets wrapper cleanup still use the bin's event entry, and
        /// afterwards no state events reach the handler.
        /// </summary>
        public virtual void             Cleanup()
        {
            foreach (var i in fCollections)
                i.Value.Cleanup();

            foreach (var i in fKeyValueSets)
                i.Value.Cleanup();

            fScenarioLog?.Cleanup(); fScenarioLog = null;

            fEventEntry.UnSubscribe();            
        }

        /// <summary>
        /// Synchronous copy request; true only when the request error is zero. Unlike CopyBin, it
        /// does not inspect the responses.
        /// </summary>
        public bool     CopyBinTo(string aName, int aTimeout = DEFAULT_COPY_BIN_TIMEOUT)
        {
            EventEntry.Request(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyCopyBin, aName), out int error, aTimeout);

            return error == 0;
        }

        /// <summary>
        /// Asynchronous form. The callback gets true when the finished request has RequestError
        /// zero, and it runs on whatever thread completes the request.
        /// </summary>
        public void     CopyBinTo(string aName, Action<bool> aRequestHandler, int aTimeout = DEFAULT_COPY_BIN_TIMEOUT)
        {
            EventEntry.Request(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyCopyBin, aName), (_, aRequest) =>
            {
                aRequestHandler(aRequest.RequestError == 0);
            }, aTimeout);
        }

        public TWDData Data
        {
            get
            {
                return fData;
            }
        }

        public TConnection Connection
        {
            get
            {
                return fConnection;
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
            // Example: fData.Domain "x" and fDomain "bins" give "x.bins"; with no parent, the
            // result is just "bins".
            get
            {
                if (fData == null)
                    return fDomain;

                return fData.Domain + "." + fDomain;
            }
        }

        public TEventEntry EventEntry
        {
            get
            {
                return fEventEntry;
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it affect the cache the
        /// Get methods use.
        /// </summary>
        public Dictionary<string, TWDCollectionBase> Collections
        {
            get
            {
                return fCollections;
            }
        }

        public Dictionary<string, TWDKeyValueSet> KeyValueSets
        {
            get
            {
                return fKeyValueSets;
            }
        }

        /// <summary>
        /// Sends an inquire with an empty name and NaN bounds, then feeds every response buffer
        /// through the subscription handler via HandleEvent. The state dictionaries are filled, and
        /// OnStateUpdate fires, just as if the states had been pushed. Errors other than the
        /// reader-thread case are ignored.
        /// </summary>
        public void     InquireStates()
        {
            TByteBuffers buffers = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out var error);
            if (error == 0)
            {
                foreach (var buf in buffers.Buffers)
                {
                    TByteBuffer b = new TByteBuffer(buf);
                    fEventEntry.HandleEvent(b);
                }
            }
            else if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to inquire collections / key/value sets states on the imb reader thread", LogLevel.llError);
            }
        }

        /// <summary>
        /// Asks the server each time instead of reading CollectionStates. Names match ignoring
        /// case, so "Roads" finds "roads". Any request error gives false.
        /// </summary>
        public bool CollectionExists(string aName)
        {
            TByteBuffers responses = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int error);
            if (error == 0)
            {
                return CollectionExistsRes(responses);
            }
            else if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to test if collection {aName} exists on the imb reader thread", LogLevel.llError);
            }
            return false;

            bool CollectionExistsRes(TByteBuffers aResponses)
            {
                Guid lParent = Guid.Empty;
                bool res = false;

                foreach (var i in aResponses.Buffers)
                {
                    TByteBuffer rb = new TByteBuffer(i);

                    // Stops early once a nested stream has set res, so the rest of the buffer is
                    // left unread.
                    while (rb.Remaining > 0 && !res)
                    {
                        uint k = rb.BB_read_uint32();
                        if (k != IMB5ProtocolWorld.keyCollection)
                        {
                            // Other keys are skipped or gathered into streams. A finished stream
                            // is scanned recursively with this same function, and a match there
                            // sets res.
                            EventEntry.HandleStreamKeysOrSkip(rb, k, ref lParent, (a) =>
                            {
                                if (CollectionExistsRes(new TByteBuffers(a)))
                                    res = true;
                            });

                            continue;
                        }

                        string name = rb.BB_read_string();
                        // compare names ignore case 
                        if (!name.Equals(aName, StringComparison.OrdinalIgnoreCase)) 
                        {
                            continue; // name doesn't match
                        }

                        // The first matching name ends the search at once.
                        return true;
                    }

                    if (res)
                        return true;
                }
                return res;
            }
        }

        /// <summary>
        /// Same search as CollectionExists, but it matches keyKeyValueSet fields, ignoring case.
        /// </summary>
        public bool KeyValueSetExists(string aName)
        {
            TByteBuffers responses = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int error);
            if (error == 0)
            {
                return KeyValueSetExistsRes(responses);
            }
            else if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to test if key/value set {aName} exists on the imb reader thread", LogLevel.llError);
            }
            return false;

            bool KeyValueSetExistsRes(TByteBuffers aResponses)
            {
                Guid lParent = Guid.Empty;
                bool res = false;

                foreach (var i in aResponses.Buffers)
                {
                    TByteBuffer rb = new TByteBuffer(i);

                    // Ends early when a match was found inside a nested stream.
                    while (rb.Remaining > 0 && !res)
                    {
                        uint k = rb.BB_read_uint32();
                        if (k != IMB5ProtocolWorld.keyKeyValueSet)
                        {
                            // Non-matching keys are skipped or collected, and finished streams are
                            // searched recursively, setting res on a hit.
                            EventEntry.HandleStreamKeysOrSkip(rb, k, ref lParent, (a) =>
                            {
                                if (KeyValueSetExistsRes(new TByteBuffers(a)))
                                    res = true;
                            });
                            continue;
                        }

                        string name = rb.BB_read_string();
                        // compare names ignore case 
                        if (!name.Equals(aName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue; // name doesn't match
                        }

                        return true;
                    }

                    if (res)
                        return true;
                }
                return res;
            }
        }

        /// <summary>
        /// The base name and dimension are combined first, and that combined name is what gets
        /// matched, ignoring case. The default dimension of -1 is passed to
        /// MatrixFromBaseAndDimension unchanged.
        /// </summary>
        public bool MatrixExists(string aName, int aDimension = -1)
        {
            string combinedMatrixName = IMB5ProtocolWorld.MatrixFromBaseAndDimension(aName, aDimension);

            TByteBuffers responses = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int error);
            if (error == 0)
            {
                return MatrixExistsRes(responses);
            }
            else if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to test if matrix {combinedMatrixName} exists on the imb reader thread", LogLevel.llError);
            }
            return false;

            bool MatrixExistsRes(TByteBuffers aResponses)
            {
                Guid lParent = Guid.Empty;
                bool res = false;

                foreach (var i in aResponses.Buffers)
                {
                    TByteBuffer rb = new TByteBuffer(i);

                    while (rb.Remaining > 0 && !res)
                    {
                        uint k = rb.BB_read_uint32();
                        if (k != IMB5ProtocolWorld.keyMatrix)
                        {
                            // Nested streams are searched recursively for the combined name, and a
                            // hit there sets res.
                            EventEntry.HandleStreamKeysOrSkip(rb, k, ref lParent, (a) =>
                            {
                                if (MatrixExistsRes(new TByteBuffers(a)))
                                    res = true;
                            });

                            continue;
                        }

                        string name = rb.BB_read_string();
                        // compare names ignore case 
                        if (!name.Equals(combinedMatrixName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue; // name doesn't match
                        }

                        return true;
                    }

                    if (res)
                        return true;
                }
                return res;
            }
        }

        /// <summary>
        /// Fills whichever lists are non-null with names in the order received, appending to what
        /// they already hold without clearing it. Matrix keys are not listed here and go to
        /// HandleStreamKeysOrSkip like any other key. Returns true when the inquire succeeded, even
        /// if nothing was found.
        /// </summary>
        [Obsolete("ListOfCollectionsAndKeyValueSets is deprecated, please use ListOfItems instead, it also supports matrices.")]
        public bool ListOfCollectionsAndKeyValueSets(List<string> aCollectionNames, List<string> aKeyValueSetNames)
        {
            TByteBuffers responses = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int error);
            if (error == 0)
            {
                ListNamesOfCollectionsAndKeyValueSetsRes(responses);
                return true;
            }
            else if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying list collections and key/value sets on the imb reader thread", LogLevel.llError);
            }
            return false;

            void ListNamesOfCollectionsAndKeyValueSetsRes(TByteBuffers aResponses)
            {
                Guid lParent = Guid.Empty;

                foreach (var i in aResponses.Buffers)
                {
                    TByteBuffer rb = new TByteBuffer(i);

                    while (rb.Remaining > 0)
                    {
                        uint k = rb.BB_read_uint32();
                        if (k == IMB5ProtocolWorld.keyCollection)
                        {
                            string name = rb.BB_read_string();
                            aCollectionNames?.Add(name);
                            continue;
                        }

                        if (k == IMB5ProtocolWorld.keyKeyValueSet)
                        {
                            string name = rb.BB_read_string();
                            aKeyValueSetNames?.Add(name);
                            continue;
                        }

                        // A completed nested stream is listed recursively into the same two lists.
                        EventEntry.HandleStreamKeysOrSkip(rb, k, ref lParent, (a) => ListNamesOfCollectionsAndKeyValueSetsRes(new TByteBuffers(a)));
                    }
                }
            }
        }

        /// <summary>
        /// Like the obsolete method, but also collects matrix names. The lists are appended to and
        /// never cleared, duplicates are kept, and a null list just drops its kind of name.
        /// </summary>
        public bool ListOfItems(List<string> aCollectionNames, List<string> aKeyValueSetNames, List<string> aMatrixNames)
        {
            TByteBuffers responses = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out int error);
            if (error == 0)
            {
                ListNamesOfCollectionsAndKeyValueSetsRes(responses);
                return true;
            }
            else if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying list collections and key/value sets on the imb reader thread", LogLevel.llError);
            }
            return false;

            void ListNamesOfCollectionsAndKeyValueSetsRes(TByteBuffers aResponses)
            {
                Guid lParent = Guid.Empty;

                foreach (var i in aResponses.Buffers)
                {
                    TByteBuffer rb = new TByteBuffer(i);

                    while (rb.Remaining > 0)
                    {
                        uint k = rb.BB_read_uint32();
                        switch (k)
                        {
                            case IMB5ProtocolWorld.keyCollection:
                                {
                                    string name = rb.BB_read_string();
                                    aCollectionNames?.Add(name);
                                    break;
                                }
                            case IMB5ProtocolWorld.keyKeyValueSet:
                                {
                                    string name = rb.BB_read_string();
                                    aKeyValueSetNames?.Add(name);
                                    break;
                                }
                            case IMB5ProtocolWorld.keyMatrix:
                                {
                                    string name = rb.BB_read_string();
                                    aMatrixNames?.Add(name);
                                    break;
                                }
                            default:
                                // Unknown keys are skipped, and completed nested streams are
                                // listed recursively into the same three lists.
                                EventEntry.HandleStreamKeysOrSkip(rb, k, ref lParent, (a) => ListNamesOfCollectionsAndKeyValueSetsRes(new TByteBuffers(a)));
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only sends the remove request; fCollections and CollectionStates change only through
        /// later state events or other code.
        /// </summary>
        public bool     RemoveCollection(string aName)
        {
            EventEntry.Request(IMB5ProtocolWorld.Remove(aName), out int error);
            if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to remove collection {aName} on the imb reader thread", LogLevel.llError);
            }
            return error == 0;
        }

        /// <summary>
        /// Sends the same copy request as CopyBinTo, but success also needs the response set to
        /// contain key 218, not just a zero error.
        /// </summary>
        public bool     CopyBin(string aName)
        {
            var responses = fEventEntry.Request(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyCopyBin, aName), out int error);
            if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to copy bin {Name} to {aName} on the imb reader thread", LogLevel.llError);
            }

            return error == 0 && responses.ContainsKey(218);
        }

        public bool     RemoveKeyValueSet(string aName)
        {
            EventEntry.Request(IMB5ProtocolWorld.RemoveAlt(aName), out int error);
            if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to remove key/value set {aName} on the imb reader thread", LogLevel.llError);
            }
            return error == 0;
        }

        /// <summary>
        /// Builds the matrix name from base and dimension the same way MatrixExists does, and sends
        /// it under key 258. A reader-thread error is not logged here.
        /// </summary>
        public bool     UnloadMatrix(string aMatrixBaseName, int aDimension)
        {
            EventEntry.Request(TByteBuffer.BB_key_string(258, IMB5ProtocolWorld.MatrixFromBaseAndDimension(aMatrixBaseName, aDimension)), out int error);

            return error == 0;

        }

        /// <summary>
        /// Uses RemoveMatrix on the name as given, without combining it with a dimension.
        /// </summary>
        public bool     RemoveMatrix(string aName)
        {
            EventEntry.Request(IMB5ProtocolWorld.RemoveMatrix(aName), out int error);
            if (error == TRequest.reRequestOnIMBReaderThread)
            {
                Log.WriteLn($"trying to remove matrix {aName} on the imb reader thread", LogLevel.llError);
            }
            return error == 0;
        }

        /// <summary>
        /// On the first call, opens the "Log" collection, wraps it and checks that each schema
        /// field maps to the key used below. A mismatch is only logged, and the entry is still
        /// sent. Each entry gets a new Guid and an OLE Automation date, taken from aDateTime as
        /// given or from local time when it is null.
        /// </summary>
        public void AddToBinLog(string aSource, string aName, string aLine, LogLevel aLevel = LogLevel.llNormal, DateTime? aDateTime = null)
        {
            if (fScenarioLog == null)
            {
                OpenCollection("Log");
                fScenarioLog = new TWDCollectionBase(this, "Log", "", true, 0x14000, 0x64000);

                // The check results are discarded; if a key differs from the one written below,
                // only a log line shows it.
                CheckSchemaRegistration(IMB5ProtocolWorld.SchemaReadKeyOnName(fScenarioLog.EventEntrySchema, "TIMESTAMP", 1, "double", "", 1203), "TIMESTAMP", 9625);
                CheckSchemaRegistration(IMB5ProtocolWorld.SchemaReadKeyOnName(fScenarioLog.EventEntrySchema, "SOURCE", 2, "string", "", 1), "SOURCE", 10);
                CheckSchemaRegistration(IMB5ProtocolWorld.SchemaReadKeyOnName(fScenarioLog.EventEntrySchema, "NAME", 2, "string", "", 1202), "NAME", LogIMB5.keyLogName);
                CheckSchemaRegistration(IMB5ProtocolWorld.SchemaReadKeyOnName(fScenarioLog.EventEntrySchema, "LEVEL", 0, "uint32", "", 1201), "LEVEL", LogIMB5.keyLogLevel);
                CheckSchemaRegistration(IMB5ProtocolWorld.SchemaReadKeyOnName(fScenarioLog.EventEntrySchema, "LINE", 2, "string", "", 1200), "LINE", LogIMB5.keyLogLine);
            }

            // The fields are joined into one buffer and signalled on the log collection's own
            // event entry, not on the bin's entry.
            fScenarioLog.EventEntry.SignalEvent(TByteBuffer.BB_join(new byte[][] {
                TByteBuffer.BB_key_guid(98, Guid.NewGuid()),
                TByteBuffer.BB_key_double(9625, aDateTime.HasValue ? aDateTime.Value.ToOADate() : DateTime.Now.ToOADate()),
                TByteBuffer.BB_key_string(10, aSource),
                TByteBuffer.BB_key_string(LogIMB5.keyLogName, aName),
                TByteBuffer.BB_key_uint32(LogIMB5.keyLogLevel, (uint)aLevel),
                TByteBuffer.BB_key_string(LogIMB5.keyLogLine, aLine) }));
        }

        /// <summary>
        /// Returns true only on an exact key match. Otherwise it compares the wire types of both
        /// keys: if they agree it logs a warning, and if they differ it logs an error. Both of
        /// those cases return false.
        /// </summary>
        private bool CheckSchemaRegistration(uint aSchemaKey, string aFieldName, uint aExpectedKey)
        {
            if(aSchemaKey == aExpectedKey)
            {
                return true;
            }
            else if (TByteBuffer.KeyToWireType(aSchemaKey) == TByteBuffer.KeyToWireType(aExpectedKey))
            {
                Log.WriteLn($"Schema registration for field {aFieldName} has correct wire type but an unexpected key value of {aSchemaKey}, was expecting {aExpectedKey}", LogLevel.llWarning);
                return false;
            }
            else
            {
                Log.WriteLn($"Schema registration for field {aFieldName} has an incorrect wire type and key value of {aSchemaKey}, was expecting {aExpectedKey}", LogLevel.llError);
                return false;
            }
        }   
    }

}
