/*
 * Keeps a client-side view of the bins in a remote world store reached over an IMB connection, and
 * turns the store's statistics reports into JSON and text. The constructor subscribes to the
 * domain's event entry and then seeds BinStates with an inquiry. From then on, events and later
 * inquiry replies all pass through ProcessBinEvent, which updates BinStates, drops stale proxies
 * from Bins and raises OnBinState. GetBin, UnGetBin, RenameBin and RemoveBin send requests on the
 * same event entry, and Bins and BinStates are each guarded by a lock on the dictionary itself.
 * The static statistics members decode report buffers into a JSON tree keyed by store id, bin and
 * element, and the formatting and lookup methods walk that tree.
 */
using IMB5;
using IMB5.IMB5;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SELLEVEX
{
    /// <summary>world database</summary>
    public class TWDData
    {
        /// <summary>
        /// Timeout passed unchanged to the event entry's Request by RenameBin when the caller gives
        /// none; the unit is whatever Request expects.
        /// </summary>
        public const int DEFAULT_RENAME_BIN_TIMEOUT = 60;

        /// <summary>
        /// Property names of a bin's three element groups in the statistics JSON.
        /// UriToBinAndElement also uses etCollections as the element type when a URI gives only a
        /// bin and an element name.
        /// </summary>
        public const string etCollections = "collections";
        public const string etKeyValueSets = "keyvaluesets";
        public const string etMatrices = "matrices";

        /// <summary>
        /// Keys of the key/value byte-buffer protocol spoken with the store. Each value is read
        /// right after its uint32 key, so a key must match the store's numbering exactly or the
        /// following reads go out of step.
        /// </summary>
        private const uint pvStoreID = 10;
        private const uint pvStoreRemove = 90;
        private const uint pvStoreActive = 98;
        private const uint pvStoreLoaded = 112;
        private const uint pvStoreName = 210;
        private const uint pvStoreRename = 226;
        private const uint pvStoreReport = 242;
        private const uint pvStoreBinName = 10410;
        private const uint pvStoreKeyValueSetName = 10418;
        private const uint pvStoreCollectionName = 10426;
        private const uint pvStoreMatrixName = 10434;
        private const uint pvStoreSizeObjects = 10488;
        private const uint pvStoreSizeDeltas = 10496;
        private const uint pvObjectsLoaded = 10504;
        private const uint pvStoreLastActive = 10521;
        private const uint pvStoreLastInquired = 10529;
        private const uint pvStoreLastUpdated = 10537;
        private const uint pvStoreLastSaved = 10545;
        private const uint pvStoreSizeTimestamped = 10552;
        private const uint pvStoreTimestamps = 10562;

        /// <summary>
        /// Request result that this class reports as a call made on the IMB reader thread. It is
        /// only logged and is not treated apart from any other non-zero result.
        /// </summary>
        private const int oeReaderThread = 64;

        /// <summary>bin states</summary>
        public Dictionary<string, TWDBin> Bins { get; } = [];

        /// <summary>
        /// Last known state of every bin the store reported, keyed by the lowercased bin name. The
        /// value is the loaded flag that came with the bin's latest active event, so true means
        /// loaded and false means known but not loaded. Removed bins are deleted from it.
        /// </summary>
        public Dictionary<string, bool> BinStates { get; } = [];
        /// <summary>
        /// Raised by ProcessBinEvent after BinStates changes and outside its lock, with the bin
        /// name in the case the store sent. The flag is true or false for an active event and null
        /// for a removal. It can run on whatever thread delivers events, and also on the caller's
        /// thread during the constructor or InquireBinStates.
        /// </summary>
        public Action<string, bool?>? OnBinState;

        /// <summary>
        /// Matches a bin against a semicolon-separated list of exact names, ignoring case. For
        /// example, "Roads" against "roads;rail" gives true, while "road" gives false. An empty
        /// filter returns aDefault, so callers choose whether "no filter" means all or none.
        /// </summary>
        public static bool IsBin(string aBin, string aBinFilter, bool aDefault = false)
        {
            if (aBinFilter.Length > 0)
            {
                string[] lBins = aBinFilter.Split(';');
                foreach (string lBin in lBins)
                    if (aBin.Equals(lBin, StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            return aDefault;
        }

        /// <summary>
        /// determine if a given bin is part of the specified bin group
        /// </summary>
        /// <param name="aBin">bin name</param>
        /// <param name="aGroupFilter">root bin name</param>
        /// <param name="aDefault">the default value</param>
        /// <returns>match result</returns>
        public static bool IsBinInGroup(string aBin, string aGroupFilter, bool aDefault = false)
        {
            // An empty group gives true here and false in the line after, so an empty group always
            // returns aDefault. A non-empty group matches the same way in both branches. For
            // example, group "city" matches "city" and "City.North", but not "cityhall", because a
            // dot must follow the group name.
            if (aDefault)
                return aGroupFilter.Length == 0 || aBin.Equals(aGroupFilter, StringComparison.OrdinalIgnoreCase) || aBin.StartsWith(aGroupFilter + ".", StringComparison.OrdinalIgnoreCase);
            return aGroupFilter.Length > 0 && (aBin.Equals(aGroupFilter, StringComparison.OrdinalIgnoreCase) || aBin.StartsWith(aGroupFilter + ".", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The base bin of a bin: its group, the part of its name before the first dot.
        /// </summary>
        public static string BinName2BaseBinName(string aBinName)
        {
            // Split always yields at least one part, so a name without a dot comes back whole. For
            // example, "city.north.roads" gives "city".
            return aBinName.Split('.')[0];
        }

        const int STHR_NAME = -60;
        /// <summary>
        /// Right-aligned column width of the human-readable size strings in the text reports.
        /// </summary>
        const int STHR_SIZE = 14;

        /// <summary>
        /// The connection that owns the event entry. Cleanup can disconnect it, and TWDBin proxies
        /// are handed it when GetBin creates them.
        /// </summary>
        private readonly TConnection fConnection;
        private readonly string fDomain;
        /// <summary>
        /// Nullable because the finalizer clears it after unsubscribing. Until then, every request
        /// and the subscription go through this one entry.
        /// </summary>
        private TEventEntry? fEventEntry;

        public TWDData(TConnection aConnection, string aDomain = "data")
        {
            fConnection = aConnection;
            fDomain = aDomain;

            // The handler is attached before the inquiry is sent, so a bin change that happens
            // while the inquiry runs still reaches BinStates through the event path.
            fEventEntry = fConnection.EventEntry(Domain);
            fEventEntry.Subscribe().OnEvent += ProcessBinEvent;

            // The inquiry reply is a set of buffers in the same key format as live events. Feeding
            // them through ProcessBinEvent fills BinStates as if each bin had just announced
            // itself. A failed inquiry leaves BinStates empty without raising an error.
            TByteBuffers? lResponse = EventEntry.Request(IMB5ProtocolWorld.Inquire(), out int lResult);
            if (lResult == 0)
            {
                foreach (byte[] lBytes in lResponse!.Buffers)
                    ProcessBinEvent(fEventEntry, new TByteBuffer(lBytes));
            }
            else if (lResult == oeReaderThread)
                Log.WriteLn("trying to open TWDData on the imb reader thread", LogLevel.llError);
        }

        /// <summary>
        /// Removes the handler and unsubscribes if that has not happened yet. fEventEntry is set to
        /// null afterwards, so the property and any later request see no entry.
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
        /// Calls Cleanup on every cached proxy and then empties Bins, all under the Bins lock so
        /// that GetBin cannot add a proxy halfway through. BinStates is left as it is, so BinExists
        /// still answers from the last reports. Pass aDisconnect only when nothing else uses the
        /// connection.
        /// </summary>
        public virtual void Cleanup(bool aDisconnect = false)
        {
            lock (Bins)
            {
                foreach (var item in Bins)
                {
                    item.Value.Cleanup();
                }
                Bins.Clear();
            }

            if (aDisconnect)
                fConnection.Disconnect();
        }

        public TConnection Connection { get { return fConnection; } }
        public string Domain { get { return fDomain; } }
        public TEventEntry? EventEntry { get { return fEventEntry; } }

        /// <summary>
        /// Collects the distinct group names, meaning the part before the first dot, of all bins in
        /// BinStates. Because the keys are stored lowercased, the groups come back lowercased too.
        /// For example, "city.north", "city.south" and "rail" give "city" and "rail". The result is
        /// a list copied out under the lock, with no set order.
        /// </summary>
        public List<string> BinStates2BinGroups()
        {
            HashSet<string> lResult = new(StringComparer.OrdinalIgnoreCase);
            lock (BinStates)
            {
                foreach (KeyValuePair<string, bool> item in BinStates)
                {
                    string[] lPathParts = item.Key.Split(".");
                    string lRootPath = lPathParts[0];
                    _ = lResult.Add(lRootPath);
                }
            }
            return [.. lResult];
        }

        /// <summary>Obtain a Bin proxy by Bin name</summary>
        /// <param name="aName">The Bin's name</param>
        /// <param name="aLogging">Log if the bin was successfully opened</param>
        /// <param name="aCreateIfNotExists">Without it, a bin the store does not hold gives null</param>
        /// <returns>The Bin</returns>
        public TWDBin GetBin(string aName, bool aLogging = true, bool aCreateIfNotExists = true)
        {
            // BinExists looks in BinStates, which only holds bins the store has reported. With
            // aCreateIfNotExists false, an unreported bin therefore yields null even when the
            // store could open it.
            if (!aCreateIfNotExists && !BinExists(aName))
                return null!;
            // The lock covers the lookup and the insertion, so two callers never create
            // separate proxies for the same name. The open request runs outside the lock.
            TWDBin? lResult;
            // Bins uses the default case-sensitive comparer, so "City" and "city" get separate
            // proxies, while BinStates treats them as one bin.
            bool lFound;
            lock (Bins)
            {
                lFound = Bins.TryGetValue(aName, out lResult);
                if (!lFound)
                {
                    lResult = new TWDBin(this, fConnection, aName);
                    Bins[aName] = lResult;
                }
            }
            if (!lFound)
            {
                // A newly created proxy is already in Bins before the open request runs. If the
                // request fails, the proxy stays cached with IsOpen false, and the next GetBin for
                // that name goes through the re-open branch.
                _ = fEventEntry!.Request(IMB5ProtocolWorld.Open(aName), out int lRequestResult);
                lResult!.IsOpen = lRequestResult == 0;

                if (aLogging && lRequestResult != 0)
                    if (lRequestResult == oeReaderThread)
                        Log.WriteLn("trying to open bin " + aName + " on the imb reader thread", LogLevel.llError);
                    else
                        Log.WriteLn($"open bin {aName} request failed: {lRequestResult}", LogLevel.llError);
            }
            else
            {
                // An existing proxy is opened again on every GetBin, and IsOpen is overwritten
                // with the new result. The proxy object itself is reused.
                _ = fEventEntry!.Request(IMB5ProtocolWorld.Open(aName), out int lRequestResult);
                lResult!.IsOpen = lRequestResult == 0;

                if (aLogging && lRequestResult != 0)
                    if (lRequestResult == oeReaderThread)
                        Log.WriteLn("trying to re-open bin " + aName + " on the imb reader thread", LogLevel.llError);
                    else
                        Log.WriteLn($"re-open bin {aName} request failed: {lRequestResult}", LogLevel.llError);
            }
            // Never null here: either the lookup or the creation under the lock set lResult.
            return lResult!;
        }

        /// <summary>
        /// Remove a bin from the internal bin list, so that a new proxy will be obtained when the name is requested
        /// </summary>
        /// <param name="aName">name of the bin</param>
        /// <returns>if the bin was found in the bin list</returns>
        public bool UnGetBin(string aName)
        {
            lock (Bins)
            {
                return Bins.Remove(aName);
            }
        }

        /// <summary>
        /// Reads key/value pairs until the buffer is empty. The loaded flag is a running value
        /// inside one buffer: a pvStoreLoaded key must come before the pvStoreActive it belongs to,
        /// and it then stays in force for later active entries in the same buffer. Each call starts
        /// again from false.
        /// </summary>
        private void ProcessBinEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
        {
            bool lLoaded = false;
            Guid lEventID = Guid.Empty;
            while (aBuffer.Remaining > 0)
            {
                uint lKey = aBuffer.BB_read_uint32();
                switch (lKey) // primitive keys
                {
                    case pvStoreActive:
                        {
                            string lBinName = aBuffer.BB_read_string();
                            // A bin that becomes active but not loaded loses its cached proxy, so
                            // the next GetBin builds a fresh one and opens it again.
                            if (!lLoaded && UnGetBin(lBinName))
                                Log.WriteLn("locally removed remotely unloaded bin " + lBinName, LogLevel.llWarning);
                            // The key is lowercased so that BinExists and BinStates2BinGroups
                            // compare names case-insensitively.
                            lock (BinStates)
                                BinStates[lBinName.ToLower()] = lLoaded;
                            OnBinState?.Invoke(lBinName, lLoaded);
                            break;
                        }
                    case pvStoreRemove:
                        {
                            string lBinName = aBuffer.BB_read_string();
                            // A removed bin loses both its proxy and its BinStates entry.
                            // OnBinState gets null instead of a loaded flag.
                            if (UnGetBin(lBinName))
                                Log.WriteLn("locally removed remotely removed bin " + lBinName, LogLevel.llWarning);
                            lock (BinStates)
                                _ = BinStates.Remove(lBinName.ToLower());
                            OnBinState?.Invoke(lBinName, null);
                            break;
                        }
                    case pvStoreLoaded: lLoaded = aBuffer.BB_read_bool(); break;

                    default:
                        // stream keys
                        EventEntry!.HandleStreamKeysOrSkip(aBuffer, lKey, ref lEventID, (aStream) =>
                        {
                            if (aStream is MemoryStream lMemoryStream)
                            {
                                byte[] lStreamBytes = lMemoryStream.ToArray();
                                ProcessBinEvent(aEventEntry, new TByteBuffer(lStreamBytes));
                            }
                        });
                        break;
                }
            }
            return;
        }

        /// <summary>
        /// Renames a bin and waits for that to complete
        /// </summary>
        /// <param name="aOldName">the old name</param>
        /// <param name="aNewName">the new name</param>
        /// <param name="aTimeout">the timeout for the rename operation</param>
        /// <returns>the operation result</returns>
        public bool RenameBin(string aOldName, string aNewName, int aTimeout = DEFAULT_RENAME_BIN_TIMEOUT)
        {
            _ = fEventEntry!.Request(TByteBuffer.BB_join(
                    TByteBuffer.BB_key_string(pvStoreName, aOldName),
                    TByteBuffer.BB_key_string(pvStoreRename, aNewName)
                    ), out int lResult, aTimeout);
            return lResult == 0;
        }

        public bool RemoveBin(string aName)
        {
            // The local proxy is dropped before the request runs, so it is gone even when the
            // removal fails. Only the reader-thread result is logged; other failures just return
            // false.
            _ = UnGetBin(aName);
            _ = fEventEntry!.Request(IMB5ProtocolWorld.Remove(aName), out int lRequestResult);

            if (lRequestResult == oeReaderThread)
                Log.WriteLn("trying to remove bin " + aName + " on the imb reader thread", LogLevel.llError);

            return lRequestResult == 0;
        }

        /// <summary>
        /// Case-insensitive check against the last reported states. It makes no request, so it
        /// reflects the store only as far as events and inquiries have been processed.
        /// </summary>
        public bool BinExists(string aName)
        {
            lock (BinStates)
                return BinStates.ContainsKey(aName.ToLower());
        }
        
        /// <summary>
        /// Repeats the constructor's inquiry on demand. Entries already in BinStates are only
        /// updated or removed by the bins named in the reply; they are not cleared first. Returns
        /// false and changes nothing if the request fails.
        /// </summary>
        public bool InquireBinStates()
        {
            TByteBuffers? lResponse = fEventEntry!.Request(IMB5ProtocolWorld.Inquire(), out int lResult);
            if (lResult == 0)
            {
                foreach (byte[] lBytes in lResponse!.Buffers)
                    ProcessBinEvent(fEventEntry!, new TByteBuffer(lBytes));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Request a JSON object with statistics about the content of the IMB space
        /// </summary>
        /// <param name="aEventEntry">the connection that is used to send the request</param>
        /// <param name="aFilter">reports may be limited to a specific bin name or bin path</param>
        /// <returns>statistics in a JSON object</returns>
        public static JObject? RequestStatistics(TEventEntry aEventEntry, string aFilter = "")
        {
            // aFilter is sent unchanged as the value of the report key. Every buffer in the reply
            // is decoded into one fresh root object, so the result holds only this report.
            TByteBuffers? lResponses = aEventEntry!.Request(TByteBuffer.BB_key_string(pvStoreReport, aFilter), out int lResult);
            
            if (lResult == 0)
            {
                JObject lRootStatistics = [];
                JObject? lWorldStatistics = null;
                TStreamCache lStreamCache = new();

                // lWorldStatistics is null, and DecodeStatistics only forwards aSource on to
                // nested stream decoding.
                DecodeStatistics(lResponses!, lRootStatistics, lWorldStatistics, lStreamCache);

                return lRootStatistics;
            }
            return null;
        }

        /// <summary>
        /// Formats the tree from RequestStatistics as fixed-width text: a line for each store, an
        /// indented line for each bin, and, unless aShowTotalsOnly is set, the bin's collections,
        /// key/value sets and matrices. aBinFilter keeps only bins whose name equals it, ignoring
        /// case, while store sizes still count every bin. aSizeUnit is passed unchanged to
        /// ReadableBytesSize.
        /// </summary>
        public static string? StatisticsToHumanReadable(JObject aStatistics, string aBinFilter = "", int aSizeUnit = -1, bool aShowTotalsOnly = false)
        {
            List<string> lLines = [];

            foreach (KeyValuePair<string, JToken?> lRootPair in aStatistics)
            {
                // The columns are set so that every size starts at the same position. Store names
                // take 64 characters plus a space. Bin lines take 3 + 57 + 1 + 3 + 1, which is
                // also 65. Element lines take 9 + 51 plus a 5-character marker, which is 65 again.
                lLines.Add($"{lRootPair.Key,-64} {HumanInterface.ReadableBytesSize((ulong)lRootPair.Value!["size"]!, aSizeUnit),STHR_SIZE}");

                List<string> lBinNames = [];
                if (lRootPair.Value?["bins"] is JObject lBins)
                {
                    foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        if (aBinFilter.Length == 0 || lBinPair.Key.Equals(aBinFilter, StringComparison.OrdinalIgnoreCase))
                            lBinNames.Add(lBinPair.Key);
                    // Names are sorted with the default string comparison so the output does not
                    // depend on the order of the JSON properties.
                    lBinNames.Sort();

                    foreach (string lBinName in lBinNames)
                        if (lBins[lBinName] is JObject lBin)
                        {
                            lLines.Add($"   {lBinName,-57} {((bool)lBin["loaded"]! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)lBin["size"]!, aSizeUnit),STHR_SIZE}");

                            if (!aShowTotalsOnly)
                            {
                                List<string> lCollectionNames = [];
                                if (lBins[lBinName]![etCollections] is JObject lCollections)
                                {
                                    foreach (KeyValuePair<string, JToken?> lColPair in lCollections)
                                        lCollectionNames.Add(lColPair.Key);

                                    if (lCollectionNames.Count > 0)
                                    {
                                        lCollectionNames.Sort();
                                        lLines.Add("      collections");
                                        foreach (string lColName in lCollectionNames)
                                            if (lCollections[lColName] is JObject lCol)
                                            {
                                                // Unlike the bin line, a missing "loaded" value
                                                // gives a blank marker instead of a failed cast.
                                                // "mem" after the size marks objects held in memory.
                                                string lLoad = lCol["loaded"] is JToken lLoaded1 && (bool)lLoaded1 ? " mem " : "     ";
                                                string lObjSize = HumanInterface.ReadableBytesSize((ulong)lCol["sizeObjects"]!, aSizeUnit);
                                                string lObjLoad = lCol["objectsLoaded"] is JToken lObjectsLoaded && (bool)lObjectsLoaded ? " mem" : "";
                                                
                                                ulong lDSize = (ulong)lCol["sizeDeltas"]!;
                                                // The deltas and timestamped parts appear only when
                                                // their sizes are above zero. For example, a
                                                // collection with 0 delta bytes and 2048 timestamped
                                                // bytes across 3 timestamps gets only the
                                                // timestamped suffix, which ends in "(3
                                                // timestamps)".
                                                string lDelSize = lDSize > 0 ? " deltas " + HumanInterface.ReadableBytesSize(lDSize, aSizeUnit) : "";
                                                
                                                ulong lTSize = (ulong)lCol["sizeTimestamped"]!;
                                                int lCount = lCol!["timestamps"] is JArray lArray ? lArray.Count : 0;
                                                string lTimSize = lTSize > 0 ? $" timestamped {HumanInterface.ReadableBytesSize(lTSize, aSizeUnit)} ({lCount} timestamps)" : "";

                                                lLines.Add($"         {lColName,-51}" + lLoad + $"{lObjSize,STHR_SIZE}" + lObjLoad + lDelSize + lTimSize);
                                            }
                                    }
                                }

                                List<string> lKeyValueSetNames = [];
                                if (lBins[lBinName]![etKeyValueSets] is JObject lKeyValueSets)
                                {
                                    foreach (KeyValuePair<string, JToken?> lColPair in lKeyValueSets)
                                        lKeyValueSetNames.Add(lColPair.Key);

                                    if (lKeyValueSetNames.Count > 0)
                                    {
                                        lKeyValueSetNames.Sort();
                                        lLines.Add("      key/value sets");
                                        foreach (string lColName in lKeyValueSetNames)
                                            if (lKeyValueSets[lColName] is JObject lKeyValueSet)
                                                lLines.Add($"         {lColName,-51} {((bool)lKeyValueSet["loaded"]! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)lKeyValueSet["sizeObjects"]!, aSizeUnit),STHR_SIZE}");
                                    }
                                }

                                List<string> lMatrixNames = [];
                                if (lBins[lBinName]![etMatrices] is JObject lMatrices)
                                {
                                    foreach (KeyValuePair<string, JToken?> lColPair in lMatrices)
                                        lMatrixNames.Add(lColPair.Key);

                                    if (lMatrixNames.Count > 0)
                                    {
                                        lMatrixNames.Sort();
                                        lLines.Add("      matrices");
                                        foreach (string lColName in lMatrixNames)
                                            if (lMatrices[lColName] is JObject lMatrix)
                                            {
                                                string lLoad = lMatrix["loaded"] is JToken lLoaded1 && (bool)lLoaded1 ? " mem " : "     ";
                                                string lObjSize = HumanInterface.ReadableBytesSize((ulong)lMatrix["sizeObjects"]!, aSizeUnit);
                                                string lObjLoad = lMatrix["objectsLoaded"] is JToken lObjectsLoaded && (bool)lObjectsLoaded ? " mem" : "";
                                                lLines.Add($"         {lColName,-51}" + lLoad + $"{lObjSize,STHR_SIZE}" + lObjLoad);
                                            }
                                    }
                                }

                            }
                        }
                }
            }

            return string.Join("\n", lLines);
        }

        /// <summary>
        /// Tab-separated output with raw byte counts that lists only loaded bins and loaded
        /// elements. Bins show their last-active time, and elements show their last inquired,
        /// updated and saved times, converted through ConvertIMB5UTCTimeStamp.
        /// </summary>
        public static string? StatisticsToDev(JObject aStatistics)
        {
            List<string> lLines = [];

            foreach (KeyValuePair<string, JToken?> lRootPair in aStatistics)
            {
                lLines.Add($"{lRootPair.Key}\t\t{lRootPair.Value!["size"]!}");

                List<string> lBinNames = [];
                if (lRootPair.Value?["bins"] is JObject lBins)
                {
                    foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        lBinNames.Add(lBinPair.Key);
                    lBinNames.Sort();

                    foreach (string lBinName in lBinNames)
                        if (lBins[lBinName] is JObject lBin && (bool)lBin["loaded"]!)
                        {
                            lLines.Add($"{lBinName}\t\t\t{lBin["size"]!}\t\t{ConvertIMB5UTCTimeStamp((double)lBin["lastActive"]!)}");

                            List<string> lCollectionNames = [];
                            if (lBins[lBinName]![etCollections] is JObject lCollections)
                            {
                                foreach (KeyValuePair<string, JToken?> lColPair in lCollections)
                                    lCollectionNames.Add(lColPair.Key);

                                if (lCollectionNames.Count > 0)
                                {
                                    lCollectionNames.Sort();
                                    foreach (string lColName in lCollectionNames)
                                        if (lCollections[lColName] is JObject lCol && (bool)lCol["loaded"]!)
                                            lLines.Add($"{lBinName}\t{lColName}\t\t\t{(ulong)lCol["sizeObjects"]! + (ulong)lCol["sizeDeltas"]!}\t{ConvertIMB5UTCTimeStamp((double)lCol["lastInquired"]!)}\t{ConvertIMB5UTCTimeStamp((double)lCol["lastUpdated"]!)}\t{ConvertIMB5UTCTimeStamp((double)lCol["lastSaved"]!)}");
                                }
                            }

                            List<string> lKeyValueSetNames = [];
                            if (lBins[lBinName]![etKeyValueSets] is JObject lKeyValueSets)
                            {
                                foreach (KeyValuePair<string, JToken?> lColPair in lKeyValueSets)
                                    lKeyValueSetNames.Add(lColPair.Key);

                                if (lKeyValueSetNames.Count > 0)
                                {
                                    lKeyValueSetNames.Sort();
                                    foreach (string lColName in lKeyValueSetNames)
                                        if (lKeyValueSets[lColName] is JObject lKeyValueSet && (bool)lKeyValueSet["loaded"]!)
                                            lLines.Add($"{lBinName}\t{lColName}\t\t\t{(ulong)lKeyValueSet["sizeObjects"]!}\t{ConvertIMB5UTCTimeStamp((double)lKeyValueSet["lastInquired"]!)}\t{ConvertIMB5UTCTimeStamp((double)lKeyValueSet["lastUpdated"]!)}\t{ConvertIMB5UTCTimeStamp((double)lKeyValueSet["lastSaved"]!)}");
                                }
                            }

                            List<string> lMatrixNames = [];
                            if (lBins[lBinName]![etMatrices] is JObject lMatrices)
                            {
                                foreach (KeyValuePair<string, JToken?> lColPair in lMatrices)
                                    lMatrixNames.Add(lColPair.Key);

                                if (lMatrixNames.Count > 0)
                                {
                                    lMatrixNames.Sort();
                                    foreach (string lColName in lMatrixNames)
                                        if (lMatrices[lColName] is JObject lMatrix && (bool)lMatrix["loaded"]!)
                                            lLines.Add($"{lBinName}\t{lColName}\t\t\t{(ulong)lMatrix["sizeObjects"]!}\t{ConvertIMB5UTCTimeStamp((double)lMatrix["lastInquired"]!)}\t{ConvertIMB5UTCTimeStamp((double)lMatrix["lastUpdated"]!)}\t{ConvertIMB5UTCTimeStamp((double)lMatrix["lastSaved"]!)}");
                                }
                            }
                        }
                }
            }

            return string.Join("\n", lLines);
        }

        /// <summary>
        /// Lists only loaded bins and, inside them, loaded elements, using the default unit of
        /// ReadableBytesSize. It finishes with the sum of the object sizes of every element it
        /// printed. C marks collection lines and K marks key/value set lines.
        /// </summary>
        public static string? StatisticsToOnlyLoaded(JObject aStatistics)
        {
            List<string> lLines = [];

            ulong lTotalMem = 0;
            foreach (KeyValuePair<string, JToken?> lRootPair in aStatistics)
            {
                lLines.Add($"{lRootPair.Key,-64} {HumanInterface.ReadableBytesSize((ulong)lRootPair.Value!["size"]!),STHR_SIZE}");

                List<string> lBinNames = [];
                if (lRootPair.Value?["bins"] is JObject lBins)
                {
                    foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        lBinNames.Add(lBinPair.Key);
                    lBinNames.Sort();

                    foreach (string lBinName in lBinNames)
                        if (lBins[lBinName] is JObject lBin
                            && (bool)lBin["loaded"]!)
                        {
                            lLines.Add($"   {lBinName,-57} {((bool)lBin["loaded"]! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)lBin["size"]!),STHR_SIZE}");

                            List<string> lCollectionNames = [];
                            if (lBins[lBinName]![etCollections] is JObject lCollections)
                            {
                                foreach (KeyValuePair<string, JToken?> lColPair in lCollections)
                                    lCollectionNames.Add(lColPair.Key);

                                if (lCollectionNames.Count > 0)
                                {
                                    lCollectionNames.Sort();
                                    foreach (string lColName in lCollectionNames)
                                        if (lCollections[lColName] is JObject lCol)
                                        {
                                            bool lLoaded = (bool)lCol["loaded"]!;
                                            string lLoad = lLoaded ? " mem " : "     ";

                                            if (lLoaded)
                                            {
                                                // Collections are printed only when both loaded and
                                                // objectsLoaded are true. Both values are cast
                                                // directly, so decoded statistics must hold a
                                                // boolean for each.
                                                bool lObjectsLoaded = (bool)lCol["objectsLoaded"]!;
                                                string lObjLoad = lObjectsLoaded ? " mem" : "";

                                                if (lObjectsLoaded)
                                                {
                                                    ulong lOSize = (ulong)lCol["sizeObjects"]!;
                                                    string lObjSize = HumanInterface.ReadableBytesSize(lOSize);

                                                    ulong lDSize = (ulong)lCol["sizeDeltas"]!;
                                                    string lDelSize = lDSize > 0 ? " deltas " + HumanInterface.ReadableBytesSize(lDSize) : "";

                                                    ulong lTSize = (ulong)lCol["sizeTimestamped"]!;
                                                    string lTimSize = lTSize > 0 ? " timestamped " + HumanInterface.ReadableBytesSize(lTSize) : "";

                                                    lLines.Add($"       C {lColName,-51}" + lLoad + $"{lObjSize,STHR_SIZE}" + lObjLoad + lDelSize + lTimSize);
                                                    // Only the object size is summed. For example, a
                                                    // collection with 100 object bytes and 30 delta
                                                    // bytes adds 100 to the total, although its line
                                                    // also shows the deltas.
                                                    lTotalMem += lOSize;
                                                }
                                            }
                                        }
                                }
                            }

                            List<string> lKeyValueSetNames = [];
                            if (lBins[lBinName]![etKeyValueSets] is JObject lKeyValueSets)
                            {
                                foreach (KeyValuePair<string, JToken?> lColPair in lKeyValueSets)
                                    lKeyValueSetNames.Add(lColPair.Key);

                                if (lKeyValueSetNames.Count > 0)
                                {
                                    lKeyValueSetNames.Sort();
                                    foreach (string lColName in lKeyValueSetNames)
                                        if (lKeyValueSets[lColName] is JObject lKeyValueSet && (bool)lKeyValueSet["loaded"]!)
                                        {
                                            // Key/value sets have no objectsLoaded value, so being
                                            // loaded is enough for them to be listed and counted.
                                            ulong lOSize = (ulong)lKeyValueSet["sizeObjects"]!;
                                            lLines.Add($"       K {lColName,-51} {((bool)lKeyValueSet["loaded"]! ? "mem" : "   ")} {HumanInterface.ReadableBytesSize(lOSize),STHR_SIZE}");
                                            lTotalMem += lOSize;
                                        }
                                }
                            }

                            List<string> lMatrixNames = [];
                            if (lBins[lBinName]![etMatrices] is JObject lMatrices)
                            {
                                foreach (KeyValuePair<string, JToken?> lColPair in lMatrices)
                                    lMatrixNames.Add(lColPair.Key);

                                if (lMatrixNames.Count > 0)
                                {
                                    lMatrixNames.Sort();
                                    foreach (string lColName in lMatrixNames)
                                        if (lMatrices[lColName] is JObject lMatrix)
                                        {
                                            bool lLoaded = (bool)lMatrix["loaded"]!;
                                            string lLoad = lLoaded ? " mem " : "     ";

                                            if (lLoaded)
                                            {
                                                // Matrices need both loaded and objectsLoaded to be
                                                // true, as collections do, before they are printed
                                                // and added to the total.
                                                bool lObjectsLoaded = (bool)lMatrix["objectsLoaded"]!;
                                                string lObjLoad = lObjectsLoaded ? " mem" : "";

                                                if (lObjectsLoaded)
                                                {
                                                    ulong lOSize = (ulong)lMatrix["sizeObjects"]!;
                                                    string lObjSize = HumanInterface.ReadableBytesSize(lOSize);

                                                    lLines.Add($"       C {lColName,-51}" + lLoad + $"{lObjSize,STHR_SIZE}" + lObjLoad);
                                                    lTotalMem += lOSize;
                                                }
                                            }
                                        }
                                }
                            }

                        }
                }
            }
            // Covers every store in aStatistics, because lTotalMem is never reset between stores.
            lLines.Add("total loaded mem " + HumanInterface.ReadableBytesSize(lTotalMem));

            return string.Join("\n", lLines);
        }

        /// <summary>
        /// Zero stands for "no time" and becomes an empty string. DateTime.FromOADate gives an
        /// unspecified kind, which ToLocalTime converts as if it were UTC. For example, 45000.5 in
        /// a zone one hour ahead with no daylight saving becomes 45000.541666…, formatted with the
        /// current culture.
        /// </summary>
        public static string ConvertIMB5UTCTimeStamp(double aValue)
        {
            if (aValue == 0)
                return "";
            DateTime lTimeStamp = DateTime.FromOADate(aValue);
            lTimeStamp = lTimeStamp.ToLocalTime();
            return lTimeStamp.ToOADate().ToString();
        }

        /// <summary>
        /// Builds the statistics tree in aResult from report buffers. Inside a buffer, attribute
        /// keys come first and a name key then commits them to a new bin or element. Sizes, loaded
        /// flags and timestamps are not reset after use, so an element inherits any value the store
        /// does not send again. The last inquired, updated and saved times reset after each
        /// element, and lastActive resets after each bin.
        /// </summary>
        public static void DecodeStatistics(TByteBuffers aRequestResponses, JObject aResult, JObject? aSource, TStreamCache aStreamCache)
        {
            // These locals start again for each buffer, so a buffer has to name its store before
            // its first bin, and a bin is never continued from an earlier buffer.
            JObject? lWorldResult = null;
            ulong lSizeGrandTotal = 0;

            foreach (byte[] lResultBytes in aRequestResponses.Buffers)
            {
                TByteBuffer lResultBuffer = new(lResultBytes);
                Guid lEventID = Guid.Empty;
                Guid lStreamID = Guid.Empty;
                string lBinName = "";
                string lName;
                bool lLoaded = false;
                ulong lSizeDeltas = 0;
                ulong lSizeObjects = 0;
                ulong lSizeTimestamped = 0;
                ulong lSizeTotal = 0;
                bool? lObjectsLoaded = null;
                TByteBuffer? lTimeStampBuffer = null;
                JArray lTimeStamps = [];

                JObject? lBins = null;
                JObject? lBin = null;
                JObject? lCollections = null;
                JObject? lKeyValueSets = null;
                JObject? lMatrices = null;

                double lLastActive = 0;
                double lLastInquired = 0;
                double lLastUpdated = 0;
                double lLastSaved = 0;

                while (lResultBuffer.Remaining > 0)
                {
                    uint lKey = lResultBuffer.BB_read_uint32();
                    switch (lKey) // primitive keys
                    {
                        case pvStoreLoaded:
                            lLoaded = lResultBuffer.BB_read_bool();
                            break;
                        case pvStoreSizeDeltas:
                            lSizeDeltas = lResultBuffer.BB_read_uint64();
                            break;
                        case pvStoreSizeObjects:
                            lSizeObjects = lResultBuffer.BB_read_uint64();
                            break;
                        case pvObjectsLoaded:
                            lObjectsLoaded = lResultBuffer.BB_read_bool();
                            break;
                        case pvStoreLastActive:
                            lLastActive = lResultBuffer.BB_read_double();
                            break;
                        case pvStoreLastInquired:
                            lLastInquired = lResultBuffer.BB_read_double();
                            break;
                        case pvStoreLastUpdated:
                            lLastUpdated = lResultBuffer.BB_read_double();
                            break;
                        case pvStoreLastSaved:
                            lLastSaved = lResultBuffer.BB_read_double();
                            break;
                        case pvStoreSizeTimestamped:
                            lSizeTimestamped = lResultBuffer.BB_read_uint64();
                            break;
                        case pvStoreTimestamps:
                            // The timestamps value is a byte block made only of doubles, read
                            // until it is empty. A new JArray replaces the old list, and that list
                            // then stays current for later collections in the same buffer.
                            lTimeStampBuffer = new TByteBuffer(lResultBuffer.BB_read_bytes());
                            lTimeStamps = [];
                            while (lTimeStampBuffer.Remaining > 0) // decode 64-bit doubles
                            {
                                double lTimeStamp = lTimeStampBuffer.BB_read_double();
                                lTimeStamps.Add(lTimeStamp);
                            }
                            break;

                        // A new store id finishes the previous world: its last bin is closed and
                        // the world's size written. The running total then continues from the new
                        // world's stored size.
                        case pvStoreID:
                            lEventID = lResultBuffer.BB_read_guid();
                            if (lBin != null)
                            {
                                lBin["size"] = lSizeTotal;
                                lSizeGrandTotal += lSizeTotal;
                                lBin = null;
                                lSizeTotal = 0;
                            }
                            if (lWorldResult != null)
                                lWorldResult["size"] = lSizeGrandTotal;
                            // Stores are keyed by their id in "N" form, 32 hex digits without
                            // dashes. GetOrAddObject merges repeated ids. The running total
                            // restarts from the size already stored, so the sizes of all buffers
                            // for one store add up.
                            lWorldResult = GetOrAddObject(aResult, lEventID.ToString("N"));
                            lSizeGrandTotal = (ulong?)lWorldResult["size"] ?? 0;
                            // Cleared so that the next bin name looks up "bins" under the new
                            // store and not the previous one.
                            lBins = null;
                            break;
                        case pvStoreBinName:
                            // Closes the previous bin before starting the next. Its size is the
                            // sum of its elements, and that sum is added to the store total.
                            if (lBin != null)
                            {
                                lBin["size"] = lSizeTotal;
                                lSizeGrandTotal += lSizeTotal;
                            }
                            lBinName = lResultBuffer.BB_read_string();
                            lBins ??= GetOrAddObject(lWorldResult!, "bins");
                            lBin = GetOrAddObject(lBins, lBinName);
                            // The bin takes the loaded flag and last-active time read before its
                            // name. If the same bin name shows up again, GetOrAddObject returns
                            // the existing object and its values are overwritten.
                            lBin["loaded"] = lLoaded;
                            lBin["lastActive"] = lLastActive;
                            lCollections = GetOrAddObject(lBin, etCollections);
                            lKeyValueSets = GetOrAddObject(lBin, etKeyValueSets);
                            lMatrices = GetOrAddObject(lBin, etMatrices);
                            lSizeTotal = 0;
                            lLastActive = 0;
                            break;
                        case pvStoreCollectionName:
                            lName = lResultBuffer.BB_read_string();
                            lCollections![lName] = new JObject
                                {
                                    { "loaded", lLoaded },
                                    { "sizeDeltas", lSizeDeltas },
                                    { "sizeObjects", lSizeObjects },
                                    { "objectsLoaded", lObjectsLoaded},
                                    { "lastInquired", lLastInquired},
                                    { "lastUpdated", lLastUpdated},
                                    { "lastSaved", lLastSaved },
                                    { "sizeTimestamped", lSizeTimestamped},
                                    { "timestamps", lTimeStamps }
                                };
                            // For example, 100 object bytes, 20 delta bytes and 5 timestamped
                            // bytes add 125 to the bin. A following key/value set of 50 bytes
                            // brings the bin to 175, and that is the amount added to the store.
                            lSizeTotal += lSizeDeltas + lSizeObjects + lSizeTimestamped;
                            lLastInquired = 0;
                            lLastUpdated = 0;
                            lLastSaved = 0;
                            break;
                        case pvStoreKeyValueSetName:
                            lName = lResultBuffer.BB_read_string();
                            lKeyValueSets![lName] = new JObject
                                {
                                    { "loaded", lLoaded },
                                    { "sizeObjects", lSizeObjects },
                                    { "lastInquired", lLastInquired},
                                    { "lastUpdated", lLastUpdated},
                                    { "lastSaved", lLastSaved }
                                };
                            lSizeTotal += lSizeObjects;
                            lLastInquired = 0;
                            lLastUpdated = 0;
                            lLastSaved = 0;
                            break;
                        case pvStoreMatrixName:
                            lName = lResultBuffer.BB_read_string();
                            lMatrices![lName] = new JObject
                                {
                                    { "loaded", lLoaded },
                                    { "sizeObjects", lSizeObjects },
                                    { "objectsLoaded", lObjectsLoaded},
                                    { "lastInquired", lLastInquired},
                                    { "lastUpdated", lLastUpdated},
                                    { "lastSaved", lLastSaved }
                                };
                            lSizeTotal += lSizeObjects;
                            lLastInquired = 0;
                            lLastUpdated = 0;
                            lLastSaved = 0;
                            break;
                        default: // stream keys
                            // Other keys belong to streamed content. Each finished stream is
                            // decoded by a recursive call into the same aResult with fresh locals,
                            // so its buffers have to name their own store.
                            aStreamCache.HandleStreamKeysOrSkip(lResultBuffer, lKey, ref lStreamID, (aStream) =>
                            {
                                DecodeStatistics(new TByteBuffers(aStream), aResult, aSource, aStreamCache);
                            });
                            break;
                    }
                }
                // Writes the last open bin and the store total when the buffer ends, because no
                // later store id or bin name will close them.
                if (lBin != null)
                {
                    lBin["size"] = lSizeTotal;
                    lSizeGrandTotal += lSizeTotal;
                }
                if (lWorldResult != null)
                    lWorldResult["size"] = lSizeGrandTotal;
            }
        }

        /// <summary>
        /// Returns the child object under aKey and adds an empty one first if it is missing. The
        /// cast expects any existing value there to be a JObject.
        /// </summary>
        public static JObject GetOrAddObject(JObject aObject, string aKey)
        {
            if (aObject.ContainsKey(aKey))
                return (JObject)aObject[aKey]!;
            else
            {
                JObject lT = [];
                aObject[aKey] = lT;
                return lT;
            }
        }

        /// <summary>
        /// Searches every store in property order and returns the first collection that matches
        /// both names, ignoring case. If a bin matches but lacks the collection, the search goes on
        /// through later bins and stores. Null statistics, or no match, give null.
        /// </summary>
        public static JObject? GetCollectionStatistics(JObject aStatistics, string aBinName, string aCollectionName)
        {
            if (aStatistics != null)
            {
                foreach (KeyValuePair<string, JToken?> lPair in aStatistics)
                {
                    if (lPair.Value?["bins"] is JObject lBins)
                    {
                        foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        {
                            if (lBinPair.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (lBinPair.Value?[etCollections] is JObject lCollections)
                                {
                                    foreach (KeyValuePair<string, JToken?> lColPair in lCollections)
                                    {
                                        if (lColPair.Key.Equals(aCollectionName, StringComparison.OrdinalIgnoreCase))
                                            return lColPair.Value as JObject;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as GetCollectionStatistics, but under the key/value set group of the bin,
        /// returning the first match or null.
        /// </summary>
        public static JObject? GetKeyValueSetStatistics(JObject aStatistics, string aBinName, string aKeyValueSetName)
        {
            if (aStatistics != null)
            {
                foreach (KeyValuePair<string, JToken?> lPair in aStatistics)
                {
                    if (lPair.Value?["bins"] is JObject lBins)
                    {
                        foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        {
                            if (lBinPair.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (lBinPair.Value?[etKeyValueSets] is JObject lKeyValueSets)
                                {
                                    foreach (KeyValuePair<string, JToken?> lColPair in lKeyValueSets)
                                    {
                                        if (lColPair.Key.Equals(aKeyValueSetName, StringComparison.OrdinalIgnoreCase))
                                            return lColPair.Value as JObject;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as GetCollectionStatistics, but under the matrix group of the bin, returning
        /// the first match or null.
        /// </summary>
        public static JObject? GetMatrixStatistics(JObject aStatistics, string aBinName, string aMatrixName)
        {
            if (aStatistics != null)
            {
                foreach (KeyValuePair<string, JToken?> lPair in aStatistics)
                {
                    if (lPair.Value?["bins"] is JObject lBins)
                    {
                        foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        {
                            if (lBinPair.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (lBinPair.Value?[etMatrices] is JObject lMatrices)
                                {
                                    foreach (KeyValuePair<string, JToken?> lColPair in lMatrices)
                                    {
                                        if (lColPair.Key.Equals(aMatrixName, StringComparison.OrdinalIgnoreCase))
                                            return lColPair.Value as JObject;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first bin with the given name, ignoring case, from any store, or null. A bin
        /// that exists under several stores is found only in the first.
        /// </summary>
        public static JObject? GetBinStatistics(JObject aStatistics, string aBinName)
        {
            if (aStatistics != null)
            {
                foreach (KeyValuePair<string, JToken?> lPair in aStatistics)
                {
                    if (lPair.Value?["bins"] is JObject lBins)
                    {
                        foreach (KeyValuePair<string, JToken?> lBinPair in lBins)
                        {
                            if (lBinPair.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                            {
                                return lBinPair.Value as JObject;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the first path segment as the bin and the second, if present, as the element.
        /// PathAndQuery includes any query, which stays attached to the last segment it reaches.
        /// For example, "/bin1//col" becomes bin "bin1" and element "col", and "/bin1" gives an
        /// empty element.
        /// </summary>
        public static bool UriToBinAndElement(Uri aURI, out string? aBin, out string? aElementName)
        {
            string[] lPathParts = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');

            if (lPathParts.Length > 0)
            {
                aBin = lPathParts[0];
                aElementName = lPathParts.Length > 1 ? lPathParts[1] : "";
                return true;
            }
            else
            {
                aBin = "";
                aElementName = "";
                return false;
            }
        }
        public static bool UriToBinAndElement(Uri aURI, out string? aBin, out string? aElementType, out string? aElementName)
        {
            string[] lPathParts = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');

            if (lPathParts.Length > 0)
            {
                aBin = lPathParts[0];

                // Three or more segments give bin, type and name, and anything after the third is
                // ignored. Two segments assume a collection. For example, "/bin1/matrices/m1"
                // gives type "matrices", and "/bin1/c1" gives type "collections".
                if (lPathParts.Length > 2)
                {
                    aElementType = lPathParts[1];
                    aElementName = lPathParts[2];
                }
                else if (lPathParts.Length > 1)
                {
                    aElementType = etCollections;
                    aElementName = lPathParts[1];
                }   
                else
                {
                    aElementType = "";
                    aElementName = "";
                }
                return true;
            }
            else
            {
                aBin = "";
                aElementType= "";
                aElementName = "";
                return false;
            }
        }

        /// <summary>
        /// The first segment is the bin and the rest, in order, is the path. For example,
        /// "/bin1/a/b" gives "bin1" with path ["a", "b"], and "/bin1" gives an empty path.
        /// </summary>
        public static bool UriToBinAndPath(Uri aURI, out string? aBin, out string[]? aPath)
        {
            string[] lPathParts = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');

            if (lPathParts.Length > 0)
            {
                aBin = lPathParts[0];
                aPath = lPathParts[1..];
                return true;
            }
            else
            {
                aBin = "";
                aPath = [];
                return false;
            }
        }
    }
}
