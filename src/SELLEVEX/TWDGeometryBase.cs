using System;

namespace SELLEVEX {
    /// <summary>
    /// Common base of geometry field values: the GeoJSON type names that select an output shape,
    /// and the operations every geometry provides.
    /// </summary>
    public abstract class TWDGeometryBase : TWDComplexValue {
        public const string gtPoint = "Point";
        public const string gtLineString = "LineString";
        public const string gtMultiPoint = "MultiPoint";
        public const string gtPolygon = "Polygon";
        public const string gtMultiLineString = "MultiLineString";
        public const string gtMultiPolygonString = "MultiPolygon";

        /// <summary>
        /// A copy that shares no point objects with this geometry.
        /// </summary>
        public abstract TWDGeometryBase Clone();

        /// <summary>
        /// The GeoJSON "coordinates" value for aType (one of the gt* names), x before y, without z.
        /// </summary>
        public abstract string GetJSON2D(string aType);

        /// <summary>
        /// As GetJSON2D, but every position is written latitude (y) first.
        /// </summary>
        public abstract string GetJSONLatLon(string aType);

        public abstract void Translate(double dx, double dy);
    }
}
