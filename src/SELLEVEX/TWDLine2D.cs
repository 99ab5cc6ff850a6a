using System;

namespace SELLEVEX {
    /// <summary>
    /// A line segment between two x/y points.
    /// </summary>
    public class TWDLine2D {
        private readonly double fX1;
        private readonly double fY1;
        private readonly double fX2;
        private readonly double fY2;

        public TWDLine2D(double x1, double y1, double x2, double y2) {
            fX1 = x1;
            fY1 = y1;
            fX2 = x2;
            fY2 = y2;
        }

        /// <summary>
        /// True when the two segments share at least one point: a proper crossing, an end point
        /// touching the other segment, or a collinear overlap. Segments on parallel lines apart,
        /// or whose extensions would only meet beyond an end, give false.
        /// </summary>
        public static bool Intersects(TWDLine2D aLine1, TWDLine2D aLine2) {
            int vO1 = Orientation(aLine1.fX1, aLine1.fY1, aLine1.fX2, aLine1.fY2, aLine2.fX1, aLine2.fY1);
            int vO2 = Orientation(aLine1.fX1, aLine1.fY1, aLine1.fX2, aLine1.fY2, aLine2.fX2, aLine2.fY2);
            int vO3 = Orientation(aLine2.fX1, aLine2.fY1, aLine2.fX2, aLine2.fY2, aLine1.fX1, aLine1.fY1);
            int vO4 = Orientation(aLine2.fX1, aLine2.fY1, aLine2.fX2, aLine2.fY2, aLine1.fX2, aLine1.fY2);
            if (vO1 != vO2 && vO3 != vO4) {
                return true;
            }
            // A zero orientation puts that end point on the other segment's line; it then touches
            // the segment only when it lies within the segment's bounding box.
            return (vO1 == 0 && aLine1.InBox(aLine2.fX1, aLine2.fY1))
                || (vO2 == 0 && aLine1.InBox(aLine2.fX2, aLine2.fY2))
                || (vO3 == 0 && aLine2.InBox(aLine1.fX1, aLine1.fY1))
                || (vO4 == 0 && aLine2.InBox(aLine1.fX2, aLine1.fY2));
        }

        /// <summary>
        /// Side of (x, y) relative to the directed line through (x1, y1) and (x2, y2): +1 left, -1
        /// right, 0 on the line. A NaN coordinate also gives 0, and then InBox fails.
        /// </summary>
        private static int Orientation(double x1, double y1, double x2, double y2, double x, double y) {
            double vCross = (x2 - x1) * (y - y1) - (y2 - y1) * (x - x1);
            return vCross > 0 ? 1 : (vCross < 0 ? -1 : 0);
        }

        private bool InBox(double x, double y) {
            return x >= Math.Min(fX1, fX2) && x <= Math.Max(fX1, fX2) && y >= Math.Min(fY1, fY2) && y <= Math.Max(fY1, fY2);
        }
    }
}
