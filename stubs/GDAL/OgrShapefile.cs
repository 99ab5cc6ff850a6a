// Part of the stand-in for GDAL's OSGeo.OGR (see OSGeo.OGR.cs): the "ESRI Shapefile" driver. A
// data source is one .shp file with one layer, named after the file. Its features are read
// through NetTopologySuite.IO.Esri.Shapefile and kept in memory; new features are written back
// (.shp, .shx, .dbf and .prj) at CommitTransaction and when the data source closes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using OSGeo.OSR;
using NtsShapefile = NetTopologySuite.IO.Esri.Shapefile;

namespace OSGeo.OGR
{
   /// <summary>A shapefile as a data source with one layer.</summary>
   internal class TShapefileDataSource : DataSource
   {
      private readonly string fFileName;

      private TShapefileDataSource(string aFileName)
      {
         fFileName = aFileName;
      }

      /// <summary>Reads an existing shapefile; null when it is not there.</summary>
      public static TShapefileDataSource? Open(string aFileName, bool aUpdate)
      {
         if (!File.Exists(aFileName))
            return null;
         TShapefileDataSource lResult = new TShapefileDataSource(aFileName);
         lResult.fLayers.Add(TShapefileLayer.Read(aFileName));
         return lResult;
      }

      /// <summary>A new data source for shapefile aFileName; its layer is made by CreateLayer.</summary>
      public static TShapefileDataSource Create(string aFileName)
      {
         return new TShapefileDataSource(aFileName);
      }

      /// <summary>The one layer of the file (null when it has one already).</summary>
      internal override Layer? NewLayer(string aName, SpatialReference aSpatialReference, wkbGeometryType aGeometryType, string? aDescription)
      {
         return fLayers.Count == 0 ? new TShapefileLayer(fFileName, aName, aSpatialReference, aGeometryType, true) : null;
      }

      protected override void OnClose()
      {
         foreach (TShapefileLayer lLayer in fLayers.OfType<TShapefileLayer>())
            lLayer.Write();
      }
   }

   /// <summary>The features of a shapefile, in memory.</summary>
   internal class TShapefileLayer : Layer
   {
      private readonly string fFileName;
      private readonly List<Feature> fFeatures = new List<Feature>();
      private bool fChanged;

      public TShapefileLayer(string aFileName, string aName, SpatialReference aSpatialReference, wkbGeometryType aGeometryType, bool aChanged) : base(aName, aSpatialReference, aGeometryType)
      {
         fFileName = aFileName;
         fChanged = aChanged;
      }

      /// <summary>The layer of shapefile aFileName with its fields, features and projection.</summary>
      public static TShapefileLayer Read(string aFileName)
      {
         string lProjectionFile = Path.ChangeExtension(aFileName, ".prj");
         SpatialReference lSpatialReference = new SpatialReference(File.Exists(lProjectionFile) ? File.ReadAllText(lProjectionFile) : "");
         using ShapefileReader lReader = NtsShapefile.OpenRead(aFileName);
         // Point, multipoint, line and polygon shapes with measures map here to the plain or 25D
         // types, so the M values are dropped; GDAL's shapefile driver reports measured types such
         // as wkbPointM for such layers.
         wkbGeometryType lType = lReader.ShapeType switch
         {
            ShapeType.Point or ShapeType.PointM => wkbGeometryType.wkbPoint,
            ShapeType.PointZM => wkbGeometryType.wkbPoint25D,
            ShapeType.MultiPoint or ShapeType.MultiPointM => wkbGeometryType.wkbMultiPoint,
            ShapeType.MultiPointZM => wkbGeometryType.wkbMultiPoint25D,
            ShapeType.PolyLine or ShapeType.PolyLineM => wkbGeometryType.wkbLineString,
            ShapeType.PolyLineZM => wkbGeometryType.wkbLineString25D,
            ShapeType.Polygon or ShapeType.PolygonM => wkbGeometryType.wkbPolygon,
            ShapeType.PolygonZM => wkbGeometryType.wkbPolygon25D,
            _ => wkbGeometryType.wkbUnknown
         };
         TShapefileLayer lLayer = new TShapefileLayer(aFileName, Path.GetFileNameWithoutExtension(aFileName), lSpatialReference, lType, false);
         for (int i = 0; i < lReader.Fields.Count; i++)
         {
            DbfField lDbfField = lReader.Fields[i];
            FieldDefn lField = new FieldDefn(lDbfField.Name, lDbfField switch
            {
               DbfCharacterField => FieldType.OFTString,
               DbfDateField => FieldType.OFTDate,
               DbfLogicalField or DbfNumericInt32Field => FieldType.OFTInteger,
               DbfNumericInt64Field => FieldType.OFTInteger64,
               _ => FieldType.OFTReal
            });
            if (lDbfField is DbfLogicalField)
               lField.SetSubType(FieldSubType.OFSTBoolean);
            lLayer.fDefn.Add(lField);
         }
         while (lReader.Read(out bool lDeleted))
         {
            if (lDeleted)
               continue;
            Feature lFeature = new Feature(lLayer.fDefn);
            if (lReader.Geometry != null && !lReader.Geometry.IsEmpty)
               lFeature.SetGeometry(Geometry.FromNts(lReader.Geometry));
            for (int i = 0; i < lReader.Fields.Count; i++)
            {
               object? lValue = lReader.Fields[i].Value;
               switch (lValue)
               {
                  case null:
                     lFeature.SetFieldNull(i);
                     break;
                  case bool lBool:
                     lFeature.SetField(i, lBool ? 1 : 0);
                     break;
                  case int lInt:
                     lFeature.SetField(i, lInt);
                     break;
                  case long lLong:
                     lFeature.SetFieldInteger64(i, lLong);
                     break;
                  case string lString:
                     lFeature.SetField(i, lString);
                     break;
                  case DateTime lDateTime:
                     lFeature.SetField(i, lDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                     break;
                  default:
                     lFeature.SetField(i, Convert.ToDouble(lValue, CultureInfo.InvariantCulture));
                     break;
               }
            }
            lLayer.fFeatures.Add(lFeature);
         }
         return lLayer;
      }

      public override long GetFeatureCount(int aForce) => fFeatures.Count;

      protected override void OnCreateField(FieldDefn aField)
      {
         fChanged = true;
      }

      protected override void OnStartTransaction()
      {
      }

      /// <summary>
      /// Commit here rewrites the whole shapefile from the in-memory features. GDAL's shapefile
      /// layer has no real transactions, because it has already written each feature as it was
      /// created.
      /// </summary>
      protected override void OnCommitTransaction() => Write();

      protected override void OnCreateFeature(Feature aFeature)
      {
         // The feature is only kept in memory and reaches disk at CommitTransaction or when the
         // data source closes. GDAL's shapefile driver writes each feature to the .shp and .dbf as
         // it is created.
         fFeatures.Add(aFeature);
         fChanged = true;
      }

      /// <summary>
      /// Writes the shapefile and its projection file when the layer changed. Field names are cut
      /// to the 10 characters a dbf field name can hold (made unique).
      /// </summary>
      internal void Write()
      {
         if (!fChanged)
            return;
         bool lHasZ = ((int)GeometryType & unchecked((int)0x80000000)) != 0;
         // Any geometry type other than point, multipoint, line string or multi line string falls
         // to polygon, including wkbUnknown. For a layer created as wkbUnknown, GDAL's shapefile
         // driver takes the shape type from the first feature written.
         ShapeType lShapeType = ((int)GeometryType & 0x7FFFFFFF) switch
         {
            1 => lHasZ ? ShapeType.PointZM : ShapeType.Point,
            4 => lHasZ ? ShapeType.MultiPointZM : ShapeType.MultiPoint,
            2 or 5 => lHasZ ? ShapeType.PolyLineZM : ShapeType.PolyLine,
            _ => lHasZ ? ShapeType.PolygonZM : ShapeType.Polygon
         };
         List<DbfField> lFields = new List<DbfField>();
         HashSet<string> lNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
         for (int i = 0; i < fDefn.GetFieldCount(); i++)
         {
            FieldDefn lField = fDefn.GetFieldDefn(i);
            string lName = lField.Name.Length > 10 ? lField.Name.Substring(0, 10) : lField.Name;
            for (int lCount = 1; !lNames.Add(lName); lCount++)
               lName = lName.Substring(0, Math.Min(lName.Length, 10 - lCount.ToString(CultureInfo.InvariantCulture).Length)) + lCount.ToString(CultureInfo.InvariantCulture);
            lFields.Add(lField.Type switch
            {
               FieldType.OFTInteger => lField.SubType == FieldSubType.OFSTBoolean ? new DbfLogicalField(lName) : new DbfNumericInt32Field(lName),
               FieldType.OFTInteger64 => new DbfNumericInt64Field(lName),
               FieldType.OFTReal => new DbfNumericDoubleField(lName),
               FieldType.OFTDate or FieldType.OFTDateTime => new DbfDateField(lName),
               _ => new DbfCharacterField(lName, 254)
            });
         }
         GeometryFactory lFactory = new GeometryFactory();
         using (ShapefileWriter lWriter = NtsShapefile.OpenWrite(fFileName, new ShapefileWriterOptions(lShapeType, lFields.ToArray())))
         {
            foreach (Feature lFeature in fFeatures)
            {
               lWriter.Geometry = lFeature.GetGeometryRef()?.ToNts(lFactory);
               for (int i = 0; i < lFields.Count; i++)
               {
                  object? lValue = lFeature.GetValue(i);
                  lWriter.Fields[i].Value = lValue == null ? null : lFields[i] switch
                  {
                     DbfLogicalField => Convert.ToInt64(lValue, CultureInfo.InvariantCulture) != 0,
                     DbfNumericInt32Field => Convert.ToInt32(lValue, CultureInfo.InvariantCulture),
                     DbfNumericInt64Field => Convert.ToInt64(lValue, CultureInfo.InvariantCulture),
                     DbfNumericDoubleField => Convert.ToDouble(lValue, CultureInfo.InvariantCulture),
                     DbfDateField => lValue is DateTime ? lValue : DateTime.Parse(Convert.ToString(lValue, CultureInfo.InvariantCulture) ?? "", CultureInfo.InvariantCulture),
                     _ => Convert.ToString(lValue, CultureInfo.InvariantCulture)
                  };
               }
               lWriter.Write();
            }
         }
         string? lProjection = StandIn.Geo.TSpatialReferences.FindByCode(int.TryParse(fSpatialReference.GetAuthorityCode(null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int lCode) ? lCode : -1)?.EsriWkt ?? fSpatialReference.Wkt;
         if (lProjection != null)
            File.WriteAllText(Path.ChangeExtension(fFileName, ".prj"), lProjection);
         fChanged = false;
      }
   }
}
