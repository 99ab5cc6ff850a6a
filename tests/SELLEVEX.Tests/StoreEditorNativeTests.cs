/*
 * Builds source bins through StoreData, each with a collection, a key/value set and a matrix, then
 * checks archive and upload by comparing fingerprints and read-back values. ArchiveOf writes a bin
 * into a zip held in memory, RemoveBin deletes the bin from the store, and Restore reads chosen
 * sets back from the zip on a new connection, so what a test finds afterwards came from the zip.
 * The upload test copies each kind of set between two bins through separate connections and checks
 * what the destination keeps of its own data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The core calls the store editor's native hub jobs make on the stand-in store: the restore
   /// of an archive zip (Archive's scan and restore, with ODMatrix4's CSV export and import for
   /// matrices kept as text) and the uploader's copies between two bins (Upload).
   /// </summary>
   public class StoreEditorNativeTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;
      /// <summary>
      /// One native connection for the class's writes and fingerprints.
      /// </summary>
      private readonly TConnection fConnection;

      public StoreEditorNativeTests(HubFixture aHub)
      {
         fHub = aHub;
         fConnection = aHub.Connect();
      }

      /// <summary>
      /// A bin with collection items, key/value set parameters and matrix odm.0.
      /// </summary>
      private string SourceBin(string aName)
      {
         // StoreData.Bin appends 6 hex digits of a GUID to the name, so each test's bin is new.
         string lBin = StoreData.Bin(aName);
         StoreData.Items(fConnection, lBin, "items", (Guid.NewGuid(), "one", 1), (Guid.NewGuid(), "two", 2));
         new TWDData(fConnection).GetBin(lBin).GetKeyValueSet("parameters").SetValue("model", "[]");
         // A 2 by 2 matrix over indexes 1 and 2 on both axes, with trips 1 to 4 handed to the
         // field in that order.
         StoreData.Matrix(fConnection, lBin, "odm.0", new[] { 1, 2 }, new[] { 1, 2 }, new[] { 1.0, 2, 3, 4 });
         return lBin;
      }

      private (string, string, string) Fingerprints(string aBin)
      {
         // The three sets' fingerprints together, so a test can compare any of them before and
         // after.
         return (Upload.CollectionFingerprint(fConnection, aBin, "items"), Upload.KeyValueSetFingerprint(fConnection, aBin, "parameters"), Upload.MatrixFingerprint(fConnection, aBin, "odm.0"));
      }

      /// <summary>
      /// The bin archived into a zip held in memory, as Archive writes it.
      /// </summary>
      private MemoryStream ArchiveOf(string aBin, bool aStoreAsCSV)
      {
         MemoryStream lZip = new MemoryStream();
         // leaveOpen is true, so disposing the archive, which finishes writing the zip, leaves the
         // memory stream open for the caller.
         using (ZipArchive lArchive = new ZipArchive(lZip, ZipArchiveMode.Create, true))
         {
            TWDData lData = new TWDData(fConnection, "data");
            int lCount = 1;
            bool lSchema = false;
            // ArchiveBin must answer 0 for the archive to count as written.
            Assert.Equal(0, Archive.ArchiveBin(lData, aBin, ref lCount, lArchive, new List<string>(), new HashSet<string>(), ref lSchema, null!, null!, 1.0, aStoreAsCSV));
            lData.Cleanup(false);
         }
         // Rewound so the zip is read from its start.
         lZip.Position = 0;
         return lZip;
      }

      private void RemoveBin(string aBin)
      {
         // A remove request for the bin on the data event; result 0 means the bin is gone.
         fConnection.EventEntry("data").Request(IMB5ProtocolWorld.Remove(aBin), out int lResult);
         Assert.Equal(0, lResult);
      }

      /// <summary>
      /// Restores the listed sets of the zip as the store editor's restore from zip does: the
      /// paths of the checked sets, each "bin/set folder/name".
      /// </summary>
      private int Restore(MemoryStream aZip, params string[] aPaths)
      {
         using ZipArchive lArchive = new ZipArchive(aZip, ZipArchiveMode.Read);
         TWDData lData = new TWDData(fHub.Connect(), "data");
         List<int> lProgress = new List<int>();
         // Each progress number is recorded, and the last must equal the zip's entry count, so the
         // restore steps through every entry even when only some sets are restored.
         int lResult = Archive.RestoreArchive(lArchive, lData, aPaths.ToList(), (i) => lProgress.Add(i), null!, true);
         lData.Cleanup(false);
         Assert.Equal(lArchive.Entries.Count, lProgress.Last());
         return lResult;
      }

      [Fact]
      public void AScannedZipRestoresOnlyTheCheckedSetsOfItsBin()
      {
         string lBin = SourceBin("archive");
         (string, string, string) lBefore = Fingerprints(lBin);
         MemoryStream lZip = ArchiveOf(lBin, false);

         using (ZipArchive lArchive = new ZipArchive(lZip, ZipArchiveMode.Read, true))
         {
            // Single asserts the zip holds one bin.
            Archive.ArchiveContentsBin lContents = Archive.ScanArchive(lArchive).Single();
            Assert.Equal(lBin, lContents.Name);
            Assert.Equal(new[] { "items" }, lContents.Collections.Select(c => c.Name));
            Assert.Equal(new[] { "parameters" }, lContents.KeyValueSets.Select(k => k.Name));
            // the matrix's index and field entries count as one element
            Archive.ArchiveContentElement lMatrix = lContents.Matrices.Single();
            Assert.Equal("odm.0", lMatrix.Name);
            Assert.True(lMatrix.OriginalSize > 0);
         }
         lZip.Position = 0;

         RemoveBin(lBin);
         // Only items and odm.0 are restored; parameters is left out, so the restored bin must
         // lack it.
         Assert.Equal(0, Restore(lZip, Path.Combine(lBin, Archive.setCollections, "items"), Path.Combine(lBin, Archive.setMatrices, "odm.0")));

         (string[] lCollections, string[] lKeyValueSets, string[] lMatrices) = IMB5ProtocolWorld.InquireBin(fConnection.EventEntry("data.bins." + lBin));
         Assert.Equal(new[] { "items" }, lCollections);
         Assert.Empty(lKeyValueSets);
         Assert.Equal(new[] { "odm.0" }, lMatrices);
         // Collection and matrix fingerprints equal those from before archiving, so their contents
         // came back exactly.
         Assert.Equal((lBefore.Item1, lBefore.Item3), (Fingerprints(lBin).Item1, Fingerprints(lBin).Item3));
      }

      [Fact]
      public void AMatrixKeptAsTextComesBackWithItsValues()
      {
         string lBin = SourceBin("csv");
         // kept as text: ODMatrix4's export, read back by its import
         MemoryStream lZip = ArchiveOf(lBin, true);

         RemoveBin(lBin);
         Assert.Equal(0, Restore(lZip, Path.Combine(lBin, Archive.setMatrices, "odm.0")));

         // Read on a new connection; both indexes and the trips must equal what SourceBin wrote.
         ODMatrix4<double> lMatrix = new TWDData(fHub.Connect()).GetBin(lBin).GetMatrixDouble("odm.0");
         Assert.Equal(new[] { 1, 2 }, lMatrix.index2x);
         Assert.Equal(new[] { 1, 2 }, lMatrix.index2y);
         Assert.Equal(new[] { 1.0, 2, 3, 4 }, lMatrix.RegisterField("Trips").Data);
      }

      [Fact]
      public void AnUploadReplacesTheCollectionAndMatrixAndAddsToTheKeyValueSet()
      {
         string lSource = SourceBin("upsrc"), lDestination = StoreData.Bin("updst");
         StoreData.Items(fConnection, lDestination, "items", (Guid.NewGuid(), "other", 9));
         new TWDData(fConnection).GetBin(lDestination).GetKeyValueSet("parameters").SetValue("kept", "1");
         // One connection reads the source and the other writes the destination, both under the
         // uploader's name.
         TConnection lSrc = fHub.Connect("StoreEditor-Uploader"), lDst = fHub.Connect("StoreEditor-Uploader");

         Assert.True(Upload.CopyCollection(lSrc, lSource, "items", lDst, lDestination, "items", 60, false));
         Assert.True(Upload.CopyKeyValueSet(lSrc, lSource, "parameters", lDst, lDestination, "parameters", 60));
         // The conversion passes the doubles through unchanged.
         Assert.True(Upload.CopyMatrix<double, double>(lSrc, lSource, "odm.0", lDst, lDestination, "odm.0", aValues => aValues, 60));

         // Collection and matrix fingerprints equal the source's, so the destination's own item
         // "other" was replaced.
         Assert.Equal(Fingerprints(lSource).Item1, Fingerprints(lDestination).Item1);
         Assert.Equal(Fingerprints(lSource).Item3, Fingerprints(lDestination).Item3);
         Dictionary<string, string> lValues = new Dictionary<string, string>();
         Assert.True(new TWDData(fHub.Connect()).GetBin(lDestination).GetKeyValueSet("parameters").GetValues(lValues));
         // The key/value set is merged instead: "kept" from the destination stays beside "model"
         // from the source.
         Assert.Equal(new Dictionary<string, string> { ["kept"] = "1", ["model"] = "[]" }, lValues);
      }
   }
}
