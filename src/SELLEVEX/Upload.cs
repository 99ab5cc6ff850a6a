/*
 * Moves the contents of bins (collections, key/value sets, matrices and schemas) from one
 * TConnection to another, or from a TConnection to a TRestApiV1 destination, and builds the name
 * sets that select what to move. Copies between connections open the source and destination
 * elements with bin requests and reconcile their schemas into a key translation. They then request
 * or stream the source data, re-signal it to the destination, and compact, close or unload at the
 * end. REST uploads first check or extend the destination schema, then read the source through a
 * data table or matrix object and push JSON or tab-separated chunks sized against two limits. Each
 * method that creates a TWDData calls Cleanup(false) on it before returning normally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using SELLEVEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
    /// <summary>
    /// Stateless helpers. Every member is static and all working state lives in locals, so calls
    /// affect each other only through the connections and servers passed in.
    /// </summary>
    public static class Upload
    {
        //like recommended in RFC7159 (i.e. https://tools.ietf.org/html/rfc7159) we will use UTF-8 as char encoding everywhere required

        public const int DefaultRequestTimeoutMinutes = 15;
        public const int MaxDataCopyParallel = 5;
        public const int TimeoutFactorMinutes = 60;
        /// <summary>
        /// 9 × 1024 × 1024 = 9,437,184. CopyCollectionREST and UpdateCollectionREST compare it with
        /// the estimated JSON character count of the chunk being built.
        /// </summary>
        public const int MaxRESTCommitSize = 9*1024*1024;
        /// <summary>
        /// 150 × 1024 × 1024 = 157,286,400. StreamCollectionREST compares it with the UTF-8 byte
        /// count of the data lines in the current chunk.
        /// </summary>
        public const int MaxRESTStreamSize = 150*1024*1024;

        /// <summary>
        /// Collects the element names of one bin from live server state. The three state
        /// dictionaries are read after InquireStates, and each key is added with its TWDObjectType
        /// cast to int; the skip flags drop whole kinds. Because aSet holds (name, kind) tuples, a
        /// name already present with the same kind is not added twice, while one name under two
        /// kinds gives two entries.
        /// </summary>
        public static void AddToSet(TWDData aData, string aBinName, HashSet<(string,int)> aSet, bool aSkipCollections = false, bool aSkipKeyValueSets = false, bool aSkipMatrices = false)
        {
            // 0 is key/value, 1 is collection, 2 is matrix
            TWDBin lBin = aData.GetBin(aBinName, true);
            lBin.InquireStates();
            if (!aSkipCollections)
            {
                // Keys are copied into a list and sorted with the default string comparer before
                // being added.
                var lAll = lBin.CollectionStates.Keys.ToList();
                lAll.Sort();
                foreach (string i in lAll) aSet.Add((i, (int)TWDObjectType.Collection));
            }
            if (!aSkipKeyValueSets)
            {
                var lAll = lBin.KeyValueSetStates.Keys.ToList();
                lAll.Sort();
                foreach (string i in lAll) aSet.Add((i, (int)TWDObjectType.KeyValueSet));
            }
            if (!aSkipMatrices)
            {
                var lAll = lBin.MatrixStates.Keys.ToList();
                lAll.Sort();
                foreach (string i in lAll) aSet.Add((i, (int)TWDObjectType.Matrix));
            }
        }

        /// <summary>
        /// Fills the same kind of set as the TWDData overload, but from a statistics document
        /// instead of live state. Each top-level property is expected to hold a "bins" object. In
        /// every matching bin, the property names of its "collections", "keyvaluesets" and
        /// "matrices" objects are added. A null document adds nothing. Example:
        /// {"n1":{"bins":{"Main":{"matrices":{"m1":{}}}}}} with aBinName "main" adds ("m1",
        /// Matrix).
        /// </summary>
        public static void AddToSet(JObject aBinsStatistics, string aBinName, HashSet<(string, int)> aSet, bool aSkipCollections = false, bool aSkipKeyValueSets = false, bool aSkipMatrices = false)
        {
            if (aBinsStatistics != null)
            {
                foreach (var x in aBinsStatistics)
                {
                    // A missing or non-object "bins" entry is skipped by the pattern test rather
                    // than raising an error; the three inner lookups below work the same way.
                    if (x.Value["bins"] is JObject lBins)
                    {
                        foreach (var y in lBins)
                        {
                            // Bin names match ignoring case. When several top-level entries
                            // mention the same bin, their names are merged into the one set and
                            // duplicates collapse.
                            if (y.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!aSkipCollections)
                                {
                                    if (y.Value["collections"] is JObject lCollections)
                                    {
                                        foreach (var z in lCollections) aSet.Add((z.Key, (int)TWDObjectType.Collection));
                                    }
                                }
                                if (!aSkipKeyValueSets)
                                {
                                    if (y.Value["keyvaluesets"] is JObject lKeyValueSets)
                                    {
                                        foreach (var z in lKeyValueSets) aSet.Add((z.Key, (int)TWDObjectType.KeyValueSet));
                                    }
                                }
                                if (!aSkipMatrices)
                                {
                                    if (y.Value["matrices"] is JObject lMatrices)
                                    {
                                        foreach (var z in lMatrices) aSet.Add((z.Key, (int)TWDObjectType.Matrix));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only entries whose name equals aFilter ignoring case, whatever their kind.
        /// Example: {("A",1),("a",2),("B",1)} filtered by "a" keeps ("A",1) and ("a",2).
        /// </summary>
        public static void FilterSet(HashSet<(string, int)> aSet, string aFilter)
        {
            // ToArray snapshots the entries to drop first, because removing from a HashSet while
            // enumerating it makes the enumerator throw InvalidOperationException.
            foreach ((string, int) lEntry in aSet.Where(e => !e.Item1.Equals(aFilter, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                aSet.Remove(lEntry);
            }
        }

        /// <summary>
        /// Sends an open request for the collection to the bin event "data.bins.&lt;aBinName&gt;",
        /// then returns the collection's own event entry named by EventNameCollection. The open
        /// request's return code is discarded, and the entry is returned either way.
        /// </summary>
        public static TEventEntry OpenCollection(TConnection aConnection, string aBinName, string aCollectionName, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins." + aBinName;
            aConnection.EventEntry(lBinName).Request(IMB5ProtocolWorld.Open(aCollectionName), out int lRetCode, 0, aCancellationToken);
            return aConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinName, aCollectionName));
        }

        /// <summary>
        /// Signals the TruncateCollection key with an empty string value on an already opened
        /// collection entry; nothing is returned or checked.
        /// </summary>
        public static void TruncateCollection(TEventEntry aEventEntry)
        {
            aEventEntry.SignalEvent(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.TruncateCollection, ""));
        }

        /// <summary>
        /// Convenience overload that opens the collection through OpenCollection first and then
        /// truncates it.
        /// </summary>
        public static void TruncateCollection(TConnection aConnection, string aBinName, string aCollectionName, CancellationTokenSource aCancellationToken = null)
        {
            TruncateCollection(OpenCollection(aConnection, aBinName, aCollectionName, aCancellationToken));
        }

        /// <summary>
        /// Copies one collection between connections and rewrites field keys when the two schemas
        /// number fields differently. The key translation is built, and missing destination fields
        /// are created, before anything is opened. The destination is truncated before data
        /// arrives, the stream handlers are attached before the inquire, and compaction runs only
        /// after all responses were re-signalled. Returns false if the schemas cannot be reconciled
        /// or the inquire fails; a later compact or unload failure is only logged, and true is
        /// still returned.
        /// </summary>
        public static bool CopyCollection(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TConnection aDstConnection, string aDstBinName, string aDstCollectionID, int aTimeout, bool aForcedUnload, CancellationTokenSource aCancellationToken = null)
        {
            //we will assume the existence of bins
            string lBinName = "data.bins";
            // The connection overload returns null on a schema read failure or a type mismatch, so
            // this pattern test is the go/no-go check. Its dictionary holds every source field,
            // including fields whose key is unchanged.
            if (BuildKeyTranslation(aSrcConnection, aSrcCollectionID, aDstConnection, aDstCollectionID, false) is Dictionary<uint,KeyTranslationEntry> lKeyTranslation)
            {
                aSrcConnection.EventEntry(lBinName + "." + aSrcBinName).Request(IMB5ProtocolWorld.Open(aSrcCollectionID), out int lRetCode, 0, aCancellationToken);
                aDstConnection.EventEntry(lBinName + "." + aDstBinName).Request(IMB5ProtocolWorld.Open(aDstCollectionID), out lRetCode, 0, aCancellationToken);
                TEventEntry lSrcCollectionEvent = aSrcConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinName + "." + aSrcBinName, aSrcCollectionID));
                TEventEntry lDstCollectionEvent = aDstConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinName + "." + aDstBinName, aDstCollectionID));
                // Destination rows are cleared before the copy, so the result replaces the
                // destination contents instead of merging with them.
                lDstCollectionEvent.SignalEvent(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.TruncateCollection, ""));
                Log.WriteLn("truncated " + aDstCollectionID, LogLevel.llNormal, 2);
                int lKeyTranslationCount = 0;
                // Only entries whose destination key differs are counted; identity entries are
                // ignored. Example: {0x15→0x15, 0x1D→0x25} gives a count of 1, which switches
                // translation on for both streams and response buffers.
                foreach (KeyValuePair<uint, KeyTranslationEntry> lTranslation in lKeyTranslation)
                {
                    if (lTranslation.Key != lTranslation.Value.Key)
                    {
                        Log.WriteLn($"translating key for {aDstCollectionID}: {lTranslation.Key} -> {lTranslation.Value.Key}", LogLevel.llNormal, 2);
                        lKeyTranslationCount++;
                    }
                }
                if (lKeyTranslationCount == 0) Log.WriteLn("no translating of keys needed for " + aDstCollectionID + ": doing straight blob copy", LogLevel.llNormal, 2);
                // Incoming source streams are buffered in memory, so the end handler can forward
                // them or read them as one byte array.
                lSrcCollectionEvent.OnStreamCreate += (s, n) => new MemoryStream();
                // Streams the source collection pushes are forwarded to the destination.
                // Translation is skipped when lKeyTranslationCount is 0. The count is set before
                // the inquire request, so streams that end during that request are translated too.
                lSrcCollectionEvent.OnStreamEnd += (s, n, t, c) =>
                {
                    if (lKeyTranslationCount == 0) lDstCollectionEvent.SignalStream(n, t);
                    else
                    {
                        MemoryStream lMS = t as MemoryStream;
                        byte[] lInBytes = new byte[lMS.Length];
                        lMS.Read(lInBytes, 0, lInBytes.Length);
                        byte[] lOutBytes = TranslateChunk(lInBytes, lKeyTranslation);
                        lDstCollectionEvent.SignalStream(n, new MemoryStream(lOutBytes));
                    }
                };
                // The caller's timeout applies to this inquire only; the two open requests above
                // pass 0.
                TByteBuffers lResponses = lSrcCollectionEvent.Request(IMB5ProtocolWorld.Inquire("ROALL", double.NaN, double.NaN), out lRetCode, aTimeout, aCancellationToken);
                if (lRetCode == 0)
                {
                    // Response buffers get the same decision as the streams: they are translated
                    // only when at least one key differs.
                    CopyCollectionData(lKeyTranslation, lDstCollectionEvent, lKeyTranslationCount != 0, lResponses);
                    CompactAndCloseCollection(aDstConnection, aDstBinName, aDstCollectionID, aForcedUnload, aCancellationToken);
                    return true;
                }
                else return false;
            }
            else return false;
        }

        /// <summary>
        /// Replays each response buffer onto the destination, translating it first when
        /// aTranslateKeys is set. Zero-length buffers are dropped instead of sent.
        /// </summary>
        public static void CopyCollectionData(Dictionary<uint, KeyTranslationEntry> aKeyTranslation, TEventEntry aDstCollectionEvent, bool aTranslateKeys, TByteBuffers aResponses)
        {
            foreach (byte[] lChunk in aResponses.Buffers)
            {
                if (lChunk.Length != 0)
                    CopyCollectionChunk(aDstCollectionEvent, aTranslateKeys ? TranslateChunk(lChunk, aKeyTranslation) : lChunk);
            }
        }

        /// <summary>
        /// The single place where a copied chunk is handed to the destination entry, through
        /// SignalEventOrStream.
        /// </summary>
        public static void CopyCollectionChunk(TEventEntry aDstCollectionEvent, byte[] aChunk)
        {
            aDstCollectionEvent.SignalEventOrStream(aChunk);
        }

        /// <summary>
        /// Sends CompactAndClose for the collection to the bin event and, when aUnload is set,
        /// follows with CloseCollection. A request counts as successful only when its return code
        /// is 0 and its response buffers hold data, so an empty reply is a failure. Returns true
        /// only if every request made succeeded, and logs a warning naming the step that failed.
        /// </summary>
        public static bool CompactAndCloseCollection(TConnection aConnection, string aBinName, string aCollectionID, bool aUnload, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            var lResponses = aConnection.EventEntry(lBinName + "." + aBinName).Request(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.CompactAndClose, aCollectionID), out int lRetCode, 0, aCancellationToken);
            if (lRetCode == 0 && lResponses.TotalRemaining > 0)
            {
                if (aUnload)
                {
                    lResponses = aConnection.EventEntry(lBinName + "." + aBinName).Request(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.CloseCollection, aCollectionID), out lRetCode, 0, aCancellationToken);
                    // Same success test as the compact step: a zero return code with no response
                    // data still counts as a failure.
                    if (lRetCode != 0 || lResponses.TotalRemaining == 0)
                    {
                        Log.WriteLn(aBinName + "." + aCollectionID + ": could not unload after compact", LogLevel.llWarning);
                        return false;
                    }
                    else return true;
                }
                else return true;
            }
            else 
            {
                Log.WriteLn(aBinName + "." + aCollectionID + ": could not compact", LogLevel.llWarning);
                return false;
            }
        }

        /// <summary>
        /// Adds to the destination any fields of the named schema that it lacks, taking them from
        /// the source schema. Returns false only when either schema cannot be read; creation
        /// results are not checked.
        /// </summary>
        public static bool CopySchema(TConnection aSrcConnection, TConnection aDstConnection, string aSchemaName)
        {
            Dictionary<string, TWDSchemaEntry> lSchemaDst;
            Dictionary<string, TWDSchemaEntry> lSchemaSrc = new Dictionary<string, TWDSchemaEntry>();
            lSchemaDst = new Dictionary<string, TWDSchemaEntry>();
            // Both reads must succeed, otherwise the destination is left unchanged.
            if (IMB5ProtocolWorld.SchemaRead(aSrcConnection, aSchemaName, lSchemaSrc) && IMB5ProtocolWorld.SchemaRead(aDstConnection, aSchemaName, lSchemaDst))
            {
                foreach (var lSrcSchemaEntry in lSchemaSrc)
                {
                    // Fields already on the destination are left alone even if their types differ;
                    // only missing names are created.
                    if (!lSchemaDst.ContainsKey(lSrcSchemaEntry.Key))
                    {
                        // The field is created with the source's wire type, type string, options
                        // and tag, the latter two parts split out of the source key. The returned
                        // key is not used here.
                        IMB5ProtocolWorld.SchemaReadKeyOnName(aDstConnection, aSchemaName, lSrcSchemaEntry.Key, TByteBuffer.KeyToWireType(lSrcSchemaEntry.Value.key), lSrcSchemaEntry.Value.type, lSrcSchemaEntry.Value.options, TByteBuffer.KeyToTag(lSrcSchemaEntry.Value.key));
                        Log.WriteLn("copied schema " + aSchemaName + " field " + lSrcSchemaEntry.Key, LogLevel.llNormal, 2);
                    }
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Copies ten fixed schemas and ignores each result, so one failed read does not stop the
        /// others. ToUpper turns names such as "MCInstances" into "MCINSTANCES", matching the
        /// upper-case literals.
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
        /// Fills a caller-owned translation from a source schema list and a destination schema
        /// dictionary keyed by field name. Unlike the connection overload, it records only entries
        /// whose key changes and keeps going after a type mismatch, so every mismatch is logged.
        /// Failure is reported only through the return value. aDstElementType is used only in log
        /// text. Missing destination fields are created on the way, so the destination schema can
        /// change even when false is returned.
        /// </summary>
        public static bool BuildKeyTranslation(List<TWDSchemaEntry> aSrcSchema, Dictionary<string, TWDSchemaEntry> aDstSchema, Dictionary<uint, KeyTranslationEntry> aKeyTranslation, TConnection aDstConnection, string aDstElementID, string aDstElementType, bool aAllowFloatConversions)
        {
            bool rRes = true;
            Dictionary<uint, uint> lCreated = new Dictionary<uint, uint>();
            foreach (TWDSchemaEntry lSrcSchemaEntry in aSrcSchema)
            {
                if (aDstSchema.TryGetValue(lSrcSchemaEntry.name, out var lDstSchemaEntry))
                {
                    // Type names compare ignoring case. With equal types, only a differing key
                    // number needs an entry, because TranslateChunk keeps the number of any key it
                    // finds no entry for.
                    if (lSrcSchemaEntry.type.Equals(lDstSchemaEntry.type, StringComparison.OrdinalIgnoreCase))
                    {
                        if (lSrcSchemaEntry.key != lDstSchemaEntry.key)
                        {
                            aKeyTranslation[lSrcSchemaEntry.key] = new KeyTranslationEntry() { Key = lDstSchemaEntry.key, TypeConversion = false };
                        }
                    }
                    else if (aAllowFloatConversions && IsConvertableWireType(lSrcSchemaEntry.key,  lDstSchemaEntry.key))
                    {
                        // Different type strings are accepted only when aAllowFloatConversions is
                        // set and both keys carry one of the two floating wire types. Such entries
                        // are marked with TypeConversion.
                        aKeyTranslation[lSrcSchemaEntry.key] = new KeyTranslationEntry() { Key = lDstSchemaEntry.key, TypeConversion = true };
                    }
                    else
                    {
                        // A mismatch is logged as an error and remembered in rRes, but the loop
                        // carries on with the remaining fields.
                        Log.WriteLn($"schema entry type mismatch for {aDstElementType} {aDstElementID} on {lSrcSchemaEntry.name}: src type {lSrcSchemaEntry.type} != dst type {lDstSchemaEntry.type}", LogLevel.llError, 2);
                        rRes = false;
                    }
                }
                else
                {
                    // Field missing on the destination: SchemaReadKeyOnName is given the source's
                    // wire type and tag and returns the key the destination uses for the field.
                    uint lDstKey = IMB5ProtocolWorld.SchemaReadKeyOnName(aDstConnection, aDstElementID, lSrcSchemaEntry.name, TByteBuffer.KeyToWireType(lSrcSchemaEntry.key), lSrcSchemaEntry.type, lSrcSchemaEntry.options, TByteBuffer.KeyToTag(lSrcSchemaEntry.key));
                    if (lSrcSchemaEntry.key != lDstKey)
                    {
                        Log.WriteLn($"added schema entry for {aDstElementType} {aDstElementID} on {lSrcSchemaEntry.name} of type {lSrcSchemaEntry.type} with key translation from {lSrcSchemaEntry.key} -> {lDstKey}", LogLevel.llWarning, 2);
                        // Keys created on the destination with a different number are recorded in
                        // lCreated and added to aKeyTranslation.
                        lCreated[lSrcSchemaEntry.key] = lDstKey;
                        aKeyTranslation[lSrcSchemaEntry.key] = new KeyTranslationEntry() { Key = lDstKey, TypeConversion = false };
                    }
                }
            }
            return rRes;
        }

        /// <summary>
        /// The low three bits of a key hold its wire type, and 5 and 1 are the types TranslateChunk
        /// reads as single and double. Example: keys 0x2D (45 &amp; 7 = 5) and 0x31 (49 &amp; 7 =
        /// 1) are convertible, while 0x28 (40 &amp; 7 = 0) is not.
        /// </summary>
        private static bool IsConvertableWireType(uint aSrcKey, uint aDstKey)
        {
            uint lSrcKeyType = aSrcKey & 7;
            uint lDstKeyType = aDstKey & 7;
            return ((lSrcKeyType == 5 || lSrcKeyType == 1) && (lDstKeyType == 5 || lDstKeyType == 1));
        }

        /// <summary>
        /// Reads both schemas by element ID and returns a dictionary covering every source field,
        /// identity entries included; CopyMatrix indexes the result with source field keys. Returns
        /// null if either schema cannot be read, or at the first type mismatch that is not an
        /// allowed float conversion. Fields handled before that point may already have been created
        /// on the destination.
        /// </summary>
        public static Dictionary<uint, KeyTranslationEntry> BuildKeyTranslation(TConnection aSrcConnection, string aSrcCollectionID, TConnection aDstConnection, string aDstCollectionID, bool aAllowFloatConversions)
        {
            Dictionary<string, TWDSchemaEntry> lSchemaDst;
            Dictionary<string, TWDSchemaEntry> lSchemaSrc = new Dictionary<string, TWDSchemaEntry>();
            lSchemaDst = new Dictionary<string, TWDSchemaEntry>();
            if (IMB5ProtocolWorld.SchemaRead(aSrcConnection, aSrcCollectionID, lSchemaSrc) && IMB5ProtocolWorld.SchemaRead(aDstConnection, aDstCollectionID, lSchemaDst))
            {
                Dictionary<uint, KeyTranslationEntry> lKeyTranslation = new Dictionary<uint, KeyTranslationEntry>();
                foreach (KeyValuePair<string, TWDSchemaEntry> lSrcSchemaEntry in lSchemaSrc)
                {
                    if (lSchemaDst.TryGetValue(lSrcSchemaEntry.Key, out var lDstSchemaEntry))
                    {
                        if (lSrcSchemaEntry.Value.type.Equals(lDstSchemaEntry.type, StringComparison.OrdinalIgnoreCase))
                        {
                            // Recorded even when both keys are equal. This is why CopyCollection
                            // counts the changed keys separately before deciding to translate.
                            lKeyTranslation[lSrcSchemaEntry.Value.key] = new KeyTranslationEntry() { Key = lDstSchemaEntry.key };
                        }
                        else if (aAllowFloatConversions && IsConvertableWireType(lSrcSchemaEntry.Value.key,  lDstSchemaEntry.key))
                        {
                            lKeyTranslation[lSrcSchemaEntry.Value.key] = new KeyTranslationEntry() { Key = lDstSchemaEntry.key, TypeConversion = true };
                        }
                        else
                        {
                            Log.WriteLn($"schema entry type mismatch for {aDstCollectionID} on {lSrcSchemaEntry.Key}: src type {lSrcSchemaEntry.Value.type} != dst type {lDstSchemaEntry.type}", LogLevel.llError, 2);
                            return null;
                        }
                    }
                    else
                    {
                        uint lDstKey = IMB5ProtocolWorld.SchemaReadKeyOnName(aDstConnection, aDstCollectionID, lSrcSchemaEntry.Key, TByteBuffer.KeyToWireType(lSrcSchemaEntry.Value.key), lSrcSchemaEntry.Value.type, lSrcSchemaEntry.Value.options, TByteBuffer.KeyToTag(lSrcSchemaEntry.Value.key));
                        if (lSrcSchemaEntry.Value.key == lDstKey)
                            Log.WriteLn($"added schema entry for {aDstCollectionID} on {lSrcSchemaEntry.Key} of type {lSrcSchemaEntry.Value.type}", LogLevel.llRemark, 2);
                        else
                            Log.WriteLn($"added schema entry for {aDstCollectionID} on {lSrcSchemaEntry.Key} of type {lSrcSchemaEntry.Value.type} with key translation from {lSrcSchemaEntry.Value.key} -> {lDstKey}", LogLevel.llWarning, 2);
                        // The destination key of a newly created field is always recorded; the log
                        // level shows whether it matched the source key (remark) or differs
                        // (warning).
                        lKeyTranslation[lSrcSchemaEntry.Value.key] = new KeyTranslationEntry() { Key = lDstKey };
                    }
                }
                return lKeyTranslation;
            }
            else return null;
        }

        /// <summary>
        /// Rewrites a buffer of key/value pairs, changing only the keys. Each value is read
        /// according to the wire type of its source key and written back under the translated key,
        /// and a key without an entry keeps its own number. Example: key 0x1D (wire type 5) with a
        /// single value and a translation 0x1D→0x25 comes out as key 0x25 with the same single. The
        /// pieces are joined into one array.
        /// </summary>
        public static byte[] TranslateChunk(byte[] aChunk, Dictionary<uint, KeyTranslationEntry> aKeyTranslation)
        {
            TByteBuffer lInBuffer = new TByteBuffer(aChunk);
            TByteBuffers lOutBuffers = new TByteBuffers();
            while (lInBuffer.Remaining > 0)
            {
                uint lKey = lInBuffer.BB_read_uint32();
                if (!aKeyTranslation.TryGetValue(lKey, out var lTranslation)) lTranslation = new KeyTranslationEntry() { Key = lKey };
                // The switch uses the source key, not the translated one, because the input bytes
                // were encoded for the source type.
                switch (lKey & 7)
                {
                    case 5:
                        lOutBuffers.Add(TByteBuffer.BB_key_single(lTranslation.Key, lInBuffer.BB_read_single()));
                        break;
                    case 1:
                        lOutBuffers.Add(TByteBuffer.BB_key_double(lTranslation.Key, lInBuffer.BB_read_double()));
                        break;
                    case 0:
                        lOutBuffers.Add(TByteBuffer.BB_key_int64(lTranslation.Key, lInBuffer.BB_read_int64()));
                        break;
                    case 2:
                        lOutBuffers.Add(TByteBuffer.BB_key_bytes(lTranslation.Key, lInBuffer.BB_read_bytes()));
                        break;
                }
            }
            return lOutBuffers.Join();
        }

        /// <summary>
        /// Counterpart of OpenCollection for key/value sets. It sends OpenAlt instead of Open and
        /// names the returned entry with EventNameKeyValueSets; the open request's return code is
        /// likewise discarded.
        /// </summary>
        public static TEventEntry OpenKeyValueSet(TConnection aConnection, string aBinName, string aKeyValueSetName, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins." + aBinName;
            aConnection.EventEntry(lBinName).Request(IMB5ProtocolWorld.OpenAlt(aKeyValueSetName), out int lRetCode, 0, aCancellationToken);
            return aConnection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinName, aKeyValueSetName));
        }

        /// <summary>
        /// Signals TruncateKeyValueSet with an empty string value on an already opened key/value
        /// set entry.
        /// </summary>
        public static void TruncateKeyValueSet(TEventEntry aEventEntry)
        {
            aEventEntry.SignalEvent(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.TruncateKeyValueSet, ""));
        }

        /// <summary>
        /// Opens the set and then sends the same truncate signal as the single-argument overload,
        /// built inline.
        /// </summary>
        public static void TruncateKeyValueSet(TConnection aConnection, string aBinName, string aKeyValueSetName, CancellationTokenSource aCancellationToken = null)
        {
            OpenKeyValueSet(aConnection, aBinName, aKeyValueSetName, aCancellationToken).SignalEvent(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.TruncateKeyValueSet, ""));
        }

        /// <summary>
        /// Copies a key/value set between connections with no schema work or key translation;
        /// values are forwarded as they arrive. Unlike CopyCollection, the destination is not
        /// truncated first, and nothing is compacted or unloaded afterwards. Returns whether the
        /// inquire request returned 0.
        /// </summary>
        public static bool CopyKeyValueSet(TConnection aSrcConnection, string aSrcBinName, string aSrcKeyValueSetID, TConnection aDstConnection, string aDstBinName, string aDstKeyValueSetID, int aTimeout, CancellationTokenSource aCancellationToken = null)
        {
            //we will assume the existence of bins
            string lBinName = "data.bins";
            aSrcConnection.EventEntry(lBinName + "." + aSrcBinName).Request(IMB5ProtocolWorld.OpenAlt(aSrcKeyValueSetID), out int lRetCode, 0, aCancellationToken);
            aDstConnection.EventEntry(lBinName + "." + aDstBinName).Request(IMB5ProtocolWorld.OpenAlt(aDstKeyValueSetID), out lRetCode, 0, aCancellationToken);
            TEventEntry lSrcKeyValueSetEvent = aSrcConnection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinName + "." + aSrcBinName, aSrcKeyValueSetID));
            TEventEntry lDstKeyValueSetEvent = aDstConnection.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinName + "." + aDstBinName, aDstKeyValueSetID));
            lSrcKeyValueSetEvent.OnStreamCreate += (s, n) => new MemoryStream();
            // Streamed values are forwarded unchanged, since key/value sets get no translation.
            lSrcKeyValueSetEvent.OnStreamEnd += (s, n, t, c) => lDstKeyValueSetEvent.SignalStream(n, t);
            // Inquire with an empty string and NaN bounds. The caller's timeout applies here only;
            // the two open requests above pass 0.
            TByteBuffers lResponses = lSrcKeyValueSetEvent.Request(IMB5ProtocolWorld.Inquire("",double.NaN,double.NaN), out lRetCode, aTimeout, aCancellationToken);
            if (lRetCode == 0)
            {
                // Every response buffer is forwarded, zero-length ones included, unlike
                // CopyCollectionData, which skips them.
                foreach (byte[] lKey in lResponses.Buffers)
                {
                    lDstKeyValueSetEvent.SignalEventOrStream(lKey);
                }
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Asks the data root's event entry to delete the named bin and reports success as a return
        /// code of 0.
        /// </summary>
        public static bool UnloadBin(TWDData aData, string aBinName)
        {
            int lRetCode;
            aData.EventEntry.Request(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.DeleteBin, aBinName), out lRetCode, 0, null);
            // A request made on the IMB reader thread comes back with reRequestOnIMBReaderThread
            // instead of 0. It is logged as an error, and the method then returns false.
            if (lRetCode == TRequest.reRequestOnIMBReaderThread) Log.WriteLn("trying to unload bin " + aBinName + " on the imb reader thread", LogLevel.llError);
            return lRetCode == 0;
        }

        /// <summary>
        /// Builds a temporary TWDData on "data", loads the collection through its bin, computes its
        /// 64-bit fingerprint and cleans up before formatting. X16 always gives 16 upper-case hex
        /// digits with leading zeros, e.g. 0xAB becomes "00000000000000AB", so results can be
        /// compared as plain strings.
        /// </summary>
        public static string CollectionFingerprint(TConnection aConnection, string aBinName, string aCollectionID)
        {
            TWDData lWDData = new TWDData(aConnection, "data");
            var lCol = lWDData.GetBin(aBinName, true).GetCollection<object>(aCollectionID);
            ulong lFingerprint = lCol.Fingerprint();
            lWDData.Cleanup(false);
            return lFingerprint.ToString("X16");
        }

        /// <summary>
        /// Same pattern as CollectionFingerprint, applied to a key/value set, with the same
        /// 16-digit hex result.
        /// </summary>
        public static string KeyValueSetFingerprint(TConnection aConnection, string aBinName, string aKeyValueSetID)
        {
            TWDData lWDData = new TWDData(aConnection, "data");
            TWDKeyValueSet lKeyValueSet = lWDData.GetBin(aBinName, true).GetKeyValueSet(aKeyValueSetID);
            ulong lFingerprint = lKeyValueSet.Fingerprint();
            lWDData.Cleanup(false);
            return lFingerprint.ToString("X16");
        }

        /// <summary>
        /// The element type is decided first. A type check result of 0x5, the wire type
        /// TranslateChunk reads as single, loads the matrix as float; any other result loads it as
        /// double. The fingerprint is then taken from whichever matrix was loaded.
        /// </summary>
        public static string MatrixFingerprint(TConnection aConnection, string aBinName, string aMatrixID)
        {
            TWDData lWDData = new TWDData(aConnection, "data");
            var lBin = lWDData.GetBin(aBinName,  true);
            ulong lFingerprint;
            if (ODMatrixTypeChecker.GetMatrixType(aConnection, aMatrixID, 0x5) == 0x5)
            {
                ODMatrix4<float> lMatrix = lBin.GetMatrixFloat(aMatrixID);
                lFingerprint = lMatrix.Fingerprint();
            }
            else
            { 
                ODMatrix4<double> lMatrix = lBin.GetMatrixDouble(aMatrixID);
                lFingerprint = lMatrix.Fingerprint();
            }
            lWDData.Cleanup(false);
            return lFingerprint.ToString("X16");
        }

        /// <summary>
        /// Copies a matrix between connections, with a caller-supplied conversion of each field's
        /// value array, e.g. float[] to double[]. Both matrices are opened with the caller's
        /// timeout before the key translation is built with float conversions allowed. Then the
        /// destination is removed, the source's x and y indices are added and signalled, each field
        /// is converted and signalled in full, and the destination is unloaded. Returns false only
        /// when the translation fails; the unload result does not affect the return value.
        /// </summary>
        public static bool CopyMatrix<TSrc,TDst>(TConnection aSrcConnection, string aSrcBinName, string aSrcMatrixID, TConnection aDstConnection, string aDstBinName, string aDstMatrixID, Func<TSrc[], TDst[]> aConvertValue, int aTimeout, CancellationTokenSource aCancellationToken = null) where TSrc : struct, IConvertible where TDst : struct, IConvertible
        {
            //we will assume the existence of bins
            string lBinName = "data.bins";
            TEventEntry lSrcEvent = aSrcConnection.EventEntry(lBinName + "." + aSrcBinName);
            TEventEntry lDstEvent = aDstConnection.EventEntry(lBinName + "." + aDstBinName);
            lSrcEvent.Request(IMB5ProtocolWorld.OpenMatrix(aSrcMatrixID), out int lRetCode, aTimeout, aCancellationToken);
            lDstEvent.Request(IMB5ProtocolWorld.OpenMatrix(aDstMatrixID), out lRetCode, aTimeout, aCancellationToken);
            if (BuildKeyTranslation(aSrcConnection, aSrcMatrixID, aDstConnection, aDstMatrixID, true) is Dictionary<uint,KeyTranslationEntry> lKeyTranslation)
            {
                // The destination matrix is removed only after the translation succeeded, so a
                // schema mismatch leaves it untouched.
                lDstEvent.Request(IMB5ProtocolWorld.RemoveMatrix(aDstMatrixID), out lRetCode, aTimeout, aCancellationToken);
                ODMatrix4<TSrc> lSrcMatrix = new ODMatrix4<TSrc>(lSrcEvent, aSrcMatrixID);
                ODMatrix4<TDst> lDstMatrix = new ODMatrix4<TDst>(lDstEvent, aDstMatrixID);
                // Index entries are added in source order through CheckAddToIndexX/Y and sent once
                // with SignalIndex, so the destination has its indices before any field data
                // arrives.
                for (int i = 0; i < lSrcMatrix.index2x.Count; i++) lDstMatrix.CheckAddToIndexX(lSrcMatrix.index2x[i]);
                for (int i = 0; i < lSrcMatrix.index2y.Count; i++) lDstMatrix.CheckAddToIndexY(lSrcMatrix.index2y[i]);
                lDstMatrix.SignalIndex();
                foreach (KeyValuePair<uint, TWDField<TSrc>> kp in lSrcMatrix.Fields)
                {
                    // A field listed without loaded data is fetched with AddFieldOnKey; if that
                    // gives null, the field is skipped.
                    TWDField<TSrc> lSrcBuffer = kp.Value ?? lSrcMatrix.AddFieldOnKey(kp.Key, true);
                    if (lSrcBuffer != null)
                    {
                        // Every source field key must be in the translation. The connection
                        // overload fills it for each source schema field; for any other key, the
                        // Dictionary indexer throws KeyNotFoundException.
                        TWDField<TDst> lDstBuffer = lDstMatrix.RegisterField(lKeyTranslation[kp.Key].Key, true);
                        if (lDstBuffer != null)
                        {
                            // The whole value array is converted in one call and then sent with
                            // SignalAllData.
                            lDstBuffer.Data = aConvertValue(lSrcBuffer.Data);
                            lDstBuffer.SignalAllData();
                        }
                        else Log.WriteLn($"could not create destination field {lKeyTranslation[kp.Key]} from {kp.Key} on matrix {aDstMatrixID}", LogLevel.llError);
                    }
                }
                UnloadMatrix(aDstConnection, aDstBinName, aDstMatrixID, aCancellationToken);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends CloseMatrix to the bin event. Success needs a return code of 0 and non-empty
        /// response data, the same rule CompactAndCloseCollection applies.
        /// </summary>
        public static bool UnloadMatrix(TConnection aConnection, string aBinName, string aMatrixID, CancellationTokenSource aCancellationToken = null)
        {
            string lBinName = "data.bins";
            TByteBuffers lResponses = aConnection.EventEntry(lBinName + "." + aBinName).Request(TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.CloseMatrix, aMatrixID), out int lRetCode, 0, aCancellationToken);
            if (lRetCode != 0 || lResponses.TotalRemaining == 0)
            {
                Log.WriteLn(aBinName + "." + aMatrixID + ": could not unload", LogLevel.llWarning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies a collection to a REST destination as JSON rows. The destination schema is
        /// checked and extended first. The source is loaded into a TWDDataTable, and each row
        /// becomes a JObject using invariant culture and geometry formatting. Rows are posted with
        /// CollectionSet in chunks bounded by MaxRESTCommitSize, counted as compact JSON characters
        /// plus 2 per row. The destination is not truncated here.
        /// </summary>
        public static bool CopyCollectionREST(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstBinName, string aDstCollectionID, string aProgress)
        {
            bool rRes = true;
            if (BuildKeyTranslationREST(aSrcConnection, aSrcCollectionID, aDstConnection, aDstCollectionID))
            {
                TWDData lWDData = new TWDData(aSrcConnection, "data");
                TWDBin lInBin = lWDData.GetBin(aSrcBinName, true);
                using (var lCollection = new TWDDataTable(lInBin, aSrcCollectionID))
                {
                    int lSum = 0;
                    JArray lOutRows = new JArray();
                    if (lCollection.Rows.Count > 0)
                    {
                        int lCount = lCollection.Rows.Count;
                        int lRow = 0;
                        foreach (DataRow lRowRow in lCollection.Rows.OfType<DataRow>())
                        {
                            JObject lOutRow = TWDDataTable.RowToJObject(lRowRow, lCollection.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant);
                            // Running size estimate. Example: rows of 4,000,000 characters add
                            // 4,000,002 each. After row 2 the sum is 8,000,004, and row 3 raises
                            // it to 12,000,006, above 9,437,184, so rows 1–2 are sent before row 3
                            // is added.
                            lSum += lOutRow.ToString(Newtonsoft.Json.Formatting.None).Length + 2;
                            if (lSum > MaxRESTCommitSize)
                            {
                                if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lOutRows))
                                {
                                    Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} chunk via REST API", LogLevel.llError);
                                    rRes = false;
                                    break;
                                }
                                else
                                {
                                    // The current row is added to the new chunk right after, so
                                    // the new total starts with that row's size.
                                    lSum = lOutRow.ToString(Newtonsoft.Json.Formatting.None).Length + 2;
                                    lOutRows.Clear();
                                    // Progress is reported only when a chunk is sent. Integer
                                    // division gives whole percentages, e.g. row 250 of 1000 gives
                                    // 25%.
                                    if (aProgress != null) Log.Progress($"{aProgress}: {lRow * 100 / lCount}%", 0);
                                }
                            }
                            lOutRows.Add(lOutRow);
                            lRow++;
                        }
                        // Sends the rows still buffered after the loop as the last chunk.
                        if (lSum > 0)
                        {
                            if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lOutRows))
                            {
                                Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} last chunk via REST API", LogLevel.llError);
                                rRes = false;
                            }
                        }
                    }
                    else
                    {
                        // With no source rows, one empty array is sent; if that send fails, it is
                        // logged as an empty-collection error.
                        if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lOutRows))
                        {
                            Log.WriteLn("Empty collection " + aSrcCollectionID + " in bin " + aSrcBinName, LogLevel.llError);
                            rRes = false;
                        }
                    }
                    lWDData.Cleanup(false);
                }
            }
            else rRes = false;
            return rRes;
        }

        /// <summary>
        /// Same flow as CopyCollectionREST, but rows are sent as tab-separated UTF-8 text through
        /// CollectionSetFromStream. Every chunk starts with the header line, and MaxRESTStreamSize
        /// is compared with the bytes of data lines only, headers excluded. An empty source is
        /// treated as an error here, and nothing is sent.
        /// </summary>
        public static bool StreamCollectionREST(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstBinName, string aDstCollectionID, string aProgress)
        {
            bool rRes = true;
            if (BuildKeyTranslationREST(aSrcConnection, aSrcCollectionID, aDstConnection, aDstCollectionID))
            {
                TWDData lWDData = new TWDData(aSrcConnection, "data");
                TWDBin lInBin = lWDData.GetBin(aSrcBinName, true);
                using (TWDDataTable lCollection = new TWDDataTable(lInBin, aSrcCollectionID))
                {
                    int lSum = 0;
                    if (lCollection.Rows.Count > 0)
                    {
                        // The header bytes are built once and reused at the start of every chunk.
                        byte[] lHeaders = Encoding.UTF8.GetBytes(TWDDataTable.RowToCSVHeaders(lCollection.Columns, "\t") + "\n");
                        MemoryStream lCSV = new MemoryStream();
                        lCSV.Write(lHeaders);
                        int lCount = lCollection.Rows.Count;
                        int lRow = 0;
                        foreach (DataRow lRowRow in lCollection.Rows.OfType<DataRow>())
                        {
                            byte[] lOutLine = Encoding.UTF8.GetBytes(TWDDataTable.RowToCSV(lRowRow, lCollection.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant, "\t") + "\n");
                            lSum += lOutLine.Length;
                            if (lSum > MaxRESTStreamSize)
                            {
                                // Rewound so the REST call reads the stream from its first header
                                // byte.
                                lCSV.Position = 0;
                                if (!aDstConnection.CollectionSetFromStream(aDstBinName, aDstCollectionID, lCSV))
                                {
                                    Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} chunk via REST stream API", LogLevel.llError);
                                    rRes = false;
                                    break;
                                }
                                else
                                {
                                    // A fresh stream starts with the header again, and the sum
                                    // restarts at the current line, which is written just below.
                                    lCSV = new MemoryStream();
                                    lCSV.Write(lHeaders);
                                    lSum = lOutLine.Length;
                                }
                            }
                            lCSV.Write(lOutLine);
                            // Reports progress every lCount/100 rows, and only when there are at
                            // least 100 rows, so the modulo divisor is never 0. Example: 250 rows
                            // give a step of 2, with reports at rows 0, 2, 4 and so on; 99 rows
                            // give no reports.
                            if (aProgress != null && lCount >= 100 && lRow % (lCount / 100) == 0) Log.Progress($"{aProgress}: {lRow * 100 / lCount}%", 0);
                            lRow++;
                        }
                        // The last chunk is sent only if no earlier chunk failed.
                        if (rRes && lSum > 0)
                        {
                            lCSV.Position = 0;
                            if (!aDstConnection.CollectionSetFromStream(aDstBinName, aDstCollectionID, lCSV))
                            {
                                Log.WriteLn($"Could not set collection {aDstCollectionID} in bin {aDstBinName} last chunk via REST stream API", LogLevel.llError);
                                rRes = false;
                            }
                        }
                    }
                    else
                    {
                        Log.WriteLn("Empty collection " + aSrcCollectionID + " in bin " + aSrcBinName, LogLevel.llError);
                        rRes = false;
                    }
                    lWDData.Cleanup(false);
                }
            }
            else rRes = false;
            return rRes;
        }

        /// <summary>
        /// Uploads a matrix to a REST destination as tab-separated text, after the same schema
        /// check as the collection uploads. The matrix is loaded as float when the type check
        /// returns 0x5 and as double otherwise. Each listed field is registered, the whole matrix
        /// is written into one in-memory stream, and that stream is sent with MatrixSetFromStream.
        /// Unlike the collection upload, the matrix is not split into chunks.
        /// </summary>
        public static bool StreamMatrixREST(TConnection aSrcConnection, string aSrcBinName, string aSrcMatrixID, TRestApiV1 aDstConnection, string aDstBinName, string aDstMatrixID)
        {
            bool rRes = true;
            if (BuildKeyTranslationREST(aSrcConnection, aSrcMatrixID, aDstConnection, aDstMatrixID))
            {
                TWDData lWDData = new TWDData(aSrcConnection, "data");
                TWDBin lInBin = lWDData.GetBin(aSrcBinName, true);
                if (ODMatrixTypeChecker.GetMatrixType(aSrcConnection, aSrcMatrixID, 0x5) == 0x5)
                {
                    var lInMatrix = lInBin.GetMatrixFloat(aSrcMatrixID);
                    foreach (var lCol in lInMatrix.Fields)
                    {
                        // Registers each field listed in Fields before MatrixToCSVStream writes
                        // the matrix.
                        lInMatrix.RegisterField(lCol.Key, false, true);
                    }
                    MemoryStream lCSV = new MemoryStream();
                    lInMatrix.MatrixToCSVStream(lCSV, '\t');
                    // Rewound so MatrixSetFromStream reads from the start of what was just
                    // written.
                    lCSV.Position = 0;
                    // A failed MatrixSetFromStream makes the method return false.
                    if (!aDstConnection.MatrixSetFromStream(aDstBinName, aDstMatrixID, lCSV)) rRes = false;
                }
                else
                {
                    // Double branch, identical to the float branch apart from the element type.
                    var lInMatrix = lInBin.GetMatrixDouble(aSrcMatrixID);
                    foreach (var lCol in lInMatrix.Fields)
                    {
                        lInMatrix.RegisterField(lCol.Key, false, true);
                    }
                    MemoryStream lCSV = new MemoryStream();
                    lInMatrix.MatrixToCSVStream(lCSV, '\t');
                    lCSV.Position = 0;
                    if (!aDstConnection.MatrixSetFromStream(aDstBinName, aDstMatrixID, lCSV)) rRes = false;
                }
                lWDData.Cleanup(false);
            }
            else rRes = false;
            return rRes;
        }


        /// <summary>
        /// Rows are sent in chunks as in CopyCollectionREST. Only an empty source truncates the
        /// destination.
        /// </summary>
        public static bool UpdateCollectionREST(TConnection aSrcConnection, string aSrcBinName, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstBinName, string aDstCollectionID, string DEPRECATED_KEY_FIELD)
        {
            // Unlike CopyCollectionREST, no schema check or extension happens first, and the last
            // chunk is sent only if every earlier chunk succeeded.
            bool rRes = true;
            TWDData lWDData = new TWDData(aSrcConnection, "data");
            TWDBin lInBin = lWDData.GetBin(aSrcBinName, true);
            using (var lCollection = new TWDDataTable(lInBin, aSrcCollectionID))
            {
                int lSum = 0;
                JArray lOutRows = new JArray();
                if (lCollection.Rows.Count > 0)
                {
                    int lCount = lCollection.Rows.Count;
                    int lRow = 0;
                    foreach (DataRow lRowRow in lCollection.Rows.OfType<DataRow>())
                    {
                        JObject lOutRow = TWDDataTable.RowToJObject(lRowRow, lCollection.Columns, CultureInfo.InvariantCulture, GeometryFormat.Invariant);
                        lSum += lOutRow.ToString(Newtonsoft.Json.Formatting.None).Length + 2;
                        // Same size rule as CopyCollectionREST: the chunk is sent before the row
                        // that pushes the sum over MaxRESTCommitSize is added, and the sum
                        // restarts at that row's size.
                        if (lSum > MaxRESTCommitSize)
                        {
                            if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lOutRows))
                            {
                                Log.WriteLn($"Could not update collection {aDstCollectionID} in bin {aDstBinName} chunk via REST API", LogLevel.llError);
                                rRes = false;
                                break;
                            }
                            lSum = lOutRow.ToString(Newtonsoft.Json.Formatting.None).Length + 2;
                            lOutRows.Clear();
                        }
                        lOutRows.Add(lOutRow);
                        lRow++;
                    }
                    if (rRes && lSum > 0)
                    {
                        if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lOutRows))
                        {
                            Log.WriteLn($"Could not update collection {aDstCollectionID} in bin {aDstBinName} last chunk via REST API", LogLevel.llError);
                            rRes = false;
                        }
                    }
                }
                else
                {
                    // The truncate result is not checked. The empty array sent afterwards decides
                    // the return value.
                    aDstConnection.CollectionTruncate(aDstBinName, aDstCollectionID);
                    Log.WriteLn("cleared " + aDstCollectionID + " in bin " + aDstBinName, LogLevel.llNormal, 2);
                    if (!aDstConnection.CollectionSet(aDstBinName, aDstCollectionID, lOutRows))
                    {
                        Log.WriteLn("Empty collection " + aSrcCollectionID + " in bin " + aSrcBinName, LogLevel.llError);
                        rRes = false;
                    }
                }
                lWDData.Cleanup(false);
                return rRes;
            }
        }

        /// <summary>
        /// Reads all key/value pairs of the source set and posts them as one JSON object with
        /// KeyValueSetSet. Values that begin with { or [ are parsed as JSON, so objects and arrays
        /// arrive as structure; if parsing fails they stay strings. Other values stay strings even
        /// when they look like numbers. Example: "[1,2]" becomes an array, "{x" stays the string
        /// "{x", and "42" stays the string "42".
        /// </summary>
        public static bool CopyKeyValueSetREST(TConnection aSrcConnection, string aSrcBinName, string aSrcKeyValueSetID, TRestApiV1 aDstConnection, string aDstBinName, string aDstKeyValueSetID)
        {
            TWDData lWDData = new TWDData(aSrcConnection, "data");
            TWDBin lInBin = lWDData.GetBin(aSrcBinName, true);
            TWDKeyValueSet lKeyValueSet = lInBin.GetKeyValueSet(aSrcKeyValueSetID);
            Dictionary<string, string> lKeyValues = new Dictionary<string, string>();
            if (lKeyValueSet.GetValues(lKeyValues))
            {
                JObject lOutKeyValueJObject = new JObject();
                foreach (KeyValuePair<string, string> lKV in lKeyValues)
                {
                    if (lKV.Value.StartsWith('{') || lKV.Value.StartsWith('['))
                    {
                        try
                        {
                            lOutKeyValueJObject[lKV.Key] = JToken.Parse(lKV.Value);
                        }
                        catch
                        {
                            lOutKeyValueJObject[lKV.Key] = lKV.Value;
                        }
                    }
                    else
                    {
                        lOutKeyValueJObject[lKV.Key] = lKV.Value;
                    }
                }
                // The source data object is cleaned up before the REST call, since everything
                // needed is already in the JObject.
                lWDData.Cleanup(false);
                return aDstConnection.KeyValueSetSet(aDstBinName, aDstKeyValueSetID, lOutKeyValueJObject);
            }
            else
            { 
                Log.WriteLn("No key/values found for " + aSrcBinName + "." + aSrcKeyValueSetID, LogLevel.llError);
                lWDData.Cleanup(false);
                return false;
            }
        }

        /// <summary>
        /// REST counterpart of CompactAndCloseCollection. It makes a single CollectionUnload call,
        /// and on failure logs a warning and returns false.
        /// </summary>
        public static bool CompactAndCloseCollectionREST(TRestApiV1 aConnection, string aBinName, string aCollectionID)
        {
            if (!aConnection.CollectionUnload(aBinName, aCollectionID))
            {
                Log.WriteLn(aBinName + "." + aCollectionID + ": could not unload", LogLevel.llWarning);
                return false;
            }
            else return true;
        }

        /// <summary>
        /// REST counterpart of UnloadMatrix. It makes a single MatrixUnload call, and on failure
        /// logs a warning and returns false.
        /// </summary>
        public static bool UnloadMatrixREST(TRestApiV1 aConnection, string aBinName, string aMatrixID)
        {
            if (!aConnection.MatrixUnload(aBinName, aMatrixID))
            {
                Log.WriteLn(aBinName + "." + aMatrixID + ": could not unload", LogLevel.llWarning);
                return false;
            }
            else return true;
        }

        /// <summary>
        /// Returns only a bool and builds no translation map; it is the schema gate for the REST
        /// uploads, including StreamMatrixREST with matrix IDs. Both IDs are mapped to schema names
        /// with CollectionNameToSchemaName. The destination schema is fetched over REST and keyed
        /// by field name, and the source schema is read over the connection. Any type mismatch,
        /// compared ignoring case, fails the check. Otherwise missing fields are created by name
        /// and type in one SchemaSet call, whose result is returned.
        /// </summary>
        public static bool BuildKeyTranslationREST(TConnection aSrcConnection, string aSrcCollectionID, TRestApiV1 aDstConnection, string aDstCollectionID)
        {
            string lSourceSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aSrcCollectionID);
            Dictionary<string, TWDSchemaEntry> lSchemaSrc = new Dictionary<string, TWDSchemaEntry>();
            string lDestSchemaName = IMB5ProtocolWorld.CollectionNameToSchemaName(aDstCollectionID);
            Dictionary<string, TWDSchemaEntry> lSchemaDst = new Dictionary<string, TWDSchemaEntry>();
            // A later record with the same name overwrites an earlier one in lSchemaDst.
            foreach (TWDSchemaEntry lRecord in aDstConnection.SchemaGet(lDestSchemaName)) lSchemaDst[lRecord.name] = lRecord;
            if (IMB5ProtocolWorld.SchemaRead(aSrcConnection, lSourceSchemaName, lSchemaSrc))
            {
                bool rRes = true;
                Dictionary<string, string> lFieldsToCreate = new Dictionary<string, string>();
                // An empty source schema is only a warning. With nothing to compare or create, the
                // method then returns true.
                if (lSchemaSrc.Count == 0)
                {
                    Log.WriteLn(lSourceSchemaName + ": empty source schema", LogLevel.llWarning, 3);
                }
                foreach (KeyValuePair<string, TWDSchemaEntry> lSrcSchemaEntry in lSchemaSrc)
                {
                    if (lSchemaDst.TryGetValue(lSrcSchemaEntry.Key, out var lDstSchemaEntry))
                    {
                        if (!lSrcSchemaEntry.Value.type.Equals(lDstSchemaEntry.type, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.WriteLn($"schema entry type mismatch for {aDstCollectionID} on {lSrcSchemaEntry.Key}: src type {lSrcSchemaEntry.Value.type} != dst type {lDstSchemaEntry.type}", LogLevel.llError, 3);
                            rRes = false;
                        }
                    }
                    else
                    {
                        lFieldsToCreate[lSrcSchemaEntry.Value.name] = lSrcSchemaEntry.Value.type;
                    }
                }
                // Fields are created only when no type mismatch was found, so a failed check
                // leaves the destination schema unchanged.
                if (rRes && lFieldsToCreate.Count > 0)
                {
                    return aDstConnection.SchemaSet(lDestSchemaName, lFieldsToCreate);
                }
                else return rRes;
            }
            else return true;
        }
    }
}
