/*
 * Copies key/value sets, collections and matrices from a bin reached over an IMB source connection
 * into a bin on a destination. The destination is either a second IMB connection (TCP or TLS
 * scheme) or a REST API. Command-line settings are read once into locals, the source is connected
 * and its bin opened, and a set of (name, type) actions is built from either the whole source bin
 * or the names given on the command line. Each action compares the item's existence, object size
 * and optionally its fingerprint, then either skips the item or truncates the destination copy and
 * copies it again. The IMB path runs actions in parallel and the REST path runs them one by one;
 * both can then handle destination items missing from the source and finish by unloading the
 * destination bin.
 */
using SELLEVEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace uploader_cmd
{
    /// <summary>
    /// Holds only the entry point. All working state lives in locals of Main, and the parallel
    /// lambda on the IMB path captures those locals.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Runs the whole upload in one pass. Outcomes are reported through the log rather than
        /// through a return value, and invalid arguments print the usage text to the console.
        /// </summary>
        static void Main(string[] args)
        {

            // These locals are filled from settings below and read by both destination branches.
            // dstConnection is only ever assigned on the IMB path.
            string srcBinName;
            string dstBinName;
            // The three maxDeltaSize values are byte-like tolerances compared against the
            // difference of the sizeObjects statistics, one per kind of item.
            int maxDeltaSizeKeyValueSet;
            bool skipSameFingerprint, skipExisting, logskipped, skipSameSize, compareOnly;
            int Timeout;
            int maxDeltaSizeCollection;
            bool forceUnload;
            int maxDeltaSizeMatrix;
            TConnection srcConnection;
            TConnection dstConnection;

            // Must run before any GetSetting or SettingExists call, because those read the values
            // it takes from args.
            StdIni.CommandlineInitialize(args);
            // Both loggers receive every Log.WriteLn and Log.Progress call made afterwards,
            // including the calls made from parallel workers.
            Log.AddLogger(new LogConsole());
            Log.AddLogger(new LogFile());

            // src and dst are URIs. dst's scheme alone decides between the IMB and REST paths
            // further down.
            string src = StdIni.GetSetting("src", "");
            string dst = StdIni.GetSetting("dst", "");
            srcBinName = StdIni.GetSetting("bin", "");
            // When /dstbin is absent the destination bin takes the source bin's name. Copying
            // within one server therefore needs a distinct /dstbin, which the argument check below
            // enforces.
            dstBinName = StdIni.GetSetting("dstbin", srcBinName);
            // collection, kvSet and matrixName each name one item to process. Only when all three
            // are empty is the whole bin enumerated, and only then can removal run.
            string collection = StdIni.GetSetting("collection", "");
            string kvSet = StdIni.GetSetting("keyvalueset", "");
            string matrixName = StdIni.GetSetting("matrix", "");
            // Fixed here rather than read from a setting. Every timed copy call receives Timeout *
            // 60, which is 15 * 60 = 900.
            Timeout = 15;
            // SettingExists flags act as switches: the option's presence alone turns them on,
            // whatever value follows it.
            skipExisting = StdIni.SettingExists("skipexisting");
            skipSameSize = StdIni.SettingExists("skipsamesize");
            skipSameFingerprint = StdIni.SettingExists("skipsamefp");
            // compareonly turns every truncate, copy and remove into a "would ..." log line, so
            // nothing on the destination changes.
            compareOnly = StdIni.SettingExists("compareonly");
            bool remove = StdIni.SettingExists("remove");
            // The three defaults are kept in named locals so that the usage text at the end prints
            // the same numbers that are applied.
            int defaultMaxDeltaSizeCollection = 240;
            // A collection counts as the same size when its source and destination sizeObjects
            // differ by at most this value, 240 by default.
            maxDeltaSizeCollection = StdIni.GetSetting("maxdeltasizecollection", defaultMaxDeltaSizeCollection);
            // Key/value sets default to a much tighter tolerance of 10.
            int defaultMaxDeltaSizeKeyValueSet = 10;
            maxDeltaSizeKeyValueSet = StdIni.GetSetting("maxdeltasizekeyvalueset", defaultMaxDeltaSizeKeyValueSet);
            // Matrices share the collection default of 240.
            int defaultMaxDeltaSizeMatrix = 240;
            maxDeltaSizeMatrix = StdIni.GetSetting("maxdeltasizematrix", defaultMaxDeltaSizeMatrix);
            // Without /logskipped, skips caused by existence, size or a matching fingerprint
            // produce no log line. The only exception is a fingerprint match with a size mismatch,
            // which is always logged as a warning.
            logskipped = StdIni.SettingExists("logskipped");

            // Read only by Upload.CopyCollection on the IMB path. The REST path never uses it.
            forceUnload = StdIni.SettingExists("forceunload");

            // Each skip flag is checked when naming specific items below, and it is also handed to
            // Upload.AddToSet both for building the source actions and for the removal pass.
            bool skip_collections = StdIni.SettingExists("skipcollections");
            bool skip_matrix = StdIni.SettingExists("skipmatrices");
            bool skip_kvs = StdIni.SettingExists("skipkeyvalue");

            // for a rest upload there are:
            string restUserName = StdIni.GetSetting("restUserName", "");
            // The first pair goes to api.Login on the REST path. The basic-auth pair is used only
            // after a first login attempt answers Unauthorized.
            string restPassword = StdIni.GetSetting("restPassword", "");
            string basicAuthUserName = StdIni.GetSetting("basicAuthUserName", "");
            string basicAuthPassword = StdIni.GetSetting("basicAuthPassword", "");

            // Both URIs are required; if either is empty, the usage text is printed and nothing
            // connects.
            bool argumentsOk = !string.IsNullOrEmpty(src) && !string.IsNullOrEmpty(dst);
            // Source and destination may be the same URI only if the bin names differ. For
            // example, src=A, dst=A, bin=x with no dstbin gives dstbin=x and fails, while adding
            // /dstbin=y passes. The comparison is an exact string comparison, so differently
            // written URIs for one server count as different.
            if (argumentsOk) argumentsOk = src != dst || srcBinName != dstBinName;
            int cnt;

            if (argumentsOk)
            {
                // The destination connection on the IMB path is opened with the same client name
                // and version.
                srcConnection = Connections.ConnectToIMBOnURI(src, "uploadercmd", V.VERSION);
                // All remaining work depends on this connect succeeding; otherwise only an error
                // naming src is logged.
                if (srcConnection.Connect())
                {
                    // Each IMB connection starts its heartbeat right after connecting and before
                    // any requests, and is disconnected at the end of its own branch.
                    srcConnection.StartHeartbeat();

                    // These warnings are logged before any work starts, so they appear at the top
                    // of the run's output.
                    if (skip_collections == true)
                        Log.WriteLn("skipping collection", LogLevel.llWarning, 0, false);
                    if (skip_kvs == true)
                        Log.WriteLn("skipping key/value sets", LogLevel.llWarning, 0, false);
                    if (skip_matrix == true)
                        Log.WriteLn("skipping matrices", LogLevel.llWarning, 0, false);

                    // srcData wraps the source connection. Both destination branches pass it to
                    // Upload.AddToSet to enumerate the source bin.
                    TWDData srcData = new TWDData(srcConnection);
                    // The source bin is opened before the destination scheme is inspected, so it
                    // is requested even when the destination URI turns out to be unusable.
                    srcData.GetBin(srcBinName, true);

                    // A case-insensitive prefix test on the destination URI: the TCP or TLS
                    // schemes select the IMB-to-IMB path, TRest.Scheme selects REST, and anything
                    // else only logs an error.
                    if (dst.StartsWith(TConnectionTCP.Scheme, System.StringComparison.OrdinalIgnoreCase) || dst.StartsWith(TConnectionTLS.Scheme, System.StringComparison.OrdinalIgnoreCase))
                    {
                        dstConnection = Connections.ConnectToIMBOnURI(dst, "uploadercmd", V.VERSION);
                        if (dstConnection.Connect())
                        {
                            // Same heartbeat and wrapper setup as on the source side, so the
                            // destination bin can be opened and later unloaded through dstData.
                            dstConnection.StartHeartbeat();
                            TWDData dstData = new TWDData(dstConnection);
                            Log.WriteLn($"opening source bin {srcBinName} on {src} and destination bin {dstBinName} on {dst}");
                            // The destination bin stays open for the whole action loop and is
                            // unloaded through Upload.UnloadBin after all actions and the removal
                            // pass.
                            dstData.GetBin(dstBinName, true);

                            // Captured by the parallel lambda and shared by all workers. Workers
                            // only ever set it to true, so a single failed copy is enough to make
                            // the final message report errors.
                            bool errors = false;
                            // build 'set of actions' first
                            HashSet<(string setName, int type)> actions = new HashSet<(string setName, int type)>();
                            // With no specific name given, every item of the source bin goes into
                            // actions through Upload.AddToSet; otherwise only the named items do.
                            if (string.IsNullOrEmpty(collection) && string.IsNullOrEmpty(kvSet) && string.IsNullOrEmpty(matrixName))
                            {
                                Upload.AddToSet(srcData, srcBinName, actions, skip_collections, skip_kvs, skip_matrix);
                            }
                            else
                            {
                                // Type codes used throughout are 0 for a key/value set, 1 for a
                                // collection and 2 for a matrix. A skip flag overrides an
                                // explicitly named item, so /keyvalueset=x together with
                                // /skipkeyvalue yields no action. Because actions is a HashSet,
                                // the same name and type is held only once.
                                if (!string.IsNullOrEmpty(kvSet) && !skip_kvs) actions.Add((kvSet, 0));
                                if (!string.IsNullOrEmpty(collection) && !skip_collections) actions.Add((collection, 1));
                                if (!string.IsNullOrEmpty(matrixName) && !skip_matrix) actions.Add((matrixName, 2));
                            }
                            (string[] dstCollectionNames, string[] dstKeyValueSetNames, string[] dstMatrixName) = IMB5ProtocolWorld.InquireBin(dstConnection.EventEntry($"data.bins.{dstBinName}"));
                            // Statistics for both sides are fetched once, up front, with an empty
                            // second argument. Every action looks its sizes up in these two
                            // snapshots instead of asking the servers again.
                            JObject srcStatistics = TWDData.RequestStatistics(srcConnection.EventEntry("data"), "");
                            JObject dstStatistics = TWDData.RequestStatistics(dstConnection.EventEntry("data"), "");

                            // Wrapped in lists that the workers only read and never modify, so
                            // concurrent scans see the same contents.
                            List<string> dstCollections = new List<string>(dstCollectionNames);
                            List<string> dstKeyValueSets = new List<string>(dstKeyValueSetNames);
                            List<string> dstMatrices = new List<string>(dstMatrixName);
                            // The counts logged here describe the destination before any copying,
                            // not after it.
                            Log.WriteLn($"using dest bin {dstBinName} via imb on {dst}, found {dstCollections.Count} collections, {dstKeyValueSets.Count} key/value sets and {dstMatrices.Count} matrices");


                            // Total number of actions, shown as the denominator in the "(i/cnt)"
                            // part of the log messages.
                            cnt = actions.Count;
                            // At most five actions run at once, all sharing srcConnection and
                            // dstConnection. Log lines from different items can therefore
                            // interleave.
                            ParallelOptions opts = new ParallelOptions() { MaxDegreeOfParallelism = 5 };
                            // Each action is handled on its own. The three cases repeat one
                            // decision sequence and differ only in the statistics lookup,
                            // fingerprint, truncate and copy calls and the size limit they use.
                            Parallel.ForEach(actions, opts, (set) =>
                            {
                                int iiter = 0;
                                switch (set.type)
                                {
                                    // The whole case sits in a try/catch, so a failing item logs
                                    // an error and the other actions continue. An exception caught
                                    // here does not set errors.
                                    case 0: // KeyValueSet
                                        try
                                        {
                                            // Existence on the destination is a case-insensitive
                                            // name match against the list read before the loop, so
                                            // "Roads" in the source matches "roads" in the
                                            // destination.
                                            bool foundSrc = false;
                                            foreach (string existingSet in dstKeyValueSets)
                                            {
                                                if (existingSet.Equals(set.setName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    foundSrc = true;
                                                    break;
                                                }
                                            }
                                            // A missing statistics entry yields size 0, so an item
                                            // absent on one side counts as size 0 on that side.
                                            JObject setStatisticsSrc = TWDData.GetKeyValueSetStatistics(srcStatistics, srcBinName, set.setName);
                                            ulong sizeSrc = setStatisticsSrc != null ? (ulong)setStatisticsSrc["sizeObjects"] : 0;

                                            JObject setStatisticsDst = TWDData.GetKeyValueSetStatistics(dstStatistics, dstBinName, set.setName);
                                            ulong sizeDst = setStatisticsDst != null ? (ulong)setStatisticsDst["sizeObjects"] : 0;

                                            // Signed difference of destination minus source: for
                                            // example dst 1000 and src 1008 give -8. Casting both
                                            // operands to long lets a smaller destination produce
                                            // a negative value instead of wrapping around as a
                                            // ulong would.
                                            long deltaSize = (long)sizeDst - (long)sizeSrc;
                                            // With the default limit of 10, a delta of -8 counts
                                            // as the same size. Because a missing destination
                                            // reads as 0, a source set of size 8 that does not
                                            // exist on the destination also counts as the same
                                            // size under /skipsamesize.
                                            bool sameSize = Math.Abs(deltaSize) <= maxDeltaSizeKeyValueSet;

                                            bool sameFingerprint = false;
                                            string fingerprintSrc = "";
                                            string fingerprintDst = "";
                                            // Fingerprints are fetched from both servers only when
                                            // /skipsamefp is on and the item exists on the
                                            // destination. Otherwise sameFingerprint stays false
                                            // and the fingerprint rule below can never skip the
                                            // item.
                                            if (skipSameFingerprint && foundSrc)
                                            {
                                                fingerprintSrc = Upload.KeyValueSetFingerprint(srcConnection, srcBinName, set.setName);
                                                fingerprintDst = Upload.KeyValueSetFingerprint(dstConnection, dstBinName, set.setName);
                                                // The comparison ignores case, so two fingerprints
                                                // that differ only in letter case count as equal.
                                                sameFingerprint = fingerprintSrc.Equals(fingerprintDst, StringComparison.OrdinalIgnoreCase);
                                                if (!sameFingerprint)
                                                    Log.WriteLn($"different fingerprint key/value set {set.setName} src ({srcBinName}): {fingerprintSrc} != dst ({dstBinName}): {fingerprintDst}", LogLevel.llNormal, 2);
                                            }
                                            // The first matching rule wins: an existing item under
                                            // /skipexisting, then a same-size item under
                                            // /skipsamesize, then a same-fingerprint item under
                                            // /skipsamefp. Only when none of them matches is the
                                            // item truncated (if present) and copied.
                                            if (skipExisting && foundSrc)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping existing key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameSize && sameSize)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same size key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameFingerprint && sameFingerprint)
                                            {
                                                // A fingerprint match skips the copy even when the
                                                // sizes differ beyond the limit. That mismatch is
                                                // always logged as a warning, while an ordinary
                                                // fingerprint skip is logged only with /logskipped.
                                                if (!sameSize)
                                                    Log.WriteLn($"skipping same fingerprint key/value set BUT NOT SAME SIZE {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc}, {HumanInterface.ReadableBytesSize(sizeSrc)} != {HumanInterface.ReadableBytesSize(sizeDst)}", LogLevel.llWarning, 2);
                                                else
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same fingerprint key/value set {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc} ({HumanInterface.ReadableBytesSize(sizeSrc)})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            {
                                                // An item that already exists on the destination is
                                                // truncated before the copy, so the copied content
                                                // does not add to what was there. Under /compareonly
                                                // only the intended truncation is logged.
                                                if (foundSrc)
                                                {
                                                    if (!compareOnly)
                                                    {
                                                        // The truncate call returns nothing that is checked
                                                        // here, and the "truncated" line is logged right
                                                        // after the call.
                                                        Upload.TruncateKeyValueSet(dstConnection, dstBinName, set.setName);
                                                        Log.WriteLn($"truncated {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                    }
                                                    else
                                                        Log.WriteLn($"would truncate {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                }
                                                // Copy happens for both new and truncated items.
                                                // Under /compareonly only a "would copy" line is
                                                // written.
                                                if (!compareOnly)
                                                {
                                                    Log.WriteLn($"copying key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}");
                                                    // Returns success as a bool. A false result logs an
                                                    // error and marks the run as having errors.
                                                    if (Upload.CopyKeyValueSet(srcConnection, srcBinName, set.setName, dstConnection, dstBinName, set.setName, Timeout * 60))
                                                        Log.WriteLn($"copied key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                                    else
                                                    {
                                                        Log.WriteLn($"could not copy key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llError, 2);
                                                        // Written from parallel workers without locking.
                                                        // Since every write stores true, the order of the
                                                        // writes does not change the final value.
                                                        errors = true;
                                                    }
                                                }
                                                else
                                                    Log.WriteLn($"would copy key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);

                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Only e.Message is logged; the stack trace is
                                            // dropped.
                                            Log.WriteLn($"exception processing key/value set {set.setName} in bin {srcBinName}: {e.Message}", LogLevel.llError, 2);
                                        }
                                        break;
                                    // Follows the key/value sequence, using collection statistics,
                                    // collection fingerprints, TruncateCollection and the
                                    // collection size limit.
                                    case 1: // Collection
                                        try
                                        {
                                            bool foundSrc = false;
                                            foreach (string existingSet in dstCollections)
                                            {
                                                if (existingSet.Equals(set.setName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    foundSrc = true;
                                                    break;
                                                }
                                            }
                                            // The lookup uses each side's own bin name, so
                                            // differently named source and destination bins are
                                            // still compared item by item.
                                            JObject setStatisticsSrc = TWDData.GetCollectionStatistics(srcStatistics, srcBinName, set.setName);
                                            ulong sizeSrc = setStatisticsSrc != null ? (ulong)setStatisticsSrc["sizeObjects"] : 0;

                                            JObject setStatisticsDst = TWDData.GetCollectionStatistics(dstStatistics, dstBinName, set.setName);
                                            ulong sizeDst = setStatisticsDst != null ? (ulong)setStatisticsDst["sizeObjects"] : 0;

                                            long deltaSize = (long)sizeDst - (long)sizeSrc;
                                            // Example with the default of 240: src 50,000 and dst
                                            // 50,200 give a delta of 200, which is within range,
                                            // so /skipsamesize skips the item.
                                            bool sameSize = Math.Abs(deltaSize) <= maxDeltaSizeCollection;

                                            bool sameFingerprint = false;
                                            string fingerprintSrc = "";
                                            string fingerprintDst = "";
                                            if (skipSameFingerprint && foundSrc)
                                            {
                                                fingerprintSrc = Upload.CollectionFingerprint(srcConnection, srcBinName, set.setName);
                                                fingerprintDst = Upload.CollectionFingerprint(dstConnection, dstBinName, set.setName);
                                                sameFingerprint = fingerprintSrc.Equals(fingerprintDst, StringComparison.OrdinalIgnoreCase);
                                                if (!sameFingerprint)
                                                    Log.WriteLn($"different fingerprint collection {set.setName} src ({srcBinName}): {fingerprintSrc} != dst ({dstBinName}): {fingerprintDst}", LogLevel.llNormal, 2);
                                            }
                                            // Same first-match-wins order as for key/value sets.
                                            if (skipExisting && foundSrc)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping existing collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameSize && sameSize)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same size collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameFingerprint && sameFingerprint)
                                            {
                                                if (!sameSize)
                                                    Log.WriteLn($"skipping same fingerprint collection BUT NOT SAME SIZE {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc}, {HumanInterface.ReadableBytesSize(sizeSrc)} != {HumanInterface.ReadableBytesSize(sizeDst)}", LogLevel.llWarning, 2);
                                                else
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same fingerprint collection {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc} ({HumanInterface.ReadableBytesSize(sizeSrc)})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            {
                                                if (foundSrc)
                                                {
                                                    if (!compareOnly)
                                                    {
                                                        // Existing collections are emptied through the
                                                        // destination IMB connection before the copy.
                                                        Upload.TruncateCollection(dstConnection, dstBinName, set.setName);
                                                        Log.WriteLn($"truncated {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                    }
                                                    else
                                                        Log.WriteLn($"would truncate {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                }
                                                if (!compareOnly)
                                                {
                                                    Log.WriteLn($"copying collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}");
                                                    // Also receives forceUnload. This call is the only
                                                    // place in this code where the /forceunload switch
                                                    // has an effect.
                                                    if (Upload.CopyCollection(srcConnection, srcBinName, set.setName, dstConnection, dstBinName, set.setName, Timeout * 60, forceUnload))
                                                        Log.WriteLn($"copied collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                                    else
                                                    {
                                                        // A failed collection copy is reported like the
                                                        // other kinds and sets the shared errors flag.
                                                        Log.WriteLn($"could not copy collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llError, 2);
                                                        errors = true;
                                                    }
                                                }
                                                else
                                                    Log.WriteLn($"would copy collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Caught per item, so a failure in one collection does
                                            // not stop other workers.
                                            Log.WriteLn($"exception processing collection {set.setName} in bin {srcBinName}: {e.Message}", LogLevel.llError, 2);
                                        }
                                        break;
                                    // The matrix case follows the same skip rules, using matrix
                                    // statistics and the maxdeltasizematrix limit.
                                    case 2: // Matrix
                                        try
                                        {
                                            bool foundSrc = false;
                                            foreach (string existingSet in dstMatrices)
                                            {
                                                if (existingSet.Equals(set.setName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    foundSrc = true;
                                                    break;
                                                }
                                            }

                                            // Matrix sizes also come from the snapshots taken
                                            // before the loop, through GetMatrixStatistics.
                                            JObject setStatisticsSrc = TWDData.GetMatrixStatistics(srcStatistics, srcBinName, set.setName);
                                            ulong sizeSrc = setStatisticsSrc != null ? (ulong)setStatisticsSrc["sizeObjects"] : 0;
                                            JObject setStatisticsDst = TWDData.GetMatrixStatistics(dstStatistics, dstBinName, set.setName);
                                            ulong sizeDst = setStatisticsDst != null ? (ulong)setStatisticsDst["sizeObjects"] : 0;

                                            long deltaSize = (long)sizeDst - (long)sizeSrc;
                                            // Uses the default limit of 240, the same default as
                                            // for collections.
                                            bool sameSize = Math.Abs(deltaSize) <= maxDeltaSizeMatrix;
                                            bool sameFingerprint = false;
                                            string fingerprintSrc = "";
                                            string fingerprintDst = "";
                                            // Fingerprints are fetched only for matrices already
                                            // present on the destination, as in the other cases.
                                            if (skipSameFingerprint && foundSrc)
                                            {
                                                fingerprintSrc = Upload.MatrixFingerprint(srcConnection, srcBinName, set.setName);
                                                fingerprintDst = Upload.MatrixFingerprint(dstConnection, dstBinName, set.setName);
                                                sameFingerprint = fingerprintSrc.Equals(fingerprintDst, StringComparison.OrdinalIgnoreCase);
                                                if (!sameFingerprint)
                                                    Log.WriteLn($"different fingerprint matrix {set.setName} src ({srcBinName}): {fingerprintSrc} != dst ({dstBinName}): {fingerprintDst}", LogLevel.llNormal, 2);
                                            }
                                            if (skipExisting && foundSrc)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping existing matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameSize && sameSize)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same size {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameFingerprint && sameFingerprint)
                                            {
                                                // Same warning rule: a fingerprint match with a size
                                                // difference beyond the limit still skips the matrix
                                                // but always logs a warning.
                                                if (!sameSize)
                                                    Log.WriteLn($"skipping same fingerprint matrix BUT NOT SAME SIZE {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc}, {HumanInterface.ReadableBytesSize(sizeSrc)} != {HumanInterface.ReadableBytesSize(sizeDst)}", LogLevel.llWarning, 2);
                                                else
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same fingerprint matrix {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc} ({HumanInterface.ReadableBytesSize(sizeSrc)})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            {
                                                if (foundSrc)
                                                {
                                                    if (!compareOnly)
                                                        Log.WriteLn($"todo: truncated {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                    else
                                                        Log.WriteLn($"would truncate {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                }
                                                if (!compareOnly)
                                                {
                                                    // Logged before the element types are queried, so
                                                    // this line appears even if a type lookup throws and
                                                    // the catch below runs.
                                                    Log.WriteLn($"copying matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}");
                                                    bool bResult;
                                                    // The element type is looked up on each side by
                                                    // matrix name with the arguments 5 and true; the bin
                                                    // names are not passed. A result of 5 selects float
                                                    // elements in the branches below, and any other
                                                    // value selects double.
                                                    uint typeSrc = SELLEVEX.ODMatrixTypeChecker.GetMatrixType(srcConnection, set.setName, 5, true);
                                                    uint typeDst = SELLEVEX.ODMatrixTypeChecker.GetMatrixType(dstConnection, set.setName, 5, true);
                                                    // Four combinations pick the CopyMatrix type
                                                    // arguments and a converter. Equal types pass the
                                                    // array through unchanged, float to double widens
                                                    // each value, and double to float narrows each value
                                                    // with a cast, which can lose precision.
                                                    if (typeSrc == 5)
                                                    {
                                                        if (typeDst == 5)
                                                            bResult = Upload.CopyMatrix<float, float>(srcConnection, srcBinName, set.setName, dstConnection, dstBinName, set.setName, aValues => { return aValues; }, Timeout * 60);
                                                        else
                                                            bResult = Upload.CopyMatrix<float, double>(srcConnection, srcBinName, set.setName, dstConnection, dstBinName, set.setName, aValues => { return Array.ConvertAll(aValues, item => (double)item); }, Timeout * 60);
                                                    }
                                                    else
                                                    {
                                                        if (typeDst == 5)
                                                            bResult = Upload.CopyMatrix<double, float>(srcConnection, srcBinName, set.setName, dstConnection, dstBinName, set.setName, aValues => { return Array.ConvertAll(aValues, aValue => ((float)aValue)); }, Timeout * 60);
                                                        else
                                                            bResult = Upload.CopyMatrix<double, double>(srcConnection, srcBinName, set.setName, dstConnection, dstBinName, set.setName, aValues => { return aValues; }, Timeout * 60);
                                                    }
                                                    // Holds the result of whichever of the four copies
                                                    // ran. false sets errors just as in the other cases.
                                                    if (bResult)
                                                        Log.WriteLn($"copied matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                                    else
                                                    {
                                                        Log.WriteLn($"could not copy matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llError, 2);
                                                        errors = true;
                                                    }
                                                }
                                                else
                                                    Log.WriteLn($"would copy matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Also covers exceptions from the type lookups and
                                            // from the conversion lambdas.
                                            Log.WriteLn($"exception processing matrix {set.setName} in bin {srcBinName}: {e.Message}", LogLevel.llError, 2);
                                        }
                                        break;
                                    // Any type code other than 0, 1 or 2 is ignored without
                                    // logging.
                                    default:
                                        break;
                                }
                            });
                            // if there is no single data set to upload, check to existing sets and if the does not exsits on the source, delete them
                            // on the destination
                            if (remove && string.IsNullOrEmpty(collection) && string.IsNullOrEmpty(kvSet) && string.IsNullOrEmpty(matrixName))
                            {
                                // Reached only with /remove and no item named on the command line,
                                // after Parallel.ForEach has returned, so no worker is still
                                // running.
                                HashSet<(string setName, int type)> actionsForRemove = new HashSet<(string setName, int type)>();
                                // This AddToSet overload takes its item list from the destination
                                // statistics snapshot taken before copying, with the same skip
                                // flags as the source side.
                                Upload.AddToSet(dstStatistics, dstBinName, actionsForRemove, skip_collections, skip_kvs, skip_matrix);
                                int iiter = 0;
                                // Counts and type codes follow the same scheme as the source
                                // actions, so the two sets can be compared directly.
                                foreach ((string name, int type) set in actionsForRemove)
                                {
                                    iiter++;
                                    // An item is a removal candidate when its exact (name, type)
                                    // pair is not among the source actions. The tuple comparison
                                    // is case-sensitive, unlike the case-insensitive existence
                                    // check inside the loop.
                                    if (!actions.Contains(set))
                                    {
                                        switch (set.type)
                                        {
                                            case 0: // KeyValueSet
                                                if (!compareOnly)
                                                    Log.WriteLn($"todo: could not remove key/value set {set.name} from {dstBinName}", LogLevel.llError, 2);
                                                else
                                                    Log.WriteLn($"would remove key/value set {set.name}", LogLevel.llNormal, 2);
                                                break;
                                            case 1: // Collection
                                                if (!compareOnly)
                                                    Log.WriteLn($"todo: could not remove collection {set.name} from {dstBinName}", LogLevel.llError, 2);
                                                else
                                                    Log.WriteLn($"would remove collection {set.name}", LogLevel.llNormal, 2);
                                                break;
                                            case 2: // Matrix
                                                if (!compareOnly)
                                                    Log.WriteLn($"todo: could not remove matrix {set.name} from {dstBinName}", LogLevel.llError, 2);
                                                else
                                                    Log.WriteLn($"would remove matrix {set.name}", LogLevel.llNormal, 2);
                                                break;
                                        }
                                    }
                                }
                            }
                            // Only copy calls that returned false count as errors here. Caught
                            // exceptions and unload results do not change this message.
                            if (errors)
                                Log.WriteLn("Finished upload with errors", LogLevel.llError, 0, false);
                            else
                                Log.WriteLn("Finished upload", LogLevel.llOK, 0, false);
                            // The destination bin is unloaded whether or not errors occurred, and
                            // after the final status has been logged.
                            if (Upload.UnloadBin(dstData, dstBinName))
                                Log.WriteLn($"Unloaded destination bin {dstBinName}");
                            else
                                Log.WriteLn($"Could not unloaded destination bin {dstBinName}", LogLevel.llError);
                            // Only the destination is disconnected here. The source follows at the
                            // end of the connected-source block.
                            dstConnection.Disconnect();
                        }
                        else
                            Log.WriteLn($"Could not connect to destination {dst}", LogLevel.llError);
                    }
                    else
                    if (dst.StartsWith(TRest.Scheme, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The REST client is built from the full destination URI. No IMB
                        // connection to the destination is made on this path.
                        TRestApiV1 api = new TRestApiV1(dst);

                        // The first login is tried without basic authentication. A 401 answer
                        // triggers exactly one retry after the basic-auth credentials have been
                        // set.
                        HttpStatusCode result = api.Login(restUserName, restPassword);
                        if (result == HttpStatusCode.Unauthorized)
                        {
                            api.SetBasicAuthentication(basicAuthUserName, basicAuthPassword);
                            result = api.Login(restUserName, restPassword);
                            // Logged after the retry, whatever the retry's result was.
                            Log.WriteLn($"using basic auth on REST connection {dst}");
                        }
                        // Any status other than OK after the optional retry ends this path with an
                        // error that names the status.
                        if (result == HttpStatusCode.OK)
                        {
                            Log.WriteLn($"opening source bin {srcBinName} on {src}");
                            int opCode;
                            // The source bin is opened with a direct Open request on the "data"
                            // event entry, in addition to the earlier GetBin call. The returned
                            // opCode is not examined.
                            srcConnection.EventEntry("data").Request(IMB5ProtocolWorld.Open(srcBinName), out opCode);

                            bool errors = false;
                            // build 'set of actions' first
                            HashSet<(string setName, int type)> actions = new HashSet<(string setName, int type)>();
                            // Actions are built exactly as on the IMB path, including the
                            // HashSet's handling of duplicates and the precedence of the skip
                            // flags.
                            if (string.IsNullOrEmpty(collection) && string.IsNullOrEmpty(kvSet) && string.IsNullOrEmpty(matrixName))
                            {
                                Upload.AddToSet(srcData, srcBinName, actions, skip_collections, skip_kvs, skip_matrix);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(kvSet) && !skip_kvs) actions.Add((kvSet, 0));
                                if (!string.IsNullOrEmpty(collection) && !skip_collections) actions.Add((collection, 1));
                                if (!string.IsNullOrEmpty(matrixName) && !skip_matrix) actions.Add((matrixName, 2));
                            }
                            (string[] dstCollectionNames, string[] dstKeyValueSetNames, string[] dstMatrixName) = api.BinGet(dstBinName);
                            JObject srcStatistics = TWDData.RequestStatistics(srcConnection.EventEntry("data"), "");
                            // The REST statistics are read with the same TWDData lookup helpers as
                            // the IMB statistics, both when sizing each item and in the removal
                            // pass.
                            JObject dstStatistics = api.BinsStatistics();

                            List<string> dstCollections = new List<string>(dstCollectionNames);
                            List<string> dstKeyValueSets = new List<string>(dstKeyValueSetNames);
                            List<string> dstMatrices = new List<string>(dstMatrixName);

                            // cnt is set before the log line here, so it covers only the actions
                            // just built.
                            cnt = actions.Count;
                            Log.WriteLn($"using dest bin {dstBinName} via REST on {dst}, found {dstCollections.Count} collections, {dstKeyValueSets.Count} key/value sets and {dstMatrices.Count} matrices");

                            // Unlike the IMB path, actions run one at a time, so iiter counts up
                            // and log lines show progress as 1/cnt, 2/cnt and so on.
                            int iiter = 0;
                            foreach ((string setName, int type) set in actions)
                            {
                                iiter++;
                                switch (set.type)
                                {
                                    case 0: // KeyValueSet
                                        try
                                        {
                                            // Same case-insensitive existence test, this time
                                            // against the REST bin listing.
                                            bool foundSrc = false;
                                            foreach (string existingSet in dstKeyValueSets)
                                            {
                                                if (existingSet.Equals(set.setName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    foundSrc = true;
                                                    break;
                                                }
                                            }
                                            JObject setStatisticsSrc = TWDData.GetKeyValueSetStatistics(srcStatistics, srcBinName, set.setName);
                                            ulong sizeSrc = setStatisticsSrc != null ? (ulong)setStatisticsSrc["sizeObjects"] : 0;

                                            JObject setStatisticsDst = TWDData.GetKeyValueSetStatistics(dstStatistics, dstBinName, set.setName);
                                            ulong sizeDst = setStatisticsDst != null ? (ulong)setStatisticsDst["sizeObjects"] : 0;

                                            // Same size rule as on the IMB path: the item counts
                                            // as the same size when |dst - src| is within the
                                            // key/value limit. A missing side again counts as 0.
                                            long deltaSize = (long)sizeDst - (long)sizeSrc;
                                            bool sameSize = Math.Abs(deltaSize) <= maxDeltaSizeKeyValueSet;
                                            bool sameFingerprint = false;
                                            string fingerprintSrc = "";
                                            string fingerprintDst = "";
                                            if (skipSameFingerprint && foundSrc)
                                            {
                                                // The source fingerprint comes over IMB and the
                                                // destination fingerprint from the REST API. A match
                                                // requires both to return equal strings, apart from
                                                // letter case.
                                                fingerprintSrc = Upload.KeyValueSetFingerprint(srcConnection, srcBinName, set.setName);
                                                fingerprintDst = api.KeyValueSetFingerprint(dstBinName, set.setName);
                                                sameFingerprint = fingerprintSrc.Equals(fingerprintDst, StringComparison.OrdinalIgnoreCase);
                                                if (!sameFingerprint)
                                                    Log.WriteLn($"different fingerprint key/value set {set.setName} src ({srcBinName}): {fingerprintSrc} != dst ({dstBinName}): {fingerprintDst}", LogLevel.llNormal, 2);
                                            }
                                            // Same first-match-wins order as on the IMB path:
                                            // existence, then size, then fingerprint.
                                            if (skipExisting && foundSrc)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping existing key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameSize && sameSize)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same size key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameFingerprint && sameFingerprint)
                                            {
                                                if (!sameSize)
                                                    Log.WriteLn($"skipping same fingerprint key/value set BUT NOT SAME SIZE {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc}, {HumanInterface.ReadableBytesSize(sizeSrc)} != {HumanInterface.ReadableBytesSize(sizeDst)}", LogLevel.llWarning, 2);
                                                else
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same fingerprint key/value set {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc} ({HumanInterface.ReadableBytesSize(sizeSrc)})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            {
                                                // Truncation goes through the REST API. Its result
                                                // is not checked before the copy starts.
                                                if (foundSrc)
                                                {
                                                    if (!compareOnly)
                                                    {
                                                        api.KeyValueSetTruncate(dstBinName, set.setName);
                                                        Log.WriteLn($"truncated {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                    }
                                                    else
                                                        Log.WriteLn($"would truncate {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                }
                                                // Copies through CopyKeyValueSetREST, which, unlike
                                                // the IMB copy, takes no timeout argument.
                                                if (!compareOnly)
                                                {
                                                    // The start of each copy goes to Log.Progress rather
                                                    // than Log.WriteLn; the result lines still use
                                                    // WriteLn.
                                                    Log.Progress($"copying key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}");
                                                    if (Upload.CopyKeyValueSetREST(srcConnection, srcBinName, set.setName, api, dstBinName, set.setName))
                                                        Log.WriteLn($"copied key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                                    else
                                                    {
                                                        Log.WriteLn($"could not copy key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llError, 2);
                                                        // Same error rule as the IMB path: only a false copy
                                                        // result sets errors.
                                                        errors = true;
                                                    }
                                                }
                                                else
                                                    Log.WriteLn($"would copy key/value set {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Per-item catch; the sequential loop moves on to the
                                            // next action.
                                            Log.WriteLn($"exception processing key/value set {set.setName} in bin {srcBinName}: {e.Message}", LogLevel.llError, 2);
                                        }
                                        break;
                                    case 1: // Collection
                                        try
                                        {
                                            // Collections are matched by name ignoring case, as
                                            // for the other kinds.
                                            bool foundSrc = false;
                                            foreach (string existingSet in dstCollections)
                                            {
                                                if (existingSet.Equals(set.setName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    foundSrc = true;
                                                    break;
                                                }
                                            }
                                            JObject setStatisticsSrc = TWDData.GetCollectionStatistics(srcStatistics, srcBinName, set.setName);
                                            ulong sizeSrc = setStatisticsSrc != null ? (ulong)setStatisticsSrc["sizeObjects"] : 0;

                                            JObject setStatisticsDst = TWDData.GetCollectionStatistics(dstStatistics, dstBinName, set.setName);
                                            ulong sizeDst = setStatisticsDst != null ? (ulong)setStatisticsDst["sizeObjects"] : 0;

                                            long deltaSize = (long)sizeDst - (long)sizeSrc;
                                            // Example with the default of 240: a REST destination
                                            // reporting 10,240 against a source of 10,000 gives a
                                            // delta of 240, which still counts as the same size.
                                            bool sameSize = Math.Abs(deltaSize) <= maxDeltaSizeCollection;

                                            bool sameFingerprint = false;
                                            string fingerprintSrc = "";
                                            string fingerprintDst = "";
                                            if (skipSameFingerprint && foundSrc)
                                            {
                                                fingerprintSrc = Upload.CollectionFingerprint(srcConnection, srcBinName, set.setName);
                                                // Destination collection fingerprint from the REST
                                                // API, compared against the IMB source fingerprint
                                                // ignoring case.
                                                fingerprintDst = api.CollectionFingerprint(dstBinName, set.setName);
                                                sameFingerprint = fingerprintSrc.Equals(fingerprintDst, StringComparison.OrdinalIgnoreCase);
                                                if (!sameFingerprint)
                                                    Log.WriteLn($"different fingerprint collection {set.setName} src ({srcBinName}): {fingerprintSrc} != dst ({dstBinName}): {fingerprintDst}", LogLevel.llNormal, 2);
                                            }
                                            if (skipExisting && foundSrc)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping existing collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameSize && sameSize)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same size collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameFingerprint && sameFingerprint)
                                            {
                                                // Fingerprint match with a size mismatch: always
                                                // warned about, and the copy is skipped.
                                                if (!sameSize)
                                                    Log.WriteLn($"skipping same fingerprint collection BUT NOT SAME SIZE {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc}, {HumanInterface.ReadableBytesSize(sizeSrc)} != {HumanInterface.ReadableBytesSize(sizeDst)}", LogLevel.llWarning, 2);
                                                else
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same fingerprint collection {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc} ({HumanInterface.ReadableBytesSize(sizeSrc)})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            {
                                                if (foundSrc)
                                                {
                                                    if (!compareOnly)
                                                    {
                                                        // Existing collections are emptied through the REST
                                                        // API before streaming.
                                                        api.CollectionTruncate(dstBinName, set.setName);
                                                        Log.WriteLn($"truncated {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                    }
                                                    else
                                                        Log.WriteLn($"would truncate {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                }
                                                if (!compareOnly)
                                                {
                                                    // The message is kept in a variable because it goes
                                                    // both to Log.Progress and into
                                                    // StreamCollectionREST.
                                                    string message = $"copying collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}";
                                                    Log.Progress(message);
                                                    // After a successful stream the collection is
                                                    // compacted and closed. A failure there is logged as
                                                    // an error but does not mark the run as having
                                                    // errors.
                                                    if (Upload.StreamCollectionREST(srcConnection, srcBinName, set.setName, api, dstBinName, set.setName, message))
                                                    {
                                                        Log.WriteLn($"copied collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                                        // clode and compact the collection after upload, so that the collection can be used immediately
                                                        if (!Upload.CompactAndCloseCollectionREST(api, dstBinName, set.setName))
                                                            Log.WriteLn($"could not compact and close collection {set.setName} in bin {srcBinName}", LogLevel.llError, 2);
                                                    }
                                                    else
                                                    {
                                                        // Only a failed stream, not a failed compaction,
                                                        // sets errors.
                                                        Log.WriteLn($"could not copy collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llError, 2);
                                                        errors = true;
                                                    }
                                                }
                                                else
                                                    Log.WriteLn($"would copy collection {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log.WriteLn($"exception processing collection {set.setName} in bin {srcBinName}: {e.Message}", LogLevel.llError, 2);
                                        }
                                        break;
                                    case 2: // Matrix
                                        try
                                        {
                                            bool foundSrc = false;
                                            foreach (string existingSet in dstMatrices)
                                            {
                                                if (existingSet.Equals(set.setName, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    foundSrc = true;
                                                    break;
                                                }
                                            }

                                            // Matrix sizes come from the IMB source snapshot and
                                            // the REST destination snapshot.
                                            JObject setStatisticsSrc = TWDData.GetMatrixStatistics(srcStatistics, srcBinName, set.setName);
                                            ulong sizeSrc = setStatisticsSrc != null ? (ulong)setStatisticsSrc["sizeObjects"] : 0;
                                            JObject setStatisticsDst = TWDData.GetMatrixStatistics(dstStatistics, dstBinName, set.setName);
                                            ulong sizeDst = setStatisticsDst != null ? (ulong)setStatisticsDst["sizeObjects"] : 0;

                                            long deltaSize = (long)sizeDst - (long)sizeSrc;
                                            bool sameSize = Math.Abs(deltaSize) <= maxDeltaSizeMatrix;
                                            bool sameFingerprint = false;
                                            string fingerprintSrc = "";
                                            string fingerprintDst = "";
                                            if (skipSameFingerprint && foundSrc)
                                            {
                                                // Same mixed comparison as for the other kinds: the
                                                // IMB source fingerprint against the REST
                                                // destination fingerprint.
                                                fingerprintSrc = Upload.MatrixFingerprint(srcConnection, srcBinName, set.setName);
                                                fingerprintDst = api.MatrixFingerprint(dstBinName, set.setName);
                                                sameFingerprint = fingerprintSrc.Equals(fingerprintDst, StringComparison.OrdinalIgnoreCase);
                                                if (!sameFingerprint)
                                                    Log.WriteLn($"different fingerprint matrix {set.setName} src ({srcBinName}): {fingerprintSrc} != dst ({dstBinName}): {fingerprintDst}", LogLevel.llNormal, 2);
                                            }
                                            if (skipExisting && foundSrc)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping existing matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameSize && sameSize)
                                            {
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same size {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            if (skipSameFingerprint && sameFingerprint)
                                            {
                                                if (!sameSize)
                                                    Log.WriteLn($"skipping same fingerprint matrix BUT NOT SAME SIZE {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc}, {HumanInterface.ReadableBytesSize(sizeSrc)} != {HumanInterface.ReadableBytesSize(sizeDst)}", LogLevel.llWarning, 2);
                                                else
                                                if (logskipped)
                                                    Log.WriteLn($"skipping same fingerprint matrix {set.setName} in bin {srcBinName} ({iiter}/{cnt}): {fingerprintSrc} ({HumanInterface.ReadableBytesSize(sizeSrc)})", LogLevel.llRemark, 2);
                                            }
                                            else
                                            {
                                                if (foundSrc)
                                                {
                                                    if (!compareOnly)
                                                    {
                                                        // On this path an existing matrix is truncated
                                                        // through the REST API before the copy.
                                                        api.MatrixTruncate(dstBinName, set.setName);
                                                        Log.WriteLn($"truncated {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                    }
                                                    else
                                                        Log.WriteLn($"would truncate {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llNormal, 2);
                                                }
                                                if (!compareOnly)
                                                {
                                                    Log.Progress($"copying matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}");
                                                    // Matrices are streamed directly, without the
                                                    // float/double element type check used on the IMB
                                                    // path.
                                                    if (Upload.StreamMatrixREST(srcConnection, srcBinName, set.setName, api, dstBinName, set.setName))
                                                    {
                                                        // After a successful stream the matrix is unloaded
                                                        // on the destination. A failure to unload is logged
                                                        // but does not set errors.
                                                        Log.WriteLn($"copied matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                                        // unload the matrix after upload, so that files are not blocked forever
                                                        if (!Upload.UnloadMatrixREST(api, dstBinName, set.setName))
                                                            Log.WriteLn($"could not unload matrix {set.setName} in bin {srcBinName}", LogLevel.llError, 2);
                                                    }
                                                    else
                                                    {
                                                        Log.WriteLn($"could not copy matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName}", LogLevel.llError, 2);
                                                        errors = true;
                                                    }
                                                }
                                                else
                                                    Log.WriteLn($"would copy matrix {set.setName} ({deltaSize}, {HumanInterface.ReadableBytesSize(deltaSize)} of {HumanInterface.ReadableBytesSize(sizeSrc)}) in bin {srcBinName} ({iiter}/{cnt})", LogLevel.llNormal, 2);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Per-item catch, as in the other cases; errors is
                                            // left unchanged.
                                            Log.WriteLn($"exception processing matrix {set.setName} in bin {srcBinName}: {e.Message}", LogLevel.llError, 2);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            // if there is no single data set to upload, check to existing sets and if the does not exsits on the source, delete them
                            // on the destination
                            if (remove && string.IsNullOrEmpty(collection) && string.IsNullOrEmpty(kvSet) && string.IsNullOrEmpty(matrixName))
                            {
                                // Builds the same removal candidates as on the IMB path, from the
                                // REST statistics snapshot taken before the copies. Here the
                                // candidates are actually removed through the REST API.
                                HashSet<(string setName, int type)> actionsForRemove = new HashSet<(string setName, int type)>();
                                Upload.AddToSet(dstStatistics, dstBinName, actionsForRemove, skip_collections, skip_kvs, skip_matrix);
                                iiter = 0;
                                foreach ((string name, int type) set in actionsForRemove)
                                {
                                    iiter++;
                                    // Exact (name, type) match against the source actions, as on
                                    // the IMB path.
                                    if (!actions.Contains(set))
                                    {
                                        switch (set.type)
                                        {
                                            case 0: // KeyValueSet
                                                if (!compareOnly)
                                                {
                                                    // The boolean result of each remove call only
                                                    // selects the log line. Failed removals do not
                                                    // affect errors or the final message.
                                                    if (api.KeyValueSetRemove(dstBinName, set.name))
                                                        Log.WriteLn($"removed key/value set {set.name} from {dstBinName}", LogLevel.llNormal, 2);
                                                    else
                                                        Log.WriteLn($"could not remove key/value set {set.name} from {dstBinName}", LogLevel.llError, 2);
                                                }
                                                else
                                                    Log.WriteLn($"would remove key/value set {set.name}", LogLevel.llNormal, 2);
                                                break;
                                            case 1: // Collection
                                                if (!compareOnly)
                                                {
                                                    // Collections are removed with the same pattern and
                                                    // the same effect on errors.
                                                    if (api.CollectionRemove(dstBinName, set.name))
                                                        Log.WriteLn($"removed collection {set.name} from {dstBinName}", LogLevel.llNormal, 2);
                                                    else
                                                        Log.WriteLn($"could not remove collection {set.name} from {dstBinName}", LogLevel.llError, 2);
                                                }
                                                else
                                                    Log.WriteLn($"would remove collection {set.name}", LogLevel.llNormal, 2);
                                                break;
                                            case 2: // Matrix
                                                if (!compareOnly)
                                                {
                                                    // Matrices too; under /compareonly only the "would
                                                    // remove" line is logged.
                                                    if (api.MatrixRemove(dstBinName, set.name))
                                                        Log.WriteLn($"removed matrix {set.name} from {dstBinName}", LogLevel.llNormal, 2);
                                                    else
                                                        Log.WriteLn($"could not remove matrix {set.name} from {dstBinName}", LogLevel.llError, 2);
                                                }
                                                else
                                                    Log.WriteLn($"would remove matrix {set.name}", LogLevel.llNormal, 2);
                                                break;
                                        }
                                    }
                                }
                            }
                            // On this path the destination bin is unloaded before the final status
                            // is logged, the reverse of the order on the IMB path.
                            if (api.BinUnload(dstBinName))
                                Log.WriteLn($"Unloaded destination bin {dstBinName}");
                            else
                                Log.WriteLn($"Could not unloaded destination bin {dstBinName}", LogLevel.llError);
                            // Reflects only failed copies or streams; failed truncates,
                            // compactions, unloads and removals leave it unchanged.
                            if (errors)
                                Log.WriteLn("Finished upload with errors", LogLevel.llError, 0, false);
                            else
                                Log.WriteLn("Finished upload", LogLevel.llOK, 0, false);
                        }
                        else
                            Log.WriteLn($"Could not connect to REST destination {dst}: {result}", LogLevel.llError);
                    }
                    else
                        Log.WriteLn($"Unknown destination uri scheme {dst}", LogLevel.llError);

                    // Reached after either destination path or after the unknown-scheme error, so
                    // the connected source is closed in each of these outcomes.
                    srcConnection.Disconnect();
                }
                else
                    Log.WriteLn($"Could not connect to source {src}", LogLevel.llError);
            }
            else
            {
                // Printed when src or dst is missing, or when the URIs and the bin names are both
                // identical.
                Console.WriteLine("use: uploadercmd /src=<src-uri> /dst=<dst-uri> /bin=<bin-to-upload-from> [/dstbin=<bin-to-upload-to]");
                Console.WriteLine("   src-uri must differ from dst-uri");
                Console.WriteLine("   or optional dstBin is specified that differs from bin");
                Console.WriteLine("   optional:");
                Console.WriteLine("        /collection=<specific-collection> only process specified collection");
                Console.WriteLine("        /keyvalueset=<specific-key-value-set> only process specified key-value-set");

                // The REST branch is chosen by prefix match against TRest.Scheme.
                Console.WriteLine("   dst uri can point to REST api (scheme http or https");
                Console.WriteLine("      REST authentication parameters");
                Console.WriteLine("         /restUserName=<user-name>");
                Console.WriteLine("         /restPassword=<password>");
                Console.WriteLine("      optional, when REST connection requires basic authentication");
                Console.WriteLine("         /basicAuthUserName=<user-name>");
                Console.WriteLine("         /basicAuthPassword=<password>");
                Console.WriteLine("   /compareonly  do not make changes");
                // The code above checks the options listed under this heading the same way on both
                // destination paths.
                Console.WriteLine("REST only:");
                Console.WriteLine("   /skipexisting    skip existing elements");
                Console.WriteLine("   /skipsamesize    skip elements of the same size (within a range)");
                // Each printed default comes from the same local that is applied when the setting
                // is absent.
                Console.WriteLine($"      /maxdeltasizecollection=<default={defaultMaxDeltaSizeCollection}>  size range within collections are considered the same");
                Console.WriteLine($"      /maxdeltasizekeyvalueset=<default={defaultMaxDeltaSizeKeyValueSet}>  size range within key/value set are considered the same");
                Console.WriteLine($"      /maxdeltasizematrix=<default={defaultMaxDeltaSizeMatrix}>  size range within matrices are considered the same");
                Console.WriteLine("   /skipsamefp      use fingerprint to compare");
                Console.WriteLine("   /logskipped      log skipped entries");
                Console.WriteLine("   /skipcollections skip collections");
                Console.WriteLine("   /skipmatrices    skip matrices");
                Console.WriteLine("   /skipkeyvalue    skip key/value sets");
                // Removal runs only when no single collection, key/value set or matrix is named.
                Console.WriteLine("   /remove          remove elements not in source");
            }
        }
    }
}
