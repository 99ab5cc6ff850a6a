using System;
using System.Collections.Generic;

namespace SELLEVEX
{
   /// <summary>
   /// Editing the schemas of the world store (see IMB5ProtocolWorld): list them, add, rename,
   /// retype and remove their fields, rename and remove whole schemas, and ask the store to move
   /// a field's data to its new key and type.
   /// <list type="bullet">
   /// <item>On a schema event a request holds records, each started by a Name or a removal
   /// (keyRemove, the field's name). A record with a wire type asks for the field's key (made
   /// when new, an existing field is left as it is); one without sets the Type, Options and Key it
   /// holds, making the field when new (the key a new field gets when none is given comes from
   /// its type). An empty request makes the schema. The store signals each changed record, and
   /// each removal as keyRemove, on the schema event.</item>
   /// <item>On "schema" keyRemove, a schema's name, removes that schema.</item>
   /// <item>On the store's root ("data") keyMigrateData asks to move data:
   /// "schema|oldkey:oldtype-&gt;newkey:newtype|…", an empty new key keeping the old one.</item>
   /// </list>
   /// </summary>
   public static class Schema
   {
      // the field types the editor offers
      public const string FIELDTYPE_u_int32 = "uint32";
      public const string FIELDTYPE_u_int64 = "uint64";
      public const string FIELDTYPE_int32 = "int32";
      public const string FIELDTYPE_int64 = "int64";
      public const string FIELDTYPE_double = "double";
      public const string FIELDTYPE_single = "single";
      public const string FIELDTYPE_string = "string";
      public const string FIELDTYPE_bytes = "bytes";

      public const uint keyRemove = (11 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyMigrateData = (15 << 3) | TByteBuffer.wtLengthDelimited;

      /// <summary>
      /// The types whose wire type a key is set to by ResetWireTypeOfKeyOnWorldType.
      /// </summary>
      private static readonly HashSet<string> fStandardTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
         FIELDTYPE_u_int32, FIELDTYPE_u_int64, FIELDTYPE_int32, FIELDTYPE_int64, FIELDTYPE_double, FIELDTYPE_single, FIELDTYPE_string, FIELDTYPE_bytes, "bool", "guid"
      };

      /// <summary>
      /// The types whose data the store can move from one to another.
      /// </summary>
      private static readonly HashSet<string> fNumberTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
         FIELDTYPE_u_int32, FIELDTYPE_u_int64, FIELDTYPE_int32, FIELDTYPE_int64, FIELDTYPE_double, FIELDTYPE_single
      };

      public enum ChangeSchemaEntryTypeEnum
      {
         CSET_OK,
         CSET_COULD_NOT_MIGRATE_DATA,
         CSET_COULD_NOT_CHANGE_SCHEMA_ENTRY
      }

      public enum RenameSchemaCollectionEnum
      {
         RSC_OK,
         RSC_COULD_NOT_READ_SOURCE_SCHEMA,
         RSC_COULD_NOT_COPY_SCHEMA,
         RSC_COULD_NOT_REMOVE_SOURCE_SCHEMA
      }

      #region events

      /// <summary>
      /// The event of a collection's schema.
      /// </summary>
      public static TEventEntry SchemaEntryEvent(TConnection aConnection, string aCollectionName)
      {
         return IMB5ProtocolWorld.EventEntrySchema(aConnection, aCollectionName);
      }

      /// <summary>
      /// The event that lists the schemas ("schema").
      /// </summary>
      public static TEventEntry SchemasRootEvent(TConnection aConnection)
      {
         return aConnection.EventEntry(IMB5ProtocolWorld.SchemaDomain);
      }

      /// <summary>
      /// The event of the store's data domain ("data").
      /// </summary>
      public static TEventEntry StoreRootEvent(TConnection aConnection)
      {
         return aConnection.EventEntry("data");
      }

      #endregion

      #region payloads

      /// <summary>
      /// A record that sets field aName: the type, options and key given (null ones are left as
      /// they are); aReplace removes the field first, so it is added again in full.
      /// </summary>
      public static byte[] AddSchemaEntryToBuffers(string aName, uint? aKey, string? aType, string? aOptions, bool aReplace)
      {
         return TByteBuffer.BB_join(
            aReplace ? RemoveSchemaEntry(aName) : null,
            TByteBuffer.BB_key_string(IMB5ProtocolEntities.Name, aName),
            aType != null ? TByteBuffer.BB_key_string(IMB5ProtocolEntities.Type, aType) : null,
            aOptions != null ? TByteBuffer.BB_key_string(IMB5ProtocolEntities.Options, aOptions) : null,
            aKey.HasValue ? TByteBuffer.BB_key_uint32(IMB5ProtocolEntities.Key, aKey.Value) : null);
      }

      /// <summary>
      /// Removes field aName on a schema event, or schema aName on the schemas' event.
      /// </summary>
      public static byte[] RemoveSchemaEntry(string aName)
      {
         return TByteBuffer.BB_key_string(keyRemove, aName);
      }

      #endregion

      #region types

      /// <summary>
      /// Whether the store can move data of type aOldType to aNewType: both are numbers.
      /// </summary>
      public static bool IsDataMigrationSupported(string? aOldType, string? aNewType)
      {
         return aOldType != null && aNewType != null && fNumberTypes.Contains(aOldType) && fNumberTypes.Contains(aNewType);
      }

      /// <summary>
      /// aKey with the wire type of aType when that is a standard type, else aKey as it is.
      /// </summary>
      public static uint ResetWireTypeOfKeyOnWorldType(uint aKey, string? aType)
      {
         if (aType != null && fStandardTypes.Contains(aType))
            return TByteBuffer.TagAndWireTypeToKey(TByteBuffer.KeyToTag(aKey), IMB5ProtocolWorld.WorldTypeToWireType(aType));
         return aKey;
      }

      #endregion

      #region schemas

      /// <summary>
      /// The names of the schemas; null when the store does not answer.
      /// </summary>
      public static IEnumerable<string>? InquireSchemaCollectionNames(TConnection aConnection)
      {
         TByteBuffers lResponses = SchemasRootEvent(aConnection).Request(IMB5ProtocolWorld.Inquire(), out int lResult);
         if (lResult != TRequest.reOK)
            return null;
         List<string> lNames = new List<string>();
         foreach (byte[] lResponse in lResponses.Buffers)
         {
            TByteBuffer lBuffer = new TByteBuffer(lResponse);
            while (lBuffer.Remaining > 0)
            {
               uint lKey = lBuffer.BB_read_uint32();
               if (lKey == IMB5ProtocolWorld.keySchemaName)
                  lNames.Add(lBuffer.BB_read_string());
               else
                  lBuffer.BB_read_skip(lKey);
            }
         }
         return lNames;
      }

      /// <summary>
      /// Renames schema aOldName: copies its fields, keys included, to aNewName and removes it. A
      /// name that stands for the same schema (the store keeps them upper case) is left as it is.
      /// </summary>
      public static RenameSchemaCollectionEnum RenameSchemaCollection(TConnection aConnection, string aOldName, string aNewName)
      {
         if (IMB5ProtocolWorld.CollectionNameToSchemaName(aOldName, true) == IMB5ProtocolWorld.CollectionNameToSchemaName(aNewName, true))
            return RenameSchemaCollectionEnum.RSC_OK;
         Dictionary<string, TWDSchemaEntry> lEntries = new Dictionary<string, TWDSchemaEntry>();
         if (!IMB5ProtocolWorld.SchemaRead(aConnection, aOldName, lEntries))
            return RenameSchemaCollectionEnum.RSC_COULD_NOT_READ_SOURCE_SCHEMA;
         TByteBuffers lCopy = new TByteBuffers();
         foreach (TWDSchemaEntry lEntry in lEntries.Values)
            lCopy.Add(AddSchemaEntryToBuffers(lEntry.name, lEntry.key, lEntry.type, lEntry.options, true));
         SchemaEntryEvent(aConnection, aNewName).Request(lCopy.Join(), out int lResult);
         if (lResult != TRequest.reOK)
            return RenameSchemaCollectionEnum.RSC_COULD_NOT_COPY_SCHEMA;
         if (!RemoveSchemaCollection(aConnection, aOldName))
            return RenameSchemaCollectionEnum.RSC_COULD_NOT_REMOVE_SOURCE_SCHEMA;
         return RenameSchemaCollectionEnum.RSC_OK;
      }

      /// <summary>
      /// Removes a whole schema; true when the store answered.
      /// </summary>
      public static bool RemoveSchemaCollection(TConnection aConnection, string aName)
      {
         SchemasRootEvent(aConnection).Request(RemoveSchemaEntry(aName), out int lResult);
         return lResult == TRequest.reOK;
      }

      #endregion

      #region fields

      /// <summary>
      /// Registers field aName (made when new, with the preferred tag when that is free) and
      /// returns its key; 0 when the store does not answer.
      /// </summary>
      public static uint RegisterSchemaEntry(TConnection aConnection, string aCollectionName, string aName, string aType, string aOptions, uint aPreferredTag)
      {
         return IMB5ProtocolWorld.SchemaReadKeyOnName(aConnection, aCollectionName, aName, IMB5ProtocolWorld.WorldTypeToWireType(aType), aType, aOptions, aPreferredTag);
      }

      /// <summary>
      /// Renames field aOldName to aNewName, which gets the key, type and options given, in one
      /// request; true when the store answered.
      /// </summary>
      public static bool RenameSchemaEntry(TConnection aConnection, string aCollectionName, string aOldName, string aNewName, uint aKey, string aType, string aOptions)
      {
         SchemaEntryEvent(aConnection, aCollectionName).Request(TByteBuffer.BB_join(RemoveSchemaEntry(aOldName), AddSchemaEntryToBuffers(aNewName, aKey, aType, aOptions, false)), out int lResult);
         return lResult == TRequest.reOK;
      }

      /// <summary>
      /// Gives field aName its new key and type (added again in full), then, with aMigrateData,
      /// asks the store to move its data from the old key and type.
      /// </summary>
      public static ChangeSchemaEntryTypeEnum ChangeSchemaEntryType(TConnection aConnection, string aCollectionName, uint aOldKey, string aOldType, string aName,
         uint aNewKey, string aNewType, string aOptions, bool aMigrateData)
      {
         SchemaEntryEvent(aConnection, aCollectionName).Request(AddSchemaEntryToBuffers(aName, aNewKey, aNewType, aOptions, true), out int lResult);
         if (lResult != TRequest.reOK)
            return ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_CHANGE_SCHEMA_ENTRY;
         if (aMigrateData)
         {
            StoreRootEvent(aConnection).Request(TByteBuffer.BB_key_string(keyMigrateData, $"{aCollectionName}|{aOldKey}:{aOldType}->{aNewKey}:{aNewType}"), out lResult);
            if (lResult != TRequest.reOK)
               return ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_MIGRATE_DATA;
         }
         return ChangeSchemaEntryTypeEnum.CSET_OK;
      }

      /// <summary>
      /// Removes field aName from a collection's schema; true when the store answered.
      /// </summary>
      public static bool RemoveSchemaEntry(TConnection aConnection, string aCollectionName, string aName)
      {
         SchemaEntryEvent(aConnection, aCollectionName).Request(RemoveSchemaEntry(aName), out int lResult);
         return lResult == TRequest.reOK;
      }

      #endregion
   }
}
