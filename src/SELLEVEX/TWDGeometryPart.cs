using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SELLEVEX {
    /// <summary>
    /// An ordered list of points: a ring of a polygon, a line or a set of points, as the geometry
    /// that holds it is read.
    /// </summary>
    public class TWDGeometryPart {
        private const int PointSize = 3 * sizeof(double);

        protected List<TWDGeometryPoint> fPoints = new List<TWDGeometryPoint>();

        public TWDGeometryPart() { }

        /// <summary>
        /// Decodes the bytes written by Encode: x, y and z as doubles per point. A length that is
        /// not a whole number of points throws.
        /// </summary>
        public TWDGeometryPart(byte[] aBuffer) {
            if (aBuffer.Length % PointSize != 0) {
                throw new System.IO.InvalidDataException($"Geometry part of {aBuffer.Length} bytes is not a whole number of {PointSize}-byte points");
            }
            TByteBuffer vBuffer = new TByteBuffer(aBuffer);
            while (vBuffer.Remaining > 0) {
                double x = vBuffer.BB_read_double();
                double y = vBuffer.BB_read_double();
                double z = vBuffer.BB_read_double();
                AddPoint(x, y, z);
            }
        }

        public List<TWDGeometryPoint> Points { get { return fPoints; } }

        /// <summary>
        /// x, y and z of each point as 8-byte doubles, with no count or length: the geometry frames
        /// each part with its byte length. A NaN z is written as NaN.
        /// </summary>
        public byte[] Encode() {
            TByteBuffers vEncodeBuffers = new TByteBuffers();
            foreach (TWDGeometryPoint vPoint in Points) {
                vEncodeBuffers.Add(TByteBuffer.BB_double(vPoint.x));
                vEncodeBuffers.Add(TByteBuffer.BB_double(vPoint.y));
                vEncodeBuffers.Add(TByteBuffer.BB_double(vPoint.z));
            }
            return vEncodeBuffers.Join();
        }

        public TWDGeometryPoint AddPoint(double x, double y, double z) {
            TWDGeometryPoint vResult = new TWDGeometryPoint { x = x, y = y, z = z };
            Points.Add(vResult);
            return vResult;
        }

        public TWDGeometryPoint? FirstPoint { get { return Points.Count > 0 ? Points[0] : null; } }

        public TWDGeometryPoint? LastPoint { get { return Points.Count > 0 ? Points[Points.Count - 1] : null; } }

        /// <summary>
        /// Crossing-number test: a ray from (x, y) towards +x crosses the edges an odd number of
        /// times when the point is inside. The edge from the last point back to the first is
        /// included, so the ring may be stored open or closed. Following the usual convention, a
        /// point on a left or bottom edge counts as inside and on a right or top edge as outside.
        /// Fewer than three points contain nothing.
        /// </summary>
        public bool CN_PnPoly(double x, double y) {
            bool vInside = false;
            int vCount = Points.Count;
            for (int vIdx = 0; vIdx < vCount; vIdx++) {
                TWDGeometryPoint vPoint = Points[vIdx];
                TWDGeometryPoint vNext = Points[(vIdx + 1) % vCount];
                // Upward edges include their start and exclude their end, downward edges the
                // reverse, so a ray through a vertex is counted once; horizontal edges never count.
                if ((vPoint.y <= y && vNext.y > y) || (vPoint.y > y && vNext.y <= y)) {
                    double vEdgeX = vPoint.x + (y - vPoint.y) / (vNext.y - vPoint.y) * (vNext.x - vPoint.x);
                    if (x < vEdgeX) {
                        vInside = !vInside;
                    }
                }
            }
            return vInside;
        }

        /// <summary>
        /// Appends a new point with the first point's x, y and z when the last point differs from
        /// it in x or y; returns whether a point was added. An empty part is left as is.
        /// </summary>
        public bool ClosePolygon() {
            if (Points.Count > 0) {
                TWDGeometryPoint vFirst = Points[0];
                TWDGeometryPoint vLast = Points[Points.Count - 1];
                if (vFirst.x != vLast.x || vFirst.y != vLast.y) {
                    AddPoint(vFirst.x, vFirst.y, vFirst.z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Signed area by the shoelace formula, over the ring closed from the last point back to
        /// the first: positive when the points run counter-clockwise, negative when clockwise.
        /// </summary>
        public double Area() {
            double vSum = 0.0;
            int vCount = Points.Count;
            for (int vIdx = 0; vIdx < vCount; vIdx++) {
                TWDGeometryPoint vPoint = Points[vIdx];
                TWDGeometryPoint vNext = Points[(vIdx + 1) % vCount];
                vSum += vPoint.x * vNext.y - vNext.x * vPoint.y;
            }
            return vSum / 2.0;
        }

        /// <summary>
        /// A new part with new points holding the same x, y and z.
        /// </summary>
        public TWDGeometryPart Copy() {
            TWDGeometryPart vResult = new TWDGeometryPart();
            foreach (TWDGeometryPoint vPoint in Points) {
                vResult.AddPoint(vPoint.x, vPoint.y, vPoint.z);
            }
            return vResult;
        }

        /// <summary>
        /// "[[x,y],...]", the points as stored; the geometry adds the nesting aType needs.
        /// </summary>
        public string GetJSON2D(string aType) {
            return "[" + String.Join(",", Points.Select(p => p.GetJSON2D(aType))) + "]";
        }

        public string GetJSONLatLon(string aType) {
            return "[" + String.Join(",", Points.Select(p => p.GetJSONLatLon(aType))) + "]";
        }

        /// <summary>
        /// The points without enclosing brackets, "[x,y,z],[x,y]", z only where it is not NaN; the
        /// geometry wraps each part in its own brackets.
        /// </summary>
        public string GetJSON() {
            return String.Join(",", Points.Select(p => "[" + p.x.ToString(CultureInfo.InvariantCulture) + "," + p.y.ToString(CultureInfo.InvariantCulture)
                + (Double.IsNaN(p.z) ? "" : "," + p.z.ToString(CultureInfo.InvariantCulture)) + "]"));
        }

        /// <summary>
        /// One array per point, [x, y] or [x, y, z] as in GetJSON.
        /// </summary>
        public JArray GetJSONArray() {
            JArray vResult = new JArray();
            foreach (TWDGeometryPoint vPoint in Points) {
                vResult.Add(Double.IsNaN(vPoint.z) ? new JArray(vPoint.x, vPoint.y) : new JArray(vPoint.x, vPoint.y, vPoint.z));
            }
            return vResult;
        }

        /// <summary>
        /// "x y, x y, ..." with invariant culture, for use inside WKT brackets; z is left out.
        /// </summary>
        public string GetWKTCoordinates2D() {
            return String.Join(", ", Points.Select(p => p.x.ToString(CultureInfo.InvariantCulture) + " " + p.y.ToString(CultureInfo.InvariantCulture)));
        }

        public void Translate(double dx, double dy) {
            foreach (TWDGeometryPoint vPoint in Points) {
                vPoint.x += dx;
                vPoint.y += dy;
            }
        }

        /// <summary>
        /// Sum of the 2D distances between consecutive points; a ring is measured only as far as
        /// its stored points go, so an open ring lacks its closing edge.
        /// </summary>
        public double Length {
            get {
                double vResult = 0.0;
                for (int vIdx = 1; vIdx < Points.Count; vIdx++) {
                    vResult += Points[vIdx - 1].Distance(Points[vIdx]);
                }
                return vResult;
            }
        }
    }
}
