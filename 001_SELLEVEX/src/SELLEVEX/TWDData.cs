/*
 * Tracks which bins exist on an IMB5 data domain and hands out TWDBin objects for them, and
 * decodes and formats storage statistics. The constructor subscribes to the domain's event entry
 * and sends an inquiry. Both the inquiry answers and later pushed events run through
 * ProcessBinEvent, which keeps BinStates and the Bins dictionary in step and raises OnBinState.
 * GetBin, UnGetBin, RemoveBin and Cleanup share the Bins dictionary under a lock on it, while
 * BinStates has its own lock. A separate static path turns a statistics request into a JObject
 * tree through DecodeStatistics, which the formatting and lookup methods then read.
 */
using IMB.IEEE;
using IMB.IMB5;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace SELLEVEX
{
    /// <summary>
    /// Each instance is bound to one connection and one domain name for its whole life. The static
    /// members need no instance and work on a supplied URI, event entry or JObject.
    /// </summary>
    public class TWDData
    {
        /// <summary>
        /// Raised from ProcessBinEvent, so it runs on whatever thread made that call: the caller of
        /// InquireBinStates, or the event entry's delivery. The bool is the persistent flag for an
        /// added bin and null for a removed one. The constructor's inquiry runs before a caller can
        /// assign this field, so the initial states are not reported through it.
        /// </summary>
        public System.Action<string, bool?> OnBinState = null;
        /// <summary>
        /// Key names under each bin in the statistics JObject built by DecodeStatistics, also read
        /// by the formatters and lookup helpers. The three-part URI split uses etCollections as the
        /// default element type.
        /// </summary>
        public const string etCollections = "collections";
        public const string etKeyValueSets = "keyvaluesets";
        public const string etMatrices = "matrices";
        private const int STHR_NAME = -60;
        /// <summary>
        /// Width of the size column. A positive alignment value right-aligns the formatted size
        /// within 14 characters.
        /// </summary>
        private const int STHR_SIZE = 14;

        /// <summary>
        /// Matches a bin name against a semicolon-separated list, ignoring case, and needs a
        /// whole-name match: with filter "roads;Rivers", "rivers" gives true and "river" gives
        /// false. An empty filter returns aDefault instead, so the caller decides whether no filter
        /// means all or none. An empty entry, as in "a;;b", matches only an empty bin name.
        /// </summary>
        public static bool IsBin(string aBin, string aBinFilter, bool aDefault = false)
        {
            if (aBinFilter.Length > 0)
            {
                foreach (string filterBin in aBinFilter.Split(';'))
                {
                    if (aBin.Equals(filterBin, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            return aDefault;
        }

        /// <summary>
        /// A bin is in a group when its name equals the group or starts with the group plus a dot,
        /// ignoring case: group "city" covers "City" and "city.roads" but not "cityhall". aDefault
        /// only changes the empty-filter case, where true matches every bin and false matches none.
        /// </summary>
        public static bool IsBinInGroup(string aBin, string aGroupFilter, bool aDefault = false)
        {
            if (aDefault)
                return aGroupFilter.Length == 0 || aBin.Equals(aGroupFilter, StringComparison.OrdinalIgnoreCase) || aBin.StartsWith(aGroupFilter + ".", StringComparison.OrdinalIgnoreCase);
            return aGroupFilter.Length > 0 && (aBin.Equals(aGroupFilter, StringComparison.OrdinalIgnoreCase) || aBin.StartsWith(aGroupFilter + ".", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits the URI path into a bin and an element name, taking the first two segments and
        /// ignoring any further ones. "/mybin/roads" gives bin "mybin" and element "roads", and
        /// "/mybin" gives element "". PathAndQuery keeps the query string, so "/mybin/roads?x=1"
        /// yields element "roads?x=1".
        /// </summary>
        public static bool UriToBinAndElement(Uri aURI, out string aBin, out string aElementName)
        {
            // Collapsing doubled slashes and trimming both ends keeps empty segments out of the
            // usual split. A bare "/" becomes one empty segment, so aBin is "" and the method
            // still returns true.
            string[] parts = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');
            if (parts.Length != 0)
            {
                aBin = parts[0];
                aElementName = parts.Length > 1 ? parts[1] : "";
                return true;
            }
            aBin = "";
            aElementName = "";
            return false;
        }

        /// <summary>
        /// With three or more segments, the second is the element type and the third its name, as
        /// in "/mybin/matrices/od". With two segments the type defaults to etCollections, so
        /// "/mybin/roads" means the collection roads. With one segment both type and name come back
        /// empty.
        /// </summary>
        public static bool UriToBinAndElement(Uri aURI, out string aBin, out string aElementType, out string aElementName)
        {
            string[] parts = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');
            if (parts.Length != 0)
            {
                aBin = parts[0];
                if (parts.Length > 2)
                {
                    aElementType = parts[1];
                    aElementName = parts[2];
                }
                else if (parts.Length > 1)
                {
                    aElementType = etCollections;
                    aElementName = parts[1];
                }
                else
                {
                    aElementType = "";
                    aElementName = "";
                }
                return true;
            }
            aBin = "";
            aElementType = "";
            aElementName = "";
            return false;
        }

        /// <summary>
        /// Returns every segment after the bin as the path, so "/mybin/a/b" gives ["a","b"]. The
        /// range slice yields an empty array when only the bin is present.
        /// </summary>
        public static bool UriToBinAndPath(Uri aURI, out string aBin, out string[] aPath)
        {
            string[] parts = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');
            if (parts.Length != 0)
            {
                aBin = parts[0];
                aPath = parts[1..];
                return true;
            }
            aBin = "";
            aPath = Array.Empty<string>();
            return false;
        }

        /// <summary>
        /// Builds the bin view for one domain, "data" unless another is given. The event entry is
        /// subscribed and wired to ProcessBinEvent before the inquiry is sent, so pushed bin events
        /// are handled while the inquiry is outstanding. The inquiry is a blocking request, and
        /// each response body is decoded by ProcessBinEvent to fill BinStates. A zero result means
        /// success. The request-thread failure code is logged as an attempt on the IMB reader
        /// thread. Any other nonzero code leaves BinStates empty without a log line.
        /// </summary>
        public TWDData(TConnection aConnection, string aDomain = "data")
        {
            fConnection = aConnection;
            fDomain = aDomain;

            fEventEntry = fConnection.EventEntry(Domain, true, true);
            fEventEntry.Subscribe().OnEvent += ProcessBinEvent;
            TByteBuffers request_responses = EventEntry.Request(IMB5.IMB5ProtocolWorld.Inquire(), out int _rr);
            if (_rr == 0)
            {
                foreach (var body in request_responses.Buffers)
                {
                    var bb = new TByteBuffer(body);
                    ProcessBinEvent(fEventEntry, bb);
                }
            }
            else if (_rr == (byte)TMessagePartType.aptFailedRequestThread)
                Log.WriteLn("trying to open TWDData on the imb reader thread", LogLevel.llError);
        }

        /// <summary>
        /// Calls Cleanup on every TWDBin handed out so far and forgets them all. It holds the Bins
        /// lock so GetBin cannot add a bin midway. BinStates and the event subscription stay, so
        /// later bin events still update states. aDisconnect also disconnects the connection passed
        /// to the constructor.
        /// </summary>
        public virtual void Cleanup(bool aDisconnect)
        {
            lock (Bins)
            {
                foreach (TWDBin bin in Bins.Values)
                    bin.Cleanup();
                Bins.Clear();
            }
            if (aDisconnect)
                fConnection.Disconnect();
        }

        /// <summary>
        /// Finalizer that detaches ProcessBinEvent from the event entry, unsubscribes from the
        /// domain and clears the field. Cleanup does none of this.
        /// </summary>
        ~TWDData()
        {
            if (fEventEntry != null)
            {
                fEventEntry.OnEvent -= ProcessBinEvent;
                fEventEntry.UnSubscribe();
                fEventEntry = null;
            }
        }

        /// <summary>
        /// Connection passed to the constructor. The event entry and new bins are created on it,
        /// and Cleanup(true) disconnects it.
        /// </summary>
        TConnection fConnection;
        public TConnection Connection => fConnection;
        /// <summary>
        /// Domain name that selects the event entry, "data" by default.
        /// </summary>
        string fDomain;
        public string Domain => fDomain;
        /// <summary>
        /// Bin objects handed out by GetBin, keyed by the exact name passed in. The default
        /// comparer is case-sensitive, so "Roads" and "roads" get separate TWDBin objects. Every
        /// access in this class locks on this dictionary.
        /// </summary>
        public Dictionary<string, TWDBin> Bins { get; } = new Dictionary<string, TWDBin>();
        /// <summary>
        /// Last known state per bin from ProcessBinEvent. Keys are lower-cased names and the value
        /// is the persistent flag. A missing key means no add tag has been seen or the bin was
        /// removed. Guarded by its own lock, separate from Bins.
        /// </summary>
        public Dictionary<string, bool> BinStates { get; } = new Dictionary<string, bool>();
        /// <summary>
        /// Event entry for the domain. Open, remove and inquire requests go through it, and its
        /// events feed ProcessBinEvent. The finalizer sets it to null.
        /// </summary>
        TEventEntry fEventEntry;

        public TEventEntry EventEntry => fEventEntry;

        /// <summary>
        /// Returns the single TWDBin for this name, creating and registering it on first use. It
        /// then sends an open request, also when the bin was already known. IsOpen records whether
        /// that request returned zero. Failures are logged unless aLogging is false, with a
        /// separate message for calls made on the IMB reader thread. The returned object stays
        /// registered even when the open fails.
        /// </summary>
        public TWDBin GetBin(string aName, bool aLogging = true)
        {
            // The lock keeps two callers from creating two TWDBin objects for the same name.
            // UnGetBin takes the same lock, so the open request runs outside it.
            TWDBin? result;
            bool found;
            lock (Bins)
            {
                found = Bins.TryGetValue(aName, out result);
                if (!found)
                {
                    // Registering the new bin before the request means a concurrent GetBin for the
                    // same name finds this instance instead of creating another. That caller then
                    // sends its own open request.
                    result = new TWDBin(this, fConnection, aName, "bins");
                    Bins[aName] = result;
                }
            }
            {
                // Both branches send the same Open request and set IsOpen the same way. found only
                // picks between the open and re-open log texts.
                if (!found)
                {
                    TByteBuffers request_responses = fEventEntry.Request(IMB5ProtocolWorld.Open(aName), out int _rr);
                    // The ! only silences the nullable check: result was set either by TryGetValue
                    // finding an entry or by the creation above.
                    result!.IsOpen = _rr == 0;
                    if (aLogging && _rr != 0)
                    {
                        if (_rr == (byte)TMessagePartType.aptFailedRequestThread)
                            Log.WriteLn("trying to open bin " + aName + " on the imb reader thread", LogLevel.llError);
                        else
                            Log.WriteLn($"open bin {aName} request failed: {_rr}", LogLevel.llError);
                    }
                }
                else
                {
                    TByteBuffers request_responses = fEventEntry.Request(IMB5ProtocolWorld.Open(aName), out int _rr);
                    result!.IsOpen = _rr == 0;
                    if (aLogging && _rr != 0)
                    {
                        if (_rr == (byte)TMessagePartType.aptFailedRequestThread)
                            Log.WriteLn("trying to re-open bin " + aName + " on the imb reader thread", LogLevel.llError);
                        else
                            Log.WriteLn($"re-open bin {aName} request failed: {_rr}", LogLevel.llError);
                    }
                }

                return result!;
            }
        }

        /// <summary>
        /// Drops the name from Bins and reports whether it was there. The TWDBin object gets no
        /// Cleanup call here, and a later GetBin for the name creates a fresh instance.
        /// ProcessBinEvent and RemoveBin use it to forget bins after unload or removal.
        /// </summary>
        public bool UnGetBin(string aName)
        {
            lock (Bins)
                return Bins.Remove(aName);
        }

        /// <summary>
        /// Decodes one event or inquiry body as a sequence of tags, each a uint32 followed by its
        /// value, until the buffer is empty. A persistent-flag tag only sets a local value, and
        /// that value applies to every bin-add tag after it in the same buffer because it is not
        /// reset between adds. Adds and removals both update BinStates under its lock and then
        /// raise OnBinState.
        /// </summary>
        private void ProcessBinEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            string bin;
            // Starts false, so a bin-add that comes before any persistent-flag tag counts as not
            // persistent and removes the local TWDBin.
            bool isPersistent = false;
            // Stream id carried across default-case calls within this body, so
            // HandleStreamKeysOrSkip can link stream tags together.
            Guid streamKeysID = Guid.Empty;
            while (aBuffer.Remaining > 0)
            {
                uint chopType = aBuffer.BB_read_uint32();
                switch (chopType)
                {
                    case (byte)TaggedBinaryClusterBinChopTypes.ct_bin_add:
                        bin = aBuffer.BB_read_string();
                        if (!isPersistent)
                        {
                            // A non-persistent add drops the cached TWDBin, matching the "remotely
                            // unloaded" log text. A later GetBin creates a new one and sends a
                            // fresh open request.
                            if (UnGetBin(bin))
                                Log.WriteLn("locally removed remotely unloaded bin " + bin, LogLevel.llWarning);
                        }
                        // Lower-casing the key makes BinExists case-insensitive, while OnBinState
                        // still gets the name as received.
                        lock (BinStates)
                            BinStates[bin.ToLower()] = isPersistent;
                        OnBinState?.Invoke(bin, isPersistent);
                        break;
                    case (byte)TaggedBinaryClusterBinChopTypes.ct_bin_remove:
                        bin = aBuffer.BB_read_string();
                        // A removal always drops the local TWDBin, whatever persistent flag was
                        // read before it.
                        if (UnGetBin(bin))
                            Log.WriteLn("locally removed remotely removed bin " + bin, LogLevel.llWarning);
                        lock (BinStates)
                            BinStates.Remove(bin.ToLower());
                        // null tells OnBinState listeners the bin is gone, as opposed to false for
                        // a non-persistent add.
                        OnBinState?.Invoke(bin, null);
                        break;
                    case (byte)IMB5BinChopTypes.ct_bin_isPersistent:
                        isPersistent = aBuffer.BB_read_bool();
                        break;
                    default:
                        // Any other tag goes to the event entry, which either consumes stream data
                        // or skips the value. When a stream is complete, the callback decodes its
                        // bytes as a new body by re-entering ProcessBinEvent with its own
                        // persistent flag and stream id. The cast expects the stream to be a
                        // MemoryStream.
                        EventEntry.HandleStreamKeysOrSkip(aBuffer, chopType, ref streamKeysID, (aStream) => ProcessBinEvent(aEventEntry, new TByteBuffer((aStream as MemoryStream)!.ToArray())));
                        break;
                }
            }
        }

        /// <summary>
        /// Forgets the local TWDBin first, then asks the server to remove the bin, and returns true
        /// only for a zero result. The local entry is gone even when the request fails. BinStates
        /// is not touched here; it changes when a bin-remove tag reaches ProcessBinEvent.
        /// </summary>
        public bool RemoveBin(string aName)
        {
            UnGetBin(aName);
            TByteBuffers request_responses = fEventEntry.Request(IMB5ProtocolWorld.Remove(aName), out int _rr);
            if (_rr == (byte)TMessagePartType.aptFailedRequestThread)
                Log.WriteLn("trying to remove bin " + aName + " on the imb reader thread", LogLevel.llError);
            return _rr == 0;
        }
        /// <summary>
        /// Answers from BinStates only, ignoring case, and sends no request, so it reflects the
        /// last add or remove tag processed. A bin added as non-persistent still counts as
        /// existing.
        /// </summary>
        public bool BinExists(string aName)
        {
            lock (BinStates)
                return BinStates.ContainsKey(aName.ToLower());
        }

        /// <summary>
        /// Repeats the constructor's inquiry on demand and feeds every response body through
        /// ProcessBinEvent, so OnBinState fires for each bin reported. Existing BinStates entries
        /// are not cleared first; an entry only goes away through a bin-remove tag. Returns false
        /// without logging for any nonzero result code, including the reader-thread one.
        /// </summary>
        public bool InquireBinStates()
        {

            TByteBuffers request_responses = fEventEntry.Request(IMB5ProtocolWorld.Inquire(), out int _rr);
            if (_rr == 0)
            {
                foreach (var body in request_responses.Buffers)
                {
                    var bb = new TByteBuffer(body);
                    ProcessBinEvent(fEventEntry, bb);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a statistics request on the given event entry, with aFilter as the string value of
        /// the request tag. All response bodies are decoded into one JObject keyed by server. A new
        /// stream cache per call keeps stream data from separate requests apart. Returns null when
        /// the result code is not zero.
        /// </summary>
        public static JObject? RequestStatistics(TEventEntry aEventEntry, string aFilter = "")
        {
            TByteBuffers request_responses = aEventEntry.Request(TByteBuffer.BB_key_string((byte)TaggedBinaryWorldChopTypes.ct_statistics, aFilter), out int _rr);
            if (_rr == 0)
            {
                JObject result = new JObject();
                TStreamCache streamCache = new TStreamCache();

                DecodeStatistics(request_responses, result, null, streamCache);
                return result;
            }
            else
                return default;
        }

        /// <summary>
        /// Renders the tree from DecodeStatistics as an indented fixed-width report. It prints one
        /// line per server, then each bin sorted by name with "mem" when loaded, then grouped
        /// collections, key/value sets and matrices unless aShowTotalsOnly is set. aBinFilter keeps
        /// one bin by exact name, ignoring case, and does not accept a semicolon list as IsBin
        /// does. aSizeUnit is passed unchanged to HumanInterface.ReadableBytesSize. Lines are
        /// joined by newlines with no trailing one.
        /// </summary>
        public static string StatisticsToHumanReadable(JObject aStatistics, string aBinFilter = "", int aSizeUnit = -1, bool aShowTotalsOnly = false)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, JToken?> server in aStatistics)
            {
                // The size columns line up at character 65. A server line pads the key to 64 plus
                // a space. A bin line uses 3 spaces, 57 name characters and " mem " or five
                // blanks. An item line uses 9 spaces, 51 name characters and a 5-character marker.
                lines.Add($"{server.Key,-64} {HumanInterface.ReadableBytesSize((ulong)server.Value!["size"]!, aSizeUnit),STHR_SIZE}");
                List<string> binNames = new List<string>();
                if (server.Value!["bins"] is JObject serverBins)
                {
                    foreach (KeyValuePair<string, JToken?> _s in serverBins)
                    {
                        if ((aBinFilter.Length == 0) || _s.Key.Equals(aBinFilter, StringComparison.OrdinalIgnoreCase))
                            binNames.Add(_s.Key);
                    }
                    // Sorted with the default culture-aware string comparer, so the order need not
                    // match the JSON order.
                    binNames.Sort();

                    foreach (string bin in binNames)
                    {
                        if (serverBins[bin] is JObject persistentBin)
                        {
                            lines.Add($"   {bin,-57} {((bool)persistentBin["loaded"]! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)persistentBin["size"]!, aSizeUnit),STHR_SIZE}");
                            if (!aShowTotalsOnly)
                            {
                                List<string> collectionNames = new List<string>();
                                if (serverBins[bin]![etCollections] is JObject persistentCollections)
                                {
                                    foreach (KeyValuePair<string, JToken?> item in persistentCollections)
                                    {
                                        collectionNames.Add(item.Key);
                                    }
                                    if (collectionNames.Count > 0)
                                    {
                                        collectionNames.Sort();
                                        lines.Add($"      collections");
                                        foreach (string collection in collectionNames)
                                        {
                                            if (persistentCollections[collection] is JObject persistentCollection)
                                            {
                                                // Example: a loaded collection with sizeObjects
                                                // 2048, sizeDeltas 0 and sizeTimestamped 0 gets "
                                                // mem " and the size column, with nothing after it.
                                                // With sizeDeltas 512, " deltas " and the formatted
                                                // 512 are appended. A nonzero sizeTimestamped also
                                                // appends its formatted size and the number of
                                                // entries in the timestamps array.
                                                string loaded = (bool)persistentCollection["loaded"]! ? " mem " : "     ";
                                                string totalSize = HumanInterface.ReadableBytesSize((ulong)persistentCollection["sizeObjects"]!, aSizeUnit);
                                                string objectsLoaded = (bool)persistentCollection["objectsLoaded"]! ? " mem" : "";
                                                ulong sizeDeltas = (ulong)persistentCollection["sizeDeltas"]!;
                                                string deltaSize = sizeDeltas > 0 ? " deltas " + HumanInterface.ReadableBytesSize(sizeDeltas, aSizeUnit) : "";
                                                ulong sizeTimestamped = (ulong)persistentCollection["sizeTimestamped"]!;
                                                int timestamps = 0;
                                                // A missing or non-array timestamps value counts as
                                                // zero timestamps.
                                                if (persistentCollection["timestamps"] is JArray _ts)
                                                    timestamps = _ts.Count;
                                                string timestampsSize = sizeTimestamped > 0 ? $" timestamped {HumanInterface.ReadableBytesSize(sizeTimestamped, aSizeUnit)} ({timestamps} timestamps)" : "";
                                                lines.Add($"         {collection,-51}{loaded}{totalSize,STHR_SIZE}{objectsLoaded}{deltaSize}{timestampsSize}");
                                            }
                                        }
                                    }

                                    // Key/value set lines carry only the loaded flag and
                                    // sizeObjects, with no objects-loaded marker and no delta or
                                    // timestamp figures.
                                    List<string> keyValueSetNames = new List<string>();
                                    if (serverBins[bin]![etKeyValueSets] is JObject persistentKeyValueSets)
                                    {
                                        foreach (KeyValuePair<string, JToken?> item in persistentKeyValueSets)
                                        {
                                            keyValueSetNames.Add(item.Key);
                                        }
                                        if (keyValueSetNames.Count > 0)
                                        {
                                            keyValueSetNames.Sort();
                                            lines.Add($"      key/value sets");
                                            foreach (string keyvalueset in keyValueSetNames)
                                            {
                                                if (persistentKeyValueSets[keyvalueset] is JObject persistentKeyValueSet)
                                                {
                                                    lines.Add($"         {keyvalueset,-51} {(((bool)persistentKeyValueSet["loaded"])! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)persistentKeyValueSet["sizeObjects"]!, aSizeUnit),STHR_SIZE}");
                                                }
                                            }
                                        }

                                        // Matrices are listed inside the key/value sets block, so
                                        // they appear only when the bin has a keyvaluesets object.
                                        // DecodeStatistics adds that object to every bin, even an
                                        // empty one.
                                        List<string> matrixNames = new List<string>();
                                        if (serverBins[bin]![etMatrices] is JObject persistentMatrices)
                                        {
                                            foreach (KeyValuePair<string, JToken?> item in persistentMatrices)
                                            {
                                                matrixNames.Add(item.Key);
                                            }
                                            if (matrixNames.Count > 0)
                                            {
                                                matrixNames.Sort();
                                                lines.Add($"      matrices");
                                                foreach (string matrix in matrixNames)
                                                {
                                                    if (persistentMatrices[matrix] is JObject persistentMatrix)
                                                    {
                                                        string loaded = (bool)persistentMatrix["loaded"]! ? " mem " : "     ";
                                                        string totalSize = HumanInterface.ReadableBytesSize((ulong)persistentMatrix["sizeObjects"]!, aSizeUnit);
                                                        string objectsLoaded = (bool)persistentMatrix["objectsLoaded"]! ? " mem" : "";
                                                        lines.Add($"         {matrix,-51}{loaded}{totalSize,STHR_SIZE}{objectsLoaded}");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Produces a tab-separated listing that includes only loaded bins and only loaded items.
        /// Each bin shows its raw size and last-active time. Each item shows its size, then the
        /// last-inquired, last-updated and last-saved times converted by ConvertIMB5UTCTimeStamp.
        /// There is no filter, sizes are not formatted, and item kinds share the same layout
        /// without headings, with the bin name repeated in the first column.
        /// </summary>
        public static string StatisticsToDev(JObject aStatistics)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, JToken?> server in aStatistics)
            {
                lines.Add($"{server.Key}\t\t{server.Value!["size"]!}");
                List<string> binNames = new List<string>();
                if (server.Value!["bins"] is JObject serverBins)
                {
                    foreach (KeyValuePair<string, JToken?> _s in serverBins)
                    {
                        binNames.Add(_s.Key);
                    }
                    binNames.Sort();

                    foreach (string bin in binNames)
                    {
                        // Unloaded bins are skipped together with all their items.
                        if (serverBins[bin] is JObject persistentBin && (bool)persistentBin["loaded"]!)
                        {
                            lines.Add($"{bin}\t\t\t{persistentBin["size"]!}\t\t{ConvertIMB5UTCTimeStamp((double)persistentBin["lastActive"]!)}");
                            List<string> collectionNames = new List<string>();
                            if (serverBins[bin]![etCollections] is JObject persistentCollections)
                            {
                                foreach (KeyValuePair<string, JToken?> item in persistentCollections)
                                {
                                    collectionNames.Add(item.Key);
                                }
                                if (collectionNames.Count > 0)
                                {
                                    collectionNames.Sort();
                                    foreach (string collection in collectionNames)
                                    {
                                        if (persistentCollections[collection] is JObject persistentCollection && (bool)persistentCollection["loaded"]!)
                                        {
                                            // A collection's size here is sizeObjects plus
                                            // sizeDeltas and leaves out sizeTimestamped, so 1000
                                            // and 200 show as 1200. Times that were never set are
                                            // 0 and print as an empty field.
                                            lines.Add($"{bin}\t{collection}\t\t\t{(ulong)persistentCollection["sizeObjects"]! + (ulong)persistentCollection["sizeDeltas"]!}\t{ConvertIMB5UTCTimeStamp((double)persistentCollection["lastInquired"]!)}\t{ConvertIMB5UTCTimeStamp((double)persistentCollection["lastUpdated"]!)}\t{ConvertIMB5UTCTimeStamp((double)persistentCollection["lastSaved"]!)}");
                                        }
                                    }
                                }

                                List<string> keyValueSetNames = new List<string>();
                                if (serverBins[bin]![etKeyValueSets] is JObject persistentKeyValueSets)
                                {
                                    foreach (KeyValuePair<string, JToken?> item in persistentKeyValueSets)
                                    {
                                        keyValueSetNames.Add(item.Key);
                                    }
                                    if (keyValueSetNames.Count > 0)
                                    {
                                        keyValueSetNames.Sort();
                                        foreach (string keyvalueset in keyValueSetNames)
                                        {
                                            if (persistentKeyValueSets[keyvalueset] is JObject persistentKeyValueSet && (bool)persistentKeyValueSet["loaded"]!)
                                            {
                                                lines.Add($"{bin}\t{keyvalueset}\t\t\t{(ulong)persistentKeyValueSet["sizeObjects"]!}\t{ConvertIMB5UTCTimeStamp((double)persistentKeyValueSet["lastInquired"]!)}\t{ConvertIMB5UTCTimeStamp((double)persistentKeyValueSet["lastUpdated"]!)}\t{ConvertIMB5UTCTimeStamp((double)persistentKeyValueSet["lastSaved"]!)}");
                                            }
                                        }
                                    }

                                    // As in the human-readable report, matrices are reached only
                                    // through the key/value sets block.
                                    List<string> matrixNames = new List<string>();
                                    if (serverBins[bin]![etMatrices] is JObject persistentMatrices)
                                    {
                                        foreach (KeyValuePair<string, JToken?> item in persistentMatrices)
                                        {
                                            matrixNames.Add(item.Key);
                                        }
                                        if (matrixNames.Count > 0)
                                        {
                                            matrixNames.Sort();
                                            foreach (string matrix in matrixNames)
                                            {
                                                if (persistentMatrices[matrix] is JObject persistentMatrix && (bool)persistentMatrix["loaded"]!)
                                                {
                                                    lines.Add($"{bin}\t{matrix}\t\t\t{(ulong)persistentMatrix["sizeObjects"]!}\t{ConvertIMB5UTCTimeStamp((double)persistentMatrix["lastInquired"]!)}\t{ConvertIMB5UTCTimeStamp((double)persistentMatrix["lastUpdated"]!)}\t{ConvertIMB5UTCTimeStamp((double)persistentMatrix["lastSaved"]!)}");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Lists only loaded bins. Within them it lists collections and matrices whose loaded and
        /// objectsLoaded flags are both true, and key/value sets that are loaded, each with a
        /// letter prefix. Sizes use ReadableBytesSize's default unit. The last line gives the sum
        /// of sizeObjects of every listed item; deltas and timestamped sizes are shown per
        /// collection but not added. Example: collections of 300 and 200 plus a key/value set of
        /// 100 give a total of 600.
        /// </summary>
        public static string StatisticsToOnlyLoaded(JObject aStatistics)
        {
            List<string> lines = new List<string>();
            // Accumulated over every server in aStatistics, not reset per server.
            ulong totalmem = 0;

            foreach (KeyValuePair<string, JToken?> server in aStatistics)
            {
                lines.Add($"{server.Key,-64} {HumanInterface.ReadableBytesSize((ulong)server.Value!["size"]!),STHR_SIZE}");
                List<string> binNames = new List<string>();

                if (server.Value!["bins"] is JObject serverBins)
                {
                    foreach (KeyValuePair<string, JToken?> _s in serverBins)
                        binNames.Add(_s.Key);
                    binNames.Sort();

                    foreach (string bin in binNames)
                    {
                        if (serverBins[bin] is JObject persistentBin && (bool)persistentBin["loaded"]!)
                        {
                            // The bin is already known to be loaded here, so the marker shows
                            // "mem".
                            lines.Add($"   {bin,-57} {((bool)persistentBin["loaded"]! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)persistentBin["size"]!),STHR_SIZE}");
                            List<string> collectionNames = new List<string>();
                            if (serverBins[bin]![etCollections] is JObject persistentCollections)
                            {
                                foreach (KeyValuePair<string, JToken?> item in persistentCollections)
                                {
                                    collectionNames.Add(item.Key);
                                }
                                if (collectionNames.Count > 0)
                                {
                                    collectionNames.Sort();
                                    foreach (string collection in collectionNames)
                                    {
                                        if (persistentCollections[collection] is JObject persistentCollection)
                                        {
                                            // A collection that is loaded but whose objects are
                                            // not is left out entirely, and its size does not
                                            // reach the total.
                                            bool isLoaded = (bool)persistentCollection["loaded"]!;
                                            string loaded = isLoaded ? " mem " : "     ";
                                            if (isLoaded)
                                            {
                                                bool objectsLoaded = (bool)persistentCollection["objectsLoaded"]!;
                                                string strObjectsLoaded = objectsLoaded ? " mem" : "";
                                                if (objectsLoaded)
                                                {
                                                    ulong sizeObjects = (ulong)persistentCollection["sizeObjects"]!;
                                                    string totalSize = HumanInterface.ReadableBytesSize(sizeObjects);
                                                    ulong sizeDeltas = (ulong)persistentCollection["sizeDeltas"]!;
                                                    string deltaSize = sizeDeltas > 0 ? " deltas " + HumanInterface.ReadableBytesSize(sizeDeltas) : "";
                                                    ulong sizeTimestamped = (ulong)persistentCollection["sizeTimestamped"]!;
                                                    string timestampsSize = sizeTimestamped > 0 ? " timestamped " + HumanInterface.ReadableBytesSize(sizeTimestamped) : "";
                                                    lines.Add($"       C {collection,-51}{loaded}{totalSize,STHR_SIZE}{strObjectsLoaded}{deltaSize}{timestampsSize}");
                                                    // Only sizeObjects goes into the total; deltas and
                                                    // timestamped sizes appear only in the line text.
                                                    totalmem += sizeObjects;
                                                }
                                            }
                                        }
                                    }
                                }

                                List<string> keyValueSetNames = new List<string>();
                                if (serverBins[bin]![etKeyValueSets] is JObject persistentKeyValueSets)
                                {
                                    foreach (KeyValuePair<string, JToken?> item in persistentKeyValueSets)
                                    {
                                        keyValueSetNames.Add(item.Key);
                                    }
                                    if (keyValueSetNames.Count > 0)
                                    {
                                        keyValueSetNames.Sort();
                                        foreach (string keyvalueset in keyValueSetNames)
                                        {
                                            // Key/value sets need only the loaded flag to be
                                            // listed and counted.
                                            if (persistentKeyValueSets[keyvalueset] is JObject persistentKeyValueSet && (bool)persistentKeyValueSet["loaded"]!)
                                            {
                                                ulong sizeObjects = (ulong)persistentKeyValueSet["sizeObjects"]!;
                                                lines.Add($"       K {keyvalueset,-51} {(((bool)persistentKeyValueSet["loaded"])! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize(sizeObjects),STHR_SIZE}");
                                                totalmem += sizeObjects;
                                            }
                                        }
                                    }

                                    List<string> matrixNames = new List<string>();
                                    if (serverBins[bin]![etMatrices] is JObject persistentMatrices)
                                    {
                                        foreach (KeyValuePair<string, JToken?> item in persistentMatrices)
                                        {
                                            matrixNames.Add(item.Key);
                                        }
                                        if (matrixNames.Count > 0)
                                        {
                                            matrixNames.Sort();
                                            foreach (string matrix in matrixNames)
                                            {
                                                if (persistentMatrices[matrix] is JObject persistentMatrix)
                                                {
                                                    bool isLoaded = (bool)persistentMatrix["loaded"]!;
                                                    string loaded = isLoaded ? " mem " : "     ";
                                                    // Matrices, like collections, need both loaded and
                                                    // objectsLoaded before they are listed and counted.
                                                    if (isLoaded)
                                                    {
                                                        bool objectsLoaded = (bool)persistentMatrix["objectsLoaded"]!;
                                                        string strObjectsLoaded = objectsLoaded ? " mem" : "";
                                                        if (objectsLoaded)
                                                        {
                                                            ulong sizeObjects = (ulong)persistentMatrix["sizeObjects"]!;
                                                            string totalSize = HumanInterface.ReadableBytesSize(sizeObjects);
                                                            lines.Add($"       C {matrix,-51}{loaded}{totalSize,STHR_SIZE}{strObjectsLoaded}");
                                                            totalmem += sizeObjects;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The total line is added even when nothing is loaded, showing the formatted size of
            // 0.
            lines.Add($"total loaded mem " + HumanInterface.ReadableBytesSize(totalmem));

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Treats the value as an OLE Automation date in UTC and returns the same instant as a
        /// local-time OLE date number, formatted with the current culture. 0 means never set and
        /// returns an empty string. FromOADate gives an unspecified kind, which ToLocalTime treats
        /// as UTC. In a zone two hours ahead of UTC, 45000.5 becomes about 45000.5833.
        /// </summary>
        public static string ConvertIMB5UTCTimeStamp(double aValue)
        {
            if (aValue == 0)
                return "";
            DateTime d = DateTime.FromOADate(aValue);
            d = d.ToLocalTime();
            return d.ToOADate().ToString();
        }

        /// <summary>
        /// Merges statistics response bodies into aResult as server key, then size and bins, then
        /// each bin's loaded, lastActive, size, collections, keyvaluesets and matrices. Each body
        /// is a flat tag stream: value tags set pending fields, and a collection, key/value set or
        /// matrix name tag writes an entry built from them. Server and bin tags switch the current
        /// parent and close the previous bin. Each bin's size is the sum of its items, and each
        /// server's size is the sum of its bins.
        /// </summary>
        public static void DecodeStatistics(TByteBuffers aRequestResponses, JObject aResult, JObject? aSource, TStreamCache aStreamCache)
        {
            // currentServer and its running size live outside the body loop. A body that starts
            // without a server tag therefore keeps adding to the previous body's server, while the
            // per-bin state below starts fresh for each body.
            JObject? currentServer = null;
            ulong currentServerSize = 0;
            foreach (var body in aRequestResponses.Buffers)
            {
                TByteBuffer bb = new TByteBuffer(body);
                Guid serverKey = Guid.Empty;
                string bin = "";
                // isPersistent, the three sizes and objectsLoaded are not reset after an item is
                // written. An item therefore takes the latest values sent in this body, possibly
                // ones sent for an earlier item. Only the three last-* times are reset after each
                // item, and lastActive after each bin.
                bool isPersistent = false;
                ulong sizeObjects = 0;
                ulong sizeTimestamped = 0;
                ulong sizeDeltas = 0;
                ulong currentBinSize = 0;
                // Stays null until an objects-loaded tag arrives; if none does, null is written
                // into the item's objectsLoaded field.
                bool? objectsLoaded = null;
                TByteBuffer? bbTimeStamps = null;
                JArray timeStamps = new JArray();
                JObject? currentBin = null;
                JObject? currentBins = null;
                JObject? collections = null;
                JObject? keyValueSets = null;
                JObject? matrices = null;
                double lastActive = 0;
                double lastInquired = 0;
                double lastUpdated = 0;
                double lastSaved = 0;
                Guid streamCache = Guid.Empty;
                while (bb.Remaining > 0)
                {
                    uint chopType = bb.BB_read_uint32();
                    switch (chopType)
                    {
                        case (byte)IMB5BinChopTypes.ct_bin_isPersistent:
                            isPersistent = bb.BB_read_bool();
                            break;
                        case (uint)TaggedBinaryBinChopTypes.ct_statistics_current_bin_sizeDeltas:
                            sizeDeltas = bb.BB_read_uint64();
                            break;
                        case (uint)TaggedBinaryBinChopTypes.ct_statistics_current_bin_sizeObjects:
                            sizeObjects = bb.BB_read_uint64();
                            break;
                        case (uint)TaggedBinaryBinChopTypes.ct_statistics_current_bin_objectsLoaded:
                            objectsLoaded = bb.BB_read_bool();
                            break;
                        case (uint)TaggedBinaryClusterBinChopTypes.ct_statistics_lastActive:
                            lastActive = bb.BB_read_double();
                            break;
                        case (uint)TaggedBinaryClusterBinChopTypes.ct_statistics_lastInquired:
                            lastInquired = bb.BB_read_double();
                            break;
                        case (uint)TaggedBinaryClusterBinChopTypes.ct_statistics_lastUpdated:
                            lastUpdated = bb.BB_read_double();
                            break;
                        case (uint)TaggedBinaryClusterBinChopTypes.ct_statistics_lastSaved:
                            lastSaved = bb.BB_read_double();
                            break;
                        case (uint)TaggedBinaryBinChopTypes.ct_statistics_current_sizeTimestamped:
                            sizeTimestamped = bb.BB_read_uint64();
                            break;
                        case (uint)TaggedBinaryBinChopTypes.ct_statistics_current_timestamps:
                            // The value is a nested byte block holding doubles back to back. Each
                            // such tag replaces the array, so an item uses the last block sent
                            // before it.
                            bbTimeStamps = new TByteBuffer(bb.BB_read_bytes());
                            timeStamps = new JArray();
                            while (bbTimeStamps.Remaining > 0)
                            {
                                double ts = bbTimeStamps.BB_read_double();
                                timeStamps.Add(ts);
                            }
                            break;
                        // A new server first closes the open bin, adding its size to the old
                        // server's total, then stores that total on the old server and restarts
                        // the count. The key is the GUID in "N" format, 32 hex digits without
                        // hyphens, and GetOrAddObject merges repeated keys into one object.
                        case (uint)TaggedBinarySharedChopTypes.ct_statistics_server:
                            serverKey = bb.BB_read_guid();
                            if (currentBin != null)
                            {
                                currentBin["size"] = currentBinSize;
                                currentServerSize += currentBinSize;
                                currentBin = null;
                                currentBinSize = 0;
                            }
                            if (currentServer != null)
                                currentServer["size"] = currentServerSize;
                            currentServerSize = 0;
                            currentServer = GetOrAddObject(aResult, serverKey.ToString("N"));
                            // Cleared so the next bin tag looks up or creates the bins object
                            // under the new server.
                            currentBins = null;
                            break;
                        // Closing the previous bin adds its size to the server total, and
                        // currentBinSize is zeroed once the new bin is set up. A server tag must
                        // already have set currentServer in this or an earlier body, or the bins
                        // lookup fails on null.
                        case (uint)TaggedBinarySharedChopTypes.ct_statistics_bin:
                            if (currentBin != null)
                            {
                                currentBin["size"] = currentBinSize;
                                currentServerSize += currentBinSize;
                            }
                            bin = bb.BB_read_string();
                            if (currentBins == null)
                                currentBins = GetOrAddObject(currentServer!, "bins");
                            currentBin = GetOrAddObject(currentBins, bin);
                            // The bin's loaded flag is the persistent flag last read. lastActive
                            // is consumed here and reset so the next bin does not inherit it. All
                            // three item groups are created up front, so every bin gets
                            // collections, keyvaluesets and matrices objects even when they are
                            // empty.
                            currentBin["loaded"] = isPersistent;
                            currentBin["lastActive"] = lastActive;
                            collections = GetOrAddObject(currentBin, etCollections);
                            keyValueSets = GetOrAddObject(currentBin, etKeyValueSets);
                            matrices = GetOrAddObject(currentBin, etMatrices);
                            currentBinSize = 0;
                            lastActive = 0;
                            break;
                        case (uint)TaggedBinarySharedChopTypes.ct_source_item:
                            string collection = bb.BB_read_string();
                            // Writing by name replaces any earlier entry of the same name rather
                            // than merging. Collections are the only items that carry deltas,
                            // timestamped size and the timestamps array.
                            collections![collection] = new JObject()
                            {
                                ["loaded"] = (isPersistent),
                                ["sizeDeltas"] = (sizeDeltas),
                                ["sizeObjects"] = (sizeObjects),
                                ["objectsLoaded"] = (objectsLoaded),
                                ["lastInquired"] = (lastInquired),
                                ["lastUpdated"] = (lastUpdated),
                                ["lastSaved"] = (lastSaved),
                                ["sizeTimestamped"] = (sizeTimestamped),
                                ["timestamps"] = (timeStamps)
                            };
                            // Example: sizeObjects 100, sizeDeltas 20 and sizeTimestamped 5 add
                            // 125 to the bin. A following key/value set of 50 raises the bin to
                            // 175, and that figure goes to the server total when the bin is
                            // closed.
                            currentBinSize += sizeDeltas + sizeObjects + sizeTimestamped;
                            lastInquired = 0;
                            lastUpdated = 0;
                            lastSaved = 0;
                            break;
                        case (uint)TaggedBinarySharedChopTypes.ct_statistics_keyvalueset:
                            string keyvalueset = bb.BB_read_string();
                            keyValueSets![keyvalueset] = new JObject()
                            {
                                ["loaded"] = (isPersistent),
                                ["sizeObjects"] = (sizeObjects),
                                ["lastInquired"] = (lastInquired),
                                ["lastUpdated"] = (lastUpdated),
                                ["lastSaved"] = (lastSaved)
                            };
                            // Key/value sets add only sizeObjects to the bin.
                            currentBinSize += sizeObjects;
                            lastInquired = 0;
                            lastUpdated = 0;
                            lastSaved = 0;
                            break;
                        case (uint)TaggedBinarySharedChopTypes.ct_statistics_matrix:
                            string matrix = bb.BB_read_string();
                            matrices![matrix] = new JObject()
                            {
                                ["loaded"] = (isPersistent),
                                ["sizeObjects"] = (sizeObjects),
                                ["objectsLoaded"] = (objectsLoaded),
                                ["lastInquired"] = (lastInquired),
                                ["lastUpdated"] = (lastUpdated),
                                ["lastSaved"] = (lastSaved)
                            };
                            currentBinSize += sizeObjects;
                            lastInquired = 0;
                            lastUpdated = 0;
                            lastSaved = 0;
                            break;
                        default:
                            // Other tags go to the stream cache. When a stream completes, a nested
                            // call decodes it into the same aResult and the same cache. That call
                            // starts with no current server, so the stream's data lands only under
                            // server and bin tags found in the stream itself.
                            aStreamCache.HandleStreamKeysOrSkip(bb, chopType, ref streamCache, (aStream) => DecodeStatistics(new TByteBuffers(aStream), aResult, aSource, aStreamCache));
                            break;
                    }
                }
                // The body's last bin and server are closed here, since no further tag will close
                // them.
                if (currentBin != null)
                {
                    currentBin["size"] = currentBinSize;
                    currentServerSize += currentBinSize;
                }
                if (currentServer != null)
                    currentServer["size"] = currentServerSize;
            }
        }

        /// <summary>
        /// Returns the child object under aKey, adding an empty one when the key is absent. An
        /// existing value that is not a JObject makes the cast throw InvalidCastException.
        /// </summary>
        public static JObject GetOrAddObject(JObject aObject, string aKey)
        {
            if (aObject.ContainsKey(aKey))
                return (JObject)aObject[aKey]!;
            JObject result = new JObject();
            aObject[aKey] = result;
            return result;
        }
        /// <summary>
        /// Searches every server in the decoded statistics for the bin and then the collection,
        /// comparing both names without case, and returns the first match in server order. Returns
        /// null when aStatistics is null, nothing matches, or the match is not an object.
        /// </summary>
        public static JObject? GetCollectionStatistics(JObject? aStatistics, string aBinName, string aCollectionName)
        {
            if (aStatistics != null)
                foreach (KeyValuePair<string, JToken?> source in aStatistics)
                    if (source.Value!["bins"] is JObject sourceBins)
                        foreach (KeyValuePair<string, JToken?> bin in sourceBins)
                            if (bin.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                                if (bin.Value![etCollections] is JObject sourceCollections)
                                    foreach (KeyValuePair<string, JToken?> collection in sourceCollections)
                                        if (collection.Key.Equals(aCollectionName, StringComparison.OrdinalIgnoreCase))
                                            return collection.Value as JObject;
            return null;
        }

        /// <summary>
        /// Same search as GetCollectionStatistics, but in the bin's keyvaluesets group.
        /// </summary>
        public static JObject? GetKeyValueSetStatistics(JObject? aStatistics, string aBinName, string aKeyValueSetName)
        {
            if (aStatistics != null)
                foreach (KeyValuePair<string, JToken?> source in aStatistics)
                    if (source.Value!["bins"] is JObject sourceBins)
                        foreach (KeyValuePair<string, JToken?> bin in sourceBins)
                            if (bin.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                                if (bin.Value![etKeyValueSets] is JObject sourceCollections)
                                    foreach (KeyValuePair<string, JToken?> collection in sourceCollections)
                                        if (collection.Key.Equals(aKeyValueSetName, StringComparison.OrdinalIgnoreCase))
                                            return collection.Value as JObject;
            return null;
        }

        /// <summary>
        /// Same search as GetCollectionStatistics, but in the bin's matrices group.
        /// </summary>
        public static JObject? GetMatrixStatistics(JObject? aStatistics, string aBinName, string aMatrixName)
        {
            if (aStatistics != null)
                foreach (KeyValuePair<string, JToken?> source in aStatistics)
                    if (source.Value!["bins"] is JObject sourceBins)
                        foreach (KeyValuePair<string, JToken?> bin in sourceBins)
                            if (bin.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                                if (bin.Value![etMatrices] is JObject sourceCollections)
                                    foreach (KeyValuePair<string, JToken?> collection in sourceCollections)
                                        if (collection.Key.Equals(aMatrixName, StringComparison.OrdinalIgnoreCase))
                                            return collection.Value as JObject;
            return null;
        }

        /// <summary>
        /// Returns the whole bin object, with its size and item groups, from the first server that
        /// has the bin. Data for the same bin on other servers is not combined.
        /// </summary>
        public static JObject? GetBinStatistics(JObject? aStatistics, string aBinName)
        {
            if (aStatistics != null)
                foreach (KeyValuePair<string, JToken?> source in aStatistics)
                    if (source.Value!["bins"] is JObject sourceBins)
                        foreach (KeyValuePair<string, JToken?> bin in sourceBins)
                            if (bin.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                                return bin.Value as JObject;
            return null;
        }
    }
}
