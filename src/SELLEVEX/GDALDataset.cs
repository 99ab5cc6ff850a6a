/*
 * Wraps GDAL/OGR to open a vector dataset, pick one layer, and read its spatial reference, field
 * names, feature count, attribute values and geometries. GDALDataset opens the file and hands out
 * GDALDataLayer objects, whose constructor reads the layer metadata once. Attribute values are
 * read by first turning names into indices with FieldNames2Indices and then passing those indices
 * to GetFieldValues. Geometry goes both ways: Geom2WDGeometry turns OGR geometries into
 * TWDGeometry parts of points, and WDGeometry2Geom builds an OGR geometry and sets it on a
 * feature. A Z of exactly 0 is read as NaN, and a NaN Z is written as a 2D point.
 */
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;


#nullable enable // General.SolutionWideNullable

namespace SELLEVEX {
  public class GDALDataset {
    /// <summary>
    /// Nullable, and OpenLayer reaches it only through ?., so a null dataset gives a null layer
    /// instead of an exception.
    /// </summary>
    public readonly Dataset? Dataset;
    public GDALDataset (string aFileName, Access aAccess = Access.GA_ReadOnly) { 
      // The three empty arrays supply no allowed-driver list, open options or sibling files. The
      // Access value is cast directly to the open flags.
      Dataset = Gdal.OpenEx (aFileName, (uint)aAccess, Array.Empty<string> (), Array.Empty<string> (), Array.Empty<string> ());
    }
    public static GDALDataset Open (string aFileName, Access aAccess = Access.GA_ReadOnly) => new GDALDataset (aFileName, aAccess);
    /// <summary>
    /// Returns null when there is no dataset or GetLayer gives nothing for the index.
    /// </summary>
    public GDALDataLayer? OpenLayer(int aLayerIndex = 0) => Dataset?.GetLayer (aLayerIndex) is OSGeo.OGR.Layer layer ? new GDALDataLayer (layer) : null;
  }

  public class GDALDataLayer {
    public readonly OSGeo.OGR.Layer? Layer;
    /// <summary>
    /// Holds the PROJCS name when the layer is projected, an "EPSG:&lt;code&gt;" string otherwise,
    /// or "" when no reference or code is found.
    /// </summary>
    public string? EPSG { get; private set; }
    public string[]? FieldNames;
    public long FeatureCount = 0;
    public GDALDataLayer (OSGeo.OGR.Layer aLayer) {
      Layer = aLayer;
      EPSG = GetEPSG(aLayer);
      FieldNames = GetFieldNames (aLayer);
      // Force is 0, so a driver may report -1 instead of counting when counting would be
      // expensive.
      FeatureCount = aLayer.GetFeatureCount (0);
    }

    /// <summary>
    /// Prefers the projected CRS name. Only when that is missing does it fall back to the authority
    /// code. For example, a geographic WGS84 layer has no PROJCS and yields "EPSG:4326". Null is
    /// never returned: a missing reference or code gives "".
    /// </summary>
    public static string? GetEPSG (OSGeo.OGR.Layer aLayer) {
      var spatialRef = aLayer.GetSpatialRef ();
      if (spatialRef == null) return "";
      var EPSG = spatialRef.GetAttrValue ("PROJCS", 0);
      if (EPSG == null) {
        var code = spatialRef.GetAuthorityCode (null);
        if (code == null) return "";
        EPSG = $"EPSG:{code}";
      }
      return EPSG;
    }
    /// <summary>
    /// Names come back in definition order, so position i in the array is OGR field index i, which
    /// FieldNames2Indices depends on.
    /// </summary>
    public static string[]? GetFieldNames (OSGeo.OGR.Layer aLayer) {
      var layerDefn = aLayer.GetLayerDefn ();
      var fieldCount = layerDefn.GetFieldCount ();
      List<string> list = new List<string> ();
      for (int i = 0; i < fieldCount; i++) {
        var fieldDefn = layerDefn.GetFieldDefn (i);
        var fieldName = fieldDefn.GetName ();
        list.Add (fieldName);
      }
      return list.ToArray ();
    }
    /// <summary>
    /// Output has the same length and order as the selected names, each holding the first matching
    /// index or -1. Example: all ["ID","Name"] and selected ["name","X"] with case ignored give [1,
    /// -1].
    /// </summary>
    public static int[] FieldNames2Indices (string[] aAllFieldNames, string[] aSelectedFieldNames, bool aIgnoreCase = true) {
      var a = new List<int> ();
      var comparison = aIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      for (int i = 0; i < aSelectedFieldNames.Length; i++) {
        var found = false;
        var name = aSelectedFieldNames[i];
        for (int j = 0; j < aAllFieldNames.Length; j++) {
          if (name.Equals (aAllFieldNames[j], comparison)) {
            a.Add (j);
            found = true;
            break;
          }
        }
        if (!found) {
          a.Add (-1);
        }
      }
      return a.ToArray ();
    }
    /// <summary>
    /// Result slot i belongs to aFieldIndices[i]. Unset or null fields and types outside the
    /// handled cases become null.
    /// </summary>
    public static object?[] GetFieldValues (Feature feature, int[] aFieldIndices) {
      object?[] res = new object?[aFieldIndices.Length];
      for (int i = 0; i < aFieldIndices.Length; i++) {
        var fi = aFieldIndices[i];
        if (feature.IsFieldSetAndNotNull (fi)) {
          var fieldType = feature.GetFieldType (fi);
          switch (fieldType) {
            case FieldType.OFTInteger:
              var v1 = feature.GetFieldAsInteger (fi);
              res[i] = v1;
              break;
            case FieldType.OFTInteger64:
              var v2 = feature.GetFieldAsInteger64 (fi);
              res[i] = v2;
              break;
            case FieldType.OFTReal:
              var v3 = feature.GetFieldAsDouble (fi);
              res[i] = v3;
              break;
            case FieldType.OFTString:
            case FieldType.OFTWideString:
              var v4 = feature.GetFieldAsString (fi);
              res[i] = v4;
              break;
            case FieldType.OFTDate:
            case FieldType.OFTTime:
            case FieldType.OFTDateTime:
              feature.GetFieldAsDateTime (fi, out var year, out var month, out var day, out var hour, out var minute, out var second, out var tzFlag);
              // Seconds arrive as a float, so they are rounded; 59.6 becomes 60, which is added
              // as an offset so it carries into the next minute.
              var iSecond = float.Round (second);
              // Time-only fields carry no date, so the date part defaults to 1 January of year 1.
              if (fieldType == FieldType.OFTTime) { year = 1; month = 1; day = 1; }
              // The DateTime is built with zero seconds and the rounded seconds are added
              // afterwards, because the constructor rejects 60. Example: 12:59:59.6 becomes
              // 13:00:00.
              res[i] = new DateTime (year, month, day, hour, minute, 0).AddSeconds (iSecond);
              break;
            case FieldType.OFTStringList:
            case FieldType.OFTWideStringList:
              // List fields are returned as one string from GetFieldAsString, not as an array.
              var v7 = feature.GetFieldAsString (fi);
              res[i] = v7;
              break;
            default:
              res[i] = null;
              break;
          }
        } else {
          res[i] = null;
        }
      }

      return res;
    }
    /// <summary>
    /// Returns null only when the feature has no geometry. Unsupported geometry types return a
    /// TWDGeometry with no parts. Multi types append every member's parts to the same result.
    /// </summary>
    public static TWDGeometry? Geom2WDGeometry (Feature aFeature) {
      var geom = aFeature.GetGeometryRef ();
      if (geom is not null) {
        var r = new TWDGeometry ();
        switch (geom.GetGeometryType ()) {
          case wkbGeometryType.wkbPolygon:
          case wkbGeometryType.wkbPolygon25D:
            // Every ring becomes its own part, so the result does not mark which ring is outer and
            // which is a hole.
            Polygon2WDGeometry (geom, r);
            break;
          case wkbGeometryType.wkbMultiPolygon:
          case wkbGeometryType.wkbMultiPolygon25D:
            // For multipolygons, the rings of all member polygons end up in one flat part list.
            var parts = geom.GetGeometryCount ();
            for (int i = 0; i < parts; i++) {
              using var part = geom.GetGeometryRef (i);
              Polygon2WDGeometry(part, r);
            }
            break;
          case wkbGeometryType.wkbPoint:
          case wkbGeometryType.wkbPoint25D:
            Point2WDGeometry(geom, r);
            break;
          case wkbGeometryType.wkbMultiPoint:
          case wkbGeometryType.wkbMultiPoint25D:
            MultiPoint2WDGeometry (geom, r);
            break;
          case wkbGeometryType.wkbLineString:
          case wkbGeometryType.wkbLineString25D:
            LineString2WDGeometry(geom, r);
            break;
          case wkbGeometryType.wkbMultiLineString:
          case wkbGeometryType.wkbMultiLineString25D:
            parts = geom.GetGeometryCount ();
            for (int i = 0; i < parts; i++) {
              using var part = geom.GetGeometryRef (i);
              LineString2WDGeometry (part, r);
            }
            break;
          default:
            break;
        }
        return r;
      }
      return null;
    }
    /// <summary>
    /// Adds one part per ring with every vertex, mapping a Z of 0 to NaN so flat data is treated as
    /// 2D.
    /// </summary>
    public static void Polygon2WDGeometry (Geometry geom, TWDGeometry aWDGeometry) {
      var parts = geom.GetGeometryCount ();
      for (int i = 0; i < parts; i++) {
        var part = aWDGeometry.AddPart ();
        using var subGeom = geom.GetGeometryRef (i);
        var points = subGeom.GetPointCount ();
        for (int ii = 0; ii < points; ii++) {
          var x = subGeom.GetX (ii);
          var y = subGeom.GetY (ii);
          var z = subGeom.GetZ (ii);
          if (z == 0.0) z = double.NaN;
          part.AddPoint (x, y, z);
        }
      }
    }
    /// <summary>
    /// Produces a single part holding the one point.
    /// </summary>
    public static void Point2WDGeometry (Geometry geom, TWDGeometry aWDGeometry) {
      var x = geom.GetX (0);
      var y = geom.GetY (0);
      var z = geom.GetZ (0);
      if (z == 0) z = double.NaN;
      aWDGeometry.AddPart ().AddPoint (x, y, z);
    }
    /// <summary>
    /// Unlike polygons, all member points go into one shared part. Each member's coordinates are
    /// read at index 0.
    /// </summary>
    public static void MultiPoint2WDGeometry (Geometry geom, TWDGeometry aWDGeometry) {
      var part = aWDGeometry.AddPart ();
      var points = geom.GetGeometryCount ();
      for (int ii = 0; ii < points; ii++) {
        using var subGeom = geom.GetGeometryRef (ii);
        var x = subGeom.GetX (0);
        var y = subGeom.GetY (0);
        var z = subGeom.GetZ (0);
        if (z == 0.0) z = double.NaN;
        part.AddPoint (x, y, z);
      }
    }
    /// <summary>
    /// The whole line becomes exactly one part, so calling it per member of a multilinestring
    /// yields one part per member.
    /// </summary>
    public static void LineString2WDGeometry (Geometry geom, TWDGeometry aWDGeometry) {
      var part = aWDGeometry.AddPart ();
      var points = geom.GetPointCount ();
      for (int ii = 0; ii < points; ii++) {
        var x = geom.GetX (ii);
        var y = geom.GetY (ii);
        var z = geom.GetZ (ii);
        if (z == 0.0) z = double.NaN;
        part.AddPoint (x, y, z);
      }
    }
    #region convert WDGeometry->Geom conversions --------------------------------
    /// <summary>
    /// Returns false and leaves the feature untouched when the geometry is null or has no parts.
    /// Point uses only the first point of the first part. MultiPoint and LineString read only
    /// Parts[0]. MultiLineString and Polygon use every part. Types not listed set an empty geometry
    /// of that type.
    /// </summary>
    public static bool WDGeometry2Geom(TWDGeometry aWDGeometry, wkbGeometryType aGeometryType, Feature aFeature) {
      if (aWDGeometry == null || aWDGeometry.Parts.Count == 0) return false;
      var geom = new Geometry (aGeometryType);
      switch (aGeometryType) {
        case wkbGeometryType.wkbPoint:
        case wkbGeometryType.wkbPoint25D: {
          var wdP = aWDGeometry.Parts[0].FirstPoint;
          AddPoint2Geom(wdP.x, wdP.y, wdP.z, geom);
        }
        break;
        case wkbGeometryType.wkbMultiPoint:
        case wkbGeometryType.wkbMultiPoint25D: {
          foreach (var wdP in aWDGeometry.Parts[0].Points) {
            var subGeom = new Geometry (wkbGeometryType.wkbPoint);
            AddPoint2Geom(wdP.x, wdP.y, wdP.z, subGeom);
            geom.AddGeometry (subGeom);
          }
        }
        break;
        case wkbGeometryType.wkbLineString:
        case wkbGeometryType.wkbLineString25D: {
          foreach (var wdP in aWDGeometry.Parts[0].Points) {
            AddPoint2Geom(wdP.x, wdP.y, wdP.z, geom);
          }
        }
        break;
        case wkbGeometryType.wkbMultiLineString:
        case wkbGeometryType.wkbMultiLineString25D: {
          foreach (var part in aWDGeometry.Parts) {
            var subGeom = new Geometry (wkbGeometryType.wkbLineString);
            foreach (var wdP in part.Points) {
              AddPoint2Geom(wdP.x, wdP.y, wdP.z, subGeom);
            }
            geom.AddGeometry (subGeom);
          }
        }
        break;
        case wkbGeometryType.wkbPolygon:
        case wkbGeometryType.wkbPolygon25D: {
          foreach (var part in aWDGeometry.Parts) {
            // Each part becomes one ring of a single polygon, the first ring being the exterior.
            var subGeom = new Geometry (wkbGeometryType.wkbLinearRing);
            foreach (var wdP in part.Points) {
              AddPoint2Geom(wdP.x, wdP.y, wdP.z, subGeom);
            }
            // CloseRings appends the first point again when a ring does not end where it started.
            subGeom.CloseRings ();
            geom.AddGeometry (subGeom);
          }
        }
        break;
        case wkbGeometryType.wkbMultiPolygon:
        case wkbGeometryType.wkbMultiPolygon25D: {
          foreach (var part in aWDGeometry.Parts) {
            // Here each part becomes its own one-ring polygon, so holes read back as separate
            // polygons.
            var subGeom = new Geometry (wkbGeometryType.wkbLinearRing);
            foreach (var wdP in part.Points) {
              AddPoint2Geom(wdP.x, wdP.y, wdP.z, subGeom);
            }
            subGeom.CloseRings ();
            var subGeomWithLinearRing = new Geometry (wkbGeometryType.wkbPolygon);
            subGeomWithLinearRing.AddGeometry (subGeom);
            geom.AddGeometry (subGeomWithLinearRing);
          }
        }
        break;
      }
      aFeature.SetGeometry (geom);
      return true;
    }
    /// <summary>
    /// Builds a one-vertex geometry, which suits point types.
    /// </summary>
    public static bool WDGeometry2Geom(double aX, double aY, double aZ, wkbGeometryType aGeometryType, Feature aFeature) {
      var geom = new Geometry (aGeometryType);
      AddPoint2Geom(aX, aY, aZ, geom);
      aFeature.SetGeometry (geom);
      return true;
    }
    /// <summary>
    /// A NaN Z selects the 2D add, the inverse of the reader's mapping of 0 to NaN.
    /// </summary>
    public static void AddPoint2Geom (double aX, double aY, double aZ, Geometry geom) {
      if (double.IsNaN (aZ)) {
        geom.AddPoint_2D (aX, aY);
      } else {
        geom.AddPoint (aX, aY, aZ);
      }
    }
    /// <summary>
    /// Line maps to MultiLineString and Point to Point. Every other format, including unknown ones,
    /// maps to Polygon.
    /// </summary>
    public static wkbGeometryType GeometryFormat2wkbGeometryType (GeometryFormat aFormat) => aFormat switch {
      GeometryFormat.Line => wkbGeometryType.wkbMultiLineString,
      GeometryFormat.Point => wkbGeometryType.wkbPoint,
      _ => wkbGeometryType.wkbPolygon
    };
    #endregion ---------------------------------------------------------------------

  }
}
