/*
 * Exercises the REST API against the store of the hub that HubFixture supplies, one hub for all
 * tests of the class. Each test logs in through Login, which asserts an OK status and a valid
 * token, and works in a freshly named bin from NewBin so its data stays apart from other tests'.
 * Rows reads a collection back as a JSON array, and Status keeps only the HTTP status of a GET.
 * Several tests also write or read through native connections to show that both sides see the same
 * rows, values, fingerprints and model instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The REST side of the stand-in hub's store, through TRestApiV1.
   /// </summary>
   public class RestTests : IClassFixture<HubFixture>
   {
      /// <summary>
      /// The hub every test of this class shares; xUnit creates it once per class and passes it to
      /// each test instance's constructor.
      /// </summary>
      private readonly HubFixture fHub;

      public RestTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private static string NewBin()
      {
         // "rest" plus the first 8 hex digits of a new GUID, e.g. "rest3f9a1c02", so each test
         // writes into a bin of its own in the shared store.
         return "rest" + Guid.NewGuid().ToString("N").Substring(0, 8);
      }

      private TRestApiV1 Login()
      {
         TRestApiV1 lApi = new TRestApiV1(fHub.RestURI);
         // Any password is given; the test only goes on if the hub answers OK and the API object
         // is left holding a valid token, which every later call uses.
         Assert.Equal(HttpStatusCode.OK, lApi.Login("tester@example.org", "any"));
         Assert.True(lApi.IsValidToken);
         return lApi;
      }

      private static HttpStatusCode Status(TRestApiV1 aApi, string aRelativeURL)
      {
         // The response body is dropped and only the status set through the out parameter is
         // returned, so refusals such as Unauthorized can be checked without parsing anything.
         aApi.Get(aRelativeURL, out HttpStatusCode lStatus);
         return lStatus;
      }

      internal static JArray Rows(TRestApiV1 aApi, string aBin, string aCollection)
      {
         using Stream lStream = aApi.CollectionGet(aBin, aCollection);
         // Rewinding makes the read start at the first byte, whatever position CollectionGet left
         // the stream at; the text is parsed as a JSON array with one element per stored object.
         lStream.Position = 0;
         return JArray.Parse(new StreamReader(lStream).ReadToEnd());
      }

      [Fact]
      public void LoginGivesATokenThatLogoutEndsAndCallsWithoutOneAreRefused()
      {
         TRestApiV1 lApi = Login();
         Assert.Equal(HttpStatusCode.OK, Status(lApi, "data/bins"));
         Assert.True(lApi.Logout());
         Assert.Null(lApi.Token);
         // After Logout the same object carries no token and is refused; an object that never
         // logged in is refused the same way.
         Assert.Equal(HttpStatusCode.Unauthorized, Status(lApi, "data/bins"));
         Assert.Equal(HttpStatusCode.Unauthorized, Status(new TRestApiV1(fHub.RestURI), "data/bins"));
      }

      [Fact]
      public void ACollectionSetIsGotBackAsItsObjects()
      {
         TRestApiV1 lApi = Login();
         string lBin = NewBin();
         Guid lID = Guid.NewGuid();
         // The first object brings its own id and the second none; the second row is later found
         // by its values, so the test does not depend on which id it gets.
         Assert.True(lApi.CollectionSet(lBin, "Items", new JArray(
            new JObject { ["id"] = lID.ToString(), ["Name"] = "one", ["Value"] = 1.5, ["Count"] = 3 },
            new JObject { ["Name"] = "two", ["Value"] = -2.25 })));

         JArray lRows = Rows(lApi, lBin, "Items");
         Assert.Equal(2, lRows.Count);
         JObject lOne = lRows.OfType<JObject>().Single((r) => (string?)r["id"] == lID.ToString());
         Assert.Equal("one", (string?)lOne["Name"]);
         Assert.Equal(1.5, (double)lOne["Value"]!);
         Assert.Equal(3, (long)lOne["Count"]!);
         Assert.Contains(lRows, (r) => (string?)r["Name"] == "two" && (double)r["Value"]! == -2.25);
         // The schema is asked for by collection name alone, without the bin, and must hold
         // exactly the three fields sent, sorted to ignore their order; id is not among them.
         Assert.Equal(new[] { "Count", "Name", "Value" }, lApi.SchemaGet("Items").Select((f) => f.name).OrderBy((n) => n));
         // Item1 of BinGet lists the bin's collections; only Items was written into the fresh bin.
         Assert.Equal(new[] { "Items" }, lApi.BinGet(lBin).Item1);
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void AKeyValueSetKeepsItsValues()
      {
         TRestApiV1 lApi = Login();
         string lBin = NewBin();
         JArray lParameters = new JArray(new JObject { ["Name"] = "MCSuffixes", ["Value"] = "a" });
         Assert.True(lApi.KeyValueSetSet(lBin, "settings", new JObject { ["colour"] = "red", ["size"] = "10" }));
         Assert.True(lApi.SetModelParameters(lBin, "model1", lParameters));

         JObject lValues = (JObject)lApi.KeyValueSetGet(lBin, "settings");
         Assert.Equal("red", (string?)lValues["colour"]);
         Assert.Equal("10", (string?)lValues["size"]);
         Assert.True(JToken.DeepEquals(lParameters, lApi.GetModelParameters(lBin, "model1")));
         // Only the length is checked: 16 characters, as the 64-bit fingerprint of a set in hex
         // has.
         Assert.Equal(16, lApi.KeyValueSetFingerprint(lBin, "settings").Length);
         // Truncating empties the set but keeps it readable: the get afterwards yields an empty
         // object.
         Assert.True(lApi.KeyValueSetTruncate(lBin, "settings"));
         Assert.Empty((JObject)lApi.KeyValueSetGet(lBin, "settings"));
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void ABinIsCopiedAndRemoved()
      {
         TRestApiV1 lApi = Login();
         string lBin = NewBin();
         string lCopy = lBin + "copy";
         Assert.True(lApi.CollectionSet(lBin, "Items", new JArray(new JObject { ["Name"] = "one" })));
         Assert.True(lApi.KeyValueSetSet(lBin, "kv", new JObject { ["k"] = "v" }));

         // The copy's name extends the source's, e.g. "rest3f9a1c02copy", so it is unique as well.
         Assert.True(lApi.BinCopy(lBin, lCopy));
         Assert.Contains(lCopy, lApi.BinsGet());
         (string[] lCollections, string[] lKeyValueSets, _) = lApi.BinGet(lCopy);
         Assert.Equal(new[] { "Items" }, lCollections);
         Assert.Equal(new[] { "kv" }, lKeyValueSets);
         Assert.Equal("one", (string?)Rows(lApi, lCopy, "Items")[0]["Name"]);
         // Equal fingerprints show the copy holds the same items as the source, not only the same
         // set names.
         Assert.Equal(lApi.CollectionFingerprint(lBin, "Items"), lApi.CollectionFingerprint(lCopy, "Items"));

         Assert.True(lApi.BinRemove(lCopy));
         Assert.DoesNotContain(lCopy, lApi.BinsGet());
         Assert.Contains(lBin, lApi.BinsGet());
         // A second removal of the same bin answers false, and the source bin stays listed
         // throughout.
         Assert.False(lApi.BinRemove(lCopy));
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void NativeAndRESTShareOneStore()
      {
         TRestApiV1 lApi = Login();
         string lBin = NewBin();
         TConnection lConnection = fHub.Connect();
         // The native side opens the collection through DataTests.Items, then sets and commits one
         // object with Name and Value.
         TWDCollection<DataTests.TItem> lItems = DataTests.Items(lConnection, lBin, out _);
         Guid lNativeID = Guid.NewGuid();
         DataTests.TItem lItem = lItems.SetObject(lNativeID);
         lItems.SetValue(lNativeID, lItems.Schema["Name"].key, ref lItem.Name, "native");
         lItems.SetValue(lNativeID, lItems.Schema["Value"].key, ref lItem.Value, 4.5);
         lItems.Commit();
         new TWDData(lConnection).GetBin(lBin).GetKeyValueSet("kv").SetValue("written", "natively");
         // a request on the writer's own connection comes back after its events reached the store
         lConnection.EventEntry("test.nobody").Request(new byte[0], out _);

         // Single asserts the bin holds just the native object, which REST reports under its
         // native GUID as id.
         JObject lRow = (JObject)Rows(lApi, lBin, "Items").Single();
         Assert.Equal(lNativeID.ToString(), (string?)lRow["id"]);
         Assert.Equal("native", (string?)lRow["Name"]);
         Assert.Equal(4.5, (double)lRow["Value"]!);
         Assert.Equal("natively", (string?)lApi.KeyValueSetGet(lBin, "kv")["written"]);

         Guid lRestID = Guid.NewGuid();
         Assert.True(lApi.CollectionSet(lBin, "Items", new JArray(new JObject { ["id"] = lRestID.ToString(), ["Name"] = "rest", ["Value"] = 0.25 })));
         // A new connection reads the REST write; Inquire loads the collection's objects into
         // Objects before they are looked up by id.
         TWDCollection<DataTests.TItem> lReader = DataTests.Items(fHub.Connect(), lBin, out _);
         Assert.True(lReader.Inquire());
         Assert.Equal("rest", lReader.Objects[lRestID].Name);
         Assert.Equal(0.25, lReader.Objects[lRestID].Value);
         // The native fingerprint formatted as 16 upper-case hex digits must equal the REST one,
         // so both sides hash the same stored content.
         Assert.Equal(lReader.Fingerprint().ToString("X16"), lApi.CollectionFingerprint(lBin, "Items"));
         Assert.True(lApi.Logout());
      }

      [Fact]
      public void ModelsStartAndStopInstancesInTheControlStore()
      {
         // the collections as MCControl registers them (MCControl itself links the static MCHub,
         // which would hear the clients of other tests' hubs)
         TConnection lConnection = fHub.Connect();
         // The control bin sits under the "mc" data root; the three Register calls set up the
         // node, setup and instance collections in it.
         TWDBin lControl = new TWDBin(new TWDData(lConnection, "mc"), lConnection, "control", "bins");
         TWDCollection<MCNode> lNodes = MCNode.Register(lControl);
         TWDCollection<MCSetup> lSetups = MCSetup.Register(lControl);
         TWDCollection<MCInstance> lInstances = MCInstance.Register(lControl);
         Guid lNodeID = Guid.NewGuid(), lSetupID = Guid.NewGuid();
         MCNode lNode = lNodes.SetObject(lNodeID);
         lNodes.SetValue(lNodeID, MCNode.KeyName, ref lNode.Name, "node1");
         lNodes.Commit();
         MCSetup lNewSetup = lSetups.SetObject(lSetupID);
         lSetups.SetValue(lSetupID, MCSetup.KeyNodeID, ref lNewSetup.NodeID, lNodeID);
         lSetups.SetValue(lSetupID, MCSetup.KeyName, ref lNewSetup.Name, "restmodel");
         lSetups.SetValue(lSetupID, MCSetup.KeyVersion, ref lNewSetup.Version, "1.2");
         lSetups.Commit();
         // Waits until the committed node and setup have reached the store, so the REST reads
         // below can see them.
         lConnection.EventEntry("test.nobody").Request(new byte[0], out _);
         TRestApiV1 lApi = Login();
         string lBin = NewBin();

         // ModelsGet nests setups under models.setups by id, each with its node resolved so that
         // node.name is readable.
         JObject lSetup = (JObject)lApi.ModelsGet().SelectToken("models.setups." + lSetupID)!;
         Assert.Equal("restmodel", (string?)lSetup["name"]);
         Assert.Equal("node1", (string?)lSetup.SelectToken("node.name"));
         // The start answers with the new instance under models.instances; Single asserts exactly
         // one, and its property name is the instance id.
         JObject lStarted = (JObject)lApi.ModelsStart(lBin, "restmodel", "1", "node1", "s1").SelectToken("models.instances")!;
         Guid lInstanceID = Guid.Parse(lStarted.Properties().Single().Name);
         JObject lInstance = (JObject)lApi.ModelsGet().SelectToken("models.instances." + lInstanceID)!;
         Assert.Equal(lBin, (string?)lInstance["bin"]);
         // A started instance's desired state is initializing, and it points at the setup
         // registered above.
         Assert.Equal(MCInstance.msInitializing, (int)lInstance["desiredState"]!);
         Assert.Equal(lSetupID.ToString(), (string?)lInstance.SelectToken("setup.id"));

         // Stopping changes only the desired state: the native read still shows the bin and suffix
         // given at start, now with stopping wanted.
         Assert.True(lApi.ModelsStop(lInstanceID));
         Assert.True(lInstances.Inquire());
         MCInstance lNative = lInstances.Objects[lInstanceID];
         Assert.Equal(lBin, lNative.Bin);
         Assert.Equal("s1", lNative.Suffix);
         Assert.Equal(MCInstance.msStopping, lNative.DesiredState);
         Assert.False(lApi.ModelsStop(Guid.NewGuid()));

         // the log is what the model answers on its private event, as MCService does
         TConnection lModel = fHub.Connect("model");
         // The responder answers any string request with a fixed text; the request after it makes
         // sure the hub has the responder before the log is asked for.
         lModel.EventEntry(lModel.PrivateEventName, false, true).Respond().OnStringRequest += (aRequest) => "model:1\nlast line\n";
         lModel.EventEntry("test.nobody").Request(new byte[0], out _);
         Assert.Equal("model:1\nlast line\n", (string?)lApi.GetInstancesLog(lModel.UniqueClientID)["instances"]);
         // The log comes back under "instances" for the model client's unique id, and an unknown
         // client id yields null.
         Assert.Null(lApi.GetInstancesLog(Guid.NewGuid()));
         Assert.True(lApi.Logout());
      }
   }
}
