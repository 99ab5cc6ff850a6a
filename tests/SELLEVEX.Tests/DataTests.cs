/*
 * Tests of the world data client classes against the fixture's hub. They cover TWDCollection
 * objects being committed, read back, removed and truncated; timestamped values and their
 * truncation; TWDKeyValueSet values and their CSV form; ODMatrix4 fields, whether shared between
 * connections or built from a collection of zone pairs; and store statistics. Each test works in a
 * bin with a fresh random name, and most write through one connection and read through another.
 * Where a reader must see what a writer sent, the test first makes a request on the writer's
 * connection, which returns only after the writer's earlier events were handled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using imbhub;
using Newtonsoft.Json.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The world data client classes against the stand-in hub's store.
   /// </summary>
   public class DataTests : IClassFixture<HubFixture>
   {
      /// <summary>
      /// The object type of the Items collection, filled by the handlers registered in Items.
      /// </summary>
      public class TItem
      {
         public string Name = "";
         public double Value;
      }

      /// <summary>
      /// Share is a float, so every object carries a 32-bit field ahead of the double one.
      /// </summary>
      public class TPair
      {
         public float Share;
         public double Trips;
      }

      private readonly HubFixture fHub;

      public DataTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      /// <summary>
      /// "bin" plus the first eight hex digits of a new GUID.
      /// </summary>
      private static string NewBin()
      {
         return "bin" + Guid.NewGuid().ToString("N").Substring(0, 8);
      }

      /// <summary>
      /// Registers the Name and Value fields with handlers that copy received values into the
      /// object. The Name key is handed back to the caller, while the Value key is looked up
      /// through Schema where it is needed.
      /// </summary>
      internal static TWDCollection<TItem> Items(TConnection aConnection, string aBin, out uint aKeyName)
      {
         TWDCollection<TItem> lItems = new TWDData(aConnection).GetBin(aBin).GetCollection<TItem>("Items");
         aKeyName = lItems.Register_field_string("Name", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Name = aValue);
         lItems.Register_field_double("Value", (aID, aObject, aKey, aTimeStamp, aValue) => aObject.Value = aValue);
         return lItems;
      }

      [Fact]
      public void CommittedObjectsAreReadBackAndRemovalsAndTruncatesReachOthers()
      {
         string lBin = NewBin();
         TWDCollection<TItem> lWriter = Items(fHub.Connect(), lBin, out uint lKeyName);
         Guid lID1 = Guid.NewGuid(), lID2 = Guid.NewGuid();
         foreach ((Guid lID, string lName, double lValue) in new[] { (lID1, "one", 1.5), (lID2, "two", -2.0) })
         {
            TItem lItem = lWriter.SetObject(lID);
            // SetValue takes the local field by ref together with the new value; all writes in the
            // loop go out with the single Commit below.
            lWriter.SetValue(lID, lKeyName, ref lItem.Name, lName);
            lWriter.SetValue(lID, lWriter.Schema["Value"].key, ref lItem.Value, lValue);
         }
         lWriter.Commit();

         TWDCollection<TItem> lReader = Items(fHub.Connect(), lBin, out uint lReaderKeyName);
         // Both connections get the same key for Name, because the key comes from the shared
         // schema by name.
         Assert.Equal(lKeyName, lReaderKeyName);
         Assert.True(lReader.Inquire());
         Assert.Equal("one", lReader.Objects[lID1].Name);
         Assert.Equal(-2.0, lReader.Objects[lID2].Value);

         BlockingCollection<string> lSeen = new BlockingCollection<string>();
         // Handlers queue markers, so the test can wait for the removal and the truncate notices
         // in order.
         lReader.OnNoObject += (c, id) => lSeen.Add("removed " + id);
         lReader.OnTruncate += (c) => lSeen.Add("truncated");
         lWriter.SetNoObject(lID1);
         lWriter.Commit();
         Assert.True(lSeen.TryTake(out string? lRemoved, 5000));
         Assert.Equal("removed " + lID1, lRemoved);
         // By the time the removal notice has arrived, the object is already gone from the
         // reader's Objects.
         Assert.False(lReader.Objects.ContainsKey(lID1));
         lWriter.Truncate();
         Assert.True(lSeen.TryTake(out string? lTruncated, 5000));
         Assert.Equal("truncated", lTruncated);
         Assert.Empty(lReader.Objects);
         // A fresh Inquire after the truncate still finds nothing, so the store itself was
         // emptied, not just the reader's copy.
         Assert.True(lReader.Inquire());
         Assert.Empty(lReader.Objects);
      }

      [Fact]
      public void TimestampGroupsAndClearedValuesReachOthers()
      {
         string lBin = NewBin();
         TWDCollection<TItem> lWriter = Items(fHub.Connect(), lBin, out uint lKeyName);
         Guid lID = Guid.NewGuid();
         TItem lItem = lWriter.SetObject(lID);
         lWriter.SetValue(lID, lKeyName, ref lItem.Name, "timed");
         foreach (double lTimeStamp in new[] { 3.2, 4.5 })
            lWriter.SetValue(lID, lWriter.Schema["Value"].key, ref lItem.Value, lTimeStamp * 2, lTimeStamp);
         lWriter.Commit();
         // a request on the writer's own connection comes back after its events reached the store
         lWriter.InquireTimestamps(true);
         TWDCollection<TItem> lReader = Items(fHub.Connect(), lBin, out _);
         Assert.Equal(new[] { 3.2, 4.5 }, lReader.InquireTimestamps(true));

         // the values of timestamp group 3 go, the others stay
         lWriter.TruncateTimestamped(3);
         lWriter.InquireTimestamps(true);
         Assert.Equal(new[] { 4.5 }, lReader.InquireTimestamps(true));

         // a cleared value is gone for others; its object stays
         lWriter.SetNoValue(lID, lKeyName);
         lWriter.Commit();
         lWriter.InquireTimestamps(true);
         TWDCollection<TItem> lLater = Items(fHub.Connect(), lBin, out _);
         Assert.True(lLater.Inquire());
         // The cleared Name is not delivered, so the object keeps the TItem default, the empty
         // string.
         Assert.Equal("", lLater.Objects[lID].Name);
      }

      [Fact]
      public void KeyValueSetValuesAreSharedAndSurviveCSV()
      {
         string lBin = NewBin();
         TWDKeyValueSet lWriter = new TWDData(fHub.Connect()).GetBin(lBin).GetKeyValueSet("parameters");
         // JSON text, and a value holding a tab, a line break and a backslash, to test how CSV
         // carries them.
         lWriter.SetValue("model", "[{\"Name\":\"a\",\"Value\":1}]");
         lWriter.SetValue("tabbed", "x\ty\nz\\");
         TWDKeyValueSet lReader = new TWDData(fHub.Connect()).GetBin(lBin).GetKeyValueSet("parameters");
         Assert.Equal("[{\"Name\":\"a\",\"Value\":1}]", lReader.GetValue("model", ""));
         Assert.Equal("none", lReader.GetValue("missing", "none"));
         // Keys are sorted before comparing, so the order InquireKeys returns does not matter.
         Assert.Equal(new[] { "model", "tabbed" }, lReader.InquireKeys().OrderBy(k => k));

         Dictionary<string, string> lValues = new Dictionary<string, string>();
         Assert.True(lReader.GetValues(lValues));
         // The CSV is one header line plus one data line per key and value.
         string lCSV = TWDKeyValueSet.CSVHeaderLine() + string.Concat(lValues.Select(p => TWDKeyValueSet.CSVDataLine(p.Key, p.Value)));
         // The fingerprint is taken before the values are cleared, so it can be compared after
         // they are loaded back.
         ulong lFingerprint = lReader.Fingerprint();
         // a request on the writer's own connection comes back after its events reached the store
         lWriter.Truncate();
         lWriter.InquireKeys();
         Assert.Empty(lReader.InquireKeys());
         lWriter.FromCSV(lCSV);
         lWriter.InquireKeys();
         Assert.Equal("x\ty\nz\\", lReader.GetValue("tabbed", ""));
         // An equal fingerprint after the reload shows the values came back unchanged.
         Assert.Equal(lFingerprint, lReader.Fingerprint());
      }

      [Fact]
      public void MatrixFieldValuesReachAnotherConnection()
      {
         string lBin = NewBin();
         TConnection lConnection = fHub.Connect();
         // the schema makes it a matrix of doubles
         IMB5ProtocolWorld.SchemaReadKeyOnName(lConnection, "skim", "Distance", TByteBuffer.wt64Bit, "double");
         ODMatrix4<double> lWriter = new TWDData(lConnection).GetBin(lBin).GetMatrixDouble("skim.1");
         foreach (int lZone in new[] { 1, 2, 3 })
         {
            // Zones 1, 2 and 3 on both axes make a 3 by 3 index, so the field has nine cells.
            lWriter.CheckAddToIndexX(lZone);
            lWriter.CheckAddToIndexY(lZone);
         }
         lWriter.SignalIndex();
         // The nine cells get 0, 0.5, 1 and so on up to 4.
         TWDField<double> lField = lWriter.RegisterField("TravelTime", true);
         for (int i = 0; i < lField.Data.Length; i++)
            lField.Data[i] = i * 0.5;
         lField.SignalAllData();

         ODMatrix4<double> lReader = new TWDData(fHub.Connect()).GetBin(lBin).GetMatrixDouble("skim.1");
         Assert.Equal(3, lReader.CountX);
         Assert.Equal(3, lReader.CountY);
         // Registered without the second argument; the reader must get the same key and the data
         // the writer sent.
         TWDField<double> lReadField = lReader.RegisterField("TravelTime");
         Assert.Equal(lField.Key, lReadField.Key);
         Assert.Equal(lField.Data, lReadField.Data);
      }

      [Fact]
      public void ACollectionOfZonePairsConvertsToAMatrix()
      {
         string lBin = NewBin();
         TConnection lConnection = fHub.Connect();
         TWDCollection<TPair> lPairs = new TWDData(lConnection).GetBin(lBin).GetCollection<TPair>("od");
         // a single (32-bit) field before the double one in every object
         uint lKeyShare = lPairs.Register_field_single("Share", (i, o, k, t, v) => o.Share = v);
         uint lKeyTrips = lPairs.Register_field_double("Trips", (i, o, k, t, v) => o.Trips = v);
         foreach ((int lFrom, int lTo) in new[] { (1, 1), (1, 2), (2, 1), (2, 2) })
         {
            // The id is made from the zone pair, so each object stands for one cell of the matrix.
            Guid lID = ODValue3.CreateID(lFrom, lTo);
            TPair lPair = lPairs.SetObject(lID);
            lPairs.SetValue(lID, lKeyShare, ref lPair.Share, 0.5f);
            // Trips is from * 10 + to: 11, 12, 21 and 22 for the four pairs.
            lPairs.SetValue(lID, lKeyTrips, ref lPair.Trips, lFrom * 10 + lTo);
         }
         lPairs.Commit();
         lPairs.Inquire();
         TWDBin lSrcBin = new TWDData(lConnection).GetBin(lBin);
         // v => v copies each value unchanged from the od collection into a matrix named odm.0 in
         // the same bin.
         Assert.True(ODMatrix4<double>.ConvertMatrix(v => v, lSrcBin, "od", lSrcBin, "odm.0"));
         ODMatrix4<double> lMatrix = new TWDData(fHub.Connect()).GetBin(lBin).GetMatrixDouble("odm.0");
         // The cells come out ordered by from-zone and then to-zone, and Trips is read despite the
         // single field before it.
         Assert.Equal(new[] { 11.0, 12, 21, 22 }, lMatrix.RegisterField("Trips").Data);
      }

      [Fact]
      public void StatisticsCountWhatWasWritten()
      {
         string lBin = NewBin();
         TConnection lConnection = fHub.Connect();
         TWDCollection<TItem> lItems = Items(lConnection, lBin, out uint lKeyName);
         TItem lItem = lItems.SetObject(Guid.NewGuid());
         // A 1000-character name, so the collection's object size must reach at least 1000.
         lItems.SetValue(Guid.NewGuid(), lKeyName, ref lItem.Name, new string('x', 1000));
         lItems.Commit();
         new TWDData(lConnection).GetBin(lBin).GetKeyValueSet("kv").SetValue("k", "v");
         // The usual barrier, so the statistics include the writes above.
         lConnection.EventEntry("test.nobody").Request(new byte[0], out _);

         JObject? lStatistics = TWDData.RequestStatistics(lConnection.EventEntry("data"), lBin);
         Assert.NotNull(lStatistics);
         Assert.True((ulong)TWDData.GetCollectionStatistics(lStatistics!, lBin, "Items")!["sizeObjects"]! >= 1000);
         Assert.True((ulong)TWDData.GetKeyValueSetStatistics(lStatistics!, lBin, "kv")!["sizeObjects"]! > 0);
         // The bin size exceeds 1000 because it includes the Items collection.
         Assert.True((ulong)TWDData.GetBinStatistics(lStatistics!, lBin)!["size"]! > 1000);
         Assert.True(new TWDData(lConnection).BinExists(lBin));

         // a report of two stores: each store's size holds only its own bins
         Guid lStore1 = Guid.NewGuid(), lStore2 = Guid.NewGuid();
         JObject lTwoStores = new JObject();
         // A hand-built report: each store id starts a store's block, followed by a bin name, an
         // object size and a key-value set name.
         TWDData.DecodeStatistics(new TByteBuffers(TByteBuffer.BB_join(
            TByteBuffer.BB_key_guid(IMB5ProtocolWorld.IMB5_STORE_ID, lStore1),
            TByteBuffer.BB_key_string(TStoreItem.keyStatBinName, "a"),
            TByteBuffer.BB_key_uint64(TStoreItem.keyStatSizeObjects, 100),
            TByteBuffer.BB_key_string(TStoreItem.keyStatKeyValueSetName, "kv"),
            TByteBuffer.BB_key_guid(IMB5ProtocolWorld.IMB5_STORE_ID, lStore2),
            TByteBuffer.BB_key_string(TStoreItem.keyStatBinName, "b"),
            TByteBuffer.BB_key_uint64(TStoreItem.keyStatSizeObjects, 7),
            TByteBuffer.BB_key_string(TStoreItem.keyStatKeyValueSetName, "kv"))), lTwoStores, null, new TStreamCache());
         // The results are keyed by store id as 32 hex digits: store 1 is 100 and store 2 is 7, so
         // no store's size includes the other's bins.
         Assert.Equal(100ul, (ulong)lTwoStores[lStore1.ToString("N")]!["size"]!);
         Assert.Equal(7ul, (ulong)lTwoStores[lStore2.ToString("N")]!["size"]!);
      }
   }
}
