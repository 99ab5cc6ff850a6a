/*
 * Converts coordinates between two coordinate reference systems with Proj4Net, each named by an
 * EPSG code or given as a parameter string. CreateProjection builds both reference systems once
 * and keeps a forward and a backward transform, so each later call only runs Transform. Every
 * geometry and point helper below goes through the virtual SourceToDest, so a subclass that
 * overrides it changes all of them, while DestToSource alone uses the backward transform.
 */
using System;

using Proj4Net.Core;

namespace SELLEVEX
{
    public class Projection
    {
        public const int EPSG_WGS84_CODE = 4326;
        public const string EPSG_WGS84 = "EPSG:4326";
        public const int EPSG_RD_NEW_AMERSFOORT_CODE = 28992;
        public const string EPSG_RD_NEW_AMERSFOORT = "EPSG:28992";
        public static readonly CoordinateReferenceSystemFactory CRSFactory = new CoordinateReferenceSystemFactory();
        protected string fSourceProjection;
        protected string fTargetProjection;
        protected ICoordinateTransform fSourceToTargetProjection;
        protected ICoordinateTransform fTargetToSourceProjection;

        public static Projection Create(string aSourceProjection, string aTargetProjection)
        {
            // A null result means no conversion is set up: either name is null or empty, or both
            // name the same system ignoring case, e.g. "epsg:4326" and "EPSG:4326".
            return (!String.IsNullOrEmpty(aSourceProjection) && !String.IsNullOrEmpty(aTargetProjection) && !aSourceProjection.Equals(aTargetProjection, StringComparison.OrdinalIgnoreCase)) ? new Projection(aSourceProjection, aTargetProjection) : null;
        }

        /// <summary>
        /// With no arguments this converts from RD New Amersfoort to WGS84; unlike Create it does
        /// no check on the names.
        /// </summary>
        public Projection(string aSourceProjection = EPSG_RD_NEW_AMERSFOORT, string aTargetProjection = EPSG_WGS84)
        {
            CreateProjection(aSourceProjection, aTargetProjection);
        }

        protected void CreateProjection(string aSourceProjection, string aTargetProjection)
        {
            fSourceProjection = aSourceProjection;
            fTargetProjection = aTargetProjection;
            // The names "source" and "target" only matter for a parameter string, where they name
            // the created system.
            var srcCrs = CreateCRS(aSourceProjection, "source");
            var tgtCrs = CreateCRS(aTargetProjection, "target");
            var fact = new CoordinateTransformFactory();
            // Both directions are built here, so DestToSource needs no later setup.
            fSourceToTargetProjection = fact.CreateTransform(srcCrs, tgtCrs);
            fTargetToSourceProjection = fact.CreateTransform(tgtCrs, srcCrs);
        }

        public static CoordinateReferenceSystem CreateCRS(string aProjection, string aName = null)
        {
            // A case-insensitive "EPSG:" prefix selects lookup by code, and any other text is read
            // as projection parameters; a null aProjection throws at StartsWith.
            return aProjection.StartsWith("EPSG:", StringComparison.OrdinalIgnoreCase) ? CRSFactory.CreateFromName(aProjection) : CRSFactory.CreateFromParameters(aName, aProjection);
        }

        public string SourceProjection { get { return fSourceProjection; } }
        public string TargetProjection { get { return fTargetProjection; } }

        public virtual Coordinate SourceToDest(double aSrcX, double aSrcY, double aSrcZ = double.NaN)
        {
            var src = new Coordinate(aSrcX, aSrcY, aSrcZ);
            var dst = new Coordinate();
            // Transform writes into the fresh dst, so each call returns a new Coordinate; Z
            // defaults to NaN for two-dimensional callers.
            fSourceToTargetProjection.Transform(src, dst);
            return dst;
        }

        public virtual Coordinate DestToSource(double aTargetX, double aTargetY, double aTargetZ = double.NaN)
        {
            var src = new Coordinate(aTargetX, aTargetY, aTargetZ);
            var dst = new Coordinate();
            fTargetToSourceProjection.Transform(src, dst);
            return dst;
        }

        public TWDGeometry ProjectGeometry(TWDGeometry aGeometry)
        {
            // A null input gives an empty geometry rather than null; otherwise each part maps to
            // one new part with its points in the same order.
            TWDGeometry res = new TWDGeometry();
            if(aGeometry != null)
            {
                foreach(TWDGeometryPart part in aGeometry.Parts)
                {
                    TWDGeometryPart rpart = res.AddPart();
                    foreach (TWDGeometryPoint p in part.Points) 
                    {
                        Coordinate rp = this.SourceToDest(p.x, p.y, p.z);
                        rpart.AddPoint(rp.X, rp.Y, rp.Z);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Overwrites every point of the geometry with its projected values; a null geometry is
        /// left untouched.
        /// </summary>
        public void ProjectGeometryInPlace(TWDGeometry aGeometry)
        {
            if (aGeometry != null)
            {
                foreach (TWDGeometryPart part in aGeometry.Parts)
                {
                    foreach (TWDGeometryPoint p in part.Points)
                        ProjectGeometryPoint(p);
                }
            }
        }

        public void ProjectGeometryPoint(TWDGeometryPoint aGeometry)
        {
            Coordinate rp = this.SourceToDest(aGeometry.x, aGeometry.y, aGeometry.z);
            aGeometry.x = rp.X;
            aGeometry.y = rp.Y;
            aGeometry.z = rp.Z;
        }

        public void ProjectGeometryPoint(ref double x, ref double y)
        {
            // No height is passed, so the transform gets a NaN Z and the projected Z is dropped.
            Coordinate rp = this.SourceToDest(x, y);
            x = rp.X;
            y = rp.Y;
        }

        public void ProjectGeometryPoint(ref double x, ref double y, ref double z)
        {
            Coordinate rp = this.SourceToDest(x, y, z);
            x = rp.X;
            y = rp.Y;
            z = rp.Z;
        }
    }
}
