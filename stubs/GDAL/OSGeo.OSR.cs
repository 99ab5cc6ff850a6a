// Stand-in for GDAL's OSGeo.OSR: the SpatialReference that the suite's GDAL code calls (new
// SpatialReference(wkt), ImportFromEPSG, GetAttrValue, GetAuthorityCode). Definitions of the EPSG
// codes the suite names (4326, 28992) come with the stand-in; WKT is read by ProjNET.
using System;
using System.Globalization;
using ProjNet.CoordinateSystems;
using StandIn.Geo;

namespace OSGeo.OSR
{
   /// <summary>A reference system: an EPSG code and/or a WKT definition.</summary>
   public class SpatialReference
   {
      private CoordinateSystem? fSystem;

      /// <summary>A reference system from WKT; an empty text gives an empty one.</summary>
      public SpatialReference(string aWkt)
      {
         if (!string.IsNullOrWhiteSpace(aWkt))
            SetWkt(aWkt);
      }

      /// <summary>The EPSG code, -1 when unknown.</summary>
      internal int Code { get; private set; } = -1;

      /// <summary>The OGC WKT, null when the stand-in has no definition for the code.</summary>
      internal string? Wkt { get; private set; }

      internal void SetWkt(string aWkt)
      {
         Wkt = aWkt;
         try
         {
            fSystem = TSpatialReferences.FromWkt(aWkt);
            Code = TSpatialReferences.CodeOf(fSystem);
         }
         catch (Exception)
         {
            fSystem = null;
         }
      }

      /// <summary>Sets the system of EPSG code aCode. A code the stand-in has no definition for is kept as a code only. Returns 0.</summary>
      public int ImportFromEPSG(int aCode)
      {
         TKnownReferenceSystem? lKnown = TSpatialReferences.FindByCode(aCode);
         if (lKnown != null)
            SetWkt(lKnown.Wkt);
         else
         {
            Wkt = null;
            fSystem = null;
         }
         Code = aCode;
         return 0;
      }

      /// <summary>The name of node aNode (PROJCS or GEOGCS; aChild 0 only), null when there is no such node.</summary>
      public string? GetAttrValue(string aNode, int aChild)
      {
         if (aChild != 0)
            return null;
         if (aNode.Equals("PROJCS", StringComparison.OrdinalIgnoreCase))
            return fSystem is ProjectedCoordinateSystem lProjected ? lProjected.Name : (fSystem == null && Wkt != null ? TSpatialReferences.WktNodeName(Wkt, "PROJCS") : null);
         if (aNode.Equals("GEOGCS", StringComparison.OrdinalIgnoreCase))
            return fSystem is ProjectedCoordinateSystem lProjected ? lProjected.GeographicCoordinateSystem.Name : (fSystem is GeographicCoordinateSystem ? fSystem.Name : null);
         return null;
      }

      /// <summary>The EPSG code of the system (aTargetKey null or the root node) as text, null when unknown.</summary>
      public string? GetAuthorityCode(string? aTargetKey)
      {
         return Code > 0 ? Code.ToString(CultureInfo.InvariantCulture) : null;
      }
   }
}
