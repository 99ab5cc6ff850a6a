/*
 * Holds a geometry as an ordered list of parts, each part a list of points, and converts it
 * between a binary encoding, several JSON shapes, GeoJSON objects and WKT text. Input methods fill
 * fParts through AddPart and AddPoint, or by adding parts to the list directly; output methods
 * read the same list, and for point-like types they use only the first part or its first point.
 * Decode and SetJSON always replace the parts, SetFromGeoJSON replaces them only for a recognised
 * type, and WKT parsing appends to whatever parts already exist, so start from a new geometry
 * before parsing WKT. Spatial helpers test containment and segment crossings, sum lengths and
 * interpolate along the first part, and static helpers map between format enums, GeoJSON type
 * names and collection names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SELLEVEX {
    public class TWDGeometry : TWDGeometryBase {
        /// <summary>
        /// Field type name returned by FieldType and used by the static constructor to register
        /// this class.
        /// </summary>
        public const string FieldTypeStatic = "geometry";
        /// <summary>
        /// Which coordinate slot the next WKT number token fills; None means the current point
        /// already has x, y and z, so further tokens on it are ignored.
        /// </summary>
        protected enum TokenType { None = 0, X, Y, Z };

        /// <summary>
        /// The parts in order; Parts exposes this same list, so any change made through it changes
        /// the geometry.
        /// </summary>
        protected List<TWDGeometryPart> fParts = new List<TWDGeometryPart>();

        public TWDGeometry() : base() { }

        /// <summary>
        /// Builds the parts from the binary form written by Encode.
        /// </summary>
        public TWDGeometry(byte[] aBuffer) {
            Decode(new TByteBuffer(aBuffer));
        }

        /// <summary>
        /// Accepts any nesting depth that SetJSON recognises, from a single coordinate up to a
        /// multipolygon.
        /// </summary>
        public TWDGeometry(string aJSON) {
            SetJSON(aJSON);
        }

        /// <summary>
        /// Writes each part as a uint32 length prefix followed by that part's own encoding, so
        /// Decode can split the stream back into parts; with no parts the result is empty.
        /// </summary>
        public override byte[] Encode() {
            TByteBuffers vEncodeBuffers = new TByteBuffers();
            foreach (TWDGeometryPart vGeometryPart in fParts) {
                byte[] vBuffer = vGeometryPart.Encode();
                vEncodeBuffers.Add(TByteBuffer.BB_uint32((UInt32)vBuffer.Length));
                vEncodeBuffers.Add(vBuffer);
            }
            return vEncodeBuffers.Join();
        }

        /// <summary>
        /// Clears the parts first, so decoding replaces the geometry, then builds one part from
        /// each BB_read_bytes result until the buffer has nothing left.
        /// </summary>
        public override TWDComplexValue Decode(TByteBuffer aBuffer) {
            fParts.Clear();
            while (aBuffer.Remaining > 0) {
                fParts.Add(new TWDGeometryPart(aBuffer.BB_read_bytes()));
            }
            return this;
        }

        public override string FieldType { get { return FieldTypeStatic; } }

        /// <summary>
        /// Registers the class under FieldTypeStatic the first time the type is used.
        /// </summary>
        static TWDGeometry() {
            RegisterClass<TWDGeometry>(FieldTypeStatic);
        }

        /// <summary>
        /// Deep copy built point by point through AddPart and AddPoint, so the clone shares no part
        /// or point objects with this geometry.
        /// </summary>
        public override TWDGeometryBase Clone() {
            TWDGeometry vResult = new TWDGeometry();
            foreach (TWDGeometryPart vPart in fParts) {
                TWDGeometryPart vNewPart = vResult.AddPart();
                foreach (TWDGeometryPoint vPoint in vPart.Points) {
                    vNewPart.AddPoint(vPoint.x, vPoint.y, vPoint.z);
                }
            };
            return vResult;
        }

        /// <summary>
        /// Picks the JSON shape from aType: a point uses only the first point of the first part, a
        /// line string or multipoint uses only the first part, and every other type joins all
        /// parts. For example, two parts with gtPolygon give "[" + part1 + "," + part2 + "]", while
        /// any type not named here wraps the joined parts in a second bracket pair.
        /// </summary>
        public override string GetJSON2D(string aType) {
            if (fParts.Count == 0) {
                return "[]";
            }
            else if (aType == gtPoint) {
                return fParts[0].Points.Count > 0 ? fParts[0].Points[0].GetJSON2D(aType) : "[]";
            }
            else if (aType == gtLineString || aType == gtMultiPoint) {
                return fParts[0].GetJSON2D(aType);
            }
            else {
                string vResult = "";
                foreach (TWDGeometryPart vPart in fParts) {
                    vResult += (vResult.Length == 0 ? "" : ",") + vPart.GetJSON2D(aType);
                }
                return (aType == gtPolygon || aType == gtMultiLineString) ? ("[" + vResult + "]") : ("[[" + vResult + "]]");
            }
        }

        /// <summary>
        /// Same shape rules as GetJSON2D, but each point and part is written through its lat/lon
        /// form.
        /// </summary>
        public override string GetJSONLatLon(string aType) {
            if (fParts.Count == 0) {
                return "[]";
            }
            else if (aType == gtPoint) {
                return fParts[0].Points.Count > 0 ? fParts[0].Points[0].GetJSONLatLon(aType) : "[]";
            }
            else if (aType == gtLineString || aType == gtMultiPoint) {
                return fParts[0].GetJSONLatLon(aType);
            }
            else {
                string vResult = "";
                foreach (TWDGeometryPart vPart in fParts) {
                    vResult += (vResult.Length == 0 ? "" : ",") + vPart.GetJSONLatLon(aType);
                }
                return (aType == gtPolygon || aType == gtMultiLineString) ? ("[" + vResult + "]") : ("[[" + vResult + "]]");
            }
        }

        /// <summary>
        /// Shifts every point of every part by the same offset in x and y; z is left to the parts.
        /// </summary>
        public override void Translate(double dx, double dy) {
            foreach (TWDGeometryPart vPart in fParts) {
                vPart.Translate(dx, dy);
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<TWDGeometryPart> Parts { get { return fParts; } }

        /// <summary>
        /// Appends a new empty part and returns it, so later AddPoint calls on the geometry go into
        /// it.
        /// </summary>
        public TWDGeometryPart AddPart() {
            TWDGeometryPart vResult = new TWDGeometryPart();
            fParts.Add(vResult);
            return vResult;
        }

        /// <summary>
        /// Appends to the last part, creating the first part when there are none; z defaults to NaN
        /// for 2D points.
        /// </summary>
        public TWDGeometryPoint AddPoint(double x, double y, double z = Double.NaN) {
            return fParts.Count == 0 ? AddPart().AddPoint(x, y, z) : fParts[fParts.Count - 1].AddPoint(x, y, z);
        }

        /// <summary>
        /// Copies only the coordinates, so the geometry never holds the passed point object itself.
        /// </summary>
        public void AddPoint(TWDGeometryPoint aPoint) {
            AddPoint(aPoint.x, aPoint.y, aPoint.z);
        }

        /// <summary>
        /// False when there are no parts; otherwise only the first part is tested with its
        /// CN_PnPoly check.
        /// </summary>
        public bool PointInFirstPart(double x, double y) {
            return fParts.Count == 0 ? false : fParts[0].CN_PnPoly(x, y);
        }

        /// <summary>
        /// Returns at the first part whose CN_PnPoly check is true.
        /// </summary>
        public bool PointInAnyPart(double x, double y) {
            foreach (TWDGeometryPart vPart in fParts) {
                if (vPart.CN_PnPoly(x, y)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests every point of every part of aGeometry against this geometry's first part only,
        /// and stops at the first hit.
        /// </summary>
        public bool PointsInAnyPart(TWDGeometry aGeometry) {
            foreach (TWDGeometryPart vOtherPart in aGeometry.Parts) {
                foreach (TWDGeometryPoint vPoint in vOtherPart.Points) {
                    if (PointInFirstPart(vPoint.x, vPoint.y)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tests each segment between consecutive points of this geometry against every segment of
        /// aGeometry. A part with three points gives two segments and a part with fewer than two
        /// gives none; no segment joins a part's last point back to its first.
        /// </summary>
        public bool IntersectsSortOf(TWDGeometry aGeometry) {
            foreach (TWDGeometryPart vPart in Parts) {
                for (int vIdx = 0; vIdx < vPart.Points.Count - 1; vIdx++) {
                    TWDGeometryPoint vLine1Start = vPart.Points[vIdx]; TWDGeometryPoint vLine1End = vPart.Points[vIdx + 1];
                    if (aGeometry.IntersectsSortOf(vLine1Start.x, vLine1Start.y, vLine1End.x, vLine1End.y)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the probe line once, then tries it against every consecutive segment of every
        /// part, returning at the first crossing TWDLine2D.Intersects reports.
        /// </summary>
        public bool IntersectsSortOf(double x1, double y1, double x2, double y2) {
            TWDLine2D vLine = new TWDLine2D(x1, y1, x2, y2);
            foreach (TWDGeometryPart vPart in fParts) {
                for (int vIdx = 0; vIdx < vPart.Points.Count - 1; vIdx++) {
                    TWDGeometryPoint vTestLineStart = vPart.Points[vIdx]; TWDGeometryPoint vTestLineEnd = vPart.Points[vIdx + 1];
                    TWDLine2D vTestLine = new TWDLine2D(vTestLineStart.x, vTestLineStart.y, vTestLineEnd.x, vTestLineEnd.y);
                    if (TWDLine2D.Intersects(vLine, vTestLine)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reverses point order inside each part in place; the order of the parts stays as it is.
        /// </summary>
        public void Reverse() {
            foreach (TWDGeometryPart vPart in fParts) {
                vPart.Points.Reverse();
            }
        }

        /// <summary>
        /// Wraps each part's point list in brackets and all parts in one outer pair, giving
        /// "[[p1],[p2]]" for two parts.
        /// </summary>
        public override string GetJSON() {
            return "[" + String.Join(",", Parts.Select(p => "[" + p.GetJSON() + "]")) + "]";
        }

        /// <summary>
        /// Clears the parts, then picks the nesting depth from the literal leading brackets, so the
        /// opening brackets must have no spaces between them to reach the deeper branches. Four
        /// brackets are read as a multipolygon, three as a list of rings, two as one point list and
        /// anything else as a single coordinate. Each coordinate needs x and y, and a third value
        /// becomes z, otherwise z is NaN.
        /// </summary>
        public void SetJSON(string aJSON) {
            fParts.Clear();
            // Each ring of each polygon becomes its own part, so the grouping of rings into
            // polygons is not kept.
            if (aJSON.StartsWith("[[[[")) {
                foreach (JToken vPart in JArray.Parse(aJSON)) {
                    if (vPart is JArray) {
                        foreach (JToken vRing in (JArray)vPart) {
                            if (vRing is JArray) {
                                TWDGeometryPart vGeometryPart = AddPart();
                                foreach (JToken vCoord in (JArray)vRing) {
                                    if (vCoord is JArray) {
                                        double x = ((JArray)vCoord)[0].Value<Double>();
                                        double y = ((JArray)vCoord)[1].Value<Double>();
                                        double z = ((JArray)vCoord).Count > 2 ? ((JArray)vCoord)[2].Value<Double>() : Double.NaN;
                                        vGeometryPart.AddPoint(x, y, z);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else if (aJSON.StartsWith("[[[")) {
                JArray vParts = JArray.Parse(aJSON);
                if (vParts != null) {
                    foreach (JToken vRing in vParts) {
                        if (vRing is JArray) {
                            TWDGeometryPart vGeometryPart = AddPart();
                            foreach (JToken vCoord in (JArray)vRing) {
                                if (vCoord is JArray) {
                                    double x = ((JArray)vCoord)[0].Value<Double>();
                                    double y = ((JArray)vCoord)[1].Value<Double>();
                                    double z = ((JArray)vCoord).Count > 2 ? ((JArray)vCoord)[2].Value<Double>() : Double.NaN;
                                    vGeometryPart.AddPoint(x, y, z);
                                }
                            }
                        }
                    }
                }
            }
            else if (aJSON.StartsWith("[[")) {
                JArray vParts = JArray.Parse(aJSON);
                if (vParts != null) {
                    TWDGeometryPart vGeometryPart = AddPart();
                    foreach (JToken vCoord in vParts) {
                        if (vCoord is JArray) {
                            double x = ((JArray)vCoord)[0].Value<Double>();
                            double y = ((JArray)vCoord)[1].Value<Double>();
                            double z = ((JArray)vCoord).Count > 2 ? ((JArray)vCoord)[2].Value<Double>() : Double.NaN;
                            vGeometryPart.AddPoint(x, y, z);
                        }
                    }
                }
            }
            else {
                JArray vCoord = JArray.Parse(aJSON);
                if (vCoord != null) {
                    TWDGeometryPart vGeometryPart = AddPart();
                    double x = vCoord[0].Value<Double>();
                    double y = vCoord[1].Value<Double>();
                    double z = vCoord.Count > 2 ? vCoord[2].Value<Double>() : Double.NaN;
                    vGeometryPart.AddPoint(x, y, z);
                }
            }
        }

        /// <summary>
        /// One JSON array per part, in part order.
        /// </summary>
        public JArray GetJSONArray() {
            JArray vResult = new JArray();
            foreach (TWDGeometryPart vPart in Parts) {
                vResult.Add(vPart.GetJSONArray());
            }
            return vResult;
        }

        /// <summary>
        /// Writes every part either as a single-ring polygon "((...))" inside a MultiPolygon or as
        /// a line "(...)" inside a MultiLineString, using 2D coordinates only. Two parts with
        /// aPolygon give "MultiPolygon (((a)),((b)))", and no parts give "MultiPolygon ()".
        /// </summary>
        public string GetWKT(bool aPolygon) {
            // https://en.wikipedia.org/wiki/Well-known_text_representation_of_geometry
            string result;
            if (aPolygon) {
                result = "MultiPolygon ";
                result += "(";
                for (int i = 0; i < Parts.Count; i++) {
                    if (i != 0) {
                        result += ",";
                    }
                    result += "((" + Parts[i].GetWKTCoordinates2D() + "))";
                }
                result += ")";
            }
            else {
                result = "MultiLineString ";
                result += "(";
                for (int i = 0; i < Parts.Count; i++) {
                    if (i != 0) {
                        result += ",";
                    }

                    result += "(" + Parts[i].GetWKTCoordinates2D() + ")";
                }
                result += ")";
            }
            return result;
        }

        /// <summary>
        /// Only the first point of the first part is written, formatted with the invariant culture
        /// so the decimal separator is always a dot; without such a point the result is the text
        /// "null".
        /// </summary>
        public string GetWKTPoint() {
            // https://en.wikipedia.org/wiki/Well-known_text_representation_of_geometry
            string result;
            if (Parts.Count > 0) {
                TWDGeometryPart vPart = Parts[0];
                if (vPart.Points.Count > 0) {
                    TWDGeometryPoint vPoint = vPart.Points[0];
                    result = $"POINT ({vPoint.x.ToString(CultureInfo.InvariantCulture)} {vPoint.y.ToString(CultureInfo.InvariantCulture)})";
                }
                else {
                    result = "null";
                }
            }
            else {
                result = "null";
            }
            return result;
        }

        /// <summary>
        /// Tries each WKT type prefix in the order listed, and the first prefix that matches ends
        /// the chain. A matched prefix whose coordinates yield no part still ends the chain, and
        /// None is returned. Parts are appended without clearing.
        /// </summary>
        public GeometryFormat SetWKT(string aWKT) {
            // https://en.wikipedia.org/wiki/Well-known_text_representation_of_geometry
            GeometryFormat vGeometryFormat = GeometryFormat.None;
            if (ParseWKT(aWKT, gtMultiPolygonString, GeometryFormat.Polygon, ref vGeometryFormat)
             || ParseWKT(aWKT, gtMultiLineString, GeometryFormat.Line, ref vGeometryFormat)
             || ParseWKT(aWKT, gtPoint, GeometryFormat.Point, ref vGeometryFormat)
             || ParseWKT(aWKT, gtLineString, GeometryFormat.Line, ref vGeometryFormat)
             || ParseWKT(aWKT, gtPolygon, GeometryFormat.Polygon, ref vGeometryFormat)
             || ParseWKT(aWKT, gtMultiPoint, GeometryFormat.Point, ref vGeometryFormat)) {
                return vGeometryFormat;
            }
            return GeometryFormat.None;
        }

        /// <summary>
        /// Matches the prefix ignoring case after trimming, then parses the rest from level 0. It
        /// returns true on any prefix match, and the format is written through the ref only when at
        /// least one part was parsed.
        /// </summary>
        protected bool ParseWKT(string aWKT, string aWKTType, GeometryFormat aWKTFormat, ref GeometryFormat aRefGeometryFormat) {
            aWKT = aWKT.Trim();
            if (aWKT.StartsWith(aWKTType, StringComparison.OrdinalIgnoreCase)) {
                if (ParseWKTCoordinates(aWKT.Substring(aWKTType.Length).Trim(), 0)) {
                    aRefGeometryFormat = aWKTFormat;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A character scanner rather than a grammar. Any run of characters other than brackets,
        /// commas and spaces is a number token; the bracket level of the first such token marks the
        /// point level. A comma at point level ends a point, a comma above it ends a part, and a
        /// closing bracket ends both. Tokens fill x, then y, then z, and further tokens on the same
        /// point are dropped. "((1 2, 3 4))" gives one part with two points. Returns false when no
        /// part was parsed.
        /// </summary>
        protected bool ParseWKTCoordinates(string aWKTCoordinates, int aLevel) {
            // Part currently receiving points; set back to null when a comma above point level or
            // a closing bracket ends it.
            TWDGeometryPart vPart = null;
            bool vAnyPart = false;
            TWDGeometryPoint vPoint = null;
            // Bracket depth at which numbers appear; -1 until the first number token is seen.
            int vPointLevel = -1;
            string vToken = "";
            TokenType vTokenType = TokenType.None;
            // Stores the pending token into the slot named by vTokenType and moves on to the next
            // slot. It does nothing when there is no token or no open point, so repeated spaces
            // are harmless. Double.Parse throws on a token that is not a number.
            void StoreToken() {
                if (vToken.Length > 0 && vPoint != null) {
                    switch (vTokenType) {
                        case TokenType.X:
                            vPoint.x = Double.Parse(vToken, CultureInfo.InvariantCulture);
                            vToken = "";
                            vTokenType = TokenType.Y;
                            break;
                        case TokenType.Y:
                            vPoint.y = Double.Parse(vToken, CultureInfo.InvariantCulture);
                            vToken = "";
                            vTokenType = TokenType.Z;
                            break;
                        case TokenType.Z:
                            vPoint.z = Double.Parse(vToken, CultureInfo.InvariantCulture);
                            vToken = "";
                            vTokenType = TokenType.None;
                            break;
                        default:
                            break;
                    }
                }
            }

            for (int i = 0; i < aWKTCoordinates.Length; i++) {
                char c = aWKTCoordinates[i];
                // Only the depth is tracked; a bracket never opens a part by itself.
                if (c == '(') {
                    aLevel++;
                }
                else if (c == ')') {
                    // A point is ended only when the bracket closes the level its numbers were at.
                    if (aLevel == vPointLevel) {
                        StoreToken();
                        vPoint = null;
                    }
                    vPart = null;
                    aLevel--;
                }
                else if (c == ',') {
                    // At point level the comma ends the point but keeps the part, so "(1 2, 3 4)"
                    // gives two points in one part; at a higher level it ends the part.
                    if (aLevel == vPointLevel) {
                        StoreToken();
                        vPoint = null;
                    }
                    else {
                        vPart = null;
                    }
                }
                else if (c == ' ') {
                    StoreToken();
                }
                else {
                    // A number character opens a new part or point when none is open, then extends
                    // the current token.
                    vPointLevel = aLevel;
                    if (vPart == null) {
                        vPart = new TWDGeometryPart();
                        Parts.Add(vPart);
                        vAnyPart = true;
                        vPoint = null;
                    }
                    if (vPoint == null) {
                        vPoint = new TWDGeometryPoint();
                        vPart.Points.Add(vPoint);
                        vToken = "";
                        vTokenType = TokenType.X;
                    }
                    vToken += c;
                }
            }
            return vAnyPart;
        }

        /// <summary>
        /// Leading '[' after trimming selects the JSON reader and reports Invariant; anything else
        /// is parsed as WKT.
        /// </summary>
        public GeometryFormat SetFromString(string aGeometry) {
            if (aGeometry.Trim().StartsWith('[')) {
                SetJSON(aGeometry.Trim());
                return GeometryFormat.Invariant;
            }
            else {
                return SetWKT(aGeometry);
            }
        }

        /// <summary>
        /// Returns false and leaves the parts untouched when "type" is missing or not one of the
        /// five handled types; each handled type clears the parts first and returns true.
        /// </summary>
        public bool SetFromGeoJSON(JObject aGeometry) {
            // https://geojson.org/
            if (aGeometry.ContainsKey("type")) {
                JArray vCoordinates = aGeometry["coordinates"] as JArray;
                string vType = aGeometry.Value<string>("type");
                switch (vType) {
                    // A single point becomes one part holding one point.
                    case gtPoint:
                        Parts.Clear();
                        AddPoint(vCoordinates[0].Value<Double>(), vCoordinates[1].Value<Double>(), vCoordinates.Count > 2 ? vCoordinates[2].Value<Double>() : Double.NaN);
                        return true;
                    case gtLineString: {
                            Parts.Clear();
                            TWDGeometryPart vPart = AddPart();
                            foreach (JToken vCoordinate in vCoordinates) {
                                if (vCoordinate is JArray) {
                                    vPart.AddPoint(((JArray)vCoordinate)[0].Value<Double>(), ((JArray)vCoordinate)[1].Value<Double>(), ((JArray)vCoordinate).Count > 2 ? ((JArray)vCoordinate)[2].Value<Double>() : Double.NaN);
                                }
                            }
                            return true;
                        }
                    case gtMultiLineString: {
                            Parts.Clear();
                            foreach (JToken vLine in vCoordinates) {
                                if (vLine is JArray) {
                                    TWDGeometryPart vPart = AddPart();
                                    foreach (JToken vCoordinate in (JArray)vLine) {
                                        if (vCoordinate is JArray) {
                                            vPart.AddPoint(((JArray)vCoordinate)[0].Value<Double>(), ((JArray)vCoordinate)[1].Value<Double>(), ((JArray)vCoordinate).Count > 2 ? ((JArray)vCoordinate)[2].Value<Double>() : Double.NaN);
                                        }
                                    }
                                }
                            }
                            return true;
                        }
                    // Each ring, outer or hole, becomes its own part.
                    case gtPolygon: {
                            Parts.Clear();
                            foreach (JToken vPolygon in vCoordinates) {
                                if (vPolygon is JArray) {
                                    TWDGeometryPart vPart = AddPart();
                                    foreach (JToken vCoordinate in (JArray)vPolygon) {
                                        if (vCoordinate is JArray) {
                                            vPart.AddPoint(((JArray)vCoordinate)[0].Value<Double>(), ((JArray)vCoordinate)[1].Value<Double>(), ((JArray)vCoordinate).Count > 2 ? ((JArray)vCoordinate)[2].Value<Double>() : Double.NaN);
                                        }
                                    }
                                }
                            }
                            return true;
                        }
                    // Every ring of every polygon is flattened into a separate part.
                    case gtMultiPolygonString: {
                            Parts.Clear();
                            foreach (JToken vMultiPolygon in vCoordinates) {
                                if (vMultiPolygon is JArray) {
                                    foreach (JToken vPolygon in (JArray)vMultiPolygon) {
                                        if (vPolygon is JArray) {
                                            TWDGeometryPart vPart = AddPart();
                                            foreach (JToken vCoordinate in (JArray)vPolygon) {
                                                if (vCoordinate is JArray) {
                                                    vPart.AddPoint(((JArray)vCoordinate)[0].Value<Double>(), ((JArray)vCoordinate)[1].Value<Double>(), ((JArray)vCoordinate).Count > 2 ? ((JArray)vCoordinate)[2].Value<Double>() : Double.NaN);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            return true;
                        }
                    default:
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Line maps to MultiLineString, both point formats map to Point, and every other value,
        /// including None, maps to Polygon. A LineString read through GeoJSONTypeToGeometryFormat
        /// therefore comes back as MultiLineString.
        /// </summary>
        public static string GeometryFormatToGeoJSONType(GeometryFormat aGeometryFormat) {
            switch (aGeometryFormat) {
                case GeometryFormat.Point: return gtPoint;
                case GeometryFormat.OverridePoint: return gtPoint;
                case GeometryFormat.Line: return gtMultiLineString;
                default: return gtPolygon;
            }
        }

        /// <summary>
        /// Unknown type names give None.
        /// </summary>
        public static GeometryFormat GeoJSONTypeToGeometryFormat(string aGeoJSONType) {
            switch (aGeoJSONType) {
                case gtPoint: return GeometryFormat.Point;
                case gtLineString: return GeometryFormat.Line;
                case gtMultiLineString: return GeometryFormat.Line;
                case gtPolygon: return GeometryFormat.Polygon;
                case gtMultiPolygonString: return GeometryFormat.MultiPolygon;
                default: return GeometryFormat.None;
            }
        }

        /// <summary>
        /// Reports through aFormat which reader SetFromString chose.
        /// </summary>
        public static TWDGeometry CreateFromString(string aGeometry, out GeometryFormat aFormat) {
            TWDGeometry vResult = new TWDGeometry();
            aFormat = vResult.SetFromString(aGeometry);
            return vResult;
        }

        /// <summary>
        /// Same as the overload above but discards the detected format.
        /// </summary>
        public static TWDGeometry CreateFromString(string aGeometry) {
            TWDGeometry vResult = new TWDGeometry();
            vResult.SetFromString(aGeometry);
            return vResult;
        }

        /// <summary>
        /// Sum of each part's own Length; no distance is added between the end of one part and the
        /// start of the next.
        /// </summary>
        public Double Length {
            get {
                Double result = 0.0;
                foreach (TWDGeometryPart vPart in fParts) {
                    result += vPart.Length;
                }
                return result;
            }
        }

        /// <summary>
        /// The loop does not stop at the first true, so every part gets the ClosePolygon call; the
        /// result is true if any part reported a change.
        /// </summary>
        public bool ClosePolygons() {
            bool vResult = false;
            foreach (TWDGeometryPart vPart in Parts) {
                if (vPart.ClosePolygon()) {
                    vResult = true;
                }
            }
            return vResult;
        }

        /// <summary>
        /// Null when there are no parts or the first part is empty.
        /// </summary>
        public TWDGeometryPoint FirstPoint {
            get {
                return fParts.Count > 0 && fParts[0].Points.Count > 0 ? fParts[0].Points[0] : null;
            }
        }

        /// <summary>
        /// Looks only at the last part, so it is null when that part is empty even if earlier parts
        /// hold points.
        /// </summary>
        public TWDGeometryPoint LastPoint {
            get {
                return (fParts.Count > 0) && (fParts[fParts.Count - 1].Points.Count > 0) ? fParts[fParts.Count - 1].Points[fParts[fParts.Count - 1].Points.Count - 1] : null;
            }
        }

        /// <summary>
        /// Walks the segments of the first part, subtracting each segment's Distance from aDistance
        /// until the remaining value falls inside a segment, then interpolates linearly. For
        /// example, with points (0,0), (10,0), (10,10), a distance of 15 and straight-line segment
        /// lengths of 10, the first segment leaves 5 and the second gives ratio 0.5, so the result
        /// is (10,5). A negative distance, fewer than two points or a distance beyond the end gives
        /// (NaN, NaN).
        /// </summary>
        public TWDPoint2D PointOnPolygon(double aDistance) {
            if (Parts.Count > 0) {
                TWDGeometryPart vPart = Parts[0];
                if (vPart.Points.Count >= 2) {
                    for (int vIdx = 1; vIdx < vPart.Points.Count && aDistance >= 0; vIdx++) {
                        TWDGeometryPoint vPointPrev = vPart.Points[vIdx - 1];
                        TWDGeometryPoint vPointNext = vPart.Points[vIdx];
                        double vPointDistance = vPointNext.Distance(vPointPrev);
                        if (aDistance <= vPointDistance) {
                            double vRatio = aDistance / vPointDistance;
                            return new TWDPoint2D(vPointPrev.x + vRatio * (vPointNext.x - vPointPrev.x), vPointPrev.y + vRatio * (vPointNext.y - vPointPrev.y));
                        }
                        aDistance -= vPointDistance;
                    }
                }
            }
            return new TWDPoint2D(Double.NaN, Double.NaN);
        }

        /// <summary>
        /// Builds a new geometry from each part's Copy result, in part order.
        /// </summary>
        public TWDGeometry Copy() {
            TWDGeometry vResult = new TWDGeometry();
            foreach (TWDGeometryPart vPart in Parts) {
                vResult.Parts.Add(vPart.Copy());
            }
            return vResult;
        }

        /// <summary>
        /// Only the text before the first '.' counts, upper-cased: "roads.v2" gives "ROADS" and
        /// returns true, while TRANSITLINE only needs to appear somewhere in it.
        /// </summary>
        public static bool HasLineGeometry(string aCollectionName) {
            string name = aCollectionName.Split('.')[0].ToUpper();
            return name == "LANES" || name == "ROADS" || name == "SCREENS" || name == "TRAMS" || name.Contains("TRANSITLINE");
        }

        /// <summary>
        /// Checks whole names for CONTROLS, JUNCTIONS and NODES, and a substring match for the
        /// other names.
        /// </summary>
        public static bool HasPointGeometry(string aCollectionName) {
            string name = aCollectionName.Split('.')[0].ToUpper();
            return name == "CONTROLS" || name == "JUNCTIONS" || name == "NODES" || name.Contains("RECEPTORS") || name.Contains("STOP") || name.Contains("TURNS") || name.Contains("ZONES");
        }

        /// <summary>
        /// Line is checked before point, so a name that matches both lists gives Line; a name that
        /// matches neither gives Polygon.
        /// </summary>
        public static GeometryFormat CollectionNameToGeometryFormat(string aCollectionName) {
            return HasLineGeometry(aCollectionName) ? GeometryFormat.Line : (HasPointGeometry(aCollectionName) ? GeometryFormat.Point : GeometryFormat.Polygon);
        }
    }
}
