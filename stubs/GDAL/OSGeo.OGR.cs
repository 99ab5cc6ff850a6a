// Stand-in for GDAL's OSGeo.OGR: the vector members the suite's GDAL code calls (Ogr.RegisterAll,
// Ogr.GetDriverByName, Driver.Open/CreateDataSource, DataSource, Layer, FeatureDefn, FieldDefn,
// Feature, Geometry and their enums), with two drivers: "GPKG" (GeoPackage; an SQLite file written
// and read through SQLitePCLRaw, geometries through NetTopologySuite.IO.GeoPackage) and "ESRI
// Shapefile" (read and written through NetTopologySuite.IO.Esri.Shapefile). The drivers themselves
// are in OgrGeoPackage.cs and OgrShapefile.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NetTopologySuite.Geometries;
using OSGeo.OSR;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace OSGeo.OGR
{
   /// <summary>Geometry types (the 25D ones carry z).</summary>
   public enum wkbGeometryType
   {
      wkbUnknown = 0,
      wkbPoint = 1,
      wkbLineString = 2,
      wkbPolygon = 3,
      wkbMultiPoint = 4,
      wkbMultiLineString = 5,
      wkbMultiPolygon = 6,
      wkbGeometryCollection = 7,
      wkbNone = 100,
      wkbLinearRing = 101,
      wkbPoint25D = unchecked((int)0x80000001),
      wkbLineString25D = unchecked((int)0x80000002),
      wkbPolygon25D = unchecked((int)0x80000003),
      wkbMultiPoint25D = unchecked((int)0x80000004),
      wkbMultiLineString25D = unchecked((int)0x80000005),
      wkbMultiPolygon25D = unchecked((int)0x80000006),
      wkbGeometryCollection25D = unchecked((int)0x80000007)
   }

   /// <summary>Field types; OFTNull marks "no type".</summary>
   public enum FieldType
   {
      OFTNull = -1,
      OFTInteger = 0,
      OFTReal = 2,
      OFTString = 4,
      OFTStringList = 5,
      OFTWideString = 6,
      OFTWideStringList = 7,
      OFTBinary = 8,
      OFTDate = 9,
      OFTTime = 10,
      OFTDateTime = 11,
      OFTInteger64 = 12
   }

   /// <summary>Field sub types.</summary>
   public enum FieldSubType
   {
      OFSTNone = 0,
      OFSTBoolean = 1,
      OFSTFloat32 = 3,
      OFSTUUID = 5
   }

   /// <summary>The drivers of the stand-in.</summary>
   public static class Ogr
   {
      private static readonly Driver fGeoPackage = new Driver("GPKG");
      private static readonly Driver fShapefile = new Driver("ESRI Shapefile");

      /// <summary>The stand-in's drivers are always there.</summary>
      public static void RegisterAll()
      {
      }

      /// <summary>The driver named aName ("GPKG" or "ESRI Shapefile"), null for any other.</summary>
      public static Driver? GetDriverByName(string aName)
      {
         if (aName.Equals(fGeoPackage.Name, StringComparison.OrdinalIgnoreCase))
            return fGeoPackage;
         if (aName.Equals(fShapefile.Name, StringComparison.OrdinalIgnoreCase))
            return fShapefile;
         return null;
      }

      /// <summary>The driver for a file, by its extension or else its first bytes; null when neither fits.</summary>
      internal static Driver? DriverForFile(string aFileName)
      {
         string lExtension = Path.GetExtension(aFileName);
         if (lExtension.Equals(".gpkg", StringComparison.OrdinalIgnoreCase))
            return fGeoPackage;
         if (lExtension.Equals(".shp", StringComparison.OrdinalIgnoreCase))
            return fShapefile;
         return TGeoPackageDataSource.IsSQLiteFile(aFileName) ? fGeoPackage : null;
      }
   }

   /// <summary>A format driver: opens and creates data sources.</summary>
   public class Driver
   {
      internal Driver(string aName)
      {
         Name = aName;
      }

      internal string Name { get; }

      /// <summary>Opens an existing data source, for update when aUpdate is 1; null when it cannot be opened.</summary>
      public DataSource? Open(string aFileName, int aUpdate)
      {
         try
         {
            return Name == "GPKG" ? TGeoPackageDataSource.Open(aFileName, aUpdate != 0) : TShapefileDataSource.Open(aFileName, aUpdate != 0);
         }
         catch (Exception)
         {
            return null;
         }
      }

      /// <summary>Creates a new, empty data source (an existing file is replaced); null when that fails.</summary>
      public DataSource? CreateDataSource(string aFileName, string[] aOptions)
      {
         try
         {
            return Name == "GPKG" ? TGeoPackageDataSource.Create(aFileName) : TShapefileDataSource.Create(aFileName);
         }
         catch (Exception)
         {
            return null;
         }
      }
   }

   /// <summary>An opened data source: a file with its layers.</summary>
   public abstract class DataSource : IDisposable
   {
      protected readonly List<Layer> fLayers = new List<Layer>();
      protected bool fClosed = false;

      /// <summary>The layer named aName (exact), null when there is none.</summary>
      public Layer? GetLayerByName(string aName) => fLayers.FirstOrDefault(l => l.Name == aName);

      /// <summary>Layer aIndex, null when there is none.</summary>
      public Layer? GetLayerByIndex(int aIndex) => aIndex >= 0 && aIndex < fLayers.Count ? fLayers[aIndex] : null;

      /// <summary>
      /// Creates a layer of geometry type aGeometryType in aSpatialReference; aOptions may hold
      /// DESCRIPTION=text. Null when it cannot be created.
      /// </summary>
      public Layer? CreateLayer(string aName, SpatialReference aSpatialReference, wkbGeometryType aGeometryType, string[] aOptions)
      {
         string? lDescription = null;
         foreach (string lOption in aOptions ?? Array.Empty<string>())
         {
            if (lOption.StartsWith("DESCRIPTION=", StringComparison.OrdinalIgnoreCase))
               lDescription = lOption.Substring("DESCRIPTION=".Length);
         }
         Layer? lLayer = NewLayer(aName, aSpatialReference ?? new SpatialReference(""), aGeometryType, lDescription);
         if (lLayer != null)
            fLayers.Add(lLayer);
         return lLayer;
      }

      internal abstract Layer? NewLayer(string aName, SpatialReference aSpatialReference, wkbGeometryType aGeometryType, string? aDescription);

      /// <summary>Writes what is pending and closes the file.</summary>
      public void Close()
      {
         if (!fClosed)
         {
            fClosed = true;
            OnClose();
         }
      }

      protected abstract void OnClose();

      public void Dispose() => Close();
   }

   /// <summary>A layer: named features of one geometry type with the same fields.</summary>
   public abstract class Layer
   {
      protected readonly FeatureDefn fDefn = new FeatureDefn();
      protected readonly SpatialReference fSpatialReference;
      protected int fTransactionDepth = 0;

      internal Layer(string aName, SpatialReference aSpatialReference, wkbGeometryType aGeometryType)
      {
         Name = aName;
         fSpatialReference = aSpatialReference;
         GeometryType = aGeometryType;
      }

      internal string Name { get; }
      internal wkbGeometryType GeometryType { get; }

      /// <summary>The number of features (aForce is not needed: the count is always known).</summary>
      public abstract long GetFeatureCount(int aForce);

      public SpatialReference GetSpatialRef() => fSpatialReference;

      public FeatureDefn GetLayerDefn() => fDefn;

      /// <summary>The index of field aName (exact when aExactMatch is 1, else ignoring case); -1 when there is none.</summary>
      public int FindFieldIndex(string aName, int aExactMatch)
      {
         for (int i = 0; i < fDefn.GetFieldCount(); i++)
         {
            if (aExactMatch != 0 ? fDefn.GetFieldDefn(i).GetName() == aName : fDefn.GetFieldDefn(i).GetName().Equals(aName, StringComparison.OrdinalIgnoreCase))
               return i;
         }
         return -1;
      }

      /// <summary>Adds a field like aField to the layer. Returns 0.</summary>
      public int CreateField(FieldDefn aField, int aApproxOK)
      {
         FieldDefn lField = aField.Copy();
         OnCreateField(lField);
         fDefn.Add(lField);
         return 0;
      }

      /// <summary>Starts gathering the features created into one write. Returns 0.</summary>
      public int StartTransaction()
      {
         if (fTransactionDepth++ == 0)
            OnStartTransaction();
         return 0;
      }

      /// <summary>Writes the features created since StartTransaction. Returns 0.</summary>
      public int CommitTransaction()
      {
         if (fTransactionDepth > 0 && --fTransactionDepth == 0)
            OnCommitTransaction();
         return 0;
      }

      /// <summary>Adds aFeature (its geometry and field values) to the layer. Returns 0.</summary>
      public int CreateFeature(Feature aFeature)
      {
         OnCreateFeature(aFeature);
         return 0;
      }

      protected abstract void OnCreateField(FieldDefn aField);
      protected abstract void OnStartTransaction();
      protected abstract void OnCommitTransaction();
      protected abstract void OnCreateFeature(Feature aFeature);
   }

   /// <summary>The fields of a layer's features.</summary>
   public class FeatureDefn
   {
      private readonly List<FieldDefn> fFields = new List<FieldDefn>();

      public int GetFieldCount() => fFields.Count;

      public FieldDefn GetFieldDefn(int aIndex) => fFields[aIndex];

      internal void Add(FieldDefn aField) => fFields.Add(aField);
   }

   /// <summary>A field: name, type, sub type and comment.</summary>
   public class FieldDefn
   {
      public FieldDefn(string aName, FieldType aType)
      {
         Name = aName;
         Type = aType;
      }

      internal string Name { get; }
      internal FieldType Type { get; }
      internal FieldSubType SubType { get; private set; } = FieldSubType.OFSTNone;
      internal string? Comment { get; private set; }

      public void SetSubType(FieldSubType aSubType) => SubType = aSubType;

      public void SetComment(string aComment) => Comment = aComment;

      public string GetName() => Name;

      public FieldType GetFieldType() => Type;

      internal FieldDefn Copy()
      {
         FieldDefn lCopy = new FieldDefn(Name, Type);
         lCopy.SubType = SubType;
         lCopy.Comment = Comment;
         return lCopy;
      }
   }

   /// <summary>A feature: field values by field index and a geometry.</summary>
   public class Feature
   {
      private readonly FeatureDefn fDefn;
      private readonly Dictionary<int, object?> fValues = new Dictionary<int, object?>();
      private Geometry? fGeometry;

      public Feature(FeatureDefn aDefn)
      {
         fDefn = aDefn;
      }

      public void SetGeometry(Geometry aGeometry) => fGeometry = aGeometry;

      public Geometry? GetGeometryRef() => fGeometry;

      public void SetField(int aIndex, string aValue) => SetValue(aIndex, aValue);

      public void SetField(int aIndex, int aValue) => SetValue(aIndex, aValue);

      public void SetField(int aIndex, double aValue) => SetValue(aIndex, aValue);

      public void SetFieldInteger64(int aIndex, long aValue) => SetValue(aIndex, aValue);

      public void SetFieldNull(int aIndex) => SetValue(aIndex, null);

      /// <summary>Field indices outside the definition are ignored.</summary>
      private void SetValue(int aIndex, object? aValue)
      {
         if (aIndex >= 0 && aIndex < fDefn.GetFieldCount())
            fValues[aIndex] = aValue;
      }

      public bool IsFieldSetAndNotNull(int aIndex) => fValues.TryGetValue(aIndex, out object? lValue) && lValue != null;

      public FieldType GetFieldType(int aIndex) => fDefn.GetFieldDefn(aIndex).GetFieldType();

      public int GetFieldAsInteger(int aIndex) => Convert.ToInt32(GetValue(aIndex) ?? 0, CultureInfo.InvariantCulture);

      public long GetFieldAsInteger64(int aIndex) => Convert.ToInt64(GetValue(aIndex) ?? 0L, CultureInfo.InvariantCulture);

      public double GetFieldAsDouble(int aIndex) => Convert.ToDouble(GetValue(aIndex) ?? 0.0, CultureInfo.InvariantCulture);

      public string GetFieldAsString(int aIndex)
      {
         object? lValue = GetValue(aIndex);
         return lValue is DateTime lDateTime ? lDateTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(lValue, CultureInfo.InvariantCulture) ?? "";
      }

      /// <summary>The parts of a date/time field; aTimeZoneFlag 0 (unknown).</summary>
      public void GetFieldAsDateTime(int aIndex, out int aYear, out int aMonth, out int aDay, out int aHour, out int aMinute, out float aSecond, out int aTimeZoneFlag)
      {
         object? lValue = GetValue(aIndex);
         DateTime lDateTime = lValue is DateTime lDirect ? lDirect : DateTime.Parse(Convert.ToString(lValue, CultureInfo.InvariantCulture) ?? "", CultureInfo.InvariantCulture);
         aYear = lDateTime.Year;
         aMonth = lDateTime.Month;
         aDay = lDateTime.Day;
         aHour = lDateTime.Hour;
         aMinute = lDateTime.Minute;
         aSecond = lDateTime.Second + lDateTime.Millisecond / 1000f;
         aTimeZoneFlag = 0;
      }

      internal object? GetValue(int aIndex) => fValues.TryGetValue(aIndex, out object? lValue) ? lValue : null;
   }

   /// <summary>
   /// A geometry as OGR builds it: points for a point, line string or ring; sub geometries for a
   /// polygon (its rings) and the multi types and collections.
   /// </summary>
   public class Geometry : IDisposable
   {
      private const int Flag25D = unchecked((int)0x80000000);
      private readonly wkbGeometryType fType;
      private readonly List<(double X, double Y, double Z)> fPoints = new List<(double, double, double)>();
      private readonly List<Geometry> fGeometries = new List<Geometry>();
      private bool fHasZ;

      public Geometry(wkbGeometryType aType)
      {
         fType = (wkbGeometryType)((int)aType & ~Flag25D);
         fHasZ = ((int)aType & Flag25D) != 0;
      }

      private bool HasZ => fHasZ || fGeometries.Any(g => g.HasZ);

      /// <summary>The type, 25D when any point carries z.</summary>
      public wkbGeometryType GetGeometryType() => HasZ ? (wkbGeometryType)((int)fType | Flag25D) : fType;

      public int GetGeometryCount() => fGeometries.Count;

      public Geometry GetGeometryRef(int aIndex) => fGeometries[aIndex];

      public int GetPointCount() => fPoints.Count;

      public double GetX(int aIndex) => fPoints[aIndex].X;

      public double GetY(int aIndex) => fPoints[aIndex].Y;

      /// <summary>z of point aIndex, 0 for a point without z.</summary>
      public double GetZ(int aIndex) => double.IsNaN(fPoints[aIndex].Z) ? 0.0 : fPoints[aIndex].Z;

      /// <summary>Adds a point without z (a point geometry gets it as its one point).</summary>
      public void AddPoint_2D(double aX, double aY) => AddPoint(aX, aY, double.NaN, false);

      /// <summary>Adds a point with z (a point geometry gets it as its one point).</summary>
      public void AddPoint(double aX, double aY, double aZ) => AddPoint(aX, aY, aZ, true);

      private void AddPoint(double aX, double aY, double aZ, bool aHasZ)
      {
         if (fType == wkbGeometryType.wkbPoint)
            fPoints.Clear();
         fPoints.Add((aX, aY, aZ));
         if (aHasZ)
            fHasZ = true;
      }

      /// <summary>Adds a ring to a polygon or a member to a multi geometry or collection. Returns 0.</summary>
      public int AddGeometry(Geometry aGeometry)
      {
         fGeometries.Add(aGeometry);
         return 0;
      }

      /// <summary>Repeats the first point at the end of every ring (this one or those within) that is open.</summary>
      public void CloseRings()
      {
         if ((fType == wkbGeometryType.wkbLinearRing || fType == wkbGeometryType.wkbLineString) && fPoints.Count > 1 && (fPoints[0].X != fPoints[fPoints.Count - 1].X || fPoints[0].Y != fPoints[fPoints.Count - 1].Y))
            fPoints.Add(fPoints[0]);
         foreach (Geometry lGeometry in fGeometries)
            lGeometry.CloseRings();
      }

      public void Dispose()
      {
      }

      private Coordinate[] Coordinates() => fPoints.Select(p => HasZ ? new CoordinateZ(p.X, p.Y, p.Z) : new Coordinate(p.X, p.Y)).ToArray();

      /// <summary>This geometry as NetTopologySuite's; rings too short to be a ring are left out.</summary>
      internal NtsGeometry ToNts(GeometryFactory aFactory)
      {
         switch (fType)
         {
            case wkbGeometryType.wkbPoint:
               return fPoints.Count > 0 ? aFactory.CreatePoint(Coordinates()[0]) : aFactory.CreatePoint();
            case wkbGeometryType.wkbLineString:
            case wkbGeometryType.wkbLinearRing:
               return aFactory.CreateLineString(fPoints.Count >= 2 ? Coordinates() : Array.Empty<Coordinate>());
            case wkbGeometryType.wkbPolygon:
               List<LinearRing> lRings = new List<LinearRing>();
               foreach (Geometry lRing in fGeometries)
               {
                  Coordinate[] lCoordinates = lRing.Coordinates();
                  if (lCoordinates.Length > 0 && !lCoordinates[0].Equals2D(lCoordinates[lCoordinates.Length - 1]))
                     lCoordinates = lCoordinates.Append(lCoordinates[0].Copy()).ToArray();
                  if (lCoordinates.Length >= 4)
                     lRings.Add(aFactory.CreateLinearRing(lCoordinates));
               }
               return lRings.Count > 0 ? aFactory.CreatePolygon(lRings[0], lRings.Skip(1).ToArray()) : aFactory.CreatePolygon();
            case wkbGeometryType.wkbMultiPoint:
               return aFactory.CreateMultiPoint(fGeometries.Select(g => g.ToNts(aFactory)).OfType<Point>().ToArray());
            case wkbGeometryType.wkbMultiLineString:
               return aFactory.CreateMultiLineString(fGeometries.Select(g => g.ToNts(aFactory)).OfType<LineString>().ToArray());
            case wkbGeometryType.wkbMultiPolygon:
               return aFactory.CreateMultiPolygon(fGeometries.Select(g => g.ToNts(aFactory)).OfType<Polygon>().Where(p => !p.IsEmpty).ToArray());
            default:
               return aFactory.CreateGeometryCollection(fGeometries.Select(g => g.ToNts(aFactory)).ToArray());
         }
      }

      /// <summary>An OGR geometry built from NetTopologySuite's aGeometry.</summary>
      internal static Geometry FromNts(NtsGeometry aGeometry)
      {
         Geometry lResult;
         switch (aGeometry)
         {
            case Point lPoint:
               lResult = new Geometry(wkbGeometryType.wkbPoint);
               if (!lPoint.IsEmpty)
                  lResult.AddCoordinate(lPoint.Coordinate);
               break;
            case LinearRing lLinearRing:
               lResult = new Geometry(wkbGeometryType.wkbLinearRing);
               foreach (Coordinate lCoordinate in lLinearRing.Coordinates)
                  lResult.AddCoordinate(lCoordinate);
               break;
            case LineString lLineString:
               lResult = new Geometry(wkbGeometryType.wkbLineString);
               foreach (Coordinate lCoordinate in lLineString.Coordinates)
                  lResult.AddCoordinate(lCoordinate);
               break;
            case Polygon lPolygon:
               lResult = new Geometry(wkbGeometryType.wkbPolygon);
               if (!lPolygon.IsEmpty)
               {
                  lResult.AddGeometry(FromNts(lPolygon.Shell));
                  foreach (LinearRing lHole in lPolygon.Holes)
                     lResult.AddGeometry(FromNts(lHole));
               }
               break;
            case GeometryCollection lCollection:
               lResult = new Geometry(aGeometry switch
               {
                  MultiPoint => wkbGeometryType.wkbMultiPoint,
                  MultiLineString => wkbGeometryType.wkbMultiLineString,
                  MultiPolygon => wkbGeometryType.wkbMultiPolygon,
                  _ => wkbGeometryType.wkbGeometryCollection
               });
               for (int i = 0; i < lCollection.NumGeometries; i++)
                  lResult.AddGeometry(FromNts(lCollection.GetGeometryN(i)));
               break;
            default:
               lResult = new Geometry(wkbGeometryType.wkbGeometryCollection);
               break;
         }
         return lResult;
      }

      private void AddCoordinate(Coordinate aCoordinate)
      {
         if (double.IsNaN(aCoordinate.Z))
            AddPoint_2D(aCoordinate.X, aCoordinate.Y);
         else
            AddPoint(aCoordinate.X, aCoordinate.Y, aCoordinate.Z);
      }
   }
}
