using System;

namespace SELLEVEX {
    /// <summary>
    /// A plain x/y position, for results that carry no height; NaN coordinates mean "no point".
    /// </summary>
    public class TWDPoint2D {
        public double x;
        public double y;

        public TWDPoint2D(double x, double y) {
            this.x = x;
            this.y = y;
        }
    }
}
