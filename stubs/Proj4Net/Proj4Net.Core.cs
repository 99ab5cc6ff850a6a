// Stand-in for Proj4Net's Proj4Net.Core: the reference systems and point transforms that the
// suite's Projection and GeoPackageWriter call (CoordinateReferenceSystemFactory.CreateFromName /
// CreateFromParameters, CoordinateReferenceSystem.Parameters, CoordinateTransformFactory.
// CreateTransform, ICoordinateTransform.Transform, Coordinate). The reference systems and the
// transforms are ProjNET's; the systems known by EPSG code are those the suite names (4326, 28992).
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using StandIn.Geo;

namespace Proj4Net.Core
{
   /// <summary>A point: x (easting or longitude), y (northing or latitude) and z (NaN when absent).</summary>
   public class Coordinate
   {
      public Coordinate()
      {
         X = double.NaN;
         Y = double.NaN;
         Z = double.NaN;
      }

      public Coordinate(double aX, double aY, double aZ = double.NaN)
      {
         X = aX;
         Y = aY;
         Z = aZ;
      }

      public double X { get; set; }
      public double Y { get; set; }
      public double Z { get; set; }
   }

   /// <summary>A reference system: its name, the definition it was made from, and ProjNET's system.</summary>
   public class CoordinateReferenceSystem
   {
      internal CoordinateReferenceSystem(string aName, string aParameters, CoordinateSystem aSystem)
      {
         Name = aName;
         Parameters = aParameters;
         System = aSystem;
      }

      public string Name { get; private set; }

      /// <summary>The parameter string of the system (proj parameters for a known EPSG code, else the definition given).</summary>
      public string Parameters { get; private set; }

      internal CoordinateSystem System { get; private set; }
   }

   /// <summary>Makes reference systems from an "EPSG:n" name or from a definition.</summary>
   public class CoordinateReferenceSystemFactory
   {
      /// <summary>A system by name: "EPSG:n" for the codes this stand-in knows, or a known system's name.</summary>
      public CoordinateReferenceSystem CreateFromName(string aName)
      {
         TKnownReferenceSystem lKnown = TSpatialReferences.FindByName(aName) ?? throw new ArgumentException($"unknown reference system '{aName}' (known: EPSG:4326, EPSG:28992)");
         return new CoordinateReferenceSystem(aName, lKnown.Proj4, TSpatialReferences.FromEpsgCode(lKnown.Code));
      }

      /// <summary>A system named aName from aParameters: a proj parameter string, a WKT text or a known system's name.</summary>
      public CoordinateReferenceSystem CreateFromParameters(string? aName, string aParameters)
      {
         return new CoordinateReferenceSystem(aName ?? "", aParameters, TSpatialReferences.FromDefinition(aParameters, aName));
      }
   }

   /// <summary>Transforms a point from one reference system into another.</summary>
   public interface ICoordinateTransform
   {
      /// <summary>Writes the transformed aSource into aTarget and returns aTarget; a NaN z stays NaN and is left out of the transform.</summary>
      Coordinate Transform(Coordinate aSource, Coordinate aTarget);
   }

   /// <summary>Makes transforms between two reference systems.</summary>
   public class CoordinateTransformFactory
   {
      public ICoordinateTransform CreateTransform(CoordinateReferenceSystem aSource, CoordinateReferenceSystem aTarget)
      {
         return new TProjNetTransform(new CoordinateTransformationFactory().CreateFromCoordinateSystems(aSource.System, aTarget.System));
      }
   }

   /// <summary>A transform handed on to ProjNET's math transform.</summary>
   internal class TProjNetTransform : ICoordinateTransform
   {
      private readonly ICoordinateTransformation fTransformation;

      public TProjNetTransform(ICoordinateTransformation aTransformation)
      {
         fTransformation = aTransformation;
      }

      public Coordinate Transform(Coordinate aSource, Coordinate aTarget)
      {
         lock (fTransformation)
         {
            if (double.IsNaN(aSource.Z))
            {
               (double lX, double lY) = fTransformation.MathTransform.Transform(aSource.X, aSource.Y);
               aTarget.X = lX;
               aTarget.Y = lY;
               aTarget.Z = double.NaN;
            }
            else
            {
               (double lX, double lY, double lZ) = fTransformation.MathTransform.Transform(aSource.X, aSource.Y, aSource.Z);
               aTarget.X = lX;
               aTarget.Y = lY;
               aTarget.Z = lZ;
            }
         }
         return aTarget;
      }
   }
}
