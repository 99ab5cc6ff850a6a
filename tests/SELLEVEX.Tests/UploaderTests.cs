/*
 * Tests the uploader_cmd program against the shared hub fixture. Each test builds a source bin
 * holding a collection "items", a key/value set "parameters" and a matrix "odm.0", then runs the
 * program with /src and /dst switches plus its own. It then checks the result by comparing
 * fingerprints of the three sets in the source and destination bins. Fingerprints come from the
 * Upload class over the test's own connection, or from TRestApiV1 when the destination is the
 * fixture's REST URI.
 */
using System;
using System.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// uploader_cmd copying a bin within the stand-in store.
   /// </summary>
   public class UploaderTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;
      private readonly TConnection fConnection;

      public UploaderTests(HubFixture aHub)
      {
         fHub = aHub;
         // xUnit makes a new instance for each test, so each test gets its own connection, used
         // both to fill bins and to read fingerprints.
         fConnection = aHub.Connect();
      }

      /// <summary>
      /// A bin with a collection, a key/value set and a matrix.
      /// </summary>
      private string SourceBin()
      {
         // The source bin gets one set of each kind, so one copy exercises all three kinds of set.
         string lBin = StoreData.Bin("src");
         StoreData.Items(fConnection, lBin, "items", (Guid.NewGuid(), "one", 1), (Guid.NewGuid(), "two", 2));
         new TWDData(fConnection).GetBin(lBin).GetKeyValueSet("parameters").SetValue("model", "[]");
         StoreData.Matrix(fConnection, lBin, "odm.0", new[] { 1, 2 }, new[] { 1, 2 }, new[] { 1.0, 2, 3, 4 });
         return lBin;
      }

      private int Upload(params string[] aSwitches)
      {
         // The two fixed switches take slots 0 and 1, so the caller's switches are copied from
         // index 2; two switches give an array of four.
         string[] lArgs = new string[aSwitches.Length + 2];
         lArgs[0] = "/src=" + fHub.URI;
         lArgs[1] = "/dst=" + fHub.URI;
         aSwitches.CopyTo(lArgs, 2);
         // Returns the program's exit code and discards its output; callers that need the output
         // call Programs.Run directly.
         return Programs.Run(out _, "uploader_cmd", lArgs);
      }

      private (string, string, string) Fingerprints(string aBin)
      {
         // The tuple order is collection, key/value set, matrix, so two tuples compare set by set.
         return (SELLEVEX.Upload.CollectionFingerprint(fConnection, aBin, "items"), SELLEVEX.Upload.KeyValueSetFingerprint(fConnection, aBin, "parameters"), SELLEVEX.Upload.MatrixFingerprint(fConnection, aBin, "odm.0"));
      }

      [Fact]
      public void HubToHubCopiesEverySetOfTheBin()
      {
         string lSource = SourceBin(), lCopy = StoreData.Bin("dst");
         Upload("/bin=" + lSource, "/dstbin=" + lCopy);
         // the destination bin is unloaded at the end
         Assert.False(new TWDData(fConnection).BinStates[lCopy.ToLower()]);
         Assert.Equal(Fingerprints(lSource), Fingerprints(lCopy));
         Assert.NotEqual("0000000000000000", Fingerprints(lCopy).Item1);
      }

      [Fact]
      public void CompareOnlyAndSkipExistingLeaveTheDestination()
      {
         string lSource = SourceBin(), lCopy = StoreData.Bin("dst");
         // The destination already holds a different items collection, so any overwrite would
         // change its fingerprint.
         StoreData.Items(fConnection, lCopy, "items", (Guid.NewGuid(), "other", 9));
         string lBefore = SELLEVEX.Upload.CollectionFingerprint(fConnection, lCopy, "items");
         Upload("/bin=" + lSource, "/dstbin=" + lCopy, "/compareonly");
         Assert.Equal(lBefore, SELLEVEX.Upload.CollectionFingerprint(fConnection, lCopy, "items"));
         (string[] lCollections, string[] lKeyValueSets, string[] lMatrices) = IMB5ProtocolWorld.InquireBin(fConnection.EventEntry("data.bins." + lCopy));
         // After /compareonly the destination lists only its own items collection, so neither the
         // key/value set nor the matrix was written.
         Assert.Equal(new[] { "items" }, lCollections);
         Assert.Empty(lKeyValueSets);
         Assert.Empty(lMatrices);
         Upload("/bin=" + lSource, "/dstbin=" + lCopy, "/skipexisting");
         Assert.Equal(lBefore, SELLEVEX.Upload.CollectionFingerprint(fConnection, lCopy, "items"));
         // With /skipexisting the existing items stay, while the key/value set and matrix, absent
         // before, now match the source.
         Assert.Equal(Fingerprints(lSource), (Fingerprints(lSource).Item1, Fingerprints(lCopy).Item2, Fingerprints(lCopy).Item3));
      }

      [Fact]
      public void HubToRestCopiesEverySetOfTheBin()
      {
         string lSource = SourceBin(), lCopy = StoreData.Bin("rest");
         Assert.Equal(0, Programs.Run(out _, "uploader_cmd", "/src=" + fHub.URI, "/dst=" + fHub.RestURI, "/bin=" + lSource, "/dstbin=" + lCopy, "/restUserName=test@example.org", "/restPassword=x"));
         TRestApiV1 lApi = new TRestApiV1(fHub.RestURI);
         lApi.Login("test@example.org", "x");
         Tuple<string[], string[], string[]> lItems = lApi.BinGet(lCopy);
         // Single throws unless each of the three lists holds exactly one name.
         Assert.Equal(new[] { "items", "parameters", "odm.0" }, new[] { lItems.Item1.Single(), lItems.Item2.Single(), lItems.Item3.Single() });
         Assert.Equal(Fingerprints(lSource), (lApi.CollectionFingerprint(lCopy, "items"), lApi.KeyValueSetFingerprint(lCopy, "parameters"), lApi.MatrixFingerprint(lCopy, "odm.0")));

         // one named set with /remove leaves the destination's other sets
         Assert.Equal(0, Programs.Run(out _, "uploader_cmd", "/src=" + fHub.URI, "/dst=" + fHub.RestURI, "/bin=" + lSource, "/dstbin=" + lCopy, "/restUserName=test@example.org", "/restPassword=x", "/keyvalueset=parameters", "/remove"));
         lItems = lApi.BinGet(lCopy);
         Assert.Equal(new[] { "items", "parameters", "odm.0" }, new[] { lItems.Item1.Single(), lItems.Item2.Single(), lItems.Item3.Single() });
      }

      [Fact]
      public void SameSourceAndDestinationShowsTheUsage()
      {
         // Without /dstbin, equal source and destination still exit with 0; the check is that the
         // output shows the usage naming /dstbin.
         Assert.Equal(0, Programs.Run(out string lOutput, "uploader_cmd", "/src=" + fHub.URI, "/dst=" + fHub.URI, "/bin=b"));
         Assert.Contains("/dstbin", lOutput);
      }
   }
}
