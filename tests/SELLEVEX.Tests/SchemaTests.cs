/*
 * Drives the Schema editor calls against the shared hub's schema store and checks them by reading
 * schemas back through IMB5ProtocolWorld.SchemaRead or by listening on a schema's event. Each test
 * works on a schema named by NewSchema, apart from other tests. Listen subscribes on a second
 * connection and turns each signalled key and value into "key=value" text, and Next takes them in
 * order with a 5-second wait, so a test can check the exact sequence of payloads an edit sends.
 * The last test disconnects first and checks each call's failure result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The schema editor's calls (Schema) against the stand-in hub's store.
   /// </summary>
   public class SchemaTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;

      public SchemaTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private static string NewSchema()
      {
         // "S" plus the first 8 hex digits of a GUID in upper case, e.g. "S3F9A1C02"; the rename
         // test relies on the lower-cased name naming the same schema.
         return "S" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
      }

      private static Dictionary<string, TWDSchemaEntry> Read(TConnection aConnection, string aSchema)
      {
         Dictionary<string, TWDSchemaEntry> lSchema = new Dictionary<string, TWDSchemaEntry>();
         // SchemaRead fills the dictionary by field name and must report success.
         Assert.True(IMB5ProtocolWorld.SchemaRead(aConnection, aSchema, lSchema));
         return lSchema;
      }

      /// <summary>
      /// The keys of the payloads signalled on a schema event, each with its text or number,
      /// from when the hub has the subscription.
      /// </summary>
      private static BlockingCollection<string> Listen(TConnection aConnection, string aSchema)
      {
         BlockingCollection<string> lSignals = new BlockingCollection<string>();
         aConnection.EventEntry(IMB5ProtocolWorld.EventNameSchema(IMB5ProtocolWorld.SchemaDomain, aSchema)).Subscribe().OnEvent += (e, b) =>
         {
            // The payload is walked key by key until nothing remains; the wire type in the key's
            // low bits chooses how its value is read, a var-int as a number and anything else as a
            // string.
            while (b.Remaining > 0)
            {
               uint lKey = b.BB_read_uint32();
               lSignals.Add(lKey + "=" + (TByteBuffer.KeyToWireType(lKey) == TByteBuffer.wtVarInt ? b.BB_read_uint32().ToString() : b.BB_read_string()));
            }
         };
         // A request on the same connection returns only after the hub has handled the
         // subscription, so no signal sent after Listen returns is missed.
         aConnection.EventEntry("test.nobody").Request(new byte[0], out _);
         return lSignals;
      }

      private static string Next(BlockingCollection<string> aSignals)
      {
         // Waits up to 5 seconds for the next signal; a timeout fails the test with "nothing
         // signalled".
         Assert.True(aSignals.TryTake(out string? lSignal, 5000), "nothing signalled");
         return lSignal!;
      }

      [Fact]
      public void FieldsAreRegisteredRenamedAndRemoved()
      {
         TConnection lEditor = fHub.Connect();
         string lSchema = NewSchema();
         // Tag 40 is free in the new schema, so A gets it: the key is the tag shifted left by 3
         // with the 64-bit wire type of a double in the low bits.
         uint lKeyA = Schema.RegisterSchemaEntry(lEditor, lSchema, "A", "double", "o", 40);
         Assert.Equal((40u << 3) | TByteBuffer.wt64Bit, lKeyA);
         // the preferred tag is taken: the lowest free one from 32 on
         Assert.Equal((32u << 3) | TByteBuffer.wtLengthDelimited, Schema.RegisterSchemaEntry(lEditor, lSchema, "B", "string", "", 40));
         // Listening starts after both fields exist, so the signals taken next come only from the
         // rename and the removal.
         BlockingCollection<string> lSignals = Listen(fHub.Connect(), lSchema);

         Assert.True(Schema.RenameSchemaEntry(lEditor, lSchema, "A", "A2", lKeyA, "double", "o"));
         // A rename is signalled as a removal of the old name followed by the field in full under
         // its new name, with type, options and the unchanged key.
         Assert.Equal($"{Schema.keyRemove}=A", Next(lSignals));
         Assert.Equal(new[] { $"{IMB5ProtocolEntities.Name}=A2", $"{IMB5ProtocolEntities.Type}=double", $"{IMB5ProtocolEntities.Options}=o", $"{IMB5ProtocolEntities.Key}={lKeyA}" },
                      new[] { Next(lSignals), Next(lSignals), Next(lSignals), Next(lSignals) });
         Assert.True(Schema.RemoveSchemaEntry(lEditor, lSchema, "B"));
         // Removing B signals only its name.
         Assert.Equal($"{Schema.keyRemove}=B", Next(lSignals));
         Dictionary<string, TWDSchemaEntry> lFields = Read(lEditor, lSchema);
         // Only A2 remains, with its key and options kept through the rename.
         Assert.Equal(new[] { "A2" }, lFields.Keys);
         Assert.Equal(lKeyA, lFields["A2"].key);
         Assert.Equal("o", lFields["A2"].options);
      }

      [Fact]
      public void RetypeWithMigrationMovesTheDataToTheNewKey()
      {
         TConnection lEditor = fHub.Connect();
         string lBin = StoreData.Bin("bin");
         string lCollection = NewSchema();
         Guid lID = Guid.NewGuid();
         // Items registers Value as a double field, so its key carries the 64-bit wire type before
         // the change.
         StoreData.Items(lEditor, lBin, lCollection, (lID, "x", 1.5));
         uint lOldKey = Read(lEditor, lCollection)["Value"].key;
         // Clearing the low three bits removes the wire type while keeping the tag; the 32-bit
         // wire type a single field needs then goes in its place.
         uint lNewKey = (lOldKey & 0xfffffff8) | TByteBuffer.wt32Bit;

         // The last argument true asks for the stored values to be moved from the old key to the
         // new one.
         Assert.Equal(Schema.ChangeSchemaEntryTypeEnum.CSET_OK,
            Schema.ChangeSchemaEntryType(lEditor, lCollection, lOldKey, "double", "Value", lNewKey, "single", "", true));
         TWDSchemaEntry lField = Read(lEditor, lCollection)["Value"];
         Assert.Equal((lNewKey, "single"), (lField.key, lField.type));
         TByteBuffers lObjects = lEditor.EventEntry(IMB5ProtocolWorld.EventNameCollection("data.bins." + lBin, lCollection)).Request(IMB5ProtocolWorld.Inquire(), out int lResult, 5);
         Assert.Equal(TRequest.reOK, lResult);
         TByteBuffer lBuffer = new TByteBuffer(lObjects.Join());
         List<uint> lKeys = new List<uint>();
         float lValue = float.NaN;
         // Every key of the joined reply is walked; the value under the new key is read as a
         // single, and any other is skipped by its wire type.
         while (lBuffer.Remaining > 0)
         {
            uint lKey = lBuffer.BB_read_uint32();
            lKeys.Add(lKey);
            if (lKey == lNewKey)
               lValue = lBuffer.BB_read_single();
            else
               lBuffer.BB_read_skip(lKey);
         }
         // No value remains under the old key, and 1.5 survives the narrowing because single
         // precision holds it exactly.
         Assert.DoesNotContain(lOldKey, lKeys);
         Assert.Equal(1.5f, lValue);
      }

      [Fact]
      public void SchemaIsAddedRenamedWithItsKeysAndRemoved()
      {
         TConnection lEditor = fHub.Connect();
         string lSchema = NewSchema();
         string lNewName = NewSchema();
         // "Add new schema": an empty request makes it
         Schema.SchemaEntryEvent(lEditor, lSchema).Request(null!, out int lResult);
         Assert.Equal(TRequest.reOK, lResult);
         // The null-forgiving operator is needed because the name list comes back null when the
         // call fails, as the last test shows.
         Assert.Contains(lSchema, Schema.InquireSchemaCollectionNames(lEditor)!);
         // Field A gets a key here so the rename can be shown to carry it over.
         uint lKey = Schema.RegisterSchemaEntry(lEditor, lSchema, "A", "int32", "", 50);

         // The rename moves the fields with their keys to the new name and drops the old name from
         // the list.
         Assert.Equal(Schema.RenameSchemaCollectionEnum.RSC_OK, Schema.RenameSchemaCollection(lEditor, lSchema, lNewName));
         IEnumerable<string> lNames = Schema.InquireSchemaCollectionNames(lEditor)!;
         Assert.DoesNotContain(lSchema, lNames);
         Assert.Contains(lNewName, lNames);
         Assert.Equal(lKey, Read(lEditor, lNewName)["A"].key);
         // another case names the same schema: nothing to copy or remove
         Assert.Equal(Schema.RenameSchemaCollectionEnum.RSC_OK, Schema.RenameSchemaCollection(lEditor, lNewName, lNewName.ToLowerInvariant()));
         // The field is unchanged after renaming to the same name in other case.
         Assert.Equal(lKey, Read(lEditor, lNewName)["A"].key);

         Assert.True(Schema.RemoveSchemaCollection(lEditor, lNewName));
         Assert.DoesNotContain(lNewName, Schema.InquireSchemaCollectionNames(lEditor)!);
      }

      [Fact]
      public void ComparedChangesAreApplied()
      {
         TConnection lEditor = fHub.Connect();
         string lSchema = NewSchema();
         // Tag 60 with the 64-bit wire type, the key given to A explicitly.
         uint lKeyA = (60u << 3) | TByteBuffer.wt64Bit;
         // a new schema in one request: a field with the export's key, one without a key
         TByteBuffers lNewSchema = new TByteBuffers();
         lNewSchema.Add(Schema.AddSchemaEntryToBuffers("A", lKeyA, "double", "x", false));
         lNewSchema.Add(Schema.AddSchemaEntryToBuffers("B", null, "int64", "", false));
         // All entries go out joined in one request on the schema's event.
         Schema.SchemaEntryEvent(lEditor, lSchema).Request(lNewSchema.Join(), out _);
         Dictionary<string, TWDSchemaEntry> lFields = Read(lEditor, lSchema);
         Assert.Equal(lKeyA, lFields["A"].key);
         // B, sent without a key, gets one whose wire type follows its int64 type: var-int.
         Assert.Equal((uint)TByteBuffer.wtVarInt, TByteBuffer.KeyToWireType(lFields["B"].key));

         // a changed type alone keeps the options; a changed key adds the field again in full
         Schema.SchemaEntryEvent(lEditor, lSchema).Request(Schema.AddSchemaEntryToBuffers("A", null, "single", null, false), out _);
         Schema.SchemaEntryEvent(lEditor, lSchema).Request(Schema.AddSchemaEntryToBuffers("B", (70u << 3) | TByteBuffer.wtVarInt, "int64", "", true), out _);
         lFields = Read(lEditor, lSchema);
         // A takes the new type but keeps its options "x" and its key from before.
         Assert.Equal(("single", "x", lKeyA), (lFields["A"].type, lFields["A"].options, lFields["A"].key));
         Assert.Equal((70u << 3) | TByteBuffer.wtVarInt, lFields["B"].key);
      }

      [Fact]
      public void KeysAndMigrationFollowTheFieldTypes()
      {
         // For single the wire type becomes 32-bit while tag 5 stays; a complex type leaves the
         // key as it was.
         Assert.Equal((5u << 3) | TByteBuffer.wt32Bit, Schema.ResetWireTypeOfKeyOnWorldType((5u << 3) | TByteBuffer.wt64Bit, Schema.FIELDTYPE_single));
         Assert.Equal((5u << 3) | TByteBuffer.wt64Bit, Schema.ResetWireTypeOfKeyOnWorldType((5u << 3) | TByteBuffer.wt64Bit, "complex:point"));
         // Migration is allowed from double to int32 but not to string.
         Assert.True(Schema.IsDataMigrationSupported(Schema.FIELDTYPE_double, Schema.FIELDTYPE_int32));
         Assert.False(Schema.IsDataMigrationSupported(Schema.FIELDTYPE_double, Schema.FIELDTYPE_string));
      }

      [Fact]
      public void CallsWithoutAHubReportTheirFailure()
      {
         TConnection lEditor = fHub.Connect();
         // With the connection closed before any call, each call fails: names come back null, the
         // rename can't read its source, the type change can't change the entry and the removal
         // answers false.
         lEditor.Disconnect();
         Assert.Null(Schema.InquireSchemaCollectionNames(lEditor));
         Assert.Equal(Schema.RenameSchemaCollectionEnum.RSC_COULD_NOT_READ_SOURCE_SCHEMA, Schema.RenameSchemaCollection(lEditor, "A", "B"));
         Assert.Equal(Schema.ChangeSchemaEntryTypeEnum.CSET_COULD_NOT_CHANGE_SCHEMA_ENTRY, Schema.ChangeSchemaEntryType(lEditor, "A", 9, "double", "F", 13, "single", "", true));
         Assert.False(Schema.RemoveSchemaCollection(lEditor, "A"));
      }
   }
}
