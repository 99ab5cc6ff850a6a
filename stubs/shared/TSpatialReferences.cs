// Shared by the stand-ins for Proj4Net, DotSpatial and GDAL (a linked file in each of their
// projects, internal to each): the reference systems the suite names (EPSG:4326 and EPSG:28992)
// as OGC WKT, ESRI WKT and proj parameters, and the turning of an "EPSG:n" name, a WKT text, a
// proj parameter string or a known system name into a ProjNET coordinate system.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ProjNet.CoordinateSystems;

namespace StandIn.Geo
{
   /// <summary>One reference system the suite names: its EPSG code, names and definitions.</summary>
   internal class TKnownReferenceSystem
   {
      public int Code;
      public string Name = "";
      public string EsriName = "";
      public string Wkt = "";
      public string EsriWkt = "";
      public string Proj4 = "";
   }

   /// <summary>The known reference systems and the parsing of definitions into ProjNET systems.</summary>
   internal static class TSpatialReferences
   {
      /// <summary>EPSG:4326 (WGS 84, x = longitude, y = latitude) and EPSG:28992 (Amersfoort / RD New).</summary>
      public static readonly TKnownReferenceSystem[] Known =
      {
         new TKnownReferenceSystem
         {
            Code = 4326,
            Name = "WGS 84",
            EsriName = "GCS_WGS_1984",
            Wkt = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]]",
            EsriWkt = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]",
            Proj4 = "+proj=longlat +datum=WGS84 +no_defs"
         },
         new TKnownReferenceSystem
         {
            Code = 28992,
            Name = "Amersfoort / RD New",
            EsriName = "RD_New",
            Wkt = "PROJCS[\"Amersfoort / RD New\",GEOGCS[\"Amersfoort\",DATUM[\"Amersfoort\",SPHEROID[\"Bessel 1841\",6377397.155,299.1528128,AUTHORITY[\"EPSG\",\"7004\"]],TOWGS84[565.417,50.3319,465.552,-0.398957,0.343988,-1.8774,4.0725],AUTHORITY[\"EPSG\",\"6289\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.0174532925199433,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4289\"]],PROJECTION[\"Oblique_Stereographic\"],PARAMETER[\"latitude_of_origin\",52.15616055555555],PARAMETER[\"central_meridian\",5.38763888888889],PARAMETER[\"scale_factor\",0.9999079],PARAMETER[\"false_easting\",155000],PARAMETER[\"false_northing\",463000],UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]],AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH],AUTHORITY[\"EPSG\",\"28992\"]]",
            EsriWkt = "PROJCS[\"RD_New\",GEOGCS[\"GCS_Amersfoort\",DATUM[\"D_Amersfoort\",SPHEROID[\"Bessel_1841\",6377397.155,299.1528128]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Double_Stereographic\"],PARAMETER[\"False_Easting\",155000.0],PARAMETER[\"False_Northing\",463000.0],PARAMETER[\"Central_Meridian\",5.38763888888889],PARAMETER[\"Scale_Factor\",0.9999079],PARAMETER[\"Latitude_Of_Origin\",52.15616055555555],UNIT[\"Meter\",1.0]]",
            Proj4 = "+proj=sterea +lat_0=52.15616055555555 +lon_0=5.38763888888889 +k=0.9999079 +x_0=155000 +y_0=463000 +ellps=bessel +towgs84=565.417,50.3319,465.552,-0.398957,0.343988,-1.8774,4.0725 +units=m +no_defs"
         }
      };

      private static readonly CoordinateSystemFactory fFactory = new CoordinateSystemFactory();

      /// <summary>The known system with EPSG code aCode, or null.</summary>
      public static TKnownReferenceSystem? FindByCode(int aCode)
      {
         foreach (TKnownReferenceSystem lKnown in Known)
         {
            if (lKnown.Code == aCode)
               return lKnown;
         }
         return null;
      }

      /// <summary>The known system named aName ("EPSG:n", its OGC or its ESRI name, any case), or null.</summary>
      public static TKnownReferenceSystem? FindByName(string? aName)
      {
         if (string.IsNullOrWhiteSpace(aName))
            return null;
         string lName = aName.Trim();
         if (TryParseEpsgName(lName, out int lCode))
            return FindByCode(lCode);
         foreach (TKnownReferenceSystem lKnown in Known)
         {
            if (lName.Equals(lKnown.Name, StringComparison.OrdinalIgnoreCase) || lName.Equals(lKnown.EsriName, StringComparison.OrdinalIgnoreCase))
               return lKnown;
         }
         return null;
      }

      /// <summary>Reads "EPSG:n" (any case, blanks allowed after the colon) into aCode.</summary>
      public static bool TryParseEpsgName(string aName, out int aCode)
      {
         aCode = 0;
         string lName = aName.Trim();
         return lName.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase) && int.TryParse(lName.Substring(5).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out aCode);
      }

      /// <summary>The system of a known EPSG code; unknown codes throw.</summary>
      public static CoordinateSystem FromEpsgCode(int aCode)
      {
         TKnownReferenceSystem lKnown = FindByCode(aCode) ?? throw new ArgumentException($"EPSG:{aCode} is not among the reference systems this stand-in knows (4326, 28992)");
         return fFactory.CreateFromWkt(lKnown.Wkt);
      }

      /// <summary>
      /// A system from WKT (OGC or ESRI). A WKT whose root name is a known system gives that
      /// system's full definition (with its datum shift); ESRI's Double_Stereographic is read as
      /// the Oblique_Stereographic it is.
      /// </summary>
      public static CoordinateSystem FromWkt(string aWkt)
      {
         TKnownReferenceSystem? lKnown = FindByName(WktRootName(aWkt));
         if (lKnown != null)
            return fFactory.CreateFromWkt(lKnown.Wkt);
         return fFactory.CreateFromWkt(aWkt.Replace("\"Double_Stereographic\"", "\"Oblique_Stereographic\""));
      }

      /// <summary>
      /// A system from any definition the suite passes: "EPSG:n", a WKT text, a proj parameter
      /// string ("+proj=…") or the name of a known system.
      /// </summary>
      public static CoordinateSystem FromDefinition(string aDefinition, string? aName = null)
      {
         string lDefinition = aDefinition.Trim();
         if (TryParseEpsgName(lDefinition, out int lCode))
            return FromEpsgCode(lCode);
         if (IsWkt(lDefinition))
            return FromWkt(lDefinition);
         if (lDefinition.StartsWith("+", StringComparison.Ordinal) || lDefinition.StartsWith("proj=", StringComparison.OrdinalIgnoreCase))
            return fFactory.CreateFromWkt(Proj4ToWkt(lDefinition, aName));
         TKnownReferenceSystem? lKnown = FindByName(lDefinition);
         if (lKnown != null)
            return fFactory.CreateFromWkt(lKnown.Wkt);
         throw new ArgumentException($"unknown reference system definition '{aDefinition}'");
      }

      /// <summary>True when aText starts like a WKT coordinate system.</summary>
      public static bool IsWkt(string aText)
      {
         string lText = aText.TrimStart();
         return lText.StartsWith("PROJCS[", StringComparison.OrdinalIgnoreCase) || lText.StartsWith("GEOGCS[", StringComparison.OrdinalIgnoreCase) || lText.StartsWith("GEOCCS[", StringComparison.OrdinalIgnoreCase) || lText.StartsWith("COMPD_CS[", StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>The quoted name of the outermost WKT node, or null.</summary>
      public static string? WktRootName(string aWkt)
      {
         Match lMatch = Regex.Match(aWkt, "^\\s*[A-Z_]+\\s*\\[\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
         return lMatch.Success ? lMatch.Groups[1].Value : null;
      }

      /// <summary>The quoted name of the first aNode[ node (e.g. GEOGCS) in aWkt, or null.</summary>
      public static string? WktNodeName(string aWkt, string aNode)
      {
         Match lMatch = Regex.Match(aWkt, aNode + "\\s*\\[\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
         return lMatch.Success ? lMatch.Groups[1].Value : null;
      }

      /// <summary>The EPSG code of a system: its authority code, else that of a known system of the same name, else -1.</summary>
      public static int CodeOf(CoordinateSystem aSystem)
      {
         if (string.Equals(aSystem.Authority, "EPSG", StringComparison.OrdinalIgnoreCase) && aSystem.AuthorityCode > 0)
            return (int)aSystem.AuthorityCode;
         return FindByName(aSystem.Name)?.Code ?? -1;
      }

      private static readonly Dictionary<string, (double A, double InverseFlattening)> fEllipsoids = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase)
      {
         { "WGS84", (6378137.0, 298.257223563) },
         { "GRS80", (6378137.0, 298.257222101) },
         { "bessel", (6377397.155, 299.1528128) },
         { "intl", (6378388.0, 297.0) },
         { "clrk66", (6378206.4, 294.9786982) },
         { "airy", (6377563.396, 299.3249646) }
      };

      /// <summary>
      /// The OGC WKT of a proj parameter string, for the projections longlat, sterea, tmerc, utm,
      /// merc and lcc with ellps, datum=WGS84, a/b/rf, towgs84 and units=m or to_meter; anything
      /// else throws.
      /// </summary>
      public static string Proj4ToWkt(string aProj4, string? aName = null)
      {
         Dictionary<string, string> lParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
         foreach (string lToken in aProj4.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
         {
            string lPart = lToken.TrimStart('+');
            int lIs = lPart.IndexOf('=');
            if (lIs > 0)
               lParameters[lPart.Substring(0, lIs)] = lPart.Substring(lIs + 1);
            else
               lParameters[lPart] = "";
         }
         string lProj = lParameters.TryGetValue("proj", out string? lValue) ? lValue : throw new ArgumentException($"no +proj in '{aProj4}'");
         double Num(string aKey, double aDefault) => lParameters.TryGetValue(aKey, out string? lText) && lText.Length > 0 ? double.Parse(lText, CultureInfo.InvariantCulture) : aDefault;
         string F(double aValue) => aValue.ToString("R", CultureInfo.InvariantCulture);

         // ellipsoid and datum shift
         (double A, double InverseFlattening) lEllipsoid = fEllipsoids["WGS84"];
         string lEllipsoidName = "WGS84";
         string? lToWgs84 = null;
         if (lParameters.TryGetValue("datum", out string? lDatum))
         {
            if (!lDatum.Equals("WGS84", StringComparison.OrdinalIgnoreCase))
               throw new ArgumentException($"datum '{lDatum}' is not supported by this stand-in");
            lToWgs84 = "0,0,0,0,0,0,0";
         }
         if (lParameters.TryGetValue("ellps", out string? lEllps))
         {
            if (!fEllipsoids.TryGetValue(lEllps, out lEllipsoid))
               throw new ArgumentException($"ellipsoid '{lEllps}' is not supported by this stand-in");
            lEllipsoidName = lEllps;
         }
         if (lParameters.ContainsKey("a"))
         {
            double lA = Num("a", 0);
            double lRf = lParameters.ContainsKey("rf") ? Num("rf", 0) : (lParameters.ContainsKey("b") ? (Num("b", lA) == lA ? 0 : lA / (lA - Num("b", lA))) : 0);
            lEllipsoid = (lA, lRf);
            lEllipsoidName = "custom";
         }
         if (lParameters.TryGetValue("towgs84", out string? lShift))
         {
            List<string> lValues = new List<string>(lShift.Split(','));
            while (lValues.Count < 7)
               lValues.Add("0");
            lToWgs84 = string.Join(",", lValues);
         }
         string lName = string.IsNullOrEmpty(aName) ? "unnamed" : aName;
         StringBuilder lGeog = new StringBuilder();
         lGeog.Append($"GEOGCS[\"{lName}\",DATUM[\"{lEllipsoidName}_datum\",SPHEROID[\"{lEllipsoidName}\",{F(lEllipsoid.A)},{F(lEllipsoid.InverseFlattening)}]");
         if (lToWgs84 != null)
            lGeog.Append($",TOWGS84[{lToWgs84}]");
         lGeog.Append("],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]");
         if (lProj.Equals("longlat", StringComparison.OrdinalIgnoreCase) || lProj.Equals("latlong", StringComparison.OrdinalIgnoreCase) || lProj.Equals("lonlat", StringComparison.OrdinalIgnoreCase))
            return lGeog.ToString();

         // projection
         string lProjection;
         List<(string, double)> lProjParameters = new List<(string, double)>();
         double lLat0 = Num("lat_0", 0), lLon0 = Num("lon_0", 0), lK = Num("k", Num("k_0", 1)), lX0 = Num("x_0", 0), lY0 = Num("y_0", 0);
         switch (lProj.ToLowerInvariant())
         {
            case "sterea":
               lProjection = "Oblique_Stereographic";
               lProjParameters.AddRange(new[] { ("latitude_of_origin", lLat0), ("central_meridian", lLon0), ("scale_factor", lK), ("false_easting", lX0), ("false_northing", lY0) });
               break;
            case "tmerc":
               lProjection = "Transverse_Mercator";
               lProjParameters.AddRange(new[] { ("latitude_of_origin", lLat0), ("central_meridian", lLon0), ("scale_factor", lK), ("false_easting", lX0), ("false_northing", lY0) });
               break;
            case "utm":
               int lZone = (int)Num("zone", 0);
               if (lZone < 1 || lZone > 60)
                  throw new ArgumentException($"utm needs +zone=1..60 in '{aProj4}'");
               lProjection = "Transverse_Mercator";
               lProjParameters.AddRange(new[] { ("latitude_of_origin", 0.0), ("central_meridian", lZone * 6.0 - 183.0), ("scale_factor", 0.9996), ("false_easting", 500000.0), ("false_northing", lParameters.ContainsKey("south") ? 10000000.0 : 0.0) });
               break;
            case "merc":
               lProjection = "Mercator_1SP";
               lProjParameters.AddRange(new[] { ("latitude_of_origin", 0.0), ("central_meridian", lLon0), ("scale_factor", lK), ("false_easting", lX0), ("false_northing", lY0) });
               break;
            case "lcc":
               lProjection = "Lambert_Conformal_Conic_2SP";
               lProjParameters.AddRange(new[] { ("standard_parallel_1", Num("lat_1", lLat0)), ("standard_parallel_2", Num("lat_2", Num("lat_1", lLat0))), ("latitude_of_origin", lLat0), ("central_meridian", lLon0), ("false_easting", lX0), ("false_northing", lY0) });
               break;
            default:
               throw new ArgumentException($"projection '{lProj}' is not supported by this stand-in");
         }
         double lToMeter = Num("to_meter", 1);
         if (lParameters.TryGetValue("units", out string? lUnits) && !lUnits.Equals("m", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"units '{lUnits}' are not supported by this stand-in");
         StringBuilder lWkt = new StringBuilder();
         lWkt.Append($"PROJCS[\"{lName}\",{lGeog},PROJECTION[\"{lProjection}\"]");
         foreach ((string lKey, double lNumber) in lProjParameters)
            lWkt.Append($",PARAMETER[\"{lKey}\",{F(lNumber)}]");
         lWkt.Append($",UNIT[\"metre\",{F(lToMeter)}],AXIS[\"Easting\",EAST],AXIS[\"Northing\",NORTH]]");
         return lWkt.ToString();
      }
   }
}
