/*
 * Tests the store calls behind the store editor's jobs against one hub shared by the class. All
 * but the last test log in through Login, seed data (mostly with SetObjects), run one store
 * operation and read the outcome back through RestTests.Rows, BinGet or fingerprints before
 * logging out. The last test only round-trips world ids and needs no hub.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The calls the store editor's REST jobs make on the stand-in store (TRestApiV1, the
   /// GeoPackage its collection tab reads) and the world ids of its column menu.
   /// </summary>
   public class StoreEditorTests : IClassFixture<HubFixture>
   {
      /// <summary>
      /// xUnit creates the fixture once for the class, so every test here talks to the same hub.
      /// </summary>
      private readonly HubFixture fHub;

      public StoreEditorTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private TRestApiV1 Login()
      {
         // The returned API is already logged in. The assertion stops the test on any status other
         // than OK, so callers never see a failed login.
         TRestApiV1 lApi = new TRestApiV1(fHub.RestURI);
         Assert.Equal(System.Net.HttpStatusCode.OK, lApi.Login("editor@example.org", TRest.SHA256HashPassword("secret")));
         return lApi;
      }

      /// <summary>
      /// Three objects (Name, Value, SHAPE) in collection aCollection of bin aBin; their ids.
      /// </summary>
      private static Guid[] SetObjects(TRestApiV1 aApi, string aBin, string aCollection)
      {
         // SHAPE is typed complex:geometry before any object is set. The collection tab test reads
         // that type back from the GeoPackage schema.
         Assert.True(aApi.SchemaSet(aCollection, new Dictionary<string, string> { ["SHAPE"] = "complex:geometry" }));
         Guid[] lIDs = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
         // Object i gets Name "object"+i, Value i+0.5 and a ring of four points closing at its
         // start. For i = 1 that is "object1", 1.5 and (1 0, 2 0, 2 1, 1 0), whose third point (2,
         // 1) is checked when the GeoPackage is read.
         Assert.True(aApi.CollectionSet(aBin, aCollection, new JArray(lIDs.Select((id, i) => new JObject
         {
            ["id"] = id.ToString(),
            ["Name"] = "object" + i,
            ["Value"] = i + 0.5,
            ["SHAPE"] = $"POLYGON(({i} 0,{i + 1} 0,{i + 1} 1,{i} 0))"
         }))));
         return lIDs;
      }

      [Fact]
      public void ACollectionTabReadsTheFirstObjectsOfTheGeoPackageWithTheSchemaAndTotal()
      {
         TRestApiV1 lApi = Login();
         string lBin = StoreData.Bin("editor"), lCollection = StoreData.Bin("parcels");
         Guid[] lIDs = SetObjects(lApi, lBin, lCollection);

         Dictionary<string, TWDSchemaEntry> lSchema = new Dictionary<string, TWDSchemaEntry>();
         using Stream lStream = lApi.CollectionGet(lBin, lCollection, null!, "gpkg", GeometryFormat.Invariant, null!, 2);
         // CollectionGet was given 2 as its last argument, so the table holds two rows while the
         // out total still counts all three objects.
         DataTable lTable = GeoPackageReader.ReadFromStream(lStream, lBin + "/" + lCollection, out int lTotalCount, lSchema);

         Assert.Equal(3, lTotalCount);
         Assert.Equal(2, lTable.Rows.Count);
         // Value holds doubles such as 0.5, so its schema key carries the 64-bit wire type.
         Assert.Equal(((uint)TByteBuffer.wt64Bit, "double"), (TByteBuffer.KeyToWireType(lSchema["Value"].key), lSchema["Value"].type));
         Assert.Equal("complex:geometry", lSchema["SHAPE"].type);
         // The row is found by id rather than by index, so the checks hold whatever order the two
         // rows come in.
         DataRow lRow = lTable.Rows.Cast<DataRow>().Single((r) => Guid.Parse((string)r["id"]) == lIDs[1]);
         Assert.Equal("object1", lRow["Name"]);
         Assert.Equal(1.5, lRow["Value"]);
         TWDGeometry lShape = new TWDGeometry((string)lRow["SHAPE"]);
         Assert.Equal(4, lShape.Parts[0].Points.Count);
         Assert.Equal((2.0, 1.0), (lShape.Parts[0].Points[2].x, lShape.Parts[0].Points[2].y));
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void GridEditsAndWindingFixesAreSetByIdAndANoIdRowRemovesItsObject()
      {
         TRestApiV1 lApi = Login();
         string lBin = StoreData.Bin("editor"), lCollection = StoreData.Bin("parcels");
         Guid[] lIDs = SetObjects(lApi, lBin, lCollection);
         // Object 0's shape is read back from the store and reversed, giving the opposite winding
         // to send as a fix.
         TWDGeometry lReversed = new TWDGeometry(RestTests.Rows(lApi, lBin, lCollection).Single((r) => (string?)r["id"] == lIDs[0].ToString())["SHAPE"]!.ToString());
         lReversed.Reverse();

         // One set carries three kinds of row: an edit by id, a cleared cell, and a "noid" row
         // that removes object 2.
         Assert.True(lApi.CollectionSet(lBin, lCollection, new JArray(
            new JObject { ["id"] = lIDs[0].ToString(), ["Name"] = "edited", ["SHAPE"] = lReversed.GetJSON() },
            // "Clear values" on a number column sends its cleared cell as an empty text
            new JObject { ["id"] = lIDs[1].ToString(), ["Value"] = "" },
            new JObject { ["noid"] = lIDs[2].ToString() })));

         JArray lRows = RestTests.Rows(lApi, lBin, lCollection);
         // Three objects less the removed one leave two.
         Assert.Equal(2, lRows.Count);
         JObject lEdited = lRows.OfType<JObject>().Single((r) => (string?)r["id"] == lIDs[0].ToString());
         Assert.Equal("edited", (string?)lEdited["Name"]);
         // Value was not sent for object 0, so it keeps 0 + 0.5.
         Assert.Equal(0.5, (double)lEdited["Value"]!);
         Assert.Equal(lReversed.GetJSON(), new TWDGeometry(lEdited["SHAPE"]!.ToString()).GetJSON());
         JObject lCleared = lRows.OfType<JObject>().Single((r) => (string?)r["id"] == lIDs[1].ToString());
         // The empty text clears Value to null, and Name keeps its earlier value.
         Assert.Equal(("object1", null), ((string?)lCleared["Name"], lCleared["Value"]));
         Assert.DoesNotContain(lRows, (r) => (string?)r["id"] == lIDs[2].ToString());
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void ACollectionIsCopiedToAnotherBinUnderANewName()
      {
         TRestApiV1 lApi = Login();
         string lBin = StoreData.Bin("editor"), lOther = StoreData.Bin("editor.other");
         SetObjects(lApi, lBin, "parcels");

         // The copy creates the target collection under its new name in the other bin.
         Assert.True(lApi.CollectionCopy(lBin, "parcels", lOther, "parcels.AM"));

         Assert.Equal(new[] { "parcels.AM" }, lApi.BinGet(lOther).Item1);
         Assert.Equal(3, RestTests.Rows(lApi, lOther, "parcels.AM").Count);
         // Equal fingerprints show the objects arrived unchanged. Copying a collection that does
         // not exist returns false.
         Assert.Equal(lApi.CollectionFingerprint(lBin, "parcels"), lApi.CollectionFingerprint(lOther, "parcels.AM"));
         Assert.False(lApi.CollectionCopy(lBin, "nothing", lOther, "nothing"));
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void ACollectionIsTruncatedUnloadedAndRemoved()
      {
         TRestApiV1 lApi = Login();
         string lBin = StoreData.Bin("editor");
         SetObjects(lApi, lBin, "parcels");
         SetObjects(lApi, lBin, "roads");

         Assert.True(lApi.CollectionTruncate(lBin, "parcels"));
         Assert.Empty(RestTests.Rows(lApi, lBin, "parcels"));
         // Unloading leaves the objects readable, as the three rows read next show.
         Assert.True(lApi.CollectionUnload(lBin, "roads"));
         Assert.Equal(3, RestTests.Rows(lApi, lBin, "roads").Count);
         Assert.True(lApi.CollectionRemove(lBin, "roads"));
         // Truncated parcels is still listed; only the removed roads is gone. Item1 of BinGet
         // lists collections.
         Assert.Equal(new[] { "parcels" }, lApi.BinGet(lBin).Item1);
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void AKeyValueSetLosesAKeySetToNullIsCopiedByItsValuesAndIsRemoved()
      {
         TRestApiV1 lApi = Login();
         string lBin = StoreData.Bin("editor"), lOther = StoreData.Bin("editor.other");
         Assert.True(lApi.KeyValueSetSet(lBin, "parameters", new JObject { ["colour"] = "red", ["size"] = "10" }));

         // Setting a key to null deletes it, leaving only colour.
         Assert.True(lApi.KeyValueSetSet(lBin, "parameters", new JObject { ["size"] = null }));
         JObject lValues = (JObject)lApi.KeyValueSetGet(lBin, "parameters");
         Assert.Equal(new[] { "colour" }, lValues.Properties().Select((p) => p.Name));
         // The remaining values are written into the other bin, and the equal fingerprints that
         // follow show the copy matches.
         Assert.True(lApi.KeyValueSetSet(lOther, "parameters", lValues));
         Assert.Equal(lApi.KeyValueSetFingerprint(lBin, "parameters"), lApi.KeyValueSetFingerprint(lOther, "parameters"));

         Assert.True(lApi.KeyValueSetRemove(lBin, "parameters"));
         // Item2 of BinGet lists key/value sets, so after the removal only the copy in the other
         // bin remains.
         Assert.Empty(lApi.BinGet(lBin).Item2);
         Assert.Equal(new[] { "parameters" }, lApi.BinGet(lOther).Item2);
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void ABinIsRenamed()
      {
         TRestApiV1 lApi = Login();
         string lBin = StoreData.Bin("editor"), lRenamed = StoreData.Bin("renamed");
         SetObjects(lApi, lBin, "parcels");

         // The rename keeps the bin's contents, which the three parcels rows read under the new
         // name confirm.
         Assert.True(lApi.BinRename(lBin, lRenamed));

         string[] lBins = lApi.BinsGet();
         Assert.Contains(lRenamed, lBins);
         Assert.DoesNotContain(lBin, lBins);
         Assert.Equal(3, RestTests.Rows(lApi, lRenamed, "parcels").Count);
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void AWorldIDCarriesObjectIDDimensionAndSuffix()
      {
         // Object id 1234, dimension 70000 and suffix "AM" are each decoded back unchanged.
         Guid lID = IMB5ProtocolWorld.WorldIDAndDimension(1234, 70000, "AM");
         Assert.Equal(1234, IMB5ProtocolWorld.ID1FromWorldID(lID));
         Assert.Equal(70000, IMB5ProtocolWorld.DimensionFromWorldID(lID));
         Assert.Equal("AM", IMB5ProtocolWorld.SuffixFromWorldID(lID));
         // The collection view and copy dimensions take Data2 as the dimension.
         Assert.Equal(3, new GuidMembers(IMB5ProtocolWorld.WorldIDAndDimension(12, 3, 0u)).Data2);
         // A zero dimension and zero suffix decode as 0 and an empty suffix.
         Guid lRenumbered = IMB5ProtocolWorld.WorldIDAndDimension(2, 0, 0u);
         Assert.Equal((2, 0, ""), (IMB5ProtocolWorld.ID1FromWorldID(lRenumbered), IMB5ProtocolWorld.DimensionFromWorldID(lRenumbered), IMB5ProtocolWorld.SuffixFromWorldID(lRenumbered)));
      }
   }
}
