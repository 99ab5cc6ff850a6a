using System;
using System.Globalization;

namespace SELLEVEX {
    /// <summary>
    /// One position of a geometry part. z is NaN when the point has no height.
    /// </summary>
    public class TWDGeometryPoint {
        public double x;
        public double y;
        public double z = Double.NaN;

        public TWDGeometryPoint() { }

        /// <summary>
        /// Euclidean distance in the x/y plane; z is ignored.
        /// </summary>
        public double Distance(TWDGeometryPoint aPoint) {
            double vDX = aPoint.x - x;
            double vDY = aPoint.y - y;
            return Math.Sqrt(vDX * vDX + vDY * vDY);
        }

        /// <summary>
        /// "[x,y]" with invariant culture; the position is the same for every aType.
        /// </summary>
        public string GetJSON2D(string aType) {
            return "[" + x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// "[y,x]": latitude first, for consumers that expect lat/lon order.
        /// </summary>
        public string GetJSONLatLon(string aType) {
            return "[" + y.ToString(CultureInfo.InvariantCulture) + "," + x.ToString(CultureInfo.InvariantCulture) + "]";
        }
    }
}
