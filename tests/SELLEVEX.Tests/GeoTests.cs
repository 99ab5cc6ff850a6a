using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DotSpatial.Data;
using DotSpatial.Projections;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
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
   /// The geo classes with their stand-ins: projections (Proj4Net on ProjNET), shapefiles
   /// (DotSpatial on NetTopologySuite), GeoPackages (GeoPackageWriter/Reader and the GDAL
   /// stand-in's GeoPackage driver) and palettes. Files go to a temporary folder.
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

      private static List<Coordinate> Ring(params double[] aXY)
      {
         List<Coordinate> lRing = new List<Coordinate>();
         for (int i = 0; i < aXY.Length; i += 2)
            lRing.Add(new Coordinate(aXY[i], aXY[i + 1]));
         return lRing;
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
         var lBack = lProjection.DestToSource(5.38720621, 52.15517440);
         Assert.Equal(155000, lBack.X, 1.0);
         Assert.Equal(463000, lBack.Y, 1.0);

         // the target as proj parameters gives the same point; the same system twice needs no projection
         Projection lProj4 = new Projection(Projection.EPSG_RD_NEW_AMERSFOORT, "+proj=longlat +datum=WGS84 +no_defs");
         double lX = 155000, lY = 463000;
         lProj4.ProjectGeometryPoint(ref lX, ref lY);
         Assert.Equal(lLatLon.X, lX, 1e-9);
         Assert.Equal(lLatLon.Y, lY, 1e-9);
         Assert.Null(Projection.Create("EPSG:28992", "epsg:28992"));
      }

      [Fact]
      public void ShapefileWrittenAsTheExportDoesIsReadBackWithAttributes()
      {
         // written with the calls of the store editor's shapefile export
         string lFile = Path.Combine(fFolder, "areas.shp");
         Shapefile lShapefile = new PolygonShapefile();
         lShapefile.Filename = lFile;
         lShapefile.Attributes.Table.Columns.Add(new DataColumn("name", typeof(string)));
         lShapefile.Attributes.Table.Columns.Add(new DataColumn("count", typeof(int)));
         lShapefile.Attributes.Table.Columns.Add(new DataColumn("value", typeof(double)));
         List<Coordinate>[] lRings = { Ring(0, 0, 0, 10, 10, 10, 10, 0), Ring(20, 20, 25, 30, 30, 20, 20, 20) };
         object[][] lValues = { new object[] { "square", 4, 2.5 }, new object[] { "triangle", 3, -1.25 } };
         for (int i = 0; i < lRings.Length; i++)
         {
            WorldShapeFile.ClosePolygon(lRings[i]);
            Shape lShape = new Shape(FeatureType.Polygon);
            lShape.AddPart(lRings[i], CoordinateType.Regular);
            IFeature lFeature = lShapefile.AddFeature(lShape.ToGeometry());
            lFeature.DataRow.ItemArray = lValues[i];
         }
         lShapefile.Save();
         lShapefile.Projection = ProjectionInfo.FromEpsgCode(28992);
         lShapefile.SaveProjection();

         List<TWDGeometry> lGeometries = WorldShapeFile.ReadGeometries(lFile);
         Assert.Equal(2, lGeometries.Count);
         Assert.Equal(5, lGeometries[0].Parts[0].Points.Count);
         TWDExtent lExtent = new TWDExtent(lGeometries[1]);
         Assert.Equal((20.0, 20.0, 30.0, 30.0), (lExtent.XMin, lExtent.YMin, lExtent.XMax, lExtent.YMax));
         Assert.Equal(5, WorldShapeFile.ReadFirstGeometry(lFile)!.Parts[0].Points.Count);
         Assert.True(WorldShapeFile.ReadShapeFile(lFile, null!));
         Assert.Equal("RD_New", WorldShapeFile.ReadEPSGFromProjectionFile(WorldShapeFile.DeriveProjectionFileName(lFile)));

         Shapefile lRead = Shapefile.OpenFile(lFile)!;
         Assert.Equal(2, lRead.Features.Count);
         Assert.Equal(lValues[0], lRead.Features[0].DataRow.ItemArray);
         Assert.Equal(lValues[1], lRead.Features[1].DataRow.ItemArray);
         Assert.Equal(1, lRead.Features[1].Fid);

         // a WGS 84 projection file is reported by its EPSG code
         lRead.Projection = ProjectionInfo.FromEpsgCode(4326);
         lRead.SaveProjection();
         Assert.Equal("EPSG:4326", WorldShapeFile.ReadEPSGFromProjectionFile(WorldShapeFile.DeriveProjectionFileName(lFile)));
      }

      [Fact]
      public void GeoPackageWriterOutputIsReadByGeoPackageReader()
      {
         DataTable lTable = new DataTable("t");
         lTable.Columns.Add("SHAPE", typeof(byte[]));
         lTable.Columns.Add("name", typeof(string));
         lTable.Columns.Add("count", typeof(int));
         GeoPackageGeoWriter lWriter = new GeoPackageGeoWriter { HandleOrdinates = Ordinates.XY };
         GeometryFactory lFactory = new GeometryFactory(new PrecisionModel(), 28992);
         lTable.Rows.Add(lWriter.Write(lFactory.CreatePoint(new Coordinate(155000, 463000))), "tower", 1);
         lTable.Rows.Add(lWriter.Write(lFactory.CreatePolygon(Ring(0, 0, 10, 0, 10, 10, 0, 0).ToArray())), "area", 2);
         string lFile = Path.Combine(fFolder, "export.gpkg");
         GeoPackageWriter.ExportToStream(lTable, lFile, 28992);

         DataTable lRead = GeoPackageReader.ReadFromStream(new MemoryStream(File.ReadAllBytes(lFile)), "features", out int lOriginalCount, null);
         Assert.Equal(-1, lOriginalCount);
         Assert.Equal(2, lRead.Rows.Count);
         Assert.Equal(new object[] { "tower", "area" }, new[] { lRead.Rows[0]["name"], lRead.Rows[1]["name"] });
         Assert.Equal("2", lRead.Rows[1]["count"].ToString());
         TWDGeometry lPoint = new TWDGeometry((string)lRead.Rows[0]["SHAPE"]);
         Assert.Equal((155000.0, 463000.0), (lPoint.Parts[0].Points[0].x, lPoint.Parts[0].Points[0].y));
         TWDGeometry lPolygon = new TWDGeometry((string)lRead.Rows[1]["SHAPE"]);
         Assert.Equal(4, lPolygon.Parts[0].Points.Count);
         Assert.Equal((10.0, 10.0), (lPolygon.Parts[0].Points[2].x, lPolygon.Parts[0].Points[2].y));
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

         GDALDataLayer lLayer = GDALDataset.Open(lFile).OpenLayer()!;
         Assert.Equal(2, lLayer.FeatureCount);
         Assert.Equal("Amersfoort / RD New", lLayer.EPSG);
         Assert.Equal(new[] { "X", "Y", "name", "count" }, lLayer.FieldNames);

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
         Assert.Equal(0xFFFF0000u, lDiscrete.ValueToColors(0).Fill.Color);
         Assert.Equal(0xFFFF0000u, lDiscrete.ValueToColors(9.99).Fill.Color);
         Assert.Equal(0xFF00FF00u, lDiscrete.ValueToColors(10).Fill.Color);
         Assert.Equal(0xFF808080u, lDiscrete.ValueToColors(20).Fill.Color);
         Assert.Equal(0xFF808080u, lDiscrete.ValueToColors(double.NaN).Fill.Color);

         TRampPalette lRamp = new TRampPalette("ramp", new[]
         {
            new TRampPaletteEntry(0xFF000000, 0, "0"),
            new TRampPaletteEntry(0xFFFFFFFF, 10, "10")
         }, 0xFF0000FF, 0x00000000, 0xFFFF0000);
         Assert.Equal(0xFF808080u, lRamp.ValueToColors(5).Fill.Color);
         Assert.Equal(0xFFFFFFFFu, lRamp.ValueToColors(10).Fill.Color);
         Assert.Equal(0xFF0000FFu, lRamp.ValueToColors(-1).Fill.Color);
         Assert.Equal(0xFFFF0000u, lRamp.ValueToColors(11).Fill.Color);
         Assert.Equal((0.0, 10.0), (lRamp.MinValue(), lRamp.MaxValue()));

         // the palettes travel as complex values: encoded and decoded by class name
         TRampPalette lDecoded = (TRampPalette)TWDComplexValue.DecodeStatic(lRamp.Encode(), TRampPalette.FieldTypeStatic)!;
         Assert.Equal(0xFF808080u, lDecoded.ValueToColors(5).Fill.Color);
      }
   }
}
