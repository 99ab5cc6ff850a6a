using System;
using System.Collections.Generic;
using System.Text;

namespace SELLEVEX
{
   /// <summary>
   /// The world store's protocol: event names, request builders and the keys of its payloads
   /// (tag &lt;&lt; 3 | wire type). All requests go to the event named; a request that any event
   /// takes is Inquire, answered with the item's content as event payloads.
   /// <list type="bullet">
   /// <item>"&lt;domain&gt;" (data, mc): bins. Answers carry the store id, then per bin the loaded
   /// flag (112) and its name (98); removed bins as 90. Requests: Open (98) a bin, Remove (90) it,
   /// rename (210 old, 226 new), report (242, a bin filter: statistics as TWDData decodes them),
   /// DeleteBin (unload), IMB5_COMMIT.</item>
   /// <item>"&lt;domain&gt;.bins.&lt;bin&gt;": the bin's items. Events and answers: the open flag
   /// (112) before the names of collections (98), key/value sets (26) and matrices (50); removed
   /// items as 90, 18 and 74; Heartbeat (152). Requests: Open, OpenAlt, OpenMatrix, Remove,
   /// RemoveAlt, RemoveMatrix, copy bin (218, new bin name), CloseCollection, CompactAndClose,
   /// CloseMatrix (258).</item>
   /// <item>collections "&lt;bin event&gt;.collections.&lt;name&gt;": objects as in
   /// IMB5ProtocolEntities: ID, then the object's fields under their schema keys, with TimeStamp
   /// and TypeClass before the values they belong to; NoObject removes an object, NoValue a field,
   /// Truncate all, TruncateTimestamped the values of one timestamp group. Requests: Inquire,
   /// QueryTimestamp (answered with TimeStamp values), NameCopy ("bin/name" or "name"),
   /// Fingerprint.</item>
   /// <item>key/value sets "&lt;bin event&gt;.keyvaluesets.&lt;name&gt;": key (98) then value
   /// (26); a removed key as 90; truncate (34). Requests: Inquire, Fingerprint.</item>
   /// <item>matrices "&lt;bin event&gt;.matrices.&lt;name&gt;": column ids (274) and row ids (282)
   /// as int vectors, the keys of its fields (266, uint vector), a removed field (104), truncate
   /// (34), and field values: the field's key (288), the first index (296), then the values (306,
   /// a raw vector of single or double). Requests: Inquire (the ids and field keys), a field key
   /// vector (266: the fields are made when new), Inquire with a field key (288) for that field's
   /// values, Fingerprint.</item>
   /// <item>schemas "schema.collections.&lt;SCHEMA&gt;", SCHEMA the upper-cased part of an item's
   /// name before its first dot: records Name, Type, Options, Key. A request with a Name, Type,
   /// wire type (176) and preferred tag (168) answers the field's record, giving it a key when
   /// new; the store signals each new record on the schema event. "schema" lists the schemas
   /// (98). Setting and removing fields and schemas, and moving their data: see Schema.</item>
   /// </list>
   /// </summary>
   public static class IMB5ProtocolWorld
   {
      // "<domain>" (TWDData's keys)
      public const uint IMB5_STORE_ID = (1 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint IMB5_BIN = (12 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint IMB5_REMOVEBIN = (11 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint IMB5_LOADED = (14 << 3) | TByteBuffer.wtVarInt;
      public const uint IMB5_COMMIT = (47 << 3) | TByteBuffer.wtVarInt;
      public const uint keyRenameBinOld = (26 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyRenameBinNew = (28 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyReport = (30 << 3) | TByteBuffer.wtLengthDelimited;
      // "<domain>.bins.<bin>"
      public const uint keyCollection = (12 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyCollectionRemoved = (11 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyKeyValueSet = (3 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyKeyValueSetRemoved = (2 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyMatrix = (6 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyMatrixRemoved = (9 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyOpen = (14 << 3) | TByteBuffer.wtVarInt;
      public const uint keyHeartbeat = (19 << 3) | TByteBuffer.wtVarInt;
      public const uint keyCopyBin = (27 << 3) | TByteBuffer.wtLengthDelimited;
      // any item
      public const uint keyInquire = (40 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyInquireLower = (41 << 3) | TByteBuffer.wt64Bit;
      public const uint keyInquireUpper = (42 << 3) | TByteBuffer.wt64Bit;
      public const uint keyFingerprint = (43 << 3) | TByteBuffer.wtVarInt;
      // key/value sets
      public const uint keyKey = (12 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyValue = (3 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyKeyRemoved = (11 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyTruncate = (4 << 3) | TByteBuffer.wtLengthDelimited;
      // matrices
      public const uint keyMatrixFields = (33 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyMatrixIndexX = (34 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyMatrixIndexY = (35 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyMatrixFieldRemoved = (13 << 3) | TByteBuffer.wtVarInt;
      public const uint keyFieldKey = (36 << 3) | TByteBuffer.wtVarInt;
      public const uint keyFieldStart = (37 << 3) | TByteBuffer.wtVarInt;
      public const uint keyFieldData = (38 << 3) | TByteBuffer.wtLengthDelimited;
      // schemas: records use IMB5ProtocolEntities' Name, Type, Options and Key; usage signals the
      // model's name (10) with Type and Name
      public const uint keySchemaPreferredTag = (21 << 3) | TByteBuffer.wtVarInt;
      public const uint keySchemaWireType = (22 << 3) | TByteBuffer.wtVarInt;
      public const uint keySchemaModel = (1 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keySchemaName = (12 << 3) | TByteBuffer.wtLengthDelimited;
      // schema records as archives store them
      public const uint keyStoredSchemaKey = (15 << 3) | TByteBuffer.wtVarInt;
      public const uint keyStoredSchemaName = (12 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStoredSchemaType = (16 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStoredSchemaOptions = (17 << 3) | TByteBuffer.wtLengthDelimited;

      public const string SchemaDomain = "schema";

      /// <summary>
      /// Requests on a bin and on the store that take the item's or bin's name.
      /// </summary>
      public enum EventKeys : uint
      {
         TruncateCollection = keyTruncate,
         TruncateKeyValueSet = keyTruncate,
         CloseCollection = (31 << 3) | TByteBuffer.wtLengthDelimited,
         CompactAndClose = (29 << 3) | TByteBuffer.wtLengthDelimited,
         CloseMatrix = (32 << 3) | TByteBuffer.wtLengthDelimited,
         DeleteBin = (31 << 3) | TByteBuffer.wtLengthDelimited
      }

      #region event names

      public static string EventNameCollection(string aBinEventName, string aName)
      {
         return aBinEventName + ".collections." + aName;
      }

      public static string EventNameKeyValueSets(string aBinEventName, string aName)
      {
         return aBinEventName + ".keyvaluesets." + aName;
      }

      public static string EventNameMatrix(string aBinEventName, string aName)
      {
         return aBinEventName + ".matrices." + aName;
      }

      /// <summary>
      /// The schema of an item: the part of its name before the first dot.
      /// </summary>
      public static string CollectionNameToSchemaName(string aName, bool aUpperCase = false)
      {
         int lDot = aName.IndexOf('.');
         string lSchemaName = lDot >= 0 ? aName.Substring(0, lDot) : aName;
         return aUpperCase ? lSchemaName.ToUpperInvariant() : lSchemaName;
      }

      public static string EventNameSchema(string aSchemaDomain, string aItemName)
      {
         return EventNameCollection(aSchemaDomain, CollectionNameToSchemaName(aItemName, true));
      }

      public static TEventEntry EventEntrySchema(TConnection aConnection, string aItemName)
      {
         return aConnection.EventEntry(EventNameSchema(SchemaDomain, aItemName), true, true);
      }

      /// <summary>
      /// A matrix of a dimension is named base.dimension; a negative dimension names the base.
      /// </summary>
      public static string MatrixFromBaseAndDimension(string aBaseName, int aDimension)
      {
         return aDimension >= 0 ? aBaseName + "." + aDimension.ToString() : aBaseName;
      }

      public static bool BaseAndDimensionFromMatrix(string aMatrixName, out string aBaseName, out int aDimension)
      {
         int lDot = aMatrixName.LastIndexOf('.');
         if (lDot > 0 && int.TryParse(aMatrixName.Substring(lDot + 1), out aDimension) && aDimension >= 0)
         {
            aBaseName = aMatrixName.Substring(0, lDot);
            return true;
         }
         aBaseName = aMatrixName;
         aDimension = -1;
         return false;
      }

      #endregion

      #region requests

      /// <summary>
      /// Asks for an item's content; a query (for instance "ROALL" or a matrix's value type) and a
      /// timestamp range [lower, upper) may narrow it.
      /// </summary>
      public static byte[] Inquire(string aQuery = "", double aTimeStampLower = double.NaN, double aTimeStampUpper = double.NaN)
      {
         return TByteBuffer.BB_join(
            TByteBuffer.BB_key_string(keyInquire, aQuery),
            double.IsNaN(aTimeStampLower) ? null : TByteBuffer.BB_key_double(keyInquireLower, aTimeStampLower),
            double.IsNaN(aTimeStampUpper) ? null : TByteBuffer.BB_key_double(keyInquireUpper, aTimeStampUpper));
      }

      /// <summary>
      /// Asks for the values that have exactly this timestamp.
      /// </summary>
      public static byte[] Inquire(string aQuery, double aTimeStamp)
      {
         return Inquire(aQuery, aTimeStamp, double.NaN);
      }

      public static byte[] Open(string aName) => TByteBuffer.BB_key_string(keyCollection, aName);
      public static byte[] OpenAlt(string aName) => TByteBuffer.BB_key_string(keyKeyValueSet, aName);
      public static byte[] OpenMatrix(string aName) => TByteBuffer.BB_key_string(keyMatrix, aName);
      public static byte[] Remove(string aName) => TByteBuffer.BB_key_string(keyCollectionRemoved, aName);
      public static byte[] RemoveAlt(string aName) => TByteBuffer.BB_key_string(keyKeyValueSetRemoved, aName);
      public static byte[] RemoveMatrix(string aName) => TByteBuffer.BB_key_string(keyMatrixRemoved, aName);

      /// <summary>
      /// A heartbeat on a bin: false asks, true answers.
      /// </summary>
      public static byte[] Heartbeat(bool aAnswer) => TByteBuffer.BB_key_bool(keyHeartbeat, aAnswer);

      /// <summary>
      /// The store's fingerprint of an item's content; 0 when there is no answer.
      /// </summary>
      public static ulong Fingerprint(TEventEntry aEventEntry)
      {
         TByteBuffers lResponses = aEventEntry.Request(TByteBuffer.BB_key_uint64(keyFingerprint, 0), out int lResult);
         ulong lFingerprint = 0;
         if (lResult == TRequest.reOK)
         {
            foreach (byte[] lResponse in lResponses.Buffers)
            {
               TByteBuffer lBuffer = new TByteBuffer(lResponse);
               while (lBuffer.Remaining > 0)
               {
                  uint lKey = lBuffer.BB_read_uint32();
                  if (lKey == keyFingerprint)
                     lFingerprint = lBuffer.BB_read_uint64();
                  else
                     lBuffer.BB_read_skip(lKey);
               }
            }
         }
         return lFingerprint;
      }

      /// <summary>
      /// The names of the collections, key/value sets and matrices in a bin.
      /// </summary>
      public static (string[] collections, string[] keyValueSets, string[] matrices) InquireBin(TEventEntry aBinEvent)
      {
         List<string> lCollections = new List<string>();
         List<string> lKeyValueSets = new List<string>();
         List<string> lMatrices = new List<string>();
         TByteBuffers lResponses = aBinEvent.Request(Inquire(), out int lResult);
         if (lResult == TRequest.reOK)
         {
            foreach (byte[] lResponse in lResponses.Buffers)
            {
               TByteBuffer lBuffer = new TByteBuffer(lResponse);
               while (lBuffer.Remaining > 0)
               {
                  uint lKey = lBuffer.BB_read_uint32();
                  switch (lKey)
                  {
                     case keyCollection: lCollections.Add(lBuffer.BB_read_string()); break;
                     case keyKeyValueSet: lKeyValueSets.Add(lBuffer.BB_read_string()); break;
                     case keyMatrix: lMatrices.Add(lBuffer.BB_read_string()); break;
                     default: lBuffer.BB_read_skip(lKey); break;
                  }
               }
            }
         }
         return (lCollections.ToArray(), lKeyValueSets.ToArray(), lMatrices.ToArray());
      }

      #endregion

      #region schemas

      /// <summary>
      /// Adds the schema records of a schema event's payload; true when it held any.
      /// </summary>
      public static bool SchemaHandleUpdate(TByteBuffer aBuffer, Dictionary<string, TWDSchemaEntry> aSchema)
      {
         bool lFound = false;
         string lName = "";
         string lType = "";
         string lOptions = "";
         while (aBuffer.Remaining > 0)
         {
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case IMB5ProtocolEntities.Name: lName = aBuffer.BB_read_string(); break;
               case IMB5ProtocolEntities.Type: lType = aBuffer.BB_read_string(); break;
               case IMB5ProtocolEntities.Options: lOptions = aBuffer.BB_read_string(); break;
               case IMB5ProtocolEntities.Key:
                  uint lSchemaKey = aBuffer.BB_read_uint32();
                  if (lSchemaKey != 0)
                  {
                     aSchema[lName] = new TWDSchemaEntry { name = lName, type = lType, options = lOptions, key = lSchemaKey };
                     lFound = true;
                  }
                  lOptions = "";
                  break;
               default: aBuffer.BB_read_skip(lKey); break;
            }
         }
         return lFound;
      }

      public static bool SchemaRead(TEventEntry aSchemaEvent, Dictionary<string, TWDSchemaEntry> aSchema)
      {
         TByteBuffers lResponses = aSchemaEvent.Request(Inquire(), out int lResult);
         if (lResult != TRequest.reOK)
            return false;
         foreach (byte[] lResponse in lResponses.Buffers)
            SchemaHandleUpdate(new TByteBuffer(lResponse), aSchema);
         return true;
      }

      /// <summary>
      /// Reads the schema of an item (or the schema named) into aSchema.
      /// </summary>
      public static bool SchemaRead(TConnection aConnection, string aSchemaOrItemName, Dictionary<string, TWDSchemaEntry> aSchema)
      {
         return SchemaRead(EventEntrySchema(aConnection, aSchemaOrItemName), aSchema);
      }

      /// <summary>
      /// The names of all schemas (Schema.InquireSchemaCollectionNames), sorted; none when the
      /// store does not answer.
      /// </summary>
      public static string[] SchemasReadSorted(TConnection aConnection)
      {
         List<string> lNames = new List<string>(Schema.InquireSchemaCollectionNames(aConnection) ?? new List<string>());
         lNames.Sort(StringComparer.OrdinalIgnoreCase);
         return lNames.ToArray();
      }

      /// <summary>
      /// The key of a field in a schema; the store gives a new field a key of aWireType, with the
      /// preferred tag when that is free. 0 when the store does not answer.
      /// </summary>
      public static uint SchemaReadKeyOnName(TEventEntry aSchemaEvent, string aName, uint aWireType, string aType, string aOptions = "", uint aPreferredTag = 0)
      {
         TByteBuffers lResponses = aSchemaEvent.Request(SchemaInquireKeyOnName(aName, aWireType, aType, aOptions, aPreferredTag), out int lResult);
         if (lResult != TRequest.reOK)
            return 0;
         Dictionary<string, TWDSchemaEntry> lSchema = new Dictionary<string, TWDSchemaEntry>();
         foreach (byte[] lResponse in lResponses.Buffers)
            SchemaHandleUpdate(new TByteBuffer(lResponse), lSchema);
         return lSchema.TryGetValue(aName, out TWDSchemaEntry? lEntry) ? lEntry.key : 0;
      }

      public static uint SchemaReadKeyOnName(TConnection aConnection, string aSchemaOrItemName, string aName, uint aWireType, string aType, string aOptions = "", uint aPreferredTag = 0)
      {
         return SchemaReadKeyOnName(EventEntrySchema(aConnection, aSchemaOrItemName), aName, aWireType, aType, aOptions, aPreferredTag);
      }

      /// <summary>
      /// The request for a field's key that SchemaReadKeyOnName sends on a schema event.
      /// </summary>
      public static byte[] SchemaInquireKeyOnName(string aName, uint aWireType, string aType, string aOptions = "", uint aPreferredTag = 0)
      {
         return TByteBuffer.BB_join(
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Name, aName),
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Type, aType),
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Options, aOptions),
            TByteBuffer.BB_key_uint32(keySchemaWireType, aWireType),
            TByteBuffer.BB_key_uint32(keySchemaPreferredTag, aPreferredTag));
      }

      /// <summary>
      /// One field of a schema as an archive stores it (schema/&lt;name&gt;.wsc): its key (120),
      /// type (130) and options (138), then its name (98), which ends the record (Archive's
      /// ReadStoredSchema reads it back).
      /// </summary>
      public static byte[] SchemaStoreEntry(string aName, uint aKey, string aType, string aOptions)
      {
         return TByteBuffer.BB_join(
            TByteBuffer.BB_key_uint32(keyStoredSchemaKey, aKey),
            TByteBuffer.BB_key_string(keyStoredSchemaType, aType),
            TByteBuffer.BB_key_string(keyStoredSchemaOptions, aOptions),
            TByteBuffer.BB_key_string(keyStoredSchemaName, aName));
      }

      /// <summary>
      /// Tells listeners on the schema event that this model uses the field.
      /// </summary>
      public static void SchemaSignalUsage(TEventEntry aSchemaEvent, string aName, string aType)
      {
         aSchemaEvent.SignalEvent(TByteBuffer.BB_join(
            TByteBuffer.BB_key_string(keySchemaModel, aSchemaEvent.Connection.ModelName),
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Type, aType),
            TByteBuffer.BB_key_string(keySchemaName, aName)));
      }

      #endregion

      #region types

      /// <summary>
      /// The schema type name and wire type of a value type.
      /// </summary>
      public static string TypeToWorldTypeAndWireType<T>(out uint aWireType)
      {
         Type lType = typeof(T);
         if (lType == typeof(double)) { aWireType = TByteBuffer.wt64Bit; return "double"; }
         if (lType == typeof(float)) { aWireType = TByteBuffer.wt32Bit; return "single"; }
         if (lType == typeof(int)) { aWireType = TByteBuffer.wtVarInt; return "int32"; }
         if (lType == typeof(uint)) { aWireType = TByteBuffer.wtVarInt; return "uint32"; }
         if (lType == typeof(long)) { aWireType = TByteBuffer.wtVarInt; return "int64"; }
         if (lType == typeof(ulong)) { aWireType = TByteBuffer.wtVarInt; return "uint64"; }
         if (lType == typeof(bool)) { aWireType = TByteBuffer.wtVarInt; return "bool"; }
         if (lType == typeof(Guid)) { aWireType = TByteBuffer.wtLengthDelimited; return "guid"; }
         if (lType == typeof(string)) { aWireType = TByteBuffer.wtLengthDelimited; return "string"; }
         aWireType = TByteBuffer.wtLengthDelimited;
         return "bytes";
      }

      /// <summary>
      /// The wire type of a schema type name: "double", "single" or "float" are fixed size, the
      /// integers and bool varints, the rest (strings, guids, bytes, complex types) length
      /// delimited.
      /// </summary>
      public static uint WorldTypeToWireType(string aType)
      {
         switch (aType.ToLowerInvariant())
         {
            case "double": return TByteBuffer.wt64Bit;
            case "single":
            case "float": return TByteBuffer.wt32Bit;
            case "int32":
            case "uint32":
            case "int64":
            case "uint64":
            case "bool": return TByteBuffer.wtVarInt;
            default: return TByteBuffer.wtLengthDelimited;
         }
      }

      #endregion

      #region world ids

      /// <summary>
      /// An object id built from an integer id, a dimension and a suffix (at most 8 ASCII
      /// characters, or a number): the id in the first 32 bits, the dimension in the next 32 (its
      /// low 16 bits first, so Data2 holds a dimension below 65536), the suffix in the last 8 bytes.
      /// </summary>
      public static Guid WorldIDAndDimension(int aID, int aDimension, string aSuffix)
      {
         byte[] lSuffix = new byte[8];
         Encoding.ASCII.GetBytes(aSuffix, 0, Math.Min(aSuffix.Length, 8), lSuffix, 0);
         return new Guid(aID, unchecked((short)aDimension), unchecked((short)(aDimension >> 16)), lSuffix);
      }

      public static Guid WorldIDAndDimension(int aID, int aDimension, uint aSuffix)
      {
         byte[] lSuffix = new byte[8];
         BitConverter.GetBytes(aSuffix).CopyTo(lSuffix, 0);
         return new Guid(aID, unchecked((short)aDimension), unchecked((short)(aDimension >> 16)), lSuffix);
      }

      public static Guid WorldID(int aID)
      {
         return WorldIDAndDimension(aID, 0, 0u);
      }

      public static int ID1FromWorldID(Guid aID)
      {
         return unchecked((int)new GuidMembers(aID).Data1);
      }

      public static int DimensionFromWorldID(Guid aID)
      {
         GuidMembers lMembers = new GuidMembers(aID);
         return unchecked(lMembers.Data2 | (lMembers.Data3 << 16));
      }

      public static string SuffixFromWorldID(Guid aID)
      {
         return Encoding.ASCII.GetString(new GuidMembers(aID).Data4).TrimEnd('\0');
      }

      #endregion
   }
}
