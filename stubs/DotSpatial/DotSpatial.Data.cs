// Stand-in for DotSpatial's DotSpatial.Data: the shapefile members that the suite's import,
// export and polygon pickers call (Shapefile.OpenFile, Features, IFeature.Geometry/DataRow/Fid,
// ShapeIndices, Point-/Line-/PolygonShapefile, Filename, Attributes.Table, AddFeature, Save,
// Projection, ReadProjection, SaveProjection, Shape with AddPart and ToGeometry). Reading and
// writing the .shp/.shx/.dbf files is handed on to NetTopologySuite.IO.Esri.Shapefile; geometries
// are NetTopologySuite's; attributes are a System.Data table.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DotSpatial.Projections;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using NtsShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace DotSpatial.Data
{
   /// <summary>The kind of shapes a shapefile holds.</summary>
   public enum FeatureType
   {
      Unspecified,
      Point,
      Line,
      Polygon,
      MultiPoint
   }

   /// <summary>The ordinates of the coordinates given to a shape part: x and y.</summary>
   public enum CoordinateType
   {
      Regular
   }

   /// <summary>One feature of a shapefile: its geometry, its attribute row and its index.</summary>
   public interface IFeature
   {
      Geometry Geometry { get; }
      DataRow DataRow { get; }
      int Fid { get; }
   }

   /// <summary>The feature of the stand-in.</summary>
   internal class TFeature : IFeature
   {
      public TFeature(Geometry aGeometry, DataRow aDataRow, int aFid)
      {
         Geometry = aGeometry;
         DataRow = aDataRow;
         Fid = aFid;
      }

      public Geometry Geometry { get; }
      public DataRow DataRow { get; }
      public int Fid { get; }
   }

   /// <summary>The attributes of a shapefile: one row per feature.</summary>
   public class AttributeTable
   {
      public DataTable Table { get; } = new DataTable("attributes");
   }

   /// <summary>One part (ring, line or point run) of a shape: its coordinates as x, y pairs.</summary>
   public class PartRange
   {
      internal PartRange(Coordinate[] aCoordinates)
      {
         Vertices = new double[aCoordinates.Length * 2];
         for (int i = 0; i < aCoordinates.Length; i++)
         {
            Vertices[i * 2] = aCoordinates[i].X;
            Vertices[i * 2 + 1] = aCoordinates[i].Y;
         }
      }

      public double[] Vertices { get; }
      public int NumVertices => Vertices.Length / 2;
   }

   /// <summary>The parts of one shape.</summary>
   public class ShapeRange
   {
      internal ShapeRange(Geometry aGeometry)
      {
         AddParts(aGeometry);
      }

      private void AddParts(Geometry aGeometry)
      {
         if (aGeometry is Polygon lPolygon)
         {
            Parts.Add(new PartRange(lPolygon.ExteriorRing.Coordinates));
            foreach (LineString lHole in lPolygon.InteriorRings)
               Parts.Add(new PartRange(lHole.Coordinates));
         }
         else if (aGeometry is GeometryCollection lCollection)
         {
            for (int i = 0; i < lCollection.NumGeometries; i++)
               AddParts(lCollection.GetGeometryN(i));
         }
         else if (!aGeometry.IsEmpty)
            Parts.Add(new PartRange(aGeometry.Coordinates));
      }

      public List<PartRange> Parts { get; } = new List<PartRange>();
      public int NumParts => Parts.Count;
   }

   /// <summary>A shape being built for a shapefile: a point, or parts of a line or polygon.</summary>
   public class Shape
   {
      private readonly FeatureType fFeatureType;
      private readonly List<Coordinate[]> fParts = new List<Coordinate[]>();
      private static readonly GeometryFactory fFactory = new GeometryFactory();

      public Shape(Coordinate aPoint)
      {
         fFeatureType = FeatureType.Point;
         fParts.Add(new[] { new Coordinate(aPoint.X, aPoint.Y) });
      }

      public Shape(FeatureType aFeatureType)
      {
         fFeatureType = aFeatureType;
      }

      /// <summary>Adds a part from aCoordinates (x and y).</summary>
      public void AddPart(IEnumerable<Coordinate> aCoordinates, CoordinateType aCoordinateType)
      {
         fParts.Add(aCoordinates.Select(c => new Coordinate(c.X, c.Y)).ToArray());
      }

      /// <summary>
      /// The shape as a geometry: a point; a line string or multi line string; a polygon or multi
      /// polygon where a ring inside an earlier outer ring is its hole (rings are closed here).
      /// </summary>
      public Geometry ToGeometry()
      {
         switch (fFeatureType)
         {
            case FeatureType.Point:
               return fParts.Count > 0 && fParts[0].Length > 0 ? fFactory.CreatePoint(fParts[0][0]) : fFactory.CreatePoint();
            case FeatureType.MultiPoint:
               return fFactory.CreateMultiPointFromCoords(fParts.SelectMany(p => p).ToArray());
            case FeatureType.Line:
               LineString[] lLines = fParts.Where(p => p.Length >= 2).Select(p => fFactory.CreateLineString(p)).ToArray();
               return lLines.Length == 1 ? lLines[0] : fFactory.CreateMultiLineString(lLines);
            default:
               List<(LinearRing Shell, List<LinearRing> Holes)> lPolygons = new List<(LinearRing, List<LinearRing>)>();
               foreach (Coordinate[] lPart in fParts)
               {
                  List<Coordinate> lRing = new List<Coordinate>(lPart);
                  if (lRing.Count > 0 && !lRing[0].Equals2D(lRing[lRing.Count - 1]))
                     lRing.Add(lRing[0].Copy());
                  if (lRing.Count < 4)
                     continue;
                  LinearRing lLinearRing = fFactory.CreateLinearRing(lRing.ToArray());
                  int lOuter = lPolygons.FindIndex(p => fFactory.CreatePolygon(p.Shell).Contains(fFactory.CreatePoint(lRing[0])));
                  if (lOuter >= 0)
                     lPolygons[lOuter].Holes.Add(lLinearRing);
                  else
                     lPolygons.Add((lLinearRing, new List<LinearRing>()));
               }
               Polygon[] lResult = lPolygons.Select(p => fFactory.CreatePolygon(p.Shell, p.Holes.ToArray())).ToArray();
               return lResult.Length == 1 ? lResult[0] : fFactory.CreateMultiPolygon(lResult);
         }
      }
   }

   /// <summary>A shapefile (.shp with its .shx, .dbf and .prj) held in memory.</summary>
   public class Shapefile
   {
      protected FeatureType fFeatureType = FeatureType.Unspecified;

      public string? Filename { get; set; }
      public List<IFeature> Features { get; } = new List<IFeature>();
      public AttributeTable Attributes { get; } = new AttributeTable();
      public ProjectionInfo Projection { get; set; } = new ProjectionInfo();

      /// <summary>The parts of each feature's shape, in feature order.</summary>
      public List<ShapeRange> ShapeIndices => Features.Select(f => new ShapeRange(f.Geometry)).ToList();

      /// <summary>
      /// Reads a shapefile: its features with their attribute rows (column types from the dbf
      /// fields) and the projection file beside it; null when aFileName does not exist.
      /// </summary>
      public static Shapefile? OpenFile(string aFileName)
      {
         if (!File.Exists(aFileName))
            return null;
         using ShapefileReader lReader = NtsShapefile.OpenRead(aFileName);
         Shapefile lResult = lReader.ShapeType switch
         {
            ShapeType.Point or ShapeType.PointM or ShapeType.PointZM => new PointShapefile(),
            ShapeType.PolyLine or ShapeType.PolyLineM or ShapeType.PolyLineZM => new LineShapefile(),
            ShapeType.Polygon or ShapeType.PolygonM or ShapeType.PolygonZM => new PolygonShapefile(),
            _ => new Shapefile()
         };
         lResult.Filename = aFileName;
         DataTable lTable = lResult.Attributes.Table;
         for (int i = 0; i < lReader.Fields.Count; i++)
            lTable.Columns.Add(lReader.Fields[i].Name, FieldValueType(lReader.Fields[i]));
         while (lReader.Read(out bool lDeleted))
         {
            if (lDeleted)
               continue;
            DataRow lRow = lTable.NewRow();
            for (int i = 0; i < lReader.Fields.Count; i++)
               lRow[i] = lReader.Fields[i].Value ?? DBNull.Value;
            lTable.Rows.Add(lRow);
            lResult.Features.Add(new TFeature(lReader.Geometry, lRow, lResult.Features.Count));
         }
         lResult.ReadProjection();
         return lResult;
      }

      private static Type FieldValueType(DbfField aField) => aField switch
      {
         DbfCharacterField => typeof(string),
         DbfDateField => typeof(DateTime),
         DbfLogicalField => typeof(bool),
         DbfNumericInt32Field => typeof(int),
         DbfNumericInt64Field => typeof(long),
         DbfNumericDecimalField => typeof(decimal),
         _ => typeof(double)
      };

      /// <summary>Adds a feature with aGeometry and a new, empty attribute row.</summary>
      public IFeature AddFeature(Geometry aGeometry)
      {
         DataRow lRow = Attributes.Table.NewRow();
         Attributes.Table.Rows.Add(lRow);
         TFeature lFeature = new TFeature(aGeometry, lRow, Features.Count);
         Features.Add(lFeature);
         return lFeature;
      }

      /// <summary>Reads the projection file beside the shapefile, when there is one.</summary>
      public void ReadProjection()
      {
         string? lFileName = ProjectionFileName();
         if (lFileName != null && File.Exists(lFileName))
            Projection = ProjectionInfo.Open(lFileName);
      }

      /// <summary>Writes the projection file beside the shapefile (nothing for an empty projection).</summary>
      public void SaveProjection()
      {
         string lFileName = ProjectionFileName() ?? throw new InvalidOperationException("Shapefile.SaveProjection needs a Filename");
         if (Projection?.Wkt != null)
            File.WriteAllText(lFileName, Projection.Wkt);
      }

      private string? ProjectionFileName() => Filename == null ? null : Path.ChangeExtension(Filename, ".prj");

      /// <summary>
      /// Writes the .shp, .shx and .dbf files: one record per feature with its attribute row.
      /// Column names are cut to the 10 characters a dbf field name can hold (made unique); Guid
      /// and other non-numeric columns become text.
      /// </summary>
      public void Save()
      {
         if (Filename == null)
            throw new InvalidOperationException("Shapefile.Save needs a Filename");
         ShapeType lShapeType = fFeatureType switch
         {
            FeatureType.Point => ShapeType.Point,
            FeatureType.MultiPoint => ShapeType.MultiPoint,
            FeatureType.Line => ShapeType.PolyLine,
            FeatureType.Polygon => ShapeType.Polygon,
            _ => Features.Count > 0 ? NtsShapefile.GetShapeType(Features[0].Geometry) : ShapeType.NullShape
         };
         DataTable lTable = Attributes.Table;
         List<DbfField> lFields = new List<DbfField>();
         List<Type> lFieldTypes = new List<Type>();
         HashSet<string> lNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         foreach (DataColumn lColumn in lTable.Columns)
         {
            string lName = lColumn.ColumnName.Length > 10 ? lColumn.ColumnName.Substring(0, 10) : lColumn.ColumnName;
            for (int lCount = 1; !lNames.Add(lName); lCount++)
               lName = lName.Substring(0, Math.Min(lName.Length, 10 - lCount.ToString().Length)) + lCount;
            Type lType = DbfType(lColumn.DataType);
            lFields.Add(lType == typeof(string) ? new DbfCharacterField(lName, 254) : DbfField.Create(lName, lType));
            lFieldTypes.Add(lType);
         }
         using ShapefileWriter lWriter = NtsShapefile.OpenWrite(Filename, new ShapefileWriterOptions(lShapeType, lFields.ToArray()));
         foreach (IFeature lFeature in Features)
         {
            lWriter.Geometry = lFeature.Geometry;
            for (int i = 0; i < lFields.Count; i++)
            {
               object lValue = lFeature.DataRow[i];
               lWriter.Fields[i].Value = lValue == DBNull.Value ? null : (lFieldTypes[i] == typeof(string) ? Convert.ToString(lValue, CultureInfo.InvariantCulture) : Convert.ChangeType(lValue, lFieldTypes[i], CultureInfo.InvariantCulture));
            }
            lWriter.Write();
         }
      }

      private static Type DbfType(Type aColumnType)
      {
         if (aColumnType == typeof(int) || aColumnType == typeof(short) || aColumnType == typeof(byte) || aColumnType == typeof(ushort) || aColumnType == typeof(sbyte))
            return typeof(int);
         if (aColumnType == typeof(long) || aColumnType == typeof(uint))
            return typeof(long);
         if (aColumnType == typeof(ulong) || aColumnType == typeof(decimal))
            return typeof(decimal);
         if (aColumnType == typeof(double) || aColumnType == typeof(float))
            return typeof(double);
         if (aColumnType == typeof(bool))
            return typeof(bool);
         if (aColumnType == typeof(DateTime))
            return typeof(DateTime);
         return typeof(string);
      }
   }

   /// <summary>A shapefile of points.</summary>
   public class PointShapefile : Shapefile
   {
      public PointShapefile()
      {
         fFeatureType = FeatureType.Point;
      }
   }

   /// <summary>A shapefile of lines.</summary>
   public class LineShapefile : Shapefile
   {
      public LineShapefile()
      {
         fFeatureType = FeatureType.Line;
      }
   }

   /// <summary>A shapefile of polygons.</summary>
   public class PolygonShapefile : Shapefile
   {
      public PolygonShapefile()
      {
         fFeatureType = FeatureType.Polygon;
      }
   }
}
