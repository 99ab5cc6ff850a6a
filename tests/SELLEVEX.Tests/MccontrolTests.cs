/*
 * Drives MCControl, TWDData, MCParameters, LogIMB5 and TLocator over real connections to the
 * HubFixture hub. Each test plays both sides: a model that registers its node, setup and
 * parameters, and a controller that reads them. The test then checks what the other side sees.
 * Every test uses a new random bin name, so tests that share the one fixture hub don't see each
 * other's instances or bins. Sync sets the order: it returns only after the connection's earlier
 * events reached the hub, so the checks made after it see those writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The core calls mccontrol's jobs make (src/mccontrol), made here as its hub nodes
   /// make them, against the stand-in hub: native hubs through MCControl and TWDData, and the hub
   /// locator (REST hubs: RestTests).
   /// </summary>
   public class MccontrolTests : IClassFixture<HubFixture>
   {
      /// <summary>
      /// One hub shared by all tests of this class through xUnit's class fixture.
      /// </summary>
      private readonly HubFixture fHub;

      public MccontrolTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      private static string NewBin()
      {
         // "mcc" plus the first 8 hex digits of a new Guid gives an 11-character bin name.
         return "mcc" + Guid.NewGuid().ToString("N").Substring(0, 8);
      }

      /// <summary>
      /// A request on the connection comes back after the events it sent before reached the hub.
      /// </summary>
      private static void Sync(TConnection aConnection)
      {
         // The answer is discarded; only the request's return matters, since it comes after the
         // events sent before it.
         aConnection.EventEntry("test.nobody").Request(new byte[0], out _);
      }

      /// <summary>
      /// A model's node and setup in model control, and the parameters of the setup in the bin.
      /// </summary>
      private MCControl RegisterModel(string aBin, string aSetup, Guid aNodeID, Guid aSetupID, params string[] aSuffixes)
      {
         // The model side uses its own connection named "model", apart from the controller's.
         MCControl lModel = new MCControl(fHub.Connect("model"));
         lModel.AddNode(aNodeID, "node1", "");
         // The setup name is also the key of its parameters in the bin, which
         // StartRunsOneInstancePerSuffix reads back through the setup's ParametersName.
         lModel.AddSetup(aSetupID, aNodeID, aSetup, "1.0", 0, "", "{}", aSetup);
         // a parameter may come without a value
         JArray lParameters = new JArray(new JObject { ["Name"] = "MCSuffixes", ["Type"] = 4, ["Value"] = new JArray(aSuffixes) }, new JObject { ["Name"] = "Note", ["Type"] = 0 });
         // The setup's value in the "parameters" key-value set is the JSON array text.
         new TWDData(lModel.Connection).GetBin(aBin).GetKeyValueSet("parameters").SetValue(aSetup, lParameters.ToString());
         // Synced before returning, so the controller that connects next finds the node, the setup
         // and the parameters.
         Sync(lModel.Connection);
         return lModel;
      }

      /// <summary>
      /// As TreeNodeHubNative.HandleConnect: the connection on the hub URI and its MCControl.
      /// </summary>
      private MCControl ConnectAsMccontrol()
      {
         TConnection lConnection = MCService.ConnectToIMBOnURI(new Uri(fHub.URI), "MCControl", V.VERSION, "world", "", false);
         Assert.True(lConnection.Connect(true, 0));
         MCControl lControl = new MCControl(lConnection, false, true);
         // Callers index Setups.Objects and Instances.Objects right after this, so the inquiry
         // must have filled them first.
         lControl.Inquire(15);
         return lControl;
      }

      private static MCInstance InstanceAsOthersSeeIt(MCControl aOther, Guid aInstanceID)
      {
         // Inquires again, so aOther's copy reflects the last commit made by another connection.
         aOther.Inquire();
         return aOther.Instances.Objects[aInstanceID];
      }

      [Fact]
      public void StartRunsOneInstancePerSuffix()
      {
         string lBinName = NewBin();
         Guid lNodeID = Guid.NewGuid(), lSetupID = Guid.NewGuid();
         MCControl lModel = RegisterModel(lBinName, "mccmodel", lNodeID, lSetupID, "a", "b");

         // as TreeNodeHubNative.StartInstance, with GetParameterMCSuffixes
         MCControl lControl = ConnectAsMccontrol();
         MCSetup lSetup = lControl.Setups.Objects[lSetupID];
         TWDData lData = new TWDData(lControl.Connection, "data");
         // OLE automation dates count in days, so + 0.5 is 12 hours ahead.
         double lStopAt = DateTime.UtcNow.ToOADate() + 0.5;
         // One StartInstance per MCSuffixes entry: with "a" and "b", two instances on the same bin
         // and setup.
         foreach (string lSuffix in new MCParameters(lData.GetBin(lBinName), lSetup.ParametersName, false).GetArrayString("MCSuffixes"))
            lControl.StartInstance(lSetupID, lSetup, lStopAt, lBinName, Guid.NewGuid(), -1, -1, -1, 0, -1, 0.0, false, "", lSuffix, "");
         lData.Cleanup();
         Sync(lControl.Connection);

         // The model side reads through its own inquiry; filtering on the bin keeps out instances
         // from other tests on the shared hub.
         lModel.Inquire();
         List<MCInstance> lStarted = lModel.Instances.Objects.Values.Where((i) => i.Bin == lBinName).ToList();
         Assert.Equal(new[] { "a", "b" }, lStarted.Select((i) => i.Suffix).OrderBy((s) => s));
         Assert.All(lStarted, (i) =>
         {
            Assert.Equal(lSetupID, i.SetupID);
            Assert.Equal(lNodeID, i.NodeID);
            // The stop time comes back as the exact double that was passed in.
            Assert.Equal(lStopAt, i.StopAt);
         });
      }

      [Fact]
      public void StopAfterSetsTheStopTimeAndASecondStopTerminates()
      {
         string lBinName = NewBin();
         Guid lNodeID = Guid.NewGuid(), lSetupID = Guid.NewGuid();
         MCControl lModel = RegisterModel(lBinName, "mccstop", lNodeID, lSetupID);
         MCControl lControl = ConnectAsMccontrol();
         // Item1 of the result is the new instance's ID; a stop time of 0 is passed here.
         Guid lID = lControl.StartInstance(lSetupID, lControl.Setups.Objects[lSetupID], 0, lBinName, Guid.NewGuid(), -1, -1, -1, 0, -1, 0.0, false, "", "", "").Item1;

         // as TreeNodeHubNative.StopInstanceAfter, 3 hours
         MCInstance lInstance = lControl.Instances.Objects[lID];
         // 3.0 / 24 of a day is 3 hours.
         double lNewStopAt = DateTime.UtcNow.ToOADate() + (3.0 / 24);
         // SetValue updates the local StopAt through ref; Commit is what sends the change to the
         // hub.
         lControl.Instances.SetValue(lID, MCInstance.KeyStopAt, ref lInstance.StopAt, lNewStopAt, double.NaN);
         lControl.Instances.Commit();
         Sync(lControl.Connection);
         Assert.Equal(lNewStopAt, InstanceAsOthersSeeIt(lModel, lID).StopAt);

         // as TreeNodeHubNative.StopInstance: asked to stop, and asked again, terminated
         lControl.StopInstance(lID, lInstance, false);
         Sync(lControl.Connection);
         Assert.Equal(MCInstance.msStopping, InstanceAsOthersSeeIt(lModel, lID).DesiredState);
         lControl.StopInstance(lID, lInstance, false);
         Sync(lControl.Connection);
         Assert.Equal(MCInstance.msTerminated, InstanceAsOthersSeeIt(lModel, lID).DesiredState);
      }

      [Fact]
      public void BinsKnownAtConnectAndLaterOnesListTheSelectableBins()
      {
         string lKnown = NewBin(), lLater = NewBin();
         TWDData lOther = new TWDData(fHub.Connect());
         // The bin exists before lBins connects, so it should appear in the state read at connect.
         lOther.GetBin(lKnown);
         Sync(lOther.Connection);

         // as TreeNodeHubNative.HandleConnect: the bins at connect, then OnBinState
         TWDData lBins = new TWDData(fHub.Connect(), "data");
         BlockingCollection<(string, bool?)> lStates = new BlockingCollection<(string, bool?)>();
         // Only changes for lLater are queued, so other bins on the shared hub don't fill the
         // collection.
         lBins.OnBinState += (aBin, aLoaded) =>
         {
            if (aBin == lLater)
               lStates.Add((aBin, aLoaded));
         };
         // BinStates is filled at connect, so the earlier bin is there without waiting.
         Assert.True(lBins.BinStates.ContainsKey(lKnown));
         // Synced before lLater is created, so lBins' subscriptions are at the hub before the
         // change they must hear.
         Sync(lBins.Connection);

         lOther.GetBin(lLater);
         Assert.True(lStates.TryTake(out (string, bool?) lState, 10000));
         // A bin that was just created arrives as loaded (true); after RemoveBin it arrives as
         // null.
         Assert.Equal((lLater, (bool?)true), lState);
         Assert.True(lOther.RemoveBin(lLater));
         Assert.True(lStates.TryTake(out lState, 10000));
         Assert.Equal((lLater, (bool?)null), lState);
      }

      [Fact]
      public void ModelLogLinesReachTheViewerOfTheirBin()
      {
         string lBin = NewBin();
         // as TreeNodeHubNative.EnabledLogOnBin
         TConnection lViewer = fHub.Connect();
         BlockingCollection<(Guid, string, string, uint)> lLines = new BlockingCollection<(Guid, string, string, uint)>();
         // Each log line arrives as source connection ID, name, text and level, and is queued for
         // the test.
         lViewer.EventEntry("Log." + lBin, false, true).Subscribe().OnLog += (aEventEntry, aSource, aName, aLine, aLevel) => lLines.Add((aSource, aName, aLine, aLevel));
         Sync(lViewer);

         // a model logs on its bin as MCModel's service does
         TConnection lModel = fHub.Connect("model");
         LogIMB5 lLogger = new LogIMB5();
         // The logger writes on the same bin's log event that the viewer subscribed to.
         lLogger.Enable(lModel, lBin);
         lLogger.WriteLn("calculating", LogLevel.llError, false);

         Assert.True(lLines.TryTake(out (Guid, string, string, uint) lLine, 10000));
         // The source is the model connection's UniqueClientID, and the name is its model name.
         Assert.Equal((lModel.UniqueClientID, "model", "calculating", (uint)LogLevel.llError), lLine);
      }

      [Fact]
      public void LocatorFindsTheHub()
      {
         // as MainWindow.EnableLocator, on the port of this hub
         ManualResetEvent lChanged = new ManualResetEvent(false);
         // A client-mode locator on the fixture hub's port, over IPv4.
         TLocator lLocator = new TLocator(lChanged, Guid.NewGuid(), TLocatorMode.lmClient, "", "", "", fHub.Hub.Port, AddressFamily.InterNetwork);
         BlockingCollection<string> lFound = new BlockingCollection<string>();
         lLocator.onEntryCommit += (aLocator, aID, aEntry, aNewEntry) =>
         {
            // Only first sightings are recorded, not repeated commits of a known entry.
            if (aNewEntry)
               lFound.Add(aEntry.Uri);
         };
         try
         {
            // Waits up to three query intervals for the hub to be found.
            Assert.True(lFound.TryTake(out string? lURI, 3 * TLocator.QUERY_INTERVAL_MS));
            Assert.Equal(fHub.URI, lURI);
            // WaitOne(0) checks, without waiting, that the locator also set the event it was
            // given.
            Assert.True(lChanged.WaitOne(0));
         }
         finally
         {
            // Terminated in finally, so the locator stops even when an assertion fails.
            lLocator.Terminate();
         }
      }
   }
}
