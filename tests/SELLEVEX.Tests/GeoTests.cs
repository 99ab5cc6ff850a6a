using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// GeoTests run on their own, after the tests that run in parallel: their first use of ProjNET,
   /// NetTopologySuite and SQLite loads the machine, which the hub tests' timing does not need.
   /// </summary>
   [CollectionDefinition("geo", DisableParallelization = true)]
   public class GeoCollection
   {
   }

   /// <summary>
   /// The geo classes the jobs call, with their stand-ins: projections (Projection, on Proj4Net),
   /// the store editor's GeoPackage export (GDALDataTable) read by its reader (GeoPackageReader),
   /// and palettes. Files go to a temporary folder.
   /// </summary>
   [Collection("geo")]
   public class GeoTests : IDisposable
   {
      private readonly string fFolder = Path.Combine(Path.GetTempPath(), "geotests-" + Guid.NewGuid().ToString("N"));

      public GeoTests()
      {
         Directory.CreateDirectory(fFolder);
      }

      public void Dispose()
      {
         Directory.Delete(fFolder, true);
      }

      [Fact]
      public void RdNewOriginProjectsToItsPublishedWgs84Position()
      {
         // The origin of RD New (x 155000, y 463000, the tower of Amersfoort) lies at 52.15517440 N,
         // 5.38720621 E (ETRS89, as published for RDNAPTRANS); the 7-parameter datum shift of
         // EPSG:28992 gets within a metre of it (1e-5 degree is about 0.7 to 1.1 m here).
         Projection lProjection = new Projection();
         var lLatLon = lProjection.SourceToDest(155000, 463000);
         Assert.Equal(5.38720621, lLatLon.X, 1e-5);
         Assert.Equal(52.15517440, lLatLon.Y, 1e-5);
         Assert.True(double.IsNaN(lLatLon.Z));
         // the same system twice needs no projection
         Assert.Null(Projection.Create("EPSG:28992", "epsg:28992"));
      }

      [Fact]
      public void GdalExportIsReadByGeoPackageReaderWithItsSchema()
      {
         DataTable lTable = new DataTable("col");
         lTable.Columns.Add("X", typeof(double));
         lTable.Columns.Add("Y", typeof(double));
         lTable.Columns.Add("name", typeof(string));
         lTable.Columns.Add("count", typeof(int));
         lTable.Rows.Add(155000.0, 463000.0, "tower", 7);
         lTable.Rows.Add(121000.5, 487000.25, "dam", 8);
         Dictionary<string, TWDSchemaEntry> lSchema = new Dictionary<string, TWDSchemaEntry>
         {
            { "name", new TWDSchemaEntry { key = 10, type = "string", options = "", name = "name" } },
            { "count", new TWDSchemaEntry { key = 16, type = "int32", options = "", name = "count" } }
         };
         string lFile = Path.Combine(fFolder, "gdal.gpkg");
         GDALDataTable.ConvertFromDataTable(lTable, "bin", "col", lFile, 28992, true, GeometryFormat.None, int.MaxValue, lSchema);

         Dictionary<string, TWDSchemaEntry> lReadSchema = new Dictionary<string, TWDSchemaEntry>();
         DataTable lRead = GeoPackageReader.ReadFromStream(new MemoryStream(File.ReadAllBytes(lFile)), "bin/col", out int lOriginalCount, lReadSchema);
         Assert.Equal(2, lOriginalCount);
         Assert.Equal((16u, "int32"), (lReadSchema["count"].key, lReadSchema["count"].type));
         Assert.Equal("complex:geometry", lReadSchema["SHAPE"].type);
         Assert.Equal(typeof(int), lRead.Columns["count"]!.DataType);
         Assert.Equal(8, lRead.Rows[1]["count"]);
         Assert.Equal("dam", lRead.Rows[1]["name"]);
         TWDGeometry lPoint = new TWDGeometry((string)lRead.Rows[1]["SHAPE"]);
         Assert.Equal((121000.5, 487000.25), (lPoint.Parts[0].Points[0].x, lPoint.Parts[0].Points[0].y));
         // a second export into the same layer adds its new column as a field of its own
         lTable.Columns.Add("code", typeof(string));
         lTable.Rows[1]["code"] = "b";
         GDALDataTable.ConvertFromDataTable(lTable, "bin", "col", lFile, 28992, true, GeometryFormat.None, int.MaxValue, lSchema);
         lRead = GeoPackageReader.ReadFromStream(new MemoryStream(File.ReadAllBytes(lFile)), "bin/col", out _, null);
         Assert.Equal(("dam", "b"), (lRead.Rows[3]["name"], lRead.Rows[3]["code"]));
         // a loaded collection holds its geometry as JSON text
         TWDGeometry lRoad = new TWDGeometry();
         lRoad.AddPart();
         lRoad.AddPoint(0, 0);
         lRoad.AddPoint(10, 5);
         DataTable lRoads = new DataTable("roads");
         lRoads.Columns.Add("SHAPE", typeof(string));
         lRoads.Rows.Add(lRoad.GetJSON());
         GDALDataTable.ConvertFromDataTable(lRoads, "bin", "roads", lFile, 28992, true);
         lRead = GeoPackageReader.ReadFromStream(new MemoryStream(File.ReadAllBytes(lFile)), "bin/roads", out _, null);
         Assert.Equal(lRoad.GetJSON(), new TWDGeometry((string)lRead.Rows[0]["SHAPE"]).GetJSON());
      }

      [Fact]
      public void PalettesMapValuesToTheColoursOfTheirEntries()
      {
         TGeoColors lNoData = new TGeoColors(new TAlphaRGBPixel(0xFF808080));
         TDiscretePalette lDiscrete = new TDiscretePalette("classes", new[]
         {
            new TDiscretePaletteEntry(0xFFFF0000, 0, 10, "low"),
            new TDiscretePaletteEntry(0xFF00FF00, 10, 20, "high")
         }, lNoData);
         // a class holds its lower bound, not its upper one
         Assert.Equal(0xFFFF0000u, lDiscrete.ValueToColors(9.99).Fill.Color);
         Assert.Equal(0xFF00FF00u, lDiscrete.ValueToColors(10).Fill.Color);
         Assert.Equal(0xFF808080u, lDiscrete.ValueToColors(20).Fill.Color);

         TRampPalette lRamp = new TRampPalette("ramp", new[]
         {
            new TRampPaletteEntry(0xFF000000, 0, "0"),
            new TRampPaletteEntry(0xFFFFFFFF, 10, "10")
         }, 0xFF0000FF, 0x00000000, 0xFFFF0000);
         // between its entries: TilerEditorTests; below and above them: the colours given for each
         Assert.Equal(0xFF0000FFu, lRamp.ValueToColors(-1).Fill.Color);
         Assert.Equal(0xFFFF0000u, lRamp.ValueToColors(11).Fill.Color);
      }
   }
}
