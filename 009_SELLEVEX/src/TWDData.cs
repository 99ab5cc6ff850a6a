/*
 * Tracks which bins exist on a data domain and hands out local TWDBin handles over a TConnection
 * event entry. The constructor subscribes ProcessBinEvent to the domain's event entry, then sends
 * a synchronous inquiry whose answers pass through the same handler, so BinStates is filled before
 * the object is used. Later events keep BinStates current and drop local handles for bins reported
 * as unloaded or removed. GetBin, UnGetBin and RemoveBin share the Bins dictionary under a lock.
 * The static half requests a statistics tree, decodes it into nested JObjects (host, bins, element
 * groups), renders it as aligned text, tab-separated text or a loaded-only summary, and looks
 * single entries up in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SELLEVEX
{
  /// <summary>
  /// TWDData is a IMB level manager class for TWDBins. It is created specifically for Web Data Collection.
  /// A TWDData is a communications entity like a connection, not an actual collection of bins.
  /// A TWDBin is either the whole collection of data that is held in a bin,
  /// or a subset if provided with a filter on open.
  /// 
  /// A TWDBin is returned from the manager in a GetBin() operation, this also opens the bin.
  /// UnGetBin() only removes the local reference to the bin.
  /// 
  /// </summary>
  public class TWDData
  {
    /// <summary>
    /// Names of the three element groups. They are the property names used under each bin in the
    /// statistics tree, and etCollections is also the default element type returned by the URI
    /// parser.
    /// </summary>
    public const string etCollections = "collections";
    public const string etKeyValueSets = "keyvaluesets";
    public const string etMatrices = "matrices";

    /// <summary>
    /// An empty filter returns aDefault. Otherwise the filter is split on ';' and aBin must equal
    /// one entry, ignoring case. Example: aBin "Roads" with filter "rivers;roads" gives true, and
    /// with filter "rivers" gives false whatever aDefault is. Matching is whole-name only, so
    /// "road" does not match "roads".
    /// </summary>
    public static bool IsBin(string aBin, string aBinFilter, bool aDefault = false)
    {
      if (aBinFilter.Length > 0)
      {
        string[] lBins = aBinFilter.Split(';');
        foreach (string lBin in lBins)
        {
          if (aBin.Equals(lBin, StringComparison.OrdinalIgnoreCase))
          {
            return true;
          }
        }
        return false;
      }
      return aDefault;
    }

    /// <summary>
    /// A bin belongs to a group when its name equals the group, or starts with the group followed
    /// by a dot, ignoring case. Group "city" holds "city" and "City.Roads" but not "cityhall".
    /// aDefault only decides the empty-group case: true makes an empty group hold every bin, false
    /// makes it hold none.
    /// </summary>
    public static bool IsBinInGroup(string aBin, string aGroupFilter, bool aDefault = false)
    {
      if (aDefault)
      {
        return (aGroupFilter.Length == 0) || (aBin.Equals(aGroupFilter, StringComparison.OrdinalIgnoreCase)) || (aBin.StartsWith(aGroupFilter + ".", StringComparison.OrdinalIgnoreCase));
      }
      return (aGroupFilter.Length > 0) && ((aBin.Equals(aGroupFilter, StringComparison.OrdinalIgnoreCase)) || (aBin.StartsWith(aGroupFilter + ".", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Takes the first path segment as the bin and the second as the element, after collapsing
    /// doubled slashes and trimming leading and trailing ones. Example: "/city//roads/x" becomes
    /// bin city, element roads. A root path "/" yields an empty bin and still returns true, since
    /// String.Split of an empty string returns one empty entry. A query stays attached to the
    /// segment it follows, so "/city/roads?a=1" gives element "roads?a=1".
    /// </summary>
    public static bool UriToBinAndElement(Uri aURI, out string aBin, out string aElementName)
    {
      string[] lPath = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');
      if (lPath.Length > 0)
      {
        aBin = lPath[0];
        aElementName = (lPath.Length > 1) ? lPath[1] : "";
        return true;
      }
      aBin = "";
      aElementName = "";
      return false;
    }

    /// <summary>
    /// Same parsing with an element type in between. Three or more segments give bin, type and name
    /// ("/city/matrices/m1" gives city, matrices, m1). Two segments give type etCollections
    /// ("/city/roads" gives city, collections, roads). One segment leaves type and name empty.
    /// Segments past the third are ignored.
    /// </summary>
    public static bool UriToBinAndElement(Uri aURI, out string aBin, out string aElementType, out string aElementName)
    {
      string[] lPath = aURI.PathAndQuery.Replace("//", "/").Trim('/').Split('/');
      if (lPath.Length > 0)
      {
        aBin = lPath[0];
        if (lPath.Length > 2)
        {
          aElementType = lPath[1];
          aElementName = lPath[2];
        }
        else
        if (lPath.Length > 1)
        {
          aElementType = TWDData.etCollections;
          aElementName = lPath[1];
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
    /// Holds a reference to the TWDBins on that domain. The exist is independant of locally loaded data.
    /// </summary>
    public Dictionary<string, bool> BinStates { get; } = new Dictionary<string, bool>();
    /// <summary>
    /// Local TWDBin handles keyed by the name passed to GetBin, using the dictionary's default
    /// case-sensitive comparison, unlike BinStates, which is keyed in lower case. Every access in
    /// this class takes a lock on this dictionary itself.
    /// </summary>
    public Dictionary<string, TWDBin> Bins { get; } = new Dictionary<string, TWDBin>();
    /// <summary>
    /// Invoked from ProcessBinEvent after the state is stored, with the bin name as received and
    /// its loaded flag, or null when the bin was removed. It runs outside any lock held here, on
    /// whichever thread processes the event or inquiry.
    /// </summary>
    public Action<string, bool?> OnBinState;

    /// <summary>
    /// Negative widths left-align in composite formatting. The statistics text uses -64, -57 and
    /// -51 for host, bin and element names after indents of 0, 3 and 9, followed by a right-aligned
    /// size of width 14. This makes every size column start at character 65.
    /// </summary>
    private const int STHR_NAME = -60;
    private const int STHR_SIZE = 14;

    private readonly TConnection fConnection;
    private readonly string fDomain;
    /// <summary>
    /// Not readonly because the finalizer clears it after unsubscribing.
    /// </summary>
    private TEventEntry fEventEntry;

    /// <summary>
    /// Construction blocks on a request to the server. The code logs error level 64 as running on
    /// the IMB reader thread; in that case the object is still built, but BinStates stays empty
    /// until InquireBinStates or later events fill it.
    /// </summary>
    public TWDData(TConnection aConnection, string aDomain = "data")
    {
      fConnection = aConnection;
      fDomain = aDomain;
      // fEventEntry must be assigned first, because the request below goes through the EventEntry
      // property, which just returns this field.
      fEventEntry = fConnection.EventEntry(Domain, true, true);

      // register inquire of states
      fEventEntry.Subscribe().OnEvent += ProcessBinEvent;
      // request inquire of states
      int lErrorLevel;
      // With the subscription already in place, state changes sent after this inquiry still reach
      // the handler. The answers are parsed by the same handler as live events.
      TByteBuffers lAnswers = EventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out lErrorLevel);
      // Each answer buffer is decoded as an ordinary bin event, so initial states go through the
      // same handle removal, BinStates update and OnBinState call as live ones.
      if (lErrorLevel == 0)
      {
        foreach (byte[] lAnswer in lAnswers.Buffers)
        {
          TByteBuffer lBuffer = new TByteBuffer(lAnswer);
          ProcessBinEvent(fEventEntry, lBuffer);
        }
      }
      else if (lErrorLevel == 64)
      {
        Log.WriteLn("trying to open TWDData on the imb reader thread", LogLevel.llError);
      }
    }

    /// <summary>
    /// Only the event subscription is released here: the handler is detached before unsubscribing,
    /// and the field is nulled. The connection and any bins are left alone.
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
    /// Removes all local references to bins. Does not actually unload anything.
    /// </summary>
    public virtual void Cleanup(bool aDisconnect)
    {
      // Each bin's own Cleanup runs while the lock is held, so GetBin cannot add a handle in
      // between. The dictionary is cleared after the loop rather than during it, since removing
      // entries while enumerating a Dictionary throws.
      lock (Bins)
      {
        foreach (KeyValuePair<string, TWDBin> lKV in Bins)
        {
          lKV.Value.Cleanup();
        }
        Bins.Clear();
      }
      // Disconnecting happens after the lock is released. It closes the TConnection supplied to
      // the constructor, which this class did not create.
      if (aDisconnect)
      {
        fConnection.Disconnect();
      }
    }

    public TConnection Connection
    {
      get
      {
        return fConnection;
      }
    }

    public string Domain
    {
      get
      {
        return fDomain;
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
    /// returns a TWDBin class from the manager class. 
    /// This also requests opening the bin, also when it is already known locally.
    /// </summary>
    public TWDBin GetBin(string aName, bool aLogging = true)
    {
      // The open request runs outside the lock: UnGetBin on the reader thread takes it too.
      TWDBin lReturnValue;
      // lFound records whether the handle already existed. A new handle is stored before the open
      // request, so a concurrent GetBin for the same name gets the same instance.
      bool lFound;
      lock (Bins)
      {
        lFound = Bins.TryGetValue(aName, out lReturnValue);
        if (!lFound)
        {
          lReturnValue = new TWDBin(this, fConnection, aName, "bins");
          Bins[aName] = lReturnValue;
        }
      }
      {
        if (!lFound)
        {
          int lErrorLevel;
          fEventEntry.Request(IMB5ProtocolWorld.Open(aName), out lErrorLevel);
          // IsOpen reflects only this request's error level. The handle is returned and kept in
          // Bins even when the open fails, so callers need to check IsOpen.
          lReturnValue.IsOpen = lErrorLevel == 0;
          if (aLogging && (lErrorLevel != 0))
          {
            if (lErrorLevel == 64)
            {
              Log.WriteLn("trying to open bin " + aName + " on the imb reader thread", LogLevel.llError);
            }
            else
            {
              Log.WriteLn($"open bin {aName} request failed: {lErrorLevel}", LogLevel.llError);
            }
          }
        }
        else
        {
          // An existing handle is opened again. A failure here sets IsOpen to false on a handle
          // that may have been open before.
          int lErrorLevel;
          fEventEntry.Request(IMB5ProtocolWorld.Open(aName), out lErrorLevel);
          lReturnValue.IsOpen = lErrorLevel == 0;
          if (aLogging && (lErrorLevel != 0))
          {
            if (lErrorLevel == 64)
            {
              Log.WriteLn("trying to re-open bin " + aName + " on the imb reader thread", LogLevel.llError);
            }
            else
            {
              Log.WriteLn($"re-open bin {aName} request failed: {lErrorLevel}", LogLevel.llError);
            }
          }
        }
        return lReturnValue;
      }
    }

    /// <summary>
    /// Returns true only when a handle with exactly this name was present. The bin on the server is
    /// not touched, and the removed handle's Cleanup is not called.
    /// </summary>
    public bool UnGetBin(string aName)
    {
      lock (Bins)
      {
        return Bins.Remove(aName);
      }
    }

    /// <summary>
    /// Reads tag/value pairs until the buffer is empty. Key 98 carries a bin name whose state is
    /// recorded. Key 90 reports a removed bin. Key 112 sets the loaded flag. Other keys go to the
    /// event entry's stream-key handling or are skipped.
    /// </summary>
    private void ProcessBinEvent(TEventEntry aEventEntry, TByteBuffer aBuffer)
    {
      string lBin;
      // The flag applies to every later key 98 in the same buffer. Example: 112 true, 98 "a", 98
      // "b" records both bins as loaded. A 98 entry before any 112 counts as unloaded because the
      // flag starts false.
      bool lLoaded = false;
      // Passed by ref for the whole buffer, so stream-key state read from one tag is seen by the
      // next call for this buffer.
      Guid lContentStreamKeys = Guid.Empty;
      while (aBuffer.Remaining > 0)
      {
        uint lKey = aBuffer.BB_read_uint32();
        switch (lKey)
        {
          case 98:
            lBin = aBuffer.BB_read_string();
            // An unloaded bin loses its local handle, so a later GetBin creates and opens a fresh
            // one. The warning is logged only if a handle existed.
            if (!lLoaded)
            {
              if (UnGetBin(lBin))
              {
                Log.WriteLn("locally removed remotely unloaded bin " + lBin, LogLevel.llWarning);
              }
            }
            // The state key is lower-cased so BinExists matches regardless of case, while
            // OnBinState receives the name as sent.
            lock (BinStates)
            {
              BinStates[lBin.ToLower()] = lLoaded;
            }
            OnBinState?.Invoke(lBin, lLoaded);
            break;

          // Removal drops both the local handle and the state entry. Afterwards BinExists returns
          // false, and OnBinState gets null instead of a flag.
          case 90:
            lBin = aBuffer.BB_read_string();
            if (UnGetBin(lBin))
            {
              Log.WriteLn("locally removed remotely removed bin " + lBin, LogLevel.llWarning);
            }
            lock (BinStates)
            {
              BinStates.Remove(lBin.ToLower());
            }
            OnBinState?.Invoke(lBin, null);
            break;

          default:
            if (lKey == 112)
            {
              lLoaded = aBuffer.BB_read_bool();
            }
            else
            {
              // A completed stream is decoded recursively as its own bin event buffer, with a
              // fresh loaded flag and fresh stream-key state. The stream is cast to MemoryStream
              // to get its bytes.
              EventEntry.HandleStreamKeysOrSkip(aBuffer, lKey, ref lContentStreamKeys, (Stream aStream) =>
              {
                this.ProcessBinEvent(aEventEntry, new TByteBuffer((aStream as MemoryStream).ToArray()));
              });
            }
            break;
        }
      }
    }

    /// <summary>
    /// The local handle is dropped before the request and stays dropped even when the request
    /// fails. BinStates changes only through ProcessBinEvent, so here it keeps the bin until a
    /// removal event is processed.
    /// </summary>
    public bool RemoveBin(string aName)
    {
      UnGetBin(aName);

      int lErrorLevel;
      fEventEntry.Request(IMB5ProtocolWorld.Remove(aName), out lErrorLevel);
      if (lErrorLevel == 64)
      {
        Log.WriteLn("trying to remove bin " + aName + " on the imb reader thread", LogLevel.llError);
      }
      // Error level 64 is logged. Other non-zero levels just return false.
      return lErrorLevel == 0;
    }

    /// <summary>
    /// Answers from BinStates, the last reported server state, not from local handles. A bin counts
    /// here without ever having been opened with GetBin, and both loaded and unloaded bins count.
    /// </summary>
    public bool BinExists(string aName)
    {
      lock (BinStates)
      {
        return BinStates.ContainsKey(aName.ToLower());
      }
    }

    /// <summary>
    /// Repeats the constructor's inquiry to refresh BinStates. Entries are added or updated, and
    /// bins stay in BinStates unless the answers report their removal. Returns false on any
    /// non-zero error level, without logging.
    /// </summary>
    public bool InquireBinStates()
    {
      // request inquire of states
      int lErrorLevel;
      TByteBuffers lAnswers = fEventEntry.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out lErrorLevel);
      if (lErrorLevel == 0)
      {
        foreach (byte[] lAnswer in lAnswers.Buffers)
        {
          TByteBuffer lBuffer = new TByteBuffer(lAnswer);
          ProcessBinEvent(fEventEntry, lBuffer);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// The statistics follow the entities in the following structure
    /// - host {"size" : <size> }
    ///   - bins (optionally filtered) { "bins" : {"size" : <size>} }
    ///    - collections, keyvaluesets, matrices {"loaded" : <bool>}
    ///      - entities { "collections" : {<name><statistics data>} }
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject RequestStatistics(TEventEntry aEventEntry, string aFilter = "")
    {
      // The request sends the filter string under tag 242. A non-zero error level returns null
      // rather than an empty object, so callers must handle null.
      TByteBuffers lAnswers = aEventEntry.Request(TByteBuffer.BB_key_string(242u, aFilter), out int lErrorLevel);
      if (lErrorLevel == 0)
      {
        Newtonsoft.Json.Linq.JObject lReturnValue = new Newtonsoft.Json.Linq.JObject();
        Newtonsoft.Json.Linq.JObject lSource = null;
        TStreamCache lStreamCache = new TStreamCache();
        // lSource stays null, and a new stream cache is used for each request, so streamed parts
        // of different requests do not share state.
        DecodeStatistics(lAnswers, lReturnValue, lSource, lStreamCache);
        return lReturnValue;
      }
      return null;
    }

    /// <summary>
    /// makes a human readable value of the statistics from RequestStatistics
    /// </summary>
    public static string StatisticsToHumanReadable(Newtonsoft.Json.Linq.JObject aStatistics, string aBinFilter = "", int aSizeUnit = -1, bool aShowTotalsOnly = false)
    {
      // Prints one line per host, then per bin, then per element group, each level sorted by name.
      // aBinFilter is a single name compared whole and case-insensitively, not a ';' list as in
      // IsBin. aSizeUnit is passed straight to HumanInterface.ReadableBytesSize. aShowTotalsOnly
      // keeps only host and bin lines.
      List<string> lReturnValue = new List<string>();
      foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV in aStatistics)
      {
        // The casts expect every property that DecodeStatistics writes to be present, so a tree
        // built elsewhere needs the same shape.
        lReturnValue.Add($"{lKV.Key,STHR_NAME - 4} {HumanInterface.ReadableBytesSize((ulong)lKV.Value["size"], aSizeUnit),STHR_SIZE}");
        List<string> lBinNames = new List<string>();
        // Hosts without a bins object still get their size line.
        if (lKV.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins)
        {
          foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins)
          {
            if ((aBinFilter.Length == 0) || lKV2.Key.Equals(aBinFilter, StringComparison.OrdinalIgnoreCase))
            {
              lBinNames.Add(lKV2.Key);
            }
          }
          lBinNames.Sort();
          foreach (string lBinName in lBinNames)
          {
            if (lBins[lBinName] is Newtonsoft.Json.Linq.JObject lBin)
            {
              lReturnValue.Add($"   {lBinName,STHR_NAME + 3} {((bool)lBin["loaded"] ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)lBin["size"], aSizeUnit),STHR_SIZE}");
              if (!aShowTotalsOnly)
              {
                // collections
                List<string> lKeys = new List<string>();
                // DecodeStatistics creates the collections, key/value sets and matrices objects
                // for every bin it records, so these lookups find an object in its trees.
                Newtonsoft.Json.Linq.JObject lCollections = lBins[lBinName][etCollections] as Newtonsoft.Json.Linq.JObject;
                foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lCollections)
                {
                  lKeys.Add(lKV3.Key);
                }
                if (lKeys.Count > 0)
                {
                  lKeys.Sort();
                  lReturnValue.Add("      collections");
                  foreach (string lKey in lKeys)
                  {
                    if (lCollections[lKey] is Newtonsoft.Json.Linq.JObject lCollection)
                    {
                      // Example: loaded, sizeObjects 2048, objectsLoaded false, sizeDeltas 0 and
                      // sizeTimestamped 0 print the name, " mem" and the size with no suffix. The
                      // deltas and timestamped parts appear only when above zero, the latter with
                      // its count of timestamps.
                      string lColLoaded = ((bool)lCollection["loaded"]) ? " mem " : "     ";
                      string lColSize = HumanInterface.ReadableBytesSize((ulong)lCollection["sizeObjects"], aSizeUnit);
                      string lColSizeObjectsLoaded = (bool)lCollection["objectsLoaded"] ? " mem" : "";
                      ulong lColSizeDeltas = (ulong)lCollection["sizeDeltas"];
                      string lColSizeDeltasInfo = (lColSizeDeltas > 0) ? " deltas "+HumanInterface.ReadableBytesSize(lColSizeDeltas, aSizeUnit) : "";
                      ulong lColSizeTimestamped = (ulong)lCollection["sizeTimestamped"];
                      int lColTimestampCount = (lCollection["timestamps"] is Newtonsoft.Json.Linq.JArray lColTimestamps) ? lColTimestamps.Count : 0;
                      string lColSizeTimestampedInfo = (lColSizeTimestamped > 0) ? $" timestamped {HumanInterface.ReadableBytesSize(lColSizeTimestamped, aSizeUnit)} ({lColTimestampCount} timestamps)" : "";
                      lReturnValue.Add($"         {lKey,STHR_NAME + 9}{lColLoaded}{lColSize,STHR_SIZE}{lColSizeObjectsLoaded}{lColSizeDeltasInfo}{lColSizeTimestampedInfo}");
                    }
                  }
                }
                { // key value sets
                  lKeys = new List<string>();
                  Newtonsoft.Json.Linq.JObject lKeyValueSets = lBins[lBinName][etKeyValueSets] as Newtonsoft.Json.Linq.JObject;
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lKeyValueSets)
                  {
                    lKeys.Add(lKV3.Key);
                  }
                  if (lKeys.Count > 0)
                  {
                    lKeys.Sort();
                    lReturnValue.Add("      key/value sets");
                    foreach (string lKey in lKeys)
                    {
                      if (lKeyValueSets[lKey] is Newtonsoft.Json.Linq.JObject lKeyValueSet)
                      {
                        // Key/value sets carry no objectsLoaded flag, so their line has only the
                        // loaded marker and the size.
                        string lColLoaded = ((bool)lKeyValueSet["loaded"]) ? "mem" : "   ";
                        string lColSize = HumanInterface.ReadableBytesSize((ulong)lKeyValueSet["sizeObjects"], aSizeUnit);
                        lReturnValue.Add($"         {lKey,STHR_NAME + 9} {lColLoaded} {lColSize,STHR_SIZE}");
                      }
                    }
                  }
                  // matrices
                  lKeys = new List<string>();
                  Newtonsoft.Json.Linq.JObject lMatrices = lBins[lBinName][etMatrices] as Newtonsoft.Json.Linq.JObject;
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lMatrices)
                  {
                    lKeys.Add(lKV3.Key);
                  }
                  if (lKeys.Count > 0)
                  {
                    lKeys.Sort();
                    lReturnValue.Add("      matrices");
                    foreach (string lKey in lKeys)
                    {
                      if (lMatrices[lKey] is Newtonsoft.Json.Linq.JObject lMatrix)
                      {
                        string lColLoaded = ((bool)lMatrix["loaded"]) ? " mem " : "     ";
                        string lColSizeObjects = HumanInterface.ReadableBytesSize((ulong)lMatrix["sizeObjects"], aSizeUnit);
                        string lColSizeObjectsLoaded = (bool)lMatrix["objectsLoaded"] ? " mem" : "";
                        lReturnValue.Add($"         {lKey,STHR_NAME + 9}{lColLoaded}{lColSizeObjects,STHR_SIZE}{lColSizeObjectsLoaded}");
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }

      // Lines are joined with a bare line feed and no trailing newline. An empty statistics object
      // gives an empty string.
      return String.Join('\n', lReturnValue);
    }

    /// <summary>
    /// Produces a tab-separated listing limited to loaded bins and loaded elements. Each element
    /// line repeats its bin name and adds the last inquired, updated and saved times through
    /// ConvertIMB5UTCTimeStamp, which are empty when zero. Unlike the other renderers, sizes are
    /// printed as raw numbers.
    /// </summary>
    public static string StatisticsToDev(Newtonsoft.Json.Linq.JObject aStatistics)
    {
      List<string> lReturnValue = new List<string>();
      foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV in aStatistics)
      {
        lReturnValue.Add($"{lKV.Key}\t\t{lKV.Value["size"]}");
        List<string> lBinNames = new List<string>();
        if (lKV.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins)
        {
          foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins)
          {
            lBinNames.Add(lKV2.Key);
          }
          lBinNames.Sort();
          foreach (string lBinName in lBinNames)
          {
            if (lBins[lBinName] is Newtonsoft.Json.Linq.JObject lBin)
            {
              // An unloaded bin is left out entirely, including its elements, while its host line
              // is still printed.
              if ((bool)lBin["loaded"])
              {
                // lastActive is stored on the bin by DecodeStatistics from the value received
                // before the bin name.
                lReturnValue.Add($"{lBinName}\t\t\t{lBin["size"]}\t\t{ConvertIMB5UTCTimeStamp((double)lBin["lastActive"])}");
                // collections
                List<string> lKeys = new List<string>();
                Newtonsoft.Json.Linq.JObject lCollections = lBins[lBinName][etCollections] as Newtonsoft.Json.Linq.JObject;
                foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lCollections)
                {
                  lKeys.Add(lKV3.Key);
                }
                if (lKeys.Count > 0)
                {
                  lKeys.Sort();
                  foreach (string lKey in lKeys)
                  {
                    if (lCollections[lKey] is Newtonsoft.Json.Linq.JObject lCollection)
                    {
                      if ((bool)lCollection["loaded"])
                      {
                        // A collection's size here is sizeObjects plus sizeDeltas, without the
                        // timestamped size that DecodeStatistics adds into the bin total. Example:
                        // 1000 and 200 print 1200.
                        lReturnValue.Add($"{lBinName}\t{lKey}\t\t\t{(ulong)lCollection["sizeObjects"] + (ulong)lCollection["sizeDeltas"]}\t{ConvertIMB5UTCTimeStamp((double)lCollection["lastInquired"])}\t{ConvertIMB5UTCTimeStamp((double)lCollection["lastUpdated"])}\t{ConvertIMB5UTCTimeStamp((double)lCollection["lastSaved"])}");
                      }
                    }
                  }
                }
                { // key value sets
                  lKeys = new List<string>();
                  Newtonsoft.Json.Linq.JObject lKeyValueSets = lBins[lBinName][etKeyValueSets] as Newtonsoft.Json.Linq.JObject;
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lKeyValueSets)
                  {
                    lKeys.Add(lKV3.Key);
                  }
                  if (lKeys.Count > 0)
                  {
                    lKeys.Sort();
                    foreach (string lKey in lKeys)
                    {
                      if (lKeyValueSets[lKey] is Newtonsoft.Json.Linq.JObject lKeyValueSet)
                      {
                        if ((bool)lKeyValueSet["loaded"])
                        {
                          lReturnValue.Add($"{lBinName}\t{lKey}\t\t\t{(ulong)lKeyValueSet["sizeObjects"]}\t{ConvertIMB5UTCTimeStamp((double)lKeyValueSet["lastInquired"])}\t{ConvertIMB5UTCTimeStamp((double)lKeyValueSet["lastUpdated"])}\t{ConvertIMB5UTCTimeStamp((double)lKeyValueSet["lastSaved"])}");
                        }
                      }
                    }
                  }
                  // matrices
                  lKeys = new List<string>();
                  Newtonsoft.Json.Linq.JObject lMatrices = lBins[lBinName][etMatrices] as Newtonsoft.Json.Linq.JObject;
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lMatrices)
                  {
                    lKeys.Add(lKV3.Key);
                  }
                  if (lKeys.Count > 0)
                  {
                    lKeys.Sort();
                    foreach (string lKey in lKeys)
                    {
                      if (lMatrices[lKey] is Newtonsoft.Json.Linq.JObject lMatrix)
                      {
                        if ((bool)lMatrix["loaded"])
                        {
                          lReturnValue.Add($"{lBinName}\t{lKey}\t\t\t{(ulong)lMatrix["sizeObjects"]}\t{ConvertIMB5UTCTimeStamp((double)lMatrix["lastInquired"])}\t{ConvertIMB5UTCTimeStamp((double)lMatrix["lastUpdated"])}\t{ConvertIMB5UTCTimeStamp((double)lMatrix["lastSaved"])}");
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

      return String.Join('\n', lReturnValue);
    }

    /// <summary>
    /// Summarises what is held in memory. Only loaded bins are listed, and within them collections
    /// and matrices that are loaded with objects loaded, plus key/value sets that are loaded. Sizes
    /// always use unit -1, and the last line gives the sum over every host.
    /// </summary>
    public static string StatisticsToOnlyLoaded(Newtonsoft.Json.Linq.JObject aStatistics)
    {
      List<string> lReturnValue = new List<string>();
      // Accumulates only sizeObjects of listed elements. Deltas and timestamped sizes appear on
      // collection lines but are not added. Example: a collection with 1000 objects and 200 deltas
      // plus a key/value set of 300 gives 1300.
      ulong lTotalSize = 0;
      foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV in aStatistics)
      {
        lReturnValue.Add($"{lKV.Key,STHR_NAME - 4} {HumanInterface.ReadableBytesSize((ulong)lKV.Value["size"], -1),STHR_SIZE}");
        List<string> lBinNames = new List<string>();
        if (lKV.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins)
        {
          foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins)
          {
            lBinNames.Add(lKV2.Key);
          }
          lBinNames.Sort();
          foreach (string lBinName in lBinNames)
          {
            if (lBins[lBinName] is Newtonsoft.Json.Linq.JObject lBin)
            {
              // Bin and host sizes are printed but not added to the total, which counts elements
              // only.
              if ((bool)lBin["loaded"])
              {
                lReturnValue.Add($"   {lBinName,STHR_NAME + 3} {((bool)lBin["loaded"] ? "mem" : "   ")} {HumanInterface.ReadableBytesSize((ulong)lBin["size"], -1),STHR_SIZE}");
                // collections
                List<string> lKeys = new List<string>();
                Newtonsoft.Json.Linq.JObject lCollections = lBins[lBinName][etCollections] as Newtonsoft.Json.Linq.JObject;
                foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lCollections)
                {
                  lKeys.Add(lKV3.Key);
                }
                if (lKeys.Count > 0)
                {
                  lKeys.Sort();
                  foreach (string lKey in lKeys)
                  {
                    if (lCollections[lKey] is Newtonsoft.Json.Linq.JObject lCollection)
                    {
                      bool lColLoaded = (bool)lCollection["loaded"];
                      string lColLoadedInfo = lColLoaded ? " mem " : "     ";
                      // A loaded collection whose objects are not loaded is skipped entirely, so
                      // the objects marker is always " mem" when a line is printed.
                      if (lColLoaded)
                      {
                        bool lColObjectsLoaded = (bool)lCollection["objectsLoaded"];
                        string lColObjectsLoadedInfo = lColObjectsLoaded ? " mem" : "";
                        if (lColObjectsLoaded)
                        {
                          ulong lColSizeObjects = (ulong)lCollection["sizeObjects"];
                          string lColSizeObjectsInfo = HumanInterface.ReadableBytesSize(lColSizeObjects, -1);
                          ulong lColSizeDeltas = (ulong)lCollection["sizeDeltas"];
                          string lColSizeDeltasInfo = (lColSizeDeltas > 0) ? " deltas " + HumanInterface.ReadableBytesSize(lColSizeDeltas, -1) : "";
                          ulong lColSizeTimestamped = (ulong)lCollection["sizeTimestamped"];
                          string lColSizeTimestampedInfo = (lColSizeTimestamped > 0) ? " timestamped " + HumanInterface.ReadableBytesSize(lColSizeTimestamped, -1) : "";
                          lReturnValue.Add($"       C {lKey,STHR_NAME + 9}{lColLoadedInfo}{lColSizeObjectsInfo,STHR_SIZE}{lColObjectsLoadedInfo}{lColSizeDeltasInfo}{lColSizeTimestampedInfo}");
                          lTotalSize += lColSizeObjects;
                        }
                      }
                    }
                  }
                }
                { // key value sets
                  lKeys = new List<string>();
                  Newtonsoft.Json.Linq.JObject lKeyValueSets = lBins[lBinName][etKeyValueSets] as Newtonsoft.Json.Linq.JObject;
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lKeyValueSets)
                  {
                    lKeys.Add(lKV3.Key);
                  }
                  if (lKeys.Count > 0)
                  {
                    lKeys.Sort();
                    foreach (string lKey in lKeys)
                    {
                      if (lKeyValueSets[lKey] is Newtonsoft.Json.Linq.JObject lKeyValueSet)
                      {
                        // Inside this branch the loaded flag is true, so the marker is always
                        // "mem".
                        if ((bool)lKeyValueSet["loaded"])
                        {
                          ulong lKeyValueSetSize = (ulong)lKeyValueSet["sizeObjects"];
                          string lColLoaded = ((bool)lKeyValueSet["loaded"]) ? "mem" : "   ";
                          string lColSize = HumanInterface.ReadableBytesSize(lKeyValueSetSize, -1);
                          lReturnValue.Add($"       K {lKey,STHR_NAME + 9} {lColLoaded} {lColSize,STHR_SIZE}");
                          lTotalSize += lKeyValueSetSize;
                        }
                      }
                    }
                  }
                  // matrices
                  lKeys = new List<string>();
                  Newtonsoft.Json.Linq.JObject lMatrices = lBins[lBinName][etMatrices] as Newtonsoft.Json.Linq.JObject;
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lMatrices)
                  {
                    lKeys.Add(lKV3.Key);
                  }
                  if (lKeys.Count > 0)
                  {
                    lKeys.Sort();
                    foreach (string lKey in lKeys)
                    {
                      if (lMatrices[lKey] is Newtonsoft.Json.Linq.JObject lMatrix)
                      {
                        bool lMatrixLoaded = (bool)lMatrix["loaded"];
                        string lColLoaded = ((bool)lMatrix["loaded"]) ? " mem " : "     ";
                        if (lMatrixLoaded)
                        {
                          bool lColObjectsLoaded = (bool)lMatrix["objectsLoaded"];
                          if (lColObjectsLoaded)
                          {
                            ulong lMatrixSizeObjects = (ulong)lMatrix["sizeObjects"];
                            string lColSizeObjects = HumanInterface.ReadableBytesSize(lMatrixSizeObjects, -1);
                            string lColSizeObjectsLoaded = (bool)lMatrix["objectsLoaded"] ? " mem" : "";
                            lReturnValue.Add($"       C {lKey,STHR_NAME + 9}{lColLoaded}{lColSizeObjects,STHR_SIZE}{lColSizeObjectsLoaded}");
                            lTotalSize += lMatrixSizeObjects;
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

      // The total is appended after all hosts, so it spans every host in the tree.
      lReturnValue.Add("total loaded mem " + HumanInterface.ReadableBytesSize(lTotalSize, -1));
      return String.Join('\n', lReturnValue);
    }

    /// <summary>
    /// Reads aValue as an OLE Automation date, converts it to local time, and returns it again as
    /// an OLE Automation number formatted in the current culture. DateTime.FromOADate yields an
    /// unspecified kind, which ToLocalTime treats as UTC. Example: in a zone one hour ahead of UTC,
    /// 45000.5 becomes 45000.541666…
    /// </summary>
    public static string ConvertIMB5UTCTimeStamp(double aValue)
    {
      // Zero marks an unset time and gives an empty string.
      if (aValue == 0)
      {
        return "";
      }
      DateTime lDT = DateTime.FromOADate(aValue);
      lDT = lDT.ToLocalTime();
      return lDT.ToOADate().ToString();
    }

    /// <summary>
    /// Builds the statistics tree from tag/value messages. Attribute tags (112, 10488, 10496,
    /// 10504, 10552, 10562 and the four time tags) set values that the next name tag consumes. Tag
    /// 10410 starts a bin, tags 10426, 10418 and 10434 record a collection, key/value set or matrix
    /// under it, and tag 10 switches host. Sizes accumulate upward: each element adds to its bin's
    /// size, and each bin to its host's.
    /// </summary>
    public static void DecodeStatistics(TByteBuffers aRequestResponses, Newtonsoft.Json.Linq.JObject aResult, Newtonsoft.Json.Linq.JObject aSource, TStreamCache aStreamCache)
    {
      // The host and its running size live outside the message loop, so a message without a host
      // tag keeps adding to the host of the previous message. The bin and group nodes are reset
      // for each message.
      Newtonsoft.Json.Linq.JObject lHost = null;
      ulong lHostSize = 0;
      foreach (byte[] lMessage in aRequestResponses.Buffers)
      {
        TByteBuffer lBuffer = new TByteBuffer(lMessage);
        Guid lStreamKeys = Guid.Empty;

        // Attribute values start at zero, false or null for each message. Only the three
        // last-inquired/updated/saved times are reset after an element, and lLastActive after a
        // bin. Sizes, loaded flags and the timestamps array are kept, so a later element reuses
        // them unless the message sends them again.
        string lBinName = "";
        bool lLoaded = false;
        ulong lSizeDeltas = 0;
        ulong lSizeObjects = 0;
        ulong lSizeTimestamped = 0;
        ulong lSizeTimestampsTotal = 0;
        bool? lObjectsLoaded = null;
        double lLastActive = 0;
        double lLastInquired = 0;
        double lLastUpdated = 0;
        double lLastSaved = 0;
        TByteBuffer lTimestamps = null;
        Newtonsoft.Json.Linq.JArray lTimestampsCollection = new Newtonsoft.Json.Linq.JArray();

        Guid lStreamKey = Guid.Empty;

        Newtonsoft.Json.Linq.JObject lBin = null;
        Newtonsoft.Json.Linq.JObject lBins = null;
        Newtonsoft.Json.Linq.JObject lCollections= null;
        Newtonsoft.Json.Linq.JObject lKeyValueSets = null;
        Newtonsoft.Json.Linq.JObject lMatrices = null;


        while (lBuffer.Remaining > 0)
        {
          uint lKey = lBuffer.BB_read_uint32();
          switch (lKey)
          {
            case 112:
              lLoaded = lBuffer.BB_read_bool();
              break;

            case 10496:
              lSizeDeltas = lBuffer.BB_read_uint64();
              break;

            case 10488:
              lSizeObjects = lBuffer.BB_read_uint64();
              break;

            case 10504:
              lObjectsLoaded =  lBuffer.BB_read_bool();
              break;

            case 10521:
              lLastActive = lBuffer.BB_read_double();
              break;

            case 10529:
              lLastInquired = lBuffer.BB_read_double();
              break;

            case 10537:
              lLastUpdated = lBuffer.BB_read_double();
              break;

            case 10545:
              lLastSaved = lBuffer.BB_read_double();
              break;

            case 10552:
              lSizeTimestamped = lBuffer.BB_read_uint64();
              break;

            // The value is a byte block of packed doubles, read until it is empty. A new array
            // replaces the previous one, so earlier collections keep their own list.
            case 10562:
              lTimestamps = new TByteBuffer(lBuffer.BB_read_bytes());
              lTimestampsCollection = new Newtonsoft.Json.Linq.JArray();
              while (lTimestamps.Remaining > 0)
              {
                double lTimestampValue = lTimestamps.BB_read_double();
                lTimestampsCollection.Add(lTimestampValue);
              }
              break;

            // A stream key starts a new host. The previous host's running size is written out
            // before switching, and the running size continues from the new host's stored size.
            // The bins node is reset so the next bin name creates or reuses
            // "bins" under the new host.
            case 10:
              {
                lStreamKey = lBuffer.BB_read_guid();
                if (lBin != null)
                {
                  lBin["size"] = lSizeTimestampsTotal;
                  lHostSize += lSizeTimestampsTotal;
                  lBin = null;
                  lSizeTimestampsTotal = 0;
                }
                if (lHost != null)
                {
                  lHost["size"] = lHostSize;
                }
                lHost = GetOrAddObject(aResult, lStreamKey.ToString("N"));
                lHostSize = (ulong?)lHost["size"] ?? 0;
                lBins = null;
              }
              break;

            // Before moving to the next bin, the finished bin's element total becomes its size and
            // is added to the host. A host tag must come earlier in this or a previous message of
            // the same call, since lHost is null until then.
            case 10410:
              {
                if (lBin != null)
                {
                  lBin["size"] = lSizeTimestampsTotal;
                  lHostSize += lSizeTimestampsTotal;
                }
                lBinName = lBuffer.BB_read_string();
                if (lBins == null)
                {
                  lBins = GetOrAddObject(lHost, "bins");
                }
                // Existing bin nodes are reused, so a bin reported again keeps its earlier
                // elements but takes the current loaded flag and lastActive.
                lBin = GetOrAddObject(lBins, lBinName);
                lBin["loaded"] = lLoaded;
                lBin["lastActive"] = lLastActive;
                lCollections = GetOrAddObject(lBin, etCollections);
                lKeyValueSets = GetOrAddObject(lBin, etKeyValueSets);
                lMatrices = GetOrAddObject(lBin, etMatrices);
                // Resetting the total here keeps the previous bin's element sizes from counting
                // toward the new bin.
                lSizeTimestampsTotal = 0;
                lLastActive = 0;
              }
              break;

            // Element tags need a preceding bin tag in the same message, since the group objects
            // are set only there.
            case 10426:
              {
                string lCollectionName = lBuffer.BB_read_string();
                lCollections[lCollectionName] = new Newtonsoft.Json.Linq.JObject() { ["loaded"] = lLoaded, ["sizeDeltas"] = lSizeDeltas, ["sizeObjects"] = lSizeObjects, ["objectsLoaded"] = lObjectsLoaded, ["lastInquired"] = lLastInquired, ["lastUpdated"] = lLastUpdated, ["lastSaved"] = lLastSaved, ["sizeTimestamped"] = lSizeTimestamped, ["timestamps"] = lTimestampsCollection };
                // A collection contributes its deltas, objects and timestamped sizes. Example: 100
                // + 20 + 5 adds 125. With a matrix of 50 the bin size becomes 175, and the host
                // grows by 175 when the bin closes.
                lSizeTimestampsTotal += lSizeDeltas + lSizeObjects + lSizeTimestamped;
                lLastInquired = 0;
                lLastUpdated = 0;
                lLastSaved = 0;
              }
              break;

            // Key/value sets and matrices add only sizeObjects to the bin total.
            case 10418:
              {
                string lKeyValueSetName = lBuffer.BB_read_string();
                lKeyValueSets[lKeyValueSetName] = new Newtonsoft.Json.Linq.JObject() { ["loaded"] = lLoaded, ["sizeObjects"] = lSizeObjects, ["lastInquired"]=lLastInquired, ["lastUpdated"] = lLastUpdated, ["lastSaved"] = lLastSaved };
                lSizeTimestampsTotal += lSizeObjects;
                lLastInquired = 0;
                lLastUpdated = 0;
                lLastSaved = 0;
              }
              break;

            case 10434:
              {
                string lMatrixName = lBuffer.BB_read_string();
                lMatrices[lMatrixName] = new Newtonsoft.Json.Linq.JObject() { ["loaded"] = lLoaded, ["sizeObjects"] = lSizeObjects, ["objectsLoaded"] = lObjectsLoaded, ["lastInquired"]=lLastInquired, ["lastUpdated"] = lLastUpdated, ["lastSaved"] = lLastSaved };
                lSizeTimestampsTotal += lSizeObjects;
                lLastInquired = 0;
                lLastUpdated = 0;
                lLastSaved = 0;
              }
              break;

            default:
              // Unknown tags go to the stream cache, which collects stream parts or skips the
              // value. A completed stream is decoded recursively into the same result with fresh
              // per-call state, so it needs its own host tag. For a known host, the size resumes
              // from the stored value.
              aStreamCache.HandleStreamKeysOrSkip(lBuffer, lKey, ref lStreamKeys, (Stream aStream) =>
              {
                DecodeStatistics(new TByteBuffers(aStream), aResult, aSource, aStreamCache);
              });
              break;
          }
        }
        // At message end the open bin is closed the same way as on a new bin or host tag, and the
        // host's running size is written back.
        if (lBin != null)
        {
          lBin["size"] = lSizeTimestampsTotal;
          lHostSize += lSizeTimestampsTotal;
        }

        if (lHost != null)
        {
          lHost["size"] = lHostSize;
        }
      }
    }

    /// <summary>
    /// Returns the existing child under aKey, or creates and attaches an empty object. The key is
    /// compared exactly, and an existing value that is not an object makes the cast throw.
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject GetOrAddObject(Newtonsoft.Json.Linq.JObject aObject, string aKey)
    {
      if (aObject.ContainsKey(aKey))
      {
        return (Newtonsoft.Json.Linq.JObject)aObject[aKey];
      }
      Newtonsoft.Json.Linq.JObject lReturnValue = new Newtonsoft.Json.Linq.JObject();
      aObject[aKey] = lReturnValue;
      return lReturnValue;
    }

    /// <summary>
    /// Searches every host in enumeration order and returns the first collection whose bin and
    /// collection names match, ignoring case. Returns null when the tree is null, nothing matches,
    /// or the match is not an object. A bin name present on two hosts reaches the second host only
    /// when the first has no matching collection.
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject GetCollectionStatistics(Newtonsoft.Json.Linq.JObject aStatistics, string aBinName, string aCollectionName)
    {
      if (aStatistics != null)
      {
        foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV1 in aStatistics) // hosts
        {
          if ((lKV1.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins))
          {
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins) // bins
            {
              if (lKV2.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
              {
                if (lKV2.Value[TWDData.etCollections] is Newtonsoft.Json.Linq.JObject lCollections)
                {
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lCollections) // collections
                  {
                    if (lKV3.Key.Equals(aCollectionName, StringComparison.OrdinalIgnoreCase))
                    {
                      return lKV3.Value as Newtonsoft.Json.Linq.JObject;
                    }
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
    /// Same search as GetCollectionStatistics, over the key/value sets group.
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject GetKeyValueSetStatistics(Newtonsoft.Json.Linq.JObject aStatistics, string aBinName, string aKeyValueSetName)
    {
      if (aStatistics != null)
      {
        foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV1 in aStatistics) // hosts
        {
          if ((lKV1.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins))
          {
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins) // bins
            {
              if (lKV2.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
              {
                if (lKV2.Value[TWDData.etKeyValueSets] is Newtonsoft.Json.Linq.JObject lKeyValueSets)
                {
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lKeyValueSets) // key value sets
                  {
                    if (lKV3.Key.Equals(aKeyValueSetName, StringComparison.OrdinalIgnoreCase))
                    {
                      return lKV3.Value as Newtonsoft.Json.Linq.JObject;
                    }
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
    /// Same search as GetCollectionStatistics, over the matrices group.
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject GetMatrixStatistics(Newtonsoft.Json.Linq.JObject aStatistics, string aBinName, string aMatrixName)
    {
      if (aStatistics != null)
      {
        foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV1 in aStatistics) // hosts
        {
          if ((lKV1.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins))
          {
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins) // bins
            {
              if (lKV2.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
              {
                if (lKV2.Value[TWDData.etMatrices] is Newtonsoft.Json.Linq.JObject lMatrices)
                {
                  foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV3 in lMatrices) // matrices
                  {
                    if (lKV3.Key.Equals(aMatrixName, StringComparison.OrdinalIgnoreCase))
                    {
                      return lKV3.Value as Newtonsoft.Json.Linq.JObject;
                    }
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
    /// Returns the first bin node whose name matches ignoring case across hosts, with its size,
    /// loaded flag and all three element groups as decoded.
    /// </summary>
    public static Newtonsoft.Json.Linq.JObject GetBinStatistics(Newtonsoft.Json.Linq.JObject aStatistics, string aBinName)
    {
      if (aStatistics != null)
      {
        foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV1 in aStatistics) // hosts
        {
          if ((lKV1.Value["bins"] is Newtonsoft.Json.Linq.JObject lBins))
          {
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> lKV2 in lBins) // bins
            {
              if (lKV2.Key.Equals(aBinName, StringComparison.OrdinalIgnoreCase))
              {
                return lKV2.Value as Newtonsoft.Json.Linq.JObject;
              }
            }
          }
        }
      }
      return null;
    }
  }
}
