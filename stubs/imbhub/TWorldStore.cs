// Part of the stand-in hub (stubs/imbhub): stands in for the world store behind the hub, the
// "data" and "schema" services and domains "mc" and "notstoreddata" (see IMB5ProtocolWorld),
// the latter the bins whose content is never saved (here all is in memory): bins with their
// collections, key/value sets and matrices, and the schemas, kept in memory. THub hands it the
// requests and events on the names it serves.
using System;
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// The world store. Event names are full: "&lt;prefix&gt;.&lt;domain&gt;", then
   /// ".bins.&lt;bin&gt;", then ".collections|keyvaluesets|matrices.&lt;name&gt;", for the
   /// domains data, mc and notstoreddata; "&lt;prefix&gt;.schema" and "&lt;prefix&gt;.schema.collections.&lt;SCHEMA&gt;".
   /// Its answers go back through THub; what it signals goes to the subscribers of the event. All
   /// work is done at once, under one lock.
   /// </summary>
   public class TWorldStore
   {
      public const uint FIRST_FREE_TAG = 32;
      // tags that collection payloads use: never given to a schema field
      public static readonly HashSet<uint> ReservedTags = new HashSet<uint> { 4, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 19, 27 };

      // per item kind: the key of a removed item, the keys of the requests that close it (0: none)
      // and the key of its name in a report
      private static readonly Dictionary<uint, (uint Removed, uint Close, uint CompactAndClose, uint StatisticsName)> fKindKeys = new Dictionary<uint, (uint, uint, uint, uint)>
      {
         [IMB5ProtocolWorld.keyCollection] = (IMB5ProtocolWorld.keyCollectionRemoved, (uint)IMB5ProtocolWorld.EventKeys.CloseCollection, (uint)IMB5ProtocolWorld.EventKeys.CompactAndClose, TStoreItem.keyStatCollectionName),
         [IMB5ProtocolWorld.keyKeyValueSet] = (IMB5ProtocolWorld.keyKeyValueSetRemoved, 0, 0, TStoreItem.keyStatKeyValueSetName),
         [IMB5ProtocolWorld.keyMatrix] = (IMB5ProtocolWorld.keyMatrixRemoved, (uint)IMB5ProtocolWorld.EventKeys.CloseMatrix, 0, TStoreItem.keyStatMatrixName)
      };
      private static readonly Dictionary<string, uint> fKindNames = new Dictionary<string, uint>
      {
         [".collections."] = IMB5ProtocolWorld.keyCollection,
         [".keyvaluesets."] = IMB5ProtocolWorld.keyKeyValueSet,
         [".matrices."] = IMB5ProtocolWorld.keyMatrix
      };

      private readonly THub fHub;
      private readonly Guid fStoreID = Guid.NewGuid();
      private readonly Dictionary<string, Dictionary<string, TStoreBin>> fDomains = new Dictionary<string, Dictionary<string, TStoreBin>>(StringComparer.OrdinalIgnoreCase)
      {
         ["data"] = new Dictionary<string, TStoreBin>(StringComparer.OrdinalIgnoreCase),
         ["mc"] = new Dictionary<string, TStoreBin>(StringComparer.OrdinalIgnoreCase),
         ["notstoreddata"] = new Dictionary<string, TStoreBin>(StringComparer.OrdinalIgnoreCase)
      };
      private readonly Dictionary<string, List<TWDSchemaEntry>> fSchemas = new Dictionary<string, List<TWDSchemaEntry>>();

      public TWorldStore(THub aHub)
      {
         fHub = aHub;
      }

      /// <summary>
      /// Finds the first field aKey in aPayload; aValue is then positioned at its value.
      /// </summary>
      public static bool FindKey(byte[] aPayload, uint aKey, out TByteBuffer aValue)
      {
         aValue = new TByteBuffer(aPayload);
         while (aValue.Remaining > 0)
         {
            uint lKey = aValue.BB_read_uint32();
            if (lKey == aKey)
               return true;
            aValue.BB_read_skip(lKey);
         }
         return false;
      }

      /// <summary>
      /// The store's answers to a request on aEventName; null when the store does not serve it.
      /// </summary>
      public List<byte[]>? HandleRequest(string aEventName, byte[] aRequest)
      {
         if (!SplitName(aEventName, out string lPrefix, out string lDomain, out string lBin, out uint lKind, out string lItem))
            return null;
         lock (this)
         {
            try
            {
               if (lDomain.Equals(IMB5ProtocolWorld.SchemaDomain, StringComparison.OrdinalIgnoreCase))
                  return SchemaRequest(lPrefix, lItem, aRequest);
               if (lBin.Length == 0)
                  return DomainRequest(lPrefix, lDomain, aRequest);
               if (lKind == 0)
                  return BinRequest(lPrefix, lDomain, lBin, aRequest);
               return ItemRequest(lPrefix, lDomain, lBin, lKind, lItem, aRequest);
            }
            catch (Exception e)
            {
               Console.Error.WriteLine($"world store: request on {aEventName}: {e.Message}");
               return new List<byte[]>();
            }
         }
      }

      /// <summary>
      /// Stores what a client signalled on an item; the store takes no other events.
      /// </summary>
      public void HandleEvent(string aEventName, byte[] aPayload)
      {
         if (!SplitName(aEventName, out _, out string lDomain, out string lBinName, out uint lKind, out string lItem) || lKind == 0)
            return;
         lock (this)
         {
            try
            {
               if (fDomains[lDomain].TryGetValue(lBinName, out TStoreBin? lBin) && lBin.Items[lKind].TryGetValue(lItem, out TStoreItem? lStoreItem))
                  lStoreItem.HandleEvent(aPayload);
            }
            catch (Exception e)
            {
               Console.Error.WriteLine($"world store: event on {aEventName}: {e.Message}");
            }
         }
      }

      /// <summary>
      /// Splits a full event name; false when the store does not serve it. aKind is 0 on a domain
      /// or bin event, aItem the schema name on a schema event.
      /// </summary>
      private bool SplitName(string aEventName, out string aPrefix, out string aDomain, out string aBin, out uint aKind, out string aItem)
      {
         string[] lParts = aEventName.Split('.', 3);
         aPrefix = lParts[0];
         aDomain = lParts.Length > 1 ? lParts[1] : "";
         string lRest = lParts.Length > 2 ? lParts[2] : "";
         aBin = "";
         aKind = 0;
         aItem = "";
         if (aDomain.Equals(IMB5ProtocolWorld.SchemaDomain, StringComparison.OrdinalIgnoreCase))
         {
            if (lRest.StartsWith("collections.", StringComparison.OrdinalIgnoreCase))
               aItem = lRest.Substring("collections.".Length).ToUpperInvariant();
            return lRest.Length == 0 || aItem.Length > 0;
         }
         if (!fDomains.ContainsKey(aDomain))
            return false;
         if (lRest.Length == 0)
            return true;
         if (!lRest.StartsWith("bins.", StringComparison.OrdinalIgnoreCase) || lRest.Length == 5)
            return false;
         aBin = lRest.Substring(5);
         int lSplit = aBin.Length;
         foreach (KeyValuePair<string, uint> lKindName in fKindNames)
         {
            int lAt = aBin.IndexOf(lKindName.Key, StringComparison.OrdinalIgnoreCase);
            if (lAt > 0 && lAt < lSplit)
            {
               lSplit = lAt;
               aKind = lKindName.Value;
               aItem = aBin.Substring(lAt + lKindName.Key.Length);
            }
         }
         aBin = aBin.Substring(0, lSplit);
         return aKind == 0 || aItem.Length > 0;
      }

      private void Signal(string aEventName, byte[] aPayload)
      {
         fHub.Signal(fHub.GetEvent(aEventName), aPayload);
      }

      /// <summary>
      /// A loaded flag and a name: the state of a bin (aKey 98) or of an item (its kind).
      /// </summary>
      private static byte[] State(uint aKey, string aName, bool aLoaded)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_bool(IMB5ProtocolWorld.IMB5_LOADED, aLoaded), TByteBuffer.BB_key_string(aKey, aName));
      }

      #region domains and bins

      private List<byte[]> DomainRequest(string aPrefix, string aDomain, byte[] aRequest)
      {
         Dictionary<string, TStoreBin> lBins = fDomains[aDomain];
         string lDomainEvent = aPrefix + "." + aDomain;
         TByteBuffer lValue;
         if (FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
         {
            TByteBuffers lAnswer = new TByteBuffers(TByteBuffer.BB_key_guid(IMB5ProtocolWorld.IMB5_STORE_ID, fStoreID));
            foreach (KeyValuePair<string, TStoreBin> lBin in lBins)
               lAnswer.Add(State(IMB5ProtocolWorld.IMB5_BIN, lBin.Key, lBin.Value.Loaded));
            return new List<byte[]> { lAnswer.Join() };
         }
         if (FindKey(aRequest, IMB5ProtocolWorld.keyReport, out lValue))
            return new List<byte[]> { Report(lBins, lValue.BB_read_string()) };
         if (FindKey(aRequest, IMB5ProtocolWorld.keyRenameBinOld, out lValue) && FindKey(aRequest, IMB5ProtocolWorld.keyRenameBinNew, out TByteBuffer lNewName))
         {
            string lOld = lValue.BB_read_string();
            string lNew = lNewName.BB_read_string();
            if (lBins.Remove(lOld, out TStoreBin? lBin))
            {
               lBins[lNew] = lBin;
               Signal(lDomainEvent, TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.IMB5_REMOVEBIN, lOld), State(IMB5ProtocolWorld.IMB5_BIN, lNew, lBin.Loaded)));
            }
         }
         else if (FindKey(aRequest, IMB5ProtocolWorld.IMB5_BIN, out lValue))
            OpenBin(aPrefix, aDomain, lValue.BB_read_string());
         else if (FindKey(aRequest, IMB5ProtocolWorld.IMB5_REMOVEBIN, out lValue))
         {
            string lName = lValue.BB_read_string();
            if (lBins.Remove(lName))
               Signal(lDomainEvent, TByteBuffer.BB_key_string(IMB5ProtocolWorld.IMB5_REMOVEBIN, lName));
         }
         else if (FindKey(aRequest, Schema.keyMigrateData, out lValue))
            MigrateData(lBins, lValue.BB_read_string());
         else if (FindKey(aRequest, (uint)IMB5ProtocolWorld.EventKeys.DeleteBin, out lValue))
         {
            string lName = lValue.BB_read_string();
            if (lBins.TryGetValue(lName, out TStoreBin? lBin))
            {
               lBin.Loaded = false;
               foreach (TStoreItem lItem in lBin.Items.Values.SelectMany((i) => i.Values))
                  lItem.Loaded = false;
               Signal(lDomainEvent, State(IMB5ProtocolWorld.IMB5_BIN, lName, false));
            }
         }
         return new List<byte[]>();
      }

      /// <summary>
      /// Moves the values of the fields named in aRequest ("schema|oldkey:oldtype->newkey:newtype|…",
      /// see Schema) to their new keys and types, in the collections of aBins whose schema it is.
      /// </summary>
      private static void MigrateData(Dictionary<string, TStoreBin> aBins, string aRequest)
      {
         string[] lParts = aRequest.Split('|');
         string lSchema = IMB5ProtocolWorld.CollectionNameToSchemaName(lParts[0], true);
         foreach (string lChange in lParts.Skip(1))
         {
            string[] lOldAndNew = lChange.Split("->");
            string[] lOld = lOldAndNew[0].Split(':', 2);
            string[] lNew = lOldAndNew[1].Split(':', 2);
            uint lOldKey = uint.Parse(lOld[0]);
            uint lNewKey = lNew[0].Length > 0 ? uint.Parse(lNew[0]) : lOldKey;
            foreach (TStoreBin lBin in aBins.Values)
            {
               foreach (KeyValuePair<string, TStoreItem> lItem in lBin.Items[IMB5ProtocolWorld.keyCollection])
               {
                  if (IMB5ProtocolWorld.CollectionNameToSchemaName(lItem.Key, true) == lSchema)
                     ((TStoreCollection)lItem.Value).Migrate(lOldKey, lOld[1], lNewKey, lNew[1]);
               }
            }
         }
      }

      /// <summary>
      /// Creates or loads a bin, with aContent when given, and tells the domain.
      /// </summary>
      private TStoreBin OpenBin(string aPrefix, string aDomain, string aName, TStoreBin? aContent = null)
      {
         Dictionary<string, TStoreBin> lBins = fDomains[aDomain];
         if (aContent != null)
            lBins[aName] = aContent;
         if (!lBins.TryGetValue(aName, out TStoreBin? lBin))
         {
            lBin = new TStoreBin();
            lBins[aName] = lBin;
         }
         lBin.Loaded = true;
         lBin.LastActive = DateTime.UtcNow.ToOADate();
         Signal(aPrefix + "." + aDomain, State(IMB5ProtocolWorld.IMB5_BIN, aName, true));
         return lBin;
      }

      /// <summary>
      /// Statistics of the bins named aFilter ("" for all) as TWDData.DecodeStatistics reads them:
      /// the store id, per bin its state, then per item its sizes and state before its name.
      /// </summary>
      private byte[] Report(Dictionary<string, TStoreBin> aBins, string aFilter)
      {
         TByteBuffers lReport = new TByteBuffers(TByteBuffer.BB_key_guid(IMB5ProtocolWorld.IMB5_STORE_ID, fStoreID));
         foreach (KeyValuePair<string, TStoreBin> lBin in aBins)
         {
            if (aFilter.Length > 0 && !lBin.Key.Equals(aFilter, StringComparison.OrdinalIgnoreCase))
               continue;
            lReport.Add(TByteBuffer.BB_key_bool(IMB5ProtocolWorld.IMB5_LOADED, lBin.Value.Loaded));
            lReport.Add(TByteBuffer.BB_key_double(TStoreItem.keyStatLastActive, lBin.Value.LastActive));
            lReport.Add(TByteBuffer.BB_key_string(TStoreItem.keyStatBinName, lBin.Key));
            foreach (uint lKind in TStoreBin.Kinds)
            {
               foreach (KeyValuePair<string, TStoreItem> lItem in lBin.Value.Items[lKind])
               {
                  lReport.Add(lItem.Value.Statistics());
                  lReport.Add(TByteBuffer.BB_key_string(fKindKeys[lKind].StatisticsName, lItem.Key));
               }
            }
         }
         return lReport.Join();
      }

      /// <summary>
      /// Requests on a bin event: Inquire, copy bin, and per item kind open, remove and close.
      /// </summary>
      private List<byte[]> BinRequest(string aPrefix, string aDomain, string aBinName, byte[] aRequest)
      {
         List<byte[]> lAnswers = new List<byte[]>();
         fDomains[aDomain].TryGetValue(aBinName, out TStoreBin? lBin);
         TByteBuffer lValue;
         if (FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
         {
            if (lBin != null)
            {
               TByteBuffers lAnswer = new TByteBuffers();
               foreach (uint lKind in TStoreBin.Kinds)
               {
                  foreach (KeyValuePair<string, TStoreItem> lItem in lBin.Items[lKind])
                     lAnswer.Add(State(lKind, lItem.Key, lItem.Value.Loaded));
               }
               if (lAnswer.TotalRemaining > 0)
                  lAnswers.Add(lAnswer.Join());
            }
            return lAnswers;
         }
         if (FindKey(aRequest, IMB5ProtocolWorld.keyCopyBin, out lValue))
         {
            if (lBin != null)
            {
               string lTarget = lValue.BB_read_string();
               OpenBin(aPrefix, aDomain, lTarget, lBin.Clone());
               lAnswers.Add(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyCopyBin, lTarget));
            }
            return lAnswers;
         }
         string lBinEvent = aPrefix + "." + aDomain + ".bins." + aBinName;
         foreach (uint lKind in TStoreBin.Kinds)
         {
            (uint lRemoved, uint lClose, uint lCompactAndClose, _) = fKindKeys[lKind];
            if (FindKey(aRequest, lKind, out lValue))
               OpenItem(aPrefix, aDomain, aBinName, lKind, lValue.BB_read_string());
            else if (lBin != null && FindKey(aRequest, lRemoved, out lValue))
            {
               string lName = lValue.BB_read_string();
               if (lBin.Items[lKind].Remove(lName))
                  Signal(lBinEvent, TByteBuffer.BB_key_string(lRemoved, lName));
            }
            else if (lBin != null && ((lClose != 0 && FindKey(aRequest, lClose, out lValue)) || (lCompactAndClose != 0 && FindKey(aRequest, lCompactAndClose, out lValue))))
            {
               string lName = lValue.BB_read_string();
               if (lBin.Items[lKind].TryGetValue(lName, out TStoreItem? lItem))
               {
                  lItem.Loaded = false;
                  Signal(lBinEvent, State(lKind, lName, false));
                  lAnswers.Add(TByteBuffer.BB_key_string(lKind, lName));
               }
            }
         }
         return lAnswers;
      }

      /// <summary>
      /// Creates (empty, or with aContent) or loads an item, loading its bin when needed, and
      /// tells the bin.
      /// </summary>
      private void OpenItem(string aPrefix, string aDomain, string aBinName, uint aKind, string aName, TStoreItem? aContent = null)
      {
         if (!fDomains[aDomain].TryGetValue(aBinName, out TStoreBin? lBin) || !lBin.Loaded)
            lBin = OpenBin(aPrefix, aDomain, aBinName);
         Dictionary<string, TStoreItem> lItems = lBin.Items[aKind];
         if (aContent != null)
            lItems[aName] = aContent;
         if (!lItems.TryGetValue(aName, out TStoreItem? lItem))
         {
            lItem = TStoreBin.NewItem(aKind);
            lItems[aName] = lItem;
         }
         lItem.Loaded = true;
         Signal(aPrefix + "." + aDomain + ".bins." + aBinName, State(aKind, aName, true));
      }

      /// <summary>
      /// Requests on an item: NameCopy ("bin/name" or "name") copies it, the item answers the rest.
      /// </summary>
      private List<byte[]> ItemRequest(string aPrefix, string aDomain, string aBinName, uint aKind, string aName, byte[] aRequest)
      {
         if (!fDomains[aDomain].TryGetValue(aBinName, out TStoreBin? lBin) || !lBin.Items[aKind].TryGetValue(aName, out TStoreItem? lItem))
            return new List<byte[]>();
         if (FindKey(aRequest, IMB5ProtocolEntities.NameCopy, out TByteBuffer lValue))
         {
            string lTarget = lValue.BB_read_string();
            int lSlash = lTarget.IndexOf('/');
            OpenItem(aPrefix, aDomain, lSlash >= 0 ? lTarget.Substring(0, lSlash) : aBinName, aKind, lTarget.Substring(lSlash + 1), lItem.Clone());
            return new List<byte[]>();
         }
         return lItem.Request(aRequest);
      }

      #endregion

      #region schemas

      /// <summary>
      /// "schema" lists the schemas and removes one (Schema.keyRemove). A schema event answers its
      /// records to an Inquire; any other request makes the schema when new and is read as records
      /// (see Schema): each record with a Name answers the field's record.
      /// </summary>
      private List<byte[]> SchemaRequest(string aPrefix, string aSchema, byte[] aRequest)
      {
         List<byte[]> lAnswers = new List<byte[]>();
         TByteBuffer lValue;
         if (aSchema.Length == 0)
         {
            if (FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
            {
               TByteBuffers lAnswer = new TByteBuffers(TByteBuffer.BB_key_guid(IMB5ProtocolWorld.IMB5_STORE_ID, fStoreID));
               foreach (string lName in fSchemas.Keys)
                  lAnswer.Add(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keySchemaName, lName));
               lAnswers.Add(lAnswer.Join());
            }
            else if (FindKey(aRequest, Schema.keyRemove, out lValue))
            {
               string lName = IMB5ProtocolWorld.CollectionNameToSchemaName(lValue.BB_read_string(), true);
               if (fSchemas.Remove(lName))
                  Signal(aPrefix + "." + IMB5ProtocolWorld.SchemaDomain, TByteBuffer.BB_key_string(Schema.keyRemove, lName));
            }
            return lAnswers;
         }
         fSchemas.TryGetValue(aSchema, out List<TWDSchemaEntry>? lRecords);
         if (FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
         {
            if (lRecords != null)
               lAnswers.Add(TByteBuffer.BB_join(lRecords.Select(Record).ToList()));
            return lAnswers;
         }
         if (lRecords == null)
         {
            lRecords = new List<TWDSchemaEntry>();
            fSchemas[aSchema] = lRecords;
         }
         string lSchemaEvent = aPrefix + "." + IMB5ProtocolWorld.EventNameCollection(IMB5ProtocolWorld.SchemaDomain, aSchema);
         // the record read so far: a field's name, then what the request gives of it
         string? lField = null;
         string? lType = null;
         string? lOptions = null;
         uint? lKey = null;
         uint? lWireType = null;
         uint lPreferredTag = 0;
         void SetRecord()
         {
            if (lField != null)
               lAnswers.Add(Record(SetField(lRecords, lSchemaEvent, lField, lType, lOptions, lKey, lWireType, lPreferredTag)));
            lField = lType = lOptions = null;
            lKey = lWireType = null;
            lPreferredTag = 0;
         }
         TByteBuffer lBuffer = new TByteBuffer(aRequest);
         while (lBuffer.Remaining > 0)
         {
            uint lFieldKey = lBuffer.BB_read_uint32();
            switch (lFieldKey)
            {
               case IMB5ProtocolEntities.Name:
                  SetRecord();
                  lField = lBuffer.BB_read_string();
                  break;
               case IMB5ProtocolEntities.Type: lType = lBuffer.BB_read_string(); break;
               case IMB5ProtocolEntities.Options: lOptions = lBuffer.BB_read_string(); break;
               case IMB5ProtocolEntities.Key: lKey = lBuffer.BB_read_uint32(); break;
               case IMB5ProtocolWorld.keySchemaWireType: lWireType = lBuffer.BB_read_uint32(); break;
               case IMB5ProtocolWorld.keySchemaPreferredTag: lPreferredTag = lBuffer.BB_read_uint32(); break;
               case Schema.keyRemove:
                  SetRecord();
                  string lRemoved = lBuffer.BB_read_string();
                  if (lRecords.RemoveAll((r) => r.name == lRemoved) > 0)
                     Signal(lSchemaEvent, TByteBuffer.BB_key_string(Schema.keyRemove, lRemoved));
                  break;
               default: lBuffer.BB_read_skip(lFieldKey); break;
            }
         }
         SetRecord();
         return lAnswers;
      }

      /// <summary>
      /// Field aName of a schema. Asked with a wire type it is made when new and else left as it
      /// is; otherwise it is made when new and given the type, options and key (not 0) that are
      /// not null. A new field without a key gets the preferred tag when that is free, else the
      /// lowest free tag from FIRST_FREE_TAG, with the wire type asked for or that of its type.
      /// A made or set field is signalled on the schema event.
      /// </summary>
      private TWDSchemaEntry SetField(List<TWDSchemaEntry> aRecords, string aSchemaEvent, string aName, string? aType, string? aOptions, uint? aKey, uint? aWireType, uint aPreferredTag)
      {
         TWDSchemaEntry? lRecord = aRecords.Find((r) => r.name == aName);
         if (lRecord != null && aWireType.HasValue)
            return lRecord;
         if (lRecord == null)
         {
            lRecord = new TWDSchemaEntry { name = aName, type = aType ?? "", options = aOptions ?? "" };
            if (aKey > 0)
               lRecord.key = aKey.Value;
            else
            {
               HashSet<uint> lUsed = aRecords.Select((r) => TByteBuffer.KeyToTag(r.key)).ToHashSet();
               uint lTag = aPreferredTag;
               if (lTag == 0 || ReservedTags.Contains(lTag) || lUsed.Contains(lTag))
               {
                  lTag = FIRST_FREE_TAG;
                  while (lUsed.Contains(lTag))
                     lTag++;
               }
               lRecord.key = TByteBuffer.TagAndWireTypeToKey(lTag, aWireType ?? IMB5ProtocolWorld.WorldTypeToWireType(lRecord.type));
            }
            aRecords.Add(lRecord);
         }
         else
         {
            lRecord.type = aType ?? lRecord.type;
            lRecord.options = aOptions ?? lRecord.options;
            if (aKey > 0)
               lRecord.key = aKey.Value;
         }
         Signal(aSchemaEvent, Record(lRecord));
         return lRecord;
      }

      private static byte[] Record(TWDSchemaEntry aRecord)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolEntities.Name, aRecord.name),
                                    TByteBuffer.BB_key_string(IMB5ProtocolEntities.Type, aRecord.type),
                                    TByteBuffer.BB_key_string(IMB5ProtocolEntities.Options, aRecord.options),
                                    TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.Key, aRecord.key));
      }

      #endregion
   }
}
