using System;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// compcol comparing collections and matrices that the tests write into the stand-in store.
   /// </summary>
   public class CompcolTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;
      private readonly TConnection fConnection;
      /// <summary>
      /// The same two IDs are written into every bin, so compcol pairs the rows by ID and sees only
      /// the differences each test puts in.
      /// </summary>
      private readonly Guid fID1 = Guid.NewGuid(), fID2 = Guid.NewGuid();

      public CompcolTests(HubFixture aHub)
      {
         fHub = aHub;
         fConnection = aHub.Connect();
      }

      /// <summary>
      /// Prefixes both bin paths with the hub's URI, appends any switches and returns compcol's
      /// exit code, dropping its text output.
      /// </summary>
      private int Compcol(string aURI1, string aURI2, params string[] aSwitches)
      {
         string[] lArgs = new string[aSwitches.Length + 2];
         lArgs[0] = fHub.URI + "/" + aURI1;
         lArgs[1] = fHub.URI + "/" + aURI2;
         aSwitches.CopyTo(lArgs, 2);
         return Programs.Run(out _, "compcol", lArgs);
      }

      [Fact]
      public void CollectionsCompareToTheBitsOfTheirDifferences()
      {
         string lA = StoreData.Bin("a"), lB = StoreData.Bin("b"), lC = StoreData.Bin("c"), lD = StoreData.Bin("d"), lE = StoreData.Bin("e");
         StoreData.Items(fConnection, lA, "items", (fID1, "one", 1), (fID2, "two", 2));
         StoreData.Items(fConnection, lB, "items", (fID1, "one", 1), (fID2, "two", 2));
         // Bin c differs from a only in the value of the second row (2.5 instead of 2), so the
         // expected result is ccData.
         StoreData.Items(fConnection, lC, "items", (fID1, "one", 1), (fID2, "two", 2.5));
         // Bin d lacks the second row, so the expected result is ccRow.
         StoreData.Items(fConnection, lD, "items", (fID1, "one", 1));
         // Bin e exists but holds no data, so comparing whole bins a and e is expected to give
         // ccDataNotFound.
         new TWDData(fConnection).GetBin(lE);
         Assert.Equal(Compare.ccSame, Compcol(lA + "/items", lB + "/items"));
         Assert.Equal(Compare.ccData, Compcol(lA + "/items", lC + "/items"));
         Assert.Equal(Compare.ccRow, Compcol(lA + "/items", lD + "/items"));
         Assert.Equal(Compare.ccDataNotFound, Compcol(lA, lE));
         Assert.Equal(Compare.ccBins, Compcol(lA + "/items", "nosuchbin/items"));
         // With only one path, compcol is expected to return 0 and print help text that explains
         // its exit-code bits.
         Assert.Equal(0, Programs.Run(out string lHelp, "compcol", fHub.URI + "/" + lA));
         Assert.Contains("exit codes bits", lHelp);
      }

      [Fact]
      public void MatricesThatDifferInOneCellSetTheValuesBit()
      {
         string lA = StoreData.Bin("ma"), lB = StoreData.Bin("mb");
         // Both matrices have rows 1 and 2 and column 1 and differ only in row 2's cell (5 against
         // 6); the -Matrix switch compares them as matrices.
         StoreData.Matrix(fConnection, lA, "odm.0", new[] { 1, 2 }, new[] { 1 }, new[] { 1.0, 5.0 });
         StoreData.Matrix(fConnection, lB, "odm.0", new[] { 1, 2 }, new[] { 1 }, new[] { 1.0, 6.0 });
         Assert.Equal(Compare.ccData, Compcol(lA + "/odm.0", lB + "/odm.0", "-Matrix"));
      }
   }
}
