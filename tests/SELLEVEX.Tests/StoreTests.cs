using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;
using Xunit;
using static System.FormattableString;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The world store of the stand-in hub, driven by the core's request builders and raw events.
   /// </summary>
   public class StoreTests : IClassFixture<HubFixture>
   {
      private const uint keyA = (40 << 3) | TByteBuffer.wt64Bit;
      private const uint keyS = (42 << 3) | TByteBuffer.wtLengthDelimited;

      private readonly HubFixture fHub;

      public StoreTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private static string NewName(string aBase)
      {
         return aBase + Guid.NewGuid().ToString("N").Substring(0, 8);
      }

      /// <summary>
      /// The payloads signalled on an event, from when the hub has the subscription.
      /// </summary>
      private static BlockingCollection<byte[]> Listen(TConnection aConnection, string aEventName)
      {
         BlockingCollection<byte[]> lPayloads = new BlockingCollection<byte[]>();
         aConnection.EventEntry(aEventName).Subscribe().OnEvent += (e, b) => lPayloads.Add(b.Buffer[b.Offset..b.Limit]);
         aConnection.EventEntry("test.nobody").Request(new byte[0], out _);
         return lPayloads;
      }

      private static TByteBuffers Wait(BlockingCollection<byte[]> aPayloads)
      {
         Assert.True(aPayloads.TryTake(out byte[]? lPayload, 5000), "nothing signalled");
         return new TByteBuffers(lPayload!);
      }

      private static TByteBuffers Request(TConnection aConnection, string aEventName, byte[] aRequest)
      {
         TByteBuffers lAnswers = aConnection.EventEntry(aEventName).Request(aRequest, out int lResult, 5);
         Assert.Equal(TRequest.reOK, lResult);
         return lAnswers;
      }

      /// <summary>
      /// The fields of payloads as "key=value", values read by wire type; aGuidKeys hold guids.
      /// </summary>
      private static List<string> Fields(TByteBuffers aPayloads, params uint[] aGuidKeys)
      {
         List<string> lFields = new List<string>();
         foreach (byte[] lPayload in aPayloads.Buffers)
         {
            TByteBuffer lBuffer = new TByteBuffer(lPayload);
            while (lBuffer.Remaining > 0)
            {
               uint lKey = lBuffer.BB_read_uint32();
               switch (TByteBuffer.KeyToWireType(lKey))
               {
                  case TByteBuffer.wtVarInt: lFields.Add(Invariant($"{lKey}={lBuffer.BB_read_uint64()}")); break;
                  case TByteBuffer.wt64Bit: lFields.Add(Invariant($"{lKey}={lBuffer.BB_read_double()}")); break;
                  case TByteBuffer.wt32Bit: lFields.Add(Invariant($"{lKey}={lBuffer.BB_read_single()}")); break;
                  default: lFields.Add($"{lKey}=" + (aGuidKeys.Contains(lKey) ? lBuffer.BB_read_guid().ToString() : lBuffer.BB_read_string())); break;
               }
            }
         }
         return lFields;
      }

      /// <summary>
      /// The buffer at the value of the first field aKey in the answers.
      /// </summary>
      private static TByteBuffer Find(TByteBuffers aPayloads, uint aKey)
      {
         foreach (byte[] lPayload in aPayloads.Buffers)
         {
            TByteBuffer lBuffer = new TByteBuffer(lPayload);
            while (lBuffer.Remaining > 0)
            {
               uint lKey = lBuffer.BB_read_uint32();
               if (lKey == aKey)
                  return lBuffer;
               lBuffer.BB_read_skip(lKey);
            }
         }
         throw new Exception($"no key {aKey} in the answer");
      }

      [Fact]
      public void BinIsOpenedListedRenamedAndRemoved()
      {
         TConnection lWatcher = fHub.Connect();
         TConnection lClient = fHub.Connect();
         BlockingCollection<byte[]> lSignals = Listen(lWatcher, "data");
         string lBin = NewName("bin");
         string lNew = lBin + ".renamed";
         Request(lClient, "data", IMB5ProtocolWorld.Open(lBin));
         Assert.Equal(new[] { "112=1", "98=" + lBin }, Fields(Wait(lSignals)));
         List<string> lBins = Fields(Request(lClient, "data", IMB5ProtocolWorld.Inquire()), IMB5ProtocolWorld.IMB5_STORE_ID);
         Assert.StartsWith("10=", lBins[0]);
         Assert.Equal("112=1", lBins[lBins.IndexOf("98=" + lBin) - 1]);
         Request(lClient, "data", TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyRenameBinOld, lBin), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyRenameBinNew, lNew)));
         Assert.Equal(new[] { "90=" + lBin, "112=1", "98=" + lNew }, Fields(Wait(lSignals)));
         Request(lClient, "data", IMB5ProtocolWorld.Remove(lNew));
         Assert.Equal(new[] { "90=" + lNew }, Fields(Wait(lSignals)));
         Assert.DoesNotContain("98=" + lNew, Fields(Request(lClient, "data", IMB5ProtocolWorld.Inquire()), IMB5ProtocolWorld.IMB5_STORE_ID));
      }

      [Fact]
      public void BinItemsAreListedClosedAndCopied()
      {
         TConnection lClient = fHub.Connect();
         string lBin = NewName("bin");
         string lBinEvent = "data.bins." + lBin;
         Request(lClient, lBinEvent, IMB5ProtocolWorld.Open("c"));
         Request(lClient, lBinEvent, IMB5ProtocolWorld.OpenAlt("k"));
         Request(lClient, lBinEvent, IMB5ProtocolWorld.OpenMatrix("m.0"));
         Assert.Contains("98=" + lBin, Fields(Request(lClient, "data", IMB5ProtocolWorld.Inquire()), IMB5ProtocolWorld.IMB5_STORE_ID));
         Assert.NotEqual(0, Request(lClient, lBinEvent, TByteBuffer.BB_key_string((uint)IMB5ProtocolWorld.EventKeys.CloseMatrix, "m.0")).TotalRemaining);
         Assert.Equal(new[] { "112=1", "98=c", "112=1", "26=k", "112=0", "50=m.0" }, Fields(Request(lClient, lBinEvent, IMB5ProtocolWorld.Inquire())));
         Assert.True(Request(lClient, lBinEvent, TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyCopyBin, lBin + ".copy")).ContainsKey(IMB5ProtocolWorld.keyCopyBin));
         Assert.Equal(new[] { "c", "k", "m.0" }, Fields(Request(lClient, lBinEvent + ".copy", IMB5ProtocolWorld.Inquire())).Where((f) => !f.StartsWith("112=")).Select((f) => f.Split('=')[1]));
      }

      [Fact]
      public void SchemaKeysAreGivenOnceAndKept()
      {
         TConnection lFirst = fHub.Connect();
         TConnection lSecond = fHub.Connect();
         string lSchema = NewName("S").ToUpperInvariant();
         BlockingCollection<byte[]> lSignals = Listen(lSecond, "schema.collections." + lSchema);
         uint lKeyA = IMB5ProtocolWorld.SchemaReadKeyOnName(lFirst, lSchema, "A", TByteBuffer.wt64Bit, "double", "", 40);
         Assert.Equal((40u << 3) | TByteBuffer.wt64Bit, lKeyA);
         // a used and a reserved preferred tag give the lowest free tag from 32 on
         Assert.Equal((32u << 3) | TByteBuffer.wtLengthDelimited, IMB5ProtocolWorld.SchemaReadKeyOnName(lFirst, lSchema, "B", TByteBuffer.wtLengthDelimited, "string", "", 40));
         Assert.Equal((33u << 3) | TByteBuffer.wtVarInt, IMB5ProtocolWorld.SchemaReadKeyOnName(lFirst, lSchema, "C", TByteBuffer.wtVarInt, "int32", "", 12));
         Assert.Equal(lKeyA, IMB5ProtocolWorld.SchemaReadKeyOnName(lSecond, lSchema, "A", TByteBuffer.wt64Bit, "double", "", 50));
         Dictionary<string, TWDSchemaEntry> lSchemaRead = new Dictionary<string, TWDSchemaEntry>();
         Assert.True(IMB5ProtocolWorld.SchemaRead(lSecond, lSchema, lSchemaRead));
         Assert.Equal(new[] { "A", "B", "C" }, lSchemaRead.Keys.Order());
         Assert.Equal("double", lSchemaRead["A"].type);
         Assert.Contains(lSchema, IMB5ProtocolWorld.SchemasReadSorted(lSecond));
         Dictionary<string, TWDSchemaEntry> lSignalled = new Dictionary<string, TWDSchemaEntry>();
         IMB5ProtocolWorld.SchemaHandleUpdate(new TByteBuffer(Wait(lSignals).Join()), lSignalled);
         Assert.Equal(lKeyA, lSignalled["A"].key);
      }

      [Fact]
      public void ObjectsAreReadBackByAnotherConnection()
      {
         TConnection lWriter = fHub.Connect();
         TConnection lReader = fHub.Connect();
         string lBinEvent = "data.bins." + NewName("bin");
         Request(lWriter, lBinEvent, IMB5ProtocolWorld.Open("Items"));
         TEventEntry lItems = lWriter.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinEvent, "Items"));
         Guid lID1 = Guid.NewGuid();
         Guid lID2 = Guid.NewGuid();
         Guid lID3 = Guid.NewGuid();
         lItems.SignalEvent(TByteBuffer.BB_join(
            TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID1), TByteBuffer.BB_key_string(keyS, "x"), TByteBuffer.BB_key_double(keyA, 1.5),
            TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID2), TByteBuffer.BB_key_double(keyA, 2),
            TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID3), TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, 5), TByteBuffer.BB_key_double(keyA, 7)));
         lItems.SignalEvent(TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID3), TByteBuffer.BB_key_double(keyA, 3)));
         lItems.SignalEvent(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.NoObject, lID2));
         Request(lWriter, lItems.EventName, IMB5ProtocolWorld.Inquire());
         string lEvent = IMB5ProtocolWorld.EventNameCollection(lBinEvent, "Items");
         Assert.Equal(new[] { "98=" + lID1, "321=1.5", "338=x", "98=" + lID3, "321=3", "105=5", "321=7" },
                      Fields(Request(lReader, lEvent, IMB5ProtocolWorld.Inquire()), IMB5ProtocolEntities.ID));
         Assert.Equal(new[] { "98=" + lID1, "321=1.5", "338=x", "98=" + lID3, "321=3" },
                      Fields(Request(lReader, lEvent, IMB5ProtocolWorld.Inquire("", 6, 10)), IMB5ProtocolEntities.ID));
      }

      [Fact]
      public void TruncatesDropTimestampGroupsAndAllObjects()
      {
         TConnection lClient = fHub.Connect();
         string lBinEvent = "data.bins." + NewName("bin");
         Request(lClient, lBinEvent, IMB5ProtocolWorld.Open("Items"));
         TEventEntry lItems = lClient.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinEvent, "Items"));
         lItems.SignalEvent(TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, Guid.NewGuid()),
            TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, 3.2), TByteBuffer.BB_key_double(keyA, 1),
            TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, 4.5), TByteBuffer.BB_key_double(keyA, 2)));
         byte[] lQueryTimestamp = TByteBuffer.BB_key_double(IMB5ProtocolEntities.QueryTimestamp, 0);
         Assert.Equal(new[] { "105=3.2", "105=4.5" }, Fields(Request(lClient, lItems.EventName, lQueryTimestamp)));
         lItems.SignalEvent(TByteBuffer.BB_key_int32(IMB5ProtocolEntities.TruncateTimestamped, 3));
         Assert.Equal(new[] { "105=4.5" }, Fields(Request(lClient, lItems.EventName, lQueryTimestamp)));
         lItems.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolEntities.Truncate, ""));
         Assert.Equal(0, Request(lClient, lItems.EventName, IMB5ProtocolWorld.Inquire()).TotalRemaining);
      }

      [Fact]
      public void FingerprintFollowsContentAndCopies()
      {
         TConnection lClient = fHub.Connect();
         string lBin = NewName("bin");
         string lBinEvent = "data.bins." + lBin;
         byte[] lFirst = TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, Guid.NewGuid()), TByteBuffer.BB_key_double(keyA, 1));
         byte[] lSecond = TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, Guid.NewGuid()), TByteBuffer.BB_key_string(keyS, "y"));
         TEventEntry[] lCollections = new[] { "Ordered", "Reversed" }.Select((n) =>
         {
            Request(lClient, lBinEvent, IMB5ProtocolWorld.Open(n));
            return lClient.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinEvent, n));
         }).ToArray();
         lCollections[0].SignalEvent(TByteBuffer.BB_join(lFirst, lSecond));
         lCollections[1].SignalEvent(TByteBuffer.BB_join(lSecond, lFirst));
         Request(lClient, lCollections[0].EventName, TByteBuffer.BB_key_string(IMB5ProtocolEntities.NameCopy, lBin + ".other/Copy"));
         ulong lFingerprint = IMB5ProtocolWorld.Fingerprint(lCollections[0]);
         Assert.NotEqual(0ul, lFingerprint);
         Assert.Equal(lFingerprint, IMB5ProtocolWorld.Fingerprint(lCollections[1]));
         Assert.Equal(lFingerprint, IMB5ProtocolWorld.Fingerprint(lClient.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinEvent + ".other", "Copy"))));
         lCollections[1].SignalEvent(TByteBuffer.BB_join(lFirst, TByteBuffer.BB_key_double(keyA, 2)));
         Assert.NotEqual(lFingerprint, IMB5ProtocolWorld.Fingerprint(lCollections[1]));
      }

      [Fact]
      public void KeyValuePairsAreSetRemovedAndTruncated()
      {
         TConnection lWriter = fHub.Connect();
         TConnection lReader = fHub.Connect();
         string lBinEvent = "data.bins." + NewName("bin");
         Request(lWriter, lBinEvent, IMB5ProtocolWorld.OpenAlt("settings"));
         TEventEntry lSet = lWriter.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinEvent, "settings"));
         // sent as a stream: the store puts its parts together first
         lSet.SignalEventOrStream(TByteBuffer.BB_join(
            TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, "a"), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, "1"),
            TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, "b"), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, "2")), 0);
         lSet.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKeyRemoved, "a"));
         Request(lWriter, lSet.EventName, IMB5ProtocolWorld.Inquire());
         Assert.Equal(new[] { "98=b", "26=2" }, Fields(Request(lReader, lSet.EventName, IMB5ProtocolWorld.Inquire())));
         lSet.SignalEvent(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyTruncate, ""));
         Assert.Equal(0, Request(lWriter, lSet.EventName, IMB5ProtocolWorld.Inquire()).TotalRemaining);
      }

      [Fact]
      public void MatrixFieldKeepsItsValuesWhenTheIndexGrows()
      {
         TConnection lClient = fHub.Connect();
         string lBinEvent = "data.bins." + NewName("bin");
         Request(lClient, lBinEvent, IMB5ProtocolWorld.OpenMatrix("trips"));
         TEventEntry lMatrix = lClient.EventEntry(IMB5ProtocolWorld.EventNameMatrix(lBinEvent, "trips"));
         uint lField = (40 << 3) | TByteBuffer.wt64Bit;
         Request(lClient, lMatrix.EventName, TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixFields, new[] { lField }));
         lMatrix.SignalEvent(TByteBuffer.BB_join(TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexX, new[] { 1, 2 }),
                                                 TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexY, new[] { 10, 20 })));
         lMatrix.SignalEvent(TByteBuffer.BB_join(TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, lField), TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldStart, 1),
                                                 TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyFieldData, new[] { 5.0, 6.0 })));
         TByteBuffers lIndex = Request(lClient, lMatrix.EventName, IMB5ProtocolWorld.Inquire("double"));
         Assert.Equal(new[] { 1, 2 }, Find(lIndex, IMB5ProtocolWorld.keyMatrixIndexX).BB_read_vector_data<int>());
         Assert.Equal(new[] { 10, 20 }, Find(lIndex, IMB5ProtocolWorld.keyMatrixIndexY).BB_read_vector_data<int>());
         Assert.Equal(new[] { lField }, Find(lIndex, IMB5ProtocolWorld.keyMatrixFields).BB_read_vector_data<uint>());
         byte[] lFieldRequest = TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, lField);
         Assert.Equal(new[] { double.NaN, 5, 6, double.NaN }, Find(Request(lClient, lMatrix.EventName, lFieldRequest), IMB5ProtocolWorld.keyFieldData).BB_read_vector_data<double>());
         lMatrix.SignalEvent(TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexX, new[] { 1, 2, 3 }));
         Assert.Equal(new[] { double.NaN, 5, double.NaN, 6, double.NaN, double.NaN }, Find(Request(lClient, lMatrix.EventName, lFieldRequest), IMB5ProtocolWorld.keyFieldData).BB_read_vector_data<double>());
      }

      [Fact]
      public void StatisticsCountWhatWasWritten()
      {
         TConnection lClient = fHub.Connect();
         string lBin = NewName("bin");
         string lBinEvent = "data.bins." + lBin;
         Request(lClient, lBinEvent, IMB5ProtocolWorld.Open("Items"));
         Request(lClient, lBinEvent, IMB5ProtocolWorld.OpenAlt("settings"));
         Guid lID = Guid.NewGuid();
         byte[] lObject = TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, lID), TByteBuffer.BB_key_double(keyA, 1.5));
         byte[] lTimed = TByteBuffer.BB_key_double(keyA, 3);
         byte[] lPair = TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, "a"), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, "value"));
         lClient.EventEntry(IMB5ProtocolWorld.EventNameCollection(lBinEvent, "Items")).SignalEvent(TByteBuffer.BB_join(lObject, TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, 2), lTimed));
         lClient.EventEntry(IMB5ProtocolWorld.EventNameKeyValueSets(lBinEvent, "settings")).SignalEvent(lPair);
         // the report as TWDData.DecodeStatistics reads it: an item's sizes come before its name
         TByteBuffers lAnswer = Request(lClient, "data", TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyReport, lBin));
         List<string> lReport = Fields(lAnswer, IMB5ProtocolWorld.IMB5_STORE_ID);
         string Before(string aName, uint aKey) => lReport.Take(lReport.IndexOf(aName)).Last((f) => f.StartsWith(aKey + "="));
         Assert.StartsWith("10=", lReport[0]);
         Assert.Equal("112=1", Before("10410=" + lBin, IMB5ProtocolWorld.IMB5_LOADED));
         Assert.Equal(Invariant($"10488={lObject.Length}"), Before("10426=Items", 10488));
         Assert.Equal(Invariant($"10552={lTimed.Length}"), Before("10426=Items", 10552));
         Assert.Equal(new[] { 2.0 }, Find(lAnswer, 10562).BB_read_vector_data<double>());
         Assert.Equal(Invariant($"10488={lPair.Length}"), Before("10418=settings", 10488));
      }
   }
}
