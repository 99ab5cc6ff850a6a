// Stand-in for DotSpatial's DotSpatial.Projections: the ProjectionInfo that the suite's shapefile
// code calls (FromEpsgCode, FromProj4String, Open, Name, GeographicInfo.Name). A projection is
// kept as the WKT that a shapefile's .prj holds (ESRI's flavour for the EPSG codes the suite names,
// 4326 and 28992); its names are read by ProjNET's WKT reader.
using System;
using System.IO;
using ProjNet.CoordinateSystems;
using StandIn.Geo;

namespace DotSpatial.Projections
{
   /// <summary>The geographic part of a projection: its name (e.g. GCS_WGS_1984).</summary>
   public class GeographicInfo
   {
      public string? Name { get; set; }
   }

   /// <summary>A reference system as a shapefile's projection file holds it.</summary>
   public class ProjectionInfo
   {
      public ProjectionInfo()
      {
      }

      private ProjectionInfo(string aWkt)
      {
         Wkt = aWkt;
         try
         {
            CoordinateSystem lSystem = new CoordinateSystemFactory().CreateFromWkt(aWkt.Replace("\"Double_Stereographic\"", "\"Oblique_Stereographic\""));
            Name = lSystem.Name;
            GeographicInfo.Name = lSystem is ProjectedCoordinateSystem lProjected ? lProjected.GeographicCoordinateSystem.Name : lSystem.Name;
         }
         catch (Exception)
         {
            // a WKT that ProjNET cannot read still gives its names
            Name = TSpatialReferences.WktRootName(aWkt);
            GeographicInfo.Name = TSpatialReferences.WktNodeName(aWkt, "GEOGCS");
         }
      }

      /// <summary>The system's name (the root name of its WKT, e.g. RD_New); null for an empty projection.</summary>
      public string? Name { get; set; }

      public GeographicInfo GeographicInfo { get; } = new GeographicInfo();

      /// <summary>The WKT written to and read from the projection file; null for an empty projection.</summary>
      internal string? Wkt { get; private set; }

      /// <summary>The projection of an EPSG code this stand-in knows (4326, 28992), in ESRI's WKT.</summary>
      public static ProjectionInfo FromEpsgCode(int aCode)
      {
         TKnownReferenceSystem lKnown = TSpatialReferences.FindByCode(aCode) ?? throw new ArgumentException($"EPSG:{aCode} is not among the reference systems this stand-in knows (4326, 28992)");
         return new ProjectionInfo(lKnown.EsriWkt);
      }

      /// <summary>The projection of a proj parameter string, named aName (or "unnamed"); aEpsgCode -1 for none.</summary>
      public static ProjectionInfo FromProj4String(string aProj4String, string? aName, int aEpsgCode)
      {
         TKnownReferenceSystem? lKnown = aEpsgCode > 0 ? TSpatialReferences.FindByCode(aEpsgCode) : null;
         if (lKnown != null)
            return new ProjectionInfo(lKnown.EsriWkt);
         foreach (TKnownReferenceSystem lEntry in TSpatialReferences.Known)
         {
            if (string.Equals(lEntry.Proj4.Trim(), aProj4String.Trim(), StringComparison.OrdinalIgnoreCase))
               return new ProjectionInfo(lEntry.EsriWkt);
         }
         return new ProjectionInfo(TSpatialReferences.Proj4ToWkt(aProj4String, aName));
      }

      /// <summary>The projection in a projection (.prj) file.</summary>
      public static ProjectionInfo Open(string aFileName)
      {
         return new ProjectionInfo(File.ReadAllText(aFileName).Trim());
      }
   }
}
