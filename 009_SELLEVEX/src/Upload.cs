/*
 * Copies the contents of data bins (collections, key/value sets, matrices and their schemas) from
 * a source connection to a destination, either over the event protocol of a second TConnection or
 * through a TRestApiV1 REST client. Each copy first compares the source and destination schemas by
 * field name; missing destination fields are created, and for event copies the result is a map
 * from source to destination field keys. Event copies pre-open both sides, request all source
 * data, and replay it to the destination, rewriting field keys with TranslateChunk when any key
 * differs; collection copies then compact and optionally unload the destination. REST copies load
 * the source into a data table or matrix and upload it in size-bounded JSON or tab-separated
 * chunks. AddToSet and FilterSet build and narrow a set of (name, kind) pairs describing what a
 * bin holds, taken either from live bin state or from a statistics JSON object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SELLEVEX
{
    public static class Upload
    {
        public const int DefaultRequestTimeoutMinutes = 15;
        public const int MaxDataCopyParallel = 5;
        public const int TimeoutFactorMinutes = 60;
        /// <summary>
        /// Upper bound on the summed serialized length of rows in one JSON upload batch. The value
        /// equals 9 × 1048576, where 1048576 is the chunk size that CopyCollectionChunk marks as
        /// 1MB.
        /// </summary>
        public const int MaxRESTCommitSize = 9437184;
        /// <summary>
        /// Upper bound on the UTF-8 byte count of data rows in one tab-separated stream upload,
        /// excluding the header row. The value equals 150 × 1048576.
        /// </summary>
        public const int MaxRESTStreamSize = 157286400;

        /// <summary>
        /// Adds one (name, kind) pair to aSet for each element named in the bin's live state. Kind
        /// 1 marks a collection, 0 a key/value set and 2 a matrix, matching the JSON overload
        /// below. The state dictionaries are read only after InquireStates has been called on the
        /// bin. Because the set compares whole tuples, a repeated name of the same kind is stored
        /// once, while the same name under two kinds gives two entries. Each skip flag leaves out
        /// one kind entirely.
        /// </summary>
        public static void AddToSet(TWDData aData, string aBinName, HashSet<(string, int)> aSet, bool aSkipCollections = false, bool aSkipKeyValueSets = false, bool aSkipMatrices = false)
        {
            TWDBin lBin = aData.GetBin(aBinName, true);
            lBin.InquireStates();
            if (!aSkipCollections)
            {
                List<string> lCollectionNames = lBin.CollectionStates.Keys.ToList();
                lCollectionNames.Sort();
                foreach (string lName in lCollectionNames)
                {
                    aSet.Add((lName, 1));
                }
            }
            if (!aSkipKeyValueSets)
            {
                List<string> lKeyValueSetNames = lBin.KeyValueSetStates.Keys.ToList();
                lKeyValueSetNames.Sort();
                foreach (string lName in lKeyValueSetNames)
                {
                    aSet.Add((lName, 0));
                }
            }
            if (!aSkipMatrices)
            {
                List<string> lMatrixNames = lBin.MatrixStates.Keys.ToList();
                lMatrixNames.Sort();
                foreach (string lName in lMatrixNames)
                {
                    aSet.Add((lName, 2));
                }
            }
        }

        /// <summary>
        /// Fills aSet with the same (name, kind) pairs as the TWDData overload, but reads them from
        /// a statistics object shaped as project → "bins" → bin name → "collections" /
        /// "keyvaluesets" / "matrices". A null object adds nothing, and so does a project without a
        /// "bins" object or a bin without a given section.
        /// </summary>
        public static void AddToSet(JObject aBinsStatistics, string aBinName, HashSet<(string, int)> aSet, bool aSkipCollections = false, bool aSkipKeyValueSets = false, bool aSkipMatrices = false)
        {
            if (aBinsStatistics != null)
            {
                foreach (KeyValuePair<string, JToken> lProject in aBinsStatistics)
                {
                    JObject lBins = lProject.Value["bins"] as JObject;
                    if (lBins != null)
                    {
                        foreach (KeyValuePair<string, JToken> lBin in lBins)
                        {
                            // The bin name is compared case-insensitively and every project is
                            // scanned. A bin that appears in several projects therefore merges all
                            // of its element names into the one set.
                            if (lBin.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!aSkipCollections)
                                {
                                    JObject lCollections = lBin.Value["collections"] as JObject;
                                    if (lCollections != null)
                                    {
                                        foreach (KeyValuePair<string, JToken> lCollection in lCollections)
                                        {
                                            aSet.Add((lCollection.Key, 1));
                                        }
                                    }
                                }
                                if (!aSkipKeyValueSets)
                                {
                                    JObject lKeyValueSets = lBin.Value["keyvaluesets"] as JObject;
                                    if (lKeyValueSets != null)
                                    {
                                        foreach (KeyValuePair<string, JToken> lKeyValueSet in lKeyValueSets)
                                        {
                                            aSet.Add((lKeyValueSet.Key, 0));
                                        }
                                    }
                                }
                                if (!aSkipMatrices)
                                {
                                    JObject lMatrices = lBin.Value["matrices"] as JObject;
                                    if (lMatrices != null)
                                    {
                                        foreach (KeyValuePair<string, JToken> lMatrix in lMatrices)
                                        {
                                            aSet.Add((lMatrix.Key, 2));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes from aSet every entry whose name differs, ignoring case, from aFilter, keeping
        /// that name under all of its kinds. Example: {("A",1), ("a",0), ("B",2)} filtered on "A"
        /// keeps ("A",1) and ("a",0). A filter that matches nothing empties the set.
        /// </summary>
        public static void FilterSet(HashSet<(string, int)> aSet, string aFilter)
        {
            // The matches are copied to an array first, because removing items from a HashSet
            // while enumerating it directly would throw.
            foreach ((string, int) lEntry in aSet.Where((e) => !e.Item1.Equals(aFilter, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                aSet.Remove(lEntry);
            }
        }

        #region collections

        /// <summary>
        /// Asks the bin event "data.bins.&lt;bin&gt;" to open the named collection, then returns
        /// the event entry for that collection. The open request's result code is discarded, so the
        /// returned entry is produced even if the open failed.
        /// </summary>
        public static TEventEntry OpenCollection(TConnection aConnection, string aBinName, string aCollectionName, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins." + aBinName;
            TEventEntry lBinEventEntry = aConnection.EventEntry(lBinName, true, true);
            lBinEventEntry.Request(IMB5ProtocolWorld.Open(aCollectionName), out _, 0, aCancellationToken);
            return aConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinName, aCollectionName), true, true);
        }

        /// <summary>
        /// Sends key 34 with an empty string on the collection's event. CopyCollection sends the
        /// same signal to empty a destination before refilling it.
        /// </summary>
        public static void TruncateCollection(TEventEntry aEventEntry)
        {
            aEventEntry.SignalEvent(TByteBuffer.BB_key_string(34u, ""));
        }

        /// <summary>
        /// Opens the collection through OpenCollection and then sends the key-34 signal on the
        /// entry it returns.
        /// </summary>
        public static void TruncateCollection(TConnection aConnection, string aBinName, string aCollectionName, CancellationTokenSource aCancellationToken = null)
        {
            TEventEntry lEventEntry = OpenCollection(aConnection, aBinName, aCollectionName, aCancellationToken);
            TruncateCollection(lEventEntry);
        }

        /// <summary>
        /// Makes the destination collection a copy of the source. The steps are: map field keys,
        /// pre-open both collections, empty the destination, register stream handlers, request all
        /// source data, write the buffered replies, then compact and close. Returns false when the
        /// key map cannot be built (schema read failure or field type mismatch), before anything is
        /// opened. It also returns false when the source request fails; in that case the
        /// destination has already been emptied and is not compacted.
        /// </summary>
        public static bool CopyCollection(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TConnection aDstConnection, string aDstBinName, string aDstCollectionID, int aTimeout, bool aForcedUnload, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            // Built before any lock is taken. Building it can add missing fields to the
            // destination schema, so the destination keys used below exist before data arrives.
            Dictionary<UInt32, UInt32> KeyTranslation = BuildKeyTranslation(aSrcConnection, aSrcCollectionID, aDstConnection, aDstCollectionID);
            if (KeyTranslation != null)
            {
                int lResult;

                TEventEntry lSrcBinEventEntry = aSrcConnection.EventEntry(lBinName + "." + aSrcBinName, true, true);
                lSrcBinEventEntry.Request(IMB5ProtocolWorld.Open(aSrcCollectionID), out lResult, 0, aCancellationToken); //preopen collection for exclusive lock

                TEventEntry lDstBinEventEntry = aDstConnection.EventEntry(lBinName + "." + aDstBinName, true, true);
                lDstBinEventEntry.Request(IMB5ProtocolWorld.Open(aDstCollectionID), out lResult, 0, aCancellationToken); //preopen collection for exclusive lock

                TEventEntry lSrcCollectionEvent = aSrcConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinName + "." + aSrcBinName, aSrcCollectionID), true, true);
                TEventEntry lDstCollectionEvent = aDstConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinName + "." + aDstBinName, aDstCollectionID), true, true);

                lDstCollectionEvent.SignalEvent(TByteBuffer.BB_key_string(34u, "")); //truncate to be a 1:1 copy. It must be locked due to the above preopen.
                Log.WriteLn("truncated " + aDstCollectionID, LogLevel.llNormal, 2, false);
                // The connection-based BuildKeyTranslation maps every shared field, including
                // fields whose keys are equal, so the map is rarely empty. Only this count of
                // changed keys decides whether chunks need rewriting. Example: {3→3, 11→19} gives
                // a count of 1. The handlers below capture the count after the loop has finished.
                int lDiffKeyCount = 0;
                foreach (KeyValuePair<UInt32, UInt32> lTranslation in KeyTranslation)
                {
                    if (lTranslation.Key != lTranslation.Value)
                    {
                        Log.WriteLn($"translating key for {aDstCollectionID}: {lTranslation.Key} -> {lTranslation.Value}", LogLevel.llNormal, 2, false);
                        lDiffKeyCount++;
                    }
                }

                // Both handlers are attached before the inquiry is sent, so stream replies that
                // arrive during the request are buffered in memory and forwarded to the
                // destination as each stream ends.
                lSrcCollectionEvent.OnStreamCreate += (_, _) => new MemoryStream();
                lSrcCollectionEvent.OnStreamEnd += (_, aName, aStream, _) =>
                {
                    // Streams are forwarded untouched when the key count is zero. Otherwise
                    // the whole stream is read into an array and its keys are translated.
                    if (lDiffKeyCount == 0)
                        lDstCollectionEvent.SignalStream(aName, aStream);
                    else
                    {
                        MemoryStream lStream = aStream as MemoryStream;
                        byte[] lBytes = new byte[lStream.Length];
                        lStream.Read(lBytes, 0, lBytes.Length);
                        byte[] lChunk = TranslateChunk(lBytes, KeyTranslation);
                        lDstCollectionEvent.SignalStream(aName, lChunk);
                    }
                };
                // "ROALL" with NaN bounds is passed to Inquire. Unlike the open requests, which
                // use 0, this request uses the caller's timeout. Non-stream replies come back in
                // lResponses, and lResult 0 means the request succeeded.
                TByteBuffers lResponses = lSrcCollectionEvent.Request(IMB5ProtocolWorld.Inquire("ROALL", double.NaN, double.NaN), out lResult, aTimeout, aCancellationToken);
                if (lResult == 0)
                {
                    if (lDiffKeyCount == 0)
                        Log.WriteLn("no translating of keys needed for "+aDstCollectionID+": doing straight blob copy", LogLevel.llNormal, 2, false);

                    CopyCollectionData(KeyTranslation, lDstCollectionEvent, lDiffKeyCount != 0, lResponses);
                    // The success of compacting and unloading is logged inside
                    // CompactAndCloseCollection but does not change this method's true result.
                    CompactAndCloseCollection(aDstConnection, aDstBinName, aDstCollectionID, aForcedUnload, aCancellationToken);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forwards every non-empty reply buffer to the destination, rewriting each one through
        /// TranslateChunk only when aTranslateKeys is set. Empty buffers are skipped so that no
        /// zero-length signal is sent.
        /// </summary>
        public static void CopyCollectionData(Dictionary<UInt32, UInt32> aKeyTranslation, TEventEntry aDstCollectionEvent, bool aTranslateKeys, TByteBuffers aResponses)
        {
            foreach (byte[] lChunk in aResponses.Buffers)
            {
                if (lChunk.Length != 0)
                    CopyCollectionChunk(aDstCollectionEvent, aTranslateKeys ? TranslateChunk(lChunk, aKeyTranslation) : lChunk);
            }
        }

        /// <summary>
        /// Passes the whole chunk together with a 1048576-byte limit to SignalEventOrStream, which
        /// decides how the chunk is sent.
        /// </summary>
        public static void CopyCollectionChunk(TEventEntry aDstCollectionEvent, byte[] aChunk)
        {
            aDstCollectionEvent.SignalEventOrStream(aChunk, 1048576); // 1MB
        }

        /// <summary>
        /// Sends a key-234 request for the collection on its bin. Compaction counts as successful
        /// only when the result code is 0 and the reply holds data. If aUnload is set, a key-250
        /// request follows and is judged by the same test. Returns false, with a warning, if either
        /// step fails; otherwise returns true.
        /// </summary>
        public static bool CompactAndCloseCollection(TConnection aConnection, string aBinName, string aCollectionID, bool aUnload, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            TByteBuffers lResponse = aConnection.EventEntry(lBinName + "." + aBinName, true, true).Request(TByteBuffer.BB_key_string(234u, aCollectionID) /*compact*/, out int lResult, 0, aCancellationToken);
            if ((lResult == 0) && (lResponse.TotalRemaining > 0))
            {
                if (aUnload)
                {
                    lResponse = aConnection.EventEntry(lBinName + "." + aBinName, true, true).Request(TByteBuffer.BB_key_string(250u, aCollectionID) /*unload*/, out lResult, 0, aCancellationToken);
                    if ((lResult != 0) || (lResponse.TotalRemaining == 0))
                    {
                        Log.WriteLn(aBinName + "." + aCollectionID+": could not unload after compact", LogLevel.llWarning);
                        return false;
                    }
                    return true;
                }
                else
                    return true;
            }
            Log.WriteLn(aBinName + "." + aCollectionID + ": could not compact", LogLevel.llWarning);
            return false;
        }

        /// <summary>
        /// Adds to the destination schema each field name present in the source but missing at the
        /// destination. The wire type and tag of the new field are derived from the source key, and
        /// the type name and options are copied from the source entry. Fields that already exist
        /// are left unchanged even if their types differ. Returns false only when either schema
        /// read fails; the results of the field creations are not checked.
        /// </summary>
        public static bool CopySchema(TConnection aSrcConnection, TConnection aDstConnection, string aSchemaName)
        {
            Dictionary<string, TWDSchemaEntry> SrcSchema = new Dictionary<string, TWDSchemaEntry>();
            Dictionary<string, TWDSchemaEntry> DstSchema = new Dictionary<string, TWDSchemaEntry>();
            if (IMB5ProtocolWorld.SchemaRead(aSrcConnection, aSchemaName, SrcSchema) && IMB5ProtocolWorld.SchemaRead(aDstConnection, aSchemaName, DstSchema))
            {
                foreach (KeyValuePair<string, TWDSchemaEntry> lKeyValue in SrcSchema)
                {
                    if (!DstSchema.ContainsKey(lKeyValue.Key))
                    {
                        IMB5ProtocolWorld.SchemaReadKeyOnName(aDstConnection, aSchemaName, lKeyValue.Key, TByteBuffer.KeyToWireType(lKeyValue.Value.key), lKeyValue.Value.type, lKeyValue.Value.options, TByteBuffer.KeyToTag(lKeyValue.Value.key));
                        Log.WriteLn("copied schema " + aSchemaName + " field " + lKeyValue.Key, LogLevel.llNormal, 2, false);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs CopySchema for ten fixed schema names. The ToUpper calls turn the mixed-case
        /// literals into upper case (for example "MCNodes" becomes "MCNODES"), so all ten names are
        /// passed in upper case. A failure on one schema does not stop the others, and no result is
        /// returned.
        /// </summary>
        public static void CopyDefaultSchema(TConnection aSrcConnection, TConnection aDstConnection)
        {
            CopySchema(aSrcConnection, aDstConnection, "TILERLAYERS");
            CopySchema(aSrcConnection, aDstConnection, "MCInstances".ToUpper());
            CopySchema(aSrcConnection, aDstConnection, "MCGroups".ToUpper());
            CopySchema(aSrcConnection, aDstConnection, "MCSetups".ToUpper());
            CopySchema(aSrcConnection, aDstConnection, "MCNodes".ToUpper());
            CopySchema(aSrcConnection, aDstConnection, "MCServices".ToUpper());
            CopySchema(aSrcConnection, aDstConnection, "MCStartupInstances".ToUpper());
            CopySchema(aSrcConnection, aDstConnection, "AUTH_USERS");
            CopySchema(aSrcConnection, aDstConnection, "AUTH_GROUPS");
            CopySchema(aSrcConnection, aDstConnection, "AUTH_TOKENS");
        }

        /// <summary>
        /// Fills the caller's aKeyTranslation with only those source keys whose destination key
        /// differs, overwriting any earlier mapping for the same source key. A type mismatch is
        /// logged and makes the result false, but the loop continues, so every mismatch is reported
        /// in one pass. A field missing at the destination is created there from the source entry
        /// and mapped if its new key differs. Returns false only on a type mismatch.
        /// </summary>
        public static bool BuildKeyTranslation(List<TWDSchemaEntry> aSrcSchema, Dictionary<string, TWDSchemaEntry> aDstSchema, Dictionary<UInt32, UInt32> aKeyTranslation, TConnection aDstConnection, string aDstCollectionID)
        {
            bool lResult = true;
            Dictionary<UInt32, UInt32> lChangedKeyTranslation = new Dictionary<uint, uint>();

            foreach (TWDSchemaEntry lSrcEntry in aSrcSchema)
            {
                if (aDstSchema.TryGetValue(lSrcEntry.name, out TWDSchemaEntry lDstEntry))
                {
                    if (lSrcEntry.type.Equals(lDstEntry.type, StringComparison.OrdinalIgnoreCase))
                    {
                        UInt32 lSrcKey = lSrcEntry.key;
                        UInt32 lDstKey = lDstEntry.key;
                        if (lSrcKey != lDstKey)
                        {
                            aKeyTranslation[lSrcKey] = lDstKey;
                        }
                    }
                    else
                    {
                        Log.WriteLn($"schema entry type mismatch for {aDstCollectionID} on {lSrcEntry.name}: src type {lSrcEntry.type} != dst type {lDstEntry.type}", LogLevel.llError);
                        lResult = false;
                    }
                }
                else
                {
                    // The requested wire type and tag come from the source key, but the
                    // destination may still return a different key. That is why the returned key,
                    // not the source key, is recorded.
                    UInt32 lCreatedKey = IMB5ProtocolWorld.SchemaReadKeyOnName(aDstConnection, aDstCollectionID, lSrcEntry.name, TByteBuffer.KeyToWireType(lSrcEntry.key), lSrcEntry.type, lSrcEntry.options, TByteBuffer.KeyToTag(lSrcEntry.key));
                    if (lSrcEntry.key != lCreatedKey)
                    {
                        Log.WriteLn($"added schema entry for {aDstCollectionID} on {lSrcEntry.name} of type {lSrcEntry.type} with key translation from {lSrcEntry.key} -> {lCreatedKey}", LogLevel.llWarning);
                        aKeyTranslation[lSrcEntry.key] = lCreatedKey;
                    }
                }
            }
            return lResult;
        }

        /// <summary>
        /// Reads both schemas and returns a map from each source field key to its destination key.
        /// Unlike the list overload, it includes identical pairs. Example: a source field "height"
        /// with key 21 and a destination field "height" with key 29 gives 21→29. A field missing at
        /// the destination is created and mapped to the key the destination returns. Returns null
        /// if either read fails or at the first type mismatch; fields created earlier in the loop
        /// stay in the destination schema.
        /// </summary>
        public static Dictionary<UInt32, UInt32> BuildKeyTranslation(TConnection aSrcConnection, string aSrcCollectionID, TConnection aDstConnection, string aDstCollectionID)
        {
            Dictionary<string, TWDSchemaEntry> SrcSchema = new Dictionary<string, TWDSchemaEntry>();
            Dictionary<string, TWDSchemaEntry> DstSchema = new Dictionary<string, TWDSchemaEntry>();
            if (IMB5ProtocolWorld.SchemaRead(aSrcConnection, aSrcCollectionID, SrcSchema) && IMB5ProtocolWorld.SchemaRead(aDstConnection, aDstCollectionID, DstSchema))
            {
                Dictionary<UInt32, UInt32> lKeyTranslation = new Dictionary<uint, uint>();

                foreach (KeyValuePair<string, TWDSchemaEntry> lSrcItem in SrcSchema)
                {
                    if (DstSchema.TryGetValue(lSrcItem.Key, out TWDSchemaEntry lDstEntry))
                    {
                        if (lSrcItem.Value.type.Equals(lDstEntry.type, StringComparison.OrdinalIgnoreCase))
                        {
                            UInt32 lSrcKey = lSrcItem.Value.key;
                            UInt32 lDstKey = lDstEntry.key;
                            // Equal keys are also recorded, so the map covers every shared field.
                            // CopyMatrix indexes this map by source field key.
                            lKeyTranslation[lSrcKey] = lDstKey;
                        }
                        else
                        {
                            Log.WriteLn($"schema entry type mismatch for {aDstCollectionID} on {lSrcItem.Key}: src type {lSrcItem.Value.type} != dst type {lDstEntry.type}", LogLevel.llError);
                            return null;
                        }
                    }
                    else
                    {
                        UInt32 lCreatedKey = IMB5ProtocolWorld.SchemaReadKeyOnName(aDstConnection, aDstCollectionID, lSrcItem.Key, TByteBuffer.KeyToWireType(lSrcItem.Value.key), lSrcItem.Value.type, lSrcItem.Value.options, TByteBuffer.KeyToTag(lSrcItem.Value.key));
                        if (lSrcItem.Value.key != lCreatedKey)
                            Log.WriteLn($"added schema entry for {aDstCollectionID} on {lSrcItem.Key} of type {lSrcItem.Value.type} with key translation from {lSrcItem.Value.key} -> {lCreatedKey}", LogLevel.llWarning);
                        else
                            Log.WriteLn($"added schema entry for {aDstCollectionID} on {lSrcItem.Key} of type {lSrcItem.Value.type}", LogLevel.llRemark);
                        lKeyTranslation[lSrcItem.Value.key] = lCreatedKey;
                    }
                }
                return lKeyTranslation;
            }
            return null;
        }

        /// <summary>
        /// Walks the chunk as a sequence of key/value pairs and rebuilds it with each key replaced
        /// by its mapped value. A key without a mapping is kept as is. Each value is re-encoded
        /// unchanged, using the same value type it was read as, so only keys differ in the output.
        /// The rebuilt pairs are concatenated in their original order.
        /// </summary>
        public static byte[] TranslateChunk(byte[] aChunk, Dictionary<UInt32, UInt32> aKeyTranslation)
        {
            TByteBuffer lChunk = new TByteBuffer(aChunk);
            TByteBuffers lBuffers = new TByteBuffers();
            while (lChunk.Remaining > 0)
            {
                UInt32 lKey = lChunk.BB_read_uint32();
                UInt32 lTranslatedKey;
                if (!aKeyTranslation.TryGetValue(lKey, out lTranslatedKey))
                    lTranslatedKey = lKey;
                // The low three bits of the key choose how the value is read: 5 reads a single, 1
                // a double, 0 an int64 and 2 a length-prefixed byte array. The switch uses the
                // original key, so the value is read in the source encoding even when the new key
                // differs.
                switch (lKey & 7)
                {
                    case 5:
                        lBuffers += TByteBuffer.BB_key_single(lTranslatedKey, lChunk.BB_read_single());
                        break;
                    case 1:
                        lBuffers += TByteBuffer.BB_key_double(lTranslatedKey, lChunk.BB_read_double());
                        break;
                    case 0:
                        lBuffers += TByteBuffer.BB_key_int64(lTranslatedKey, lChunk.BB_read_int64());
                        break;
                    case 2:
                        lBuffers += TByteBuffer.BB_key_bytes(lTranslatedKey, lChunk.BB_read_bytes());
                        break;
                }
            }
            return lBuffers.Join();
        }

        #endregion

        #region key value sets

        /// <summary>
        /// Mirrors OpenCollection but sends OpenAlt and returns the event entry named by
        /// EventNameKeyValueSets. The result of the open request is discarded.
        /// </summary>
        public static TEventEntry OpenKeyValueSet(TConnection aConnection, string aBinName, string aKeyValueSetName, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins." + aBinName;
            TEventEntry lBinEventEntry = aConnection.EventEntry(lBinName, true, true);
            lBinEventEntry.Request(IMB5ProtocolWorld.OpenAlt(aKeyValueSetName), out _, 0, aCancellationToken);
            return aConnection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinName, aKeyValueSetName), true, true);
        }

        public static void TruncateKeyValueSet(TEventEntry aEventEntry)
        {
            aEventEntry.SignalEvent(TByteBuffer.BB_key_string(34u, ""));
        }

        /// <summary>
        /// Opens the set through OpenKeyValueSet and sends the key-34 signal on the returned entry,
        /// the same signal as the single-argument overload.
        /// </summary>
        public static void TruncateKeyValueSet(TConnection aConnection, string aBinName, string aKeyValueSetName, CancellationTokenSource aCancellationToken = null)
        {
            TEventEntry lEventEntry = OpenKeyValueSet(aConnection, aBinName, aKeyValueSetName, aCancellationToken);
            lEventEntry.SignalEvent(TByteBuffer.BB_key_string(34u, ""));
        }

        /// <summary>
        /// Copies a key/value set without mapping keys and without first emptying the destination.
        /// Both sides are pre-opened (their result codes are overwritten and ignored), source
        /// streams are forwarded unchanged as they end, and an inquiry with an empty query is sent.
        /// On success every reply buffer is forwarded to the destination. Returns true only when
        /// the inquiry result is 0.
        /// </summary>
        public static bool CopyKeyValueSet(TConnection aSrcConnection, string aSrcBinName, string aSrcKeyValueSetID, TConnection aDstConnection, string aDstBinName, string aDstKeyValueSetID, int aTimeout, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            int lResult;

            TEventEntry lSrcBinEventEntry = aSrcConnection.EventEntry(lBinName + "." + aSrcBinName, true, true);
            lSrcBinEventEntry.Request(IMB5ProtocolWorld.OpenAlt(aSrcKeyValueSetID), out lResult, 0, aCancellationToken); //preopen key value set for exclusive lock

            TEventEntry lDstBinEventEntry = aDstConnection.EventEntry(lBinName + "." + aDstBinName, true, true);
            lDstBinEventEntry.Request(IMB5ProtocolWorld.OpenAlt(aDstKeyValueSetID), out lResult, 0, aCancellationToken); //preopen key value set for exclusive lock

            TEventEntry lSrcKeyValueSetEvent = aSrcConnection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinName + "." + aSrcBinName, aSrcKeyValueSetID), true, true);
            TEventEntry lDstKeyValueSetEvent = aDstConnection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinName + "." + aDstBinName, aDstKeyValueSetID), true, true);

            // As in CopyCollection, the handlers must be attached before the inquiry so that
            // stream replies arriving during the request reach the destination.
            lSrcKeyValueSetEvent.OnStreamCreate += (_, _) => new MemoryStream();
            lSrcKeyValueSetEvent.OnStreamEnd += (_, aName, aStream, _) =>
            {
                lDstKeyValueSetEvent.SignalStream(aName, aStream);
            };
            TByteBuffers lResponses = lSrcKeyValueSetEvent.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out lResult, aTimeout, aCancellationToken);
            if (lResult == 0)
            {
                // Unlike CopyCollectionData, this loop does not skip empty buffers. Each buffer is
                // passed to SignalEventOrStream with the same 1048576-byte limit.
                foreach(byte[] lChunk in lResponses.Buffers)
                {
                    lDstKeyValueSetEvent.SignalEventOrStream(lChunk, 1048576);
                }
                return true;
            }
            return false;
        }

        #endregion

        #region data

        /// <summary>
        /// Sends a key-250 request for the bin on the data root's own event entry, without a
        /// timeout or cancellation argument. Returns true only for result 0. The would-block code
        /// is logged as an error before false is returned.
        /// </summary>
        public static bool UnloadBin(TWDData aData, string aBinName)
        {
            aData.EventEntry.Request(TByteBuffer.BB_key_string(250u, aBinName) /*unload*/, out int lResult);
            if ((lResult == (int)eTIMBResultCodes.rsWouldBlock))
                Log.WriteLn("trying to unload bin " + aBinName + " on the imb reader thread", LogLevel.llError);
            return lResult == 0;
        }

        /// <summary>
        /// Creates a temporary TWDData on the connection under "data", takes the collection's
        /// 64-bit fingerprint, and formats it as 16 upper-case hex digits with leading zeros. For
        /// example, 0x1F becomes "000000000000001F". Cleanup(false) then releases the temporary
        /// data object.
        /// </summary>
        public static string CollectionFingerprint(TConnection aConnection, string aBinName, string aCollectionID)
        {
            TWDData lData = new TWDData(aConnection, "data");

            string lResult = null;
            ulong lFinger = lData.GetBin(aBinName).GetCollection<object>(aCollectionID).Fingerprint();
            lResult = $"{lFinger:X16}";

            lData.Cleanup(false);
            return lResult;
        }

        /// <summary>
        /// Same steps as CollectionFingerprint, applied to a key/value set.
        /// </summary>
        public static string KeyValueSetFingerprint(TConnection aConnection, string aBinName, string aKeyValueSetID)
        {
            TWDData lData = new TWDData(aConnection, "data");

            string lResult = null;
            ulong lFinger = lData.GetBin(aBinName).GetKeyValueSet(aKeyValueSetID).Fingerprint();
            lResult = $"{lFinger:X16}";

            lData.Cleanup(false);
            return lResult;
        }

        /// <summary>
        /// Same steps as CollectionFingerprint, applied to a matrix.
        /// </summary>
        public static string MatrixFingerprint(TConnection aConnection, string aBinName, string aMatrixID)
        {
            TWDData lData = new TWDData(aConnection, "data");

            string lResult = null;
            ulong lFinger = lData.GetBin(aBinName).GetMatrix(aMatrixID).Fingerprint();
            lResult = $"{lFinger:X16}";

            lData.Cleanup(false);
            return lResult;
        }

        /// <summary>
        /// Replaces the destination matrix with the source matrix. Both matrices are pre-opened
        /// with the caller's timeout before the key map is built; the collection copy does these
        /// two steps in the other order. Returns false only when BuildKeyTranslation returns null.
        /// Otherwise the destination is removed and rebuilt: indices first, then each field's data,
        /// then unload. The method then returns true even if some fields could not be created or
        /// the unload failed.
        /// </summary>
        public static bool CopyMatrix(TConnection aSrcConnection, string aSrcBinName, string aSrcMatrixID, TConnection aDstConnection, string aDstBinName, string aDstMatrixID, int aTimeout, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            TEventEntry lSrcBinEventEntry = aSrcConnection.EventEntry(lBinName + "." + aSrcBinName, true, true);
            TEventEntry lDstBinEventEntry = aDstConnection.EventEntry(lBinName + "." + aDstBinName, true, true);

            lSrcBinEventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aSrcMatrixID), out _, aTimeout, aCancellationToken); //preopen matrix for exclusive lock
            lDstBinEventEntry.Request(IMB5ProtocolWorld.OpenMatrix(aDstMatrixID), out _, aTimeout, aCancellationToken); //preopen matrix for exclusive lock

            Dictionary<UInt32, UInt32> KeyTranslation = BuildKeyTranslation(aSrcConnection, aSrcMatrixID, aDstConnection, aDstMatrixID);
            if (KeyTranslation != null)
            {
                // The destination matrix is removed before the ODMatrix4 objects are constructed,
                // so the destination wrapper starts from an empty matrix.
                lDstBinEventEntry.Request(IMB5ProtocolWorld.RemoveMatrix(aDstMatrixID), out _, aTimeout, aCancellationToken);

                ODMatrix4<double> lDstMatrix = new ODMatrix4<double>(lDstBinEventEntry, aDstMatrixID);
                ODMatrix4<double> lSrcMatrix = new ODMatrix4<double>(lSrcBinEventEntry, aSrcMatrixID);

                // Every source x and y index entry is passed to CheckAddToIndexX/Y on the
                // destination. SignalIndex is called once, after both axes are complete, so the
                // index is sent before any field data.
                for (int i = 0; i < lSrcMatrix.index2x.Count; i++)
                    lDstMatrix.CheckAddToIndexX(lSrcMatrix.index2x[i]);
                for (int i = 0; i < lSrcMatrix.index2y.Count; i++)
                    lDstMatrix.CheckAddToIndexY(lSrcMatrix.index2y[i]);
                lDstMatrix.SignalIndex();

                foreach (KeyValuePair<uint, TWDField<double>> lSrcFieldPair in lSrcMatrix.Fields)
                {
                    // A null field value is loaded through AddFieldOnKey before copying; a field
                    // that still cannot be obtained is skipped.
                    TWDField<double> lSrcField = lSrcFieldPair.Value ?? lSrcMatrix.AddFieldOnKey(lSrcFieldPair.Key, double.NaN);
                    if (lSrcField != null)
                    {
                        // The destination field is registered under the mapped key.
                        // BuildKeyTranslation maps every source schema key, so KeyTranslation is
                        // indexed directly with the source key.
                        TWDField<double> lDstField = lDstMatrix.RegisterField(KeyTranslation[lSrcFieldPair.Key], double.NaN);
                        if (lDstField != null)
                        {
                            // The destination field is given the source field's Data, and
                            // SignalAllData then sends that data to the destination.
                            lDstField.Data = lSrcField.Data;
                            lDstField.SignalAllData();
                        }
                        else
                        {
                            Log.WriteLn($"could not create destination field {KeyTranslation[lSrcFieldPair.Key]} from {lSrcFieldPair.Key} on matrix {aDstMatrixID}", LogLevel.llError);
                        }
                    }
                }
                UnloadMatrix(aDstConnection, aDstBinName, aDstMatrixID, aCancellationToken);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a key-258 request for the matrix on its bin. Succeeds only when the result is 0
        /// and the reply holds data; otherwise logs a warning and returns false.
        /// </summary>
        public static bool UnloadMatrix(TConnection aConnection, string aBinName, string aMatrixID, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            TByteBuffers lResponse = aConnection.EventEntry(lBinName + "." + aBinName, true, true).Request(TByteBuffer.BB_key_string(258u, aMatrixID) /*unload*/, out int lResult, 0, aCancellationToken);
            if ((lResult != 0) || (lResponse.TotalRemaining == 0))
            {
                Log.WriteLn(aBinName + "." + aMatrixID + ": could not unload", LogLevel.llWarning);
                return false;
            }
            return true;
        }

        #endregion

        #region IMBRest

        /// <summary>
        /// Uploads a source collection to a REST destination as JSON arrays of row objects, each
        /// array sent by CollectionSet. BuildKeyTranslationREST only checks field types and creates
        /// missing destination fields; no key map is needed because rows are sent as JSON objects.
        /// An empty source table still sends one empty array. Returns false if the schema check
        /// fails or any upload fails.
        /// </summary>
        public static bool CopyCollectionREST(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstBinName, string aDstCollectionID, string aProgress)
        {
            bool lResult = true;
            if (BuildKeyTranslationREST(aSrcConnection, aSrcCollectionID, aDstConnection, aDstCollectionID))
            {
                TWDData lData = new TWDData(aSrcConnection, "data");
                using (TWDDataTable lTable = new TWDDataTable(lData.GetBin(aSrcBinName), aSrcCollectionID))
                {
                    int lChunkLength = 0;
                    JArray lChunk = new JArray();
                    if (lTable.Rows.Count > 0)
                    {
                        int lTotalRows = lTable.Rows.Count; int lCount = 0;
                        foreach (DataRow lRow in lTable.Rows)
                        {
                            JObject lJObject = TWDDataTable.RowToJObject(lRow, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant);
                            // Each row is measured by its compact JSON length plus 2, and the
                            // running total decides when to send a batch. Rows are formatted with
                            // the invariant culture and invariant geometry format.
                            lChunkLength += lJObject.ToString(Formatting.None).Length + 2;

                            // The batch is sent before the row that would push it over the limit
                            // is added. Example with 4,000,000-character rows: the totals are
                            // 4,000,002, then 8,000,004, then 12,000,006; the third total exceeds
                            // 9,437,184, so the first two rows are sent, the counter restarts at
                            // 4,000,002, and the third row starts the next batch.
                            if (lChunkLength > MaxRESTCommitSize)
                            {
                                if (aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lChunk))
                                {
                                    lChunkLength = lJObject.ToString(Formatting.None).Length + 2;
                                    lChunk.Clear();
                                    // lCount holds the number of rows already added, so the figure
                                    // is the share sent before this row. Example: 250 of 1000 rows
                                    // reports 25%.
                                    if (aProgress != null)
                                        Log.Progress($"{aProgress}: {lCount * 100 / lTotalRows}%");
                                }
                                else
                                {
                                    Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} chunk via REST API", LogLevel.llError);
                                    lResult = false;
                                    break;
                                }
                            }
                            lChunk.Add(lJObject);
                            lCount++;
                        }
                        if (lChunkLength > 0)
                        {
                            if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lChunk))
                            {
                                Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} last chunk via REST API", LogLevel.llError);
                                lResult = false;
                            }
                        }
                    }
                    else
                    {
                        if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lChunk))
                        {
                            Log.WriteLn("Empty collection " + aSrcCollectionID + " in bin " + aSrcBinName, LogLevel.llError);
                            lResult = false;
                        }
                    }
                    lData.Cleanup(false);
                }
            }
            else
                lResult = false;
            return lResult;
        }

        /// <summary>
        /// Uploads a source collection as tab-separated UTF-8 text through CollectionSetFromStream.
        /// Each uploaded stream begins with the same header row, followed by one line per table
        /// row. Batches are bounded by MaxRESTStreamSize, counted over data rows only. An empty
        /// source table is reported as an error and nothing is uploaded. Returns false if the
        /// schema check or any upload fails.
        /// </summary>
        public static bool StreamCollectionREST(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstBinName, string aDstCollectionID, string aProgress)
        {
            bool lResult = true;
            if (BuildKeyTranslationREST(aSrcConnection, aSrcCollectionID, aDstConnection, aDstCollectionID))
            {
                TWDData lData = new TWDData(aSrcConnection, "data");
                using (TWDDataTable lTable = new TWDDataTable(lData.GetBin(aSrcBinName), aSrcCollectionID))
                {
                    int lStreamLength = 0;
                    if (lTable.Rows.Count > 0)
                    {
                        byte[] lHeaderRow = Encoding.UTF8.GetBytes(TWDDataTable.RowToCSVHeaders(lTable.Columns, "\t") + "\n");
                        MemoryStream lDataStream = new MemoryStream();
                        lDataStream.Write(lHeaderRow);
                        int lTotalRows = lTable.Rows.Count; int lCount = 0;
                        foreach (DataRow lRow in lTable.Rows)
                        {
                            byte[] lDataRow = Encoding.UTF8.GetBytes(TWDDataTable.RowToCSV(lRow, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, "\t") + "\n");
                            lStreamLength += lDataRow.Length;

                            // When adding this row would exceed the limit, the current stream is
                            // rewound and uploaded without it. A fresh stream then gets the header
                            // again, and the counter restarts at this row's length, because the
                            // row is written just after.
                            if (lStreamLength > MaxRESTStreamSize)
                            {
                                lDataStream.Position = 0;
                                if (aDstConnection.CollectionSetFromStream(aDstBinName, aDstCollectionID, lDataStream, double.NaN, "application/octet-stream"))
                                {
                                    lDataStream = new MemoryStream();
                                    lDataStream.Write(lHeaderRow);
                                    lStreamLength = lDataRow.Length;
                                }
                                else
                                {
                                    Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} chunk via REST stream API", LogLevel.llError);
                                    lResult = false;
                                    break;
                                }
                            }
                            lDataStream.Write(lDataRow);
                            // Progress is reported every lTotalRows / 100 rows, using integer
                            // division, and only when there are at least 100 rows, which keeps the
                            // modulus from being zero. Example: 250 rows gives a step of 2, so
                            // progress is reported at row 0, 2, 4 and so on, with 124 × 100 / 250
                            // = 49%.
                            if ((aProgress != null) && (lTotalRows >= 100) && ((lCount % (lTotalRows / 100)) == 0))
                                Log.Progress($"{aProgress}: {lCount * 100 / lTotalRows}%");
                            lCount++;
                        }
                        // The final stream is uploaded only if no earlier batch failed. In this
                        // method the last batch always holds at least one row.
                        if (lResult && (lStreamLength > 0))
                        {
                            lDataStream.Position = 0;
                            if (!aDstConnection.CollectionSetFromStream(aDstBinName, aDstCollectionID, lDataStream, double.NaN, "application/octet-stream"))
                            {
                                Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} last chunk via REST stream API", LogLevel.llError);
                                lResult = false;
                            }
                        }
                    }
                    else
                    {
                        Log.WriteLn("Empty collection " + aSrcCollectionID + " in bin " + aSrcBinName, LogLevel.llError);
                        lResult = false;
                    }
                    lData.Cleanup(false);
                }
            }
            else
                lResult = false;
            return lResult;
        }

        /// <summary>
        /// Sends a whole matrix as one tab-separated stream. Each field is registered first so that
        /// its data is loaded before MatrixToCSVStream writes it. A failed key mapping check or
        /// upload call makes the result false.
        /// </summary>
        public static bool StreamMatrixREST(TConnection aSrcConnection, string aSrcBinName, string aSrcMatrixID, TRestApiV1 aDstConnection, string aDstBinName, string aDstMatrixID)
        {
            bool lResult = true;
            if (BuildKeyTranslationREST(aSrcConnection, aSrcMatrixID, aDstConnection, aDstMatrixID))
            {
                TWDData lData = new TWDData(aSrcConnection, "data");
                ODMatrix4<double> lMatrix = lData.GetBin(aSrcBinName).GetMatrix(aSrcMatrixID);
                foreach (KeyValuePair<uint, TWDField<double>> lField in lMatrix.Fields)
                    lMatrix.RegisterField(lField.Key, double.NaN, false, true);

                MemoryStream lDataStream = new MemoryStream();
                lMatrix.MatrixToCSVStream(lDataStream, '\t');
                // Writing left the stream positioned at its end, so it is rewound before the
                // upload reads it.
                lDataStream.Position = 0;
                if (!aDstConnection.MatrixSetFromStream(aDstBinName, aDstMatrixID, lDataStream, "application/octet-stream"))
                    lResult = false;
                
                lData.Cleanup(false);
            }
            else
                lResult = false;
            return lResult;
        }

        /// <summary>
        /// Sends source rows to the destination with the same JSON batching as CopyCollectionREST,
        /// but with no schema check and no progress output. The last batch is sent only if earlier
        /// batches succeeded. A non-empty source is sent on top of whatever the destination holds.
        /// An empty source first truncates the destination and then sends an empty array. The data
        /// object is cleaned up before the result is returned from inside the using block.
        /// </summary>
        public static bool UpdateCollectionREST(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstBinName, string aDstCollectionID, string aProgress)
        {
            bool lResult = true;
            TWDData lData = new TWDData(aSrcConnection, "data");
            using (TWDDataTable lTable = new TWDDataTable(lData.GetBin(aSrcBinName), aSrcCollectionID))
            {
                int lChunkLength = 0;
                JArray lChunk = new JArray();
                if (lTable.Rows.Count > 0)
                {
                    foreach (DataRow lRow in lTable.Rows)
                    {
                        JObject lJObject = TWDDataTable.RowToJObject(lRow, lTable.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant);
                        lChunkLength += lJObject.ToString(Formatting.None).Length + 2;
                        if (lChunkLength > MaxRESTCommitSize)
                        {
                            if (aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lChunk))
                            {
                                lChunkLength = lJObject.ToString(Formatting.None).Length + 2;
                                lChunk.Clear();
                            }
                            else
                            {
                                Log.WriteLn($"Could not update collection {aDstCollectionID} in bin {aDstBinName} chunk via REST API", LogLevel.llError);
                                lResult = false;
                                break;
                            }
                        }
                        lChunk.Add(lJObject);
                    }
                    if (lResult && (lChunkLength > 0))
                    {
                        if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lChunk))
                        {
                            Log.WriteLn($"Could not update collection {aDstCollectionID} in bin {aDstBinName} last chunk via REST API", LogLevel.llError);
                            lResult = false;
                        }
                    }
                }
                else
                {
                    // The result of the truncation is not checked; only the following empty
                    // CollectionSet decides the return value.
                    aDstConnection.CollectionTruncate(aDstBinName, aDstCollectionID);
                    Log.WriteLn("cleared " + aDstCollectionID+" in bin "+aDstBinName, LogLevel.llNormal, 2, false);
                    if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lChunk))
                    {
                        Log.WriteLn("Empty collection " + aSrcCollectionID + " in bin " + aSrcBinName, LogLevel.llError);
                        lResult = false;
                    }
                }
                lData.Cleanup(false);

                return lResult;
            }
        }

        /// <summary>
        /// Reads all pairs of a source key/value set and sends them to the REST destination as one
        /// JSON object. A value beginning with '{' or '[' is parsed as JSON and falls back to the
        /// raw string if parsing fails; all other values stay strings. Examples: "[1,2]" becomes an
        /// array, "{oops" stays a string, and "42" stays the string "42". If GetValues fails, the
        /// method logs an error and returns false without calling the destination.
        /// </summary>
        public static bool CopyKeyValueSetREST(TConnection aSrcConnection, string aSrcBinName, string aSrcKeyValueSetID, TRestApiV1 aDstConnection, string aDstBinName, string aDstKeyValueSetID)
        {
            TWDData lData = new TWDData(aSrcConnection, "data");
            TWDKeyValueSet lSrcKeyValueSet = lData.GetBin(aSrcBinName).GetKeyValueSet(aSrcKeyValueSetID);
            Dictionary<string, string> lDictionary = new Dictionary<string, string>();
            if (lSrcKeyValueSet.GetValues(lDictionary))
            {
                JObject lObject = new JObject();
                foreach (KeyValuePair<string, string> lPair in lDictionary)
                {
                    if (lPair.Value.StartsWith('{') || lPair.Value.StartsWith('['))
                    {
                        try
                        {
                            lObject[lPair.Key] = JToken.Parse(lPair.Value);
                        }
                        catch
                        {
                            lObject[lPair.Key] = lPair.Value;
                        }
                    }
                    else
                        lObject[lPair.Key] = lPair.Value;
                }
                lData.Cleanup(false);
                // Cleanup runs before the upload, because the JSON object already holds every
                // value read from the source.
                return aDstConnection.KeyValueSetSet(aDstBinName, aDstKeyValueSetID, lObject);
            }
            else
            {
                Log.WriteLn("No key/values found for " + aSrcBinName + "." + aSrcKeyValueSetID, LogLevel.llError);
                lData.Cleanup(false);
                return false;
            }
        }

        /// <summary>
        /// Only the REST unload call is made. A failure is logged as a warning and returned as
        /// false.
        /// </summary>
        public static bool CompactAndCloseCollectionREST(TRestApiV1 aConnection, string aBinName, string aCollectionID)
        {
            if (!aConnection.CollectionUnload(aBinName, aCollectionID))
            {
                Log.WriteLn(aBinName + "." + aCollectionID + ": could not unload", LogLevel.llWarning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the REST API to unload the matrix; a failure is logged as a warning and returned as
        /// false.
        /// </summary>
        public static bool UnloadMatrixREST(TRestApiV1 aConnection, string aBinName, string aMatrixID)
        {
            if (!aConnection.MatrixUnload(aBinName, aMatrixID))
            {
                Log.WriteLn(aBinName + "." + aMatrixID + ": could not unload", LogLevel.llWarning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a source schema read over the event protocol against a destination schema fetched
        /// over REST, matching fields by name. Both schema names are derived from the element IDs
        /// with CollectionNameToSchemaName. Type mismatches are all logged and make the result
        /// false. Fields missing at the destination are gathered by name and type and created in
        /// one SchemaSet call, made only when there is no mismatch; that call's result is returned.
        /// No key map is produced.
        /// </summary>
        public static bool BuildKeyTranslationREST(TConnection aSrcConnection, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstCollectionID)
        {
            string lSrcSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aSrcCollectionID, true);
            Dictionary<string, TWDSchemaEntry> SrcSchema = new Dictionary<string, TWDSchemaEntry>();
            string lDstSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aDstCollectionID, true);
            Dictionary<string, TWDSchemaEntry> DstSchema = new Dictionary<string, TWDSchemaEntry>();
            // The destination schema is indexed by field name. If two entries share a name, the
            // later one wins.
            foreach(TWDSchemaEntry lEntry in aDstConnection.SchemaGet(lDstSchemaName))
            {
                DstSchema[lEntry.name] = lEntry;
            }
            if (IMB5ProtocolWorld.SchemaRead(aSrcConnection, lSrcSchemaName, SrcSchema))
            {
                bool lResult = true;
                Dictionary<string, string> lCreateList = new Dictionary<string, string>();

                // An empty source schema is only warned about. With nothing to compare or create,
                // the method goes on to return true.
                if (SrcSchema.Count == 0)
                    Log.WriteLn(lSrcSchemaName+": empty source schema", LogLevel.llWarning, 3);
                foreach (KeyValuePair<string, TWDSchemaEntry> lSrcEntry in SrcSchema)
                {
                    if (DstSchema.TryGetValue(lSrcEntry.Key, out TWDSchemaEntry lDstEntry))
                    {
                        if (!lSrcEntry.Value.type.Equals(lDstEntry.type, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.WriteLn($"schema entry type mismatch for {aDstCollectionID} on {lSrcEntry.Key}: src type {lSrcEntry.Value.type} != dst type {lDstEntry.type}", LogLevel.llError, 3);
                            lResult = false;
                        }
                    }
                    else
                    {
                        lCreateList[lSrcEntry.Value.name] = lSrcEntry.Value.type;
                    }
                }
                if (lResult && (lCreateList.Count > 0))
                {
                    return aDstConnection.SchemaSet(lDstSchemaName, lCreateList);
                }
                else
                    return lResult;
            }
            // Reached when the source schema cannot be read. The result is true, so the caller
            // continues with the copy.
            return true;
        }
        #endregion
    }
}
