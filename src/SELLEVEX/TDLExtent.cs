/*
 * Axis-aligned X/Y bounding box held as four public bounds. The empty state ("NoWorld") is not a
 * flag: any Max below its Min marks it. The ExtendExtent overloads grow the box to cover points,
 * triangles or other boxes. An empty box has no bounds to compare against, so the first input sets
 * all four values. Union, intersection, rounding and inflation return new extents and leave this
 * one unchanged. Width, Height and the centers read the raw bounds without checking for emptiness.
 */
using System;

namespace SELLEVEX
{
    public class TDLExtent
    {
        /// <summary>
        /// Equal Min and Max describe a single point, which IsNoWorld still counts as non-empty.
        /// The parameterless constructor leaves all four at zero, which is a point at the origin
        /// rather than NoWorld.
        /// </summary>
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;

        // Constructors

        public TDLExtent() { }

        public TDLExtent(double x, double y)
        {
            MinX = x;
            MinY = y;
            MaxX = x;
            MaxY = y;
        }

        /// <summary>
        /// Copying null yields the empty marker 1,1,-1,-1, which is how NoWorld itself is built.
        /// </summary>
        public TDLExtent(TDLExtent aExtent)
        {
            if (aExtent != null)
            {
                MinX = aExtent.MinX;
                MinY = aExtent.MinY;
                MaxX = aExtent.MaxX;
                MaxY = aExtent.MaxY;
            }
            else
            {
                MinX = 1;
                MinY = 1;
                MaxX = -1;
                MaxY = -1;
            }
        }

        // Methods

        // NoWorld -> no World

        public static readonly TDLExtent NoWorld = new TDLExtent(null);

        public bool IsNoWorld()
        {
            // One inverted axis is enough; for example MinX 0, MaxX 5, MinY 2, MaxY 1 is empty.
            return (MaxX < MinX) || (MaxY < MinY);
        }

        // Width -> Without NoWorld-Check

        public double Width
        {
            get
            {
                // On NoWorld this gives -2, so check IsNoWorld first wherever the extent may be
                // empty.
                return MaxX - MinX;
            }
        }

        // Height -> Without NoWorld-Check

        public double Height
        {
            get
            {
                return MaxY - MinY;
            }
        }

        // CenterX -> Without NoWorld-Check

        public double CenterX
        {
            get
            {
                return (MaxX + MinX) / 2;
            }
        }

        // CenterY -> Without NoWorld-Check

        public double CenterY
        {
            get
            {
                return (MaxY + MinY) / 2;
            }
        }

        // ExtendExtent(x, y) -> with NoWorld-Check

        public void ExtendExtent(double x, double y)
        {
            // An empty box holds no real bounds, so the point replaces them instead of being
            // compared with 1 and -1.
            if (IsNoWorld())
            {
                MinX = x;
                MaxX = x;
                MinY = y;
                MaxY = y;
            }
            else
            {
                if (MinX > x) MinX = x;
                if (MaxX < x) MaxX = x;
                if (MinY > y) MinY = y;
                if (MaxY < y) MaxY = y;
            }
        }

        // ExtendExtent(p) -> with NoWorld-Check

        public void ExtendExtent(TDLPoint p)
        {
            // A null point leaves the extent unchanged.
            if (p != null)
            {
                if (IsNoWorld())
                {
                    MinX = p.X;
                    MaxX = p.X;
                    MinY = p.Y;
                    MaxY = p.Y;
                }
                else
                {
                    if (MinX > p.X) MinX = p.X;
                    if (MaxX < p.X) MaxX = p.X;
                    if (MinY > p.Y) MinY = p.Y;
                    if (MaxY < p.Y) MaxY = p.Y;
                }
            }
        }

        // ExtendExtent(t) -> with NoWorld-Check

        public void ExtendExtent(TDLTriangle t)
        {
            // Each vertex goes through the point overload, so a null vertex is skipped rather than
            // widening the box.
            if (t != null)
            {
                ExtendExtent(t.Vertex1);
                ExtendExtent(t.Vertex2);
                ExtendExtent(t.Vertex3);
            }
        }

        // ExtendExtent(extent) -> with NoWorld-Checks

        public void ExtendExtent(TDLExtent e)
        {
            // An empty argument adds nothing; e is dereferenced here, so it must not be null.
            if (!e.IsNoWorld())
            {
                if (IsNoWorld())
                {
                    MinX = e.MinX;
                    MaxX = e.MaxX;
                    MinY = e.MinY;
                    MaxY = e.MaxY;
                }
                else
                {
                    if (MinX > e.MinX) MinX = e.MinX;
                    if (MaxX < e.MaxX) MaxX = e.MaxX;
                    if (MinY > e.MinY) MinY = e.MinY;
                    if (MaxY < e.MaxY) MaxY = e.MaxY;
                }
            }
        }

        // ExtendExtent(aXMin, aYMin, aXMax, aYMax) -> with NoWorld-Checks

        public void ExtendExtent(double aXMin, double aYMin, double aXMax, double aYMax)
        {
            // When this extent is empty the arguments are taken as given, so an inverted range
            // leaves it empty.
            if (IsNoWorld())
            {
                MinX = aXMin;
                MaxX = aXMax;
                MinY = aYMin;
                MaxY = aYMax;
            }
            else
            {
                if (MinX > aXMin) MinX = aXMin;
                if (MaxX < aXMax) MaxX = aXMax;
                if (MinY > aYMin) MinY = aYMin;
                if (MaxY < aYMax) MaxY = aYMax;
            }
        }

        // ExtentUnion

        public TDLExtent ExtentUnion(TDLExtent aExtent)
        {
            // When this extent is empty the result is a copy of aExtent, which has NoWorld bounds
            // if aExtent is null.
            if (IsNoWorld())
            {
                return new TDLExtent(aExtent);
            }
            else
            {
                TDLExtent result = new TDLExtent(this);
                result.ExtendExtent(aExtent);
                return result;
            }
        }

        // ExtentIntersection

        public TDLExtent ExtentIntersection(TDLExtent aExtent)
        {
            if (IsNoWorld() || aExtent.IsNoWorld())
            {
                // Returns the shared NoWorld object itself, not a new extent.
                return NoWorld;
            }
            else
            {
                TDLExtent result = new TDLExtent(this);

                // Each side is clamped to the tighter bound. Boxes that do not overlap end with
                // Max below Min, which IsNoWorld reads as empty. Example: 0..10 x 0..10 with 5..20
                // x -5..3 gives 5..10 x 0..3.
                if (result.MinX < aExtent.MinX) result.MinX = aExtent.MinX;
                if (result.MaxX > aExtent.MaxX) result.MaxX = aExtent.MaxX;
                if (result.MinY < aExtent.MinY) result.MinY = aExtent.MinY;
                if (result.MaxY > aExtent.MaxY) result.MaxY = aExtent.MaxY;
                return result;
            }
        }

        // ExtentRound

        public TDLExtent ExtentRound()
        {
            TDLExtent result = new TDLExtent(this);
            // Widens outward to whole numbers, so 0.2..3.7 becomes 0..4. NoWorld's 1 and -1 are
            // already whole, so an empty extent stays empty.
            result.MinX = Math.Floor(result.MinX);
            result.MinY = Math.Floor(result.MinY);
            result.MaxX = Math.Ceiling(result.MaxX);
            result.MaxY = Math.Ceiling(result.MaxY);
            return result;
        }

        // IsSameExtent

        public bool IsSameExtent(TDLExtent aExtent)
        {
            // Equality per bound is decided by TDLPoint.IsSameCoordinate.
            return TDLPoint.IsSameCoordinate(MinX, aExtent.MinX) &&
                TDLPoint.IsSameCoordinate(MinY, aExtent.MinY) &&
                TDLPoint.IsSameCoordinate(MaxX, aExtent.MaxX) &&
                TDLPoint.IsSameCoordinate(MaxY, aExtent.MaxY);
        }

        // Intersects

        public bool Intersects(TDLExtent aExtent)
        {
            if (IsNoWorld() || aExtent.IsNoWorld())
            {
                return false;
            }
            else
            {
                // The comparisons are inclusive, so boxes that only share an edge or a corner
                // count as intersecting.
                return (MinX <= aExtent.MaxX) && (MaxX >= aExtent.MinX) && (MinY <= aExtent.MaxY) && (MaxY >= aExtent.MinY);
            }
        }

        // Inflate

        public TDLExtent Inflate(double aDX, double aDY)
        {
            // There is no emptiness check. Negative deltas shrink the box and can invert it, while
            // inflating NoWorld by 2 turns it into the real box -1..1.
            return new TDLExtent { MinX = MinX - aDX, MaxX = MaxX + aDX, MinY = MinY - aDY, MaxY = MaxY + aDY };
        }

        // ToString

        public override string ToString()
        {
            // String.Format here uses the current culture, so the decimal separator in the output
            // can vary.
            return String.Format("{0},{1} - {2},{3}", MinX, MinY, MaxX, MaxY);
        }
    }
}
