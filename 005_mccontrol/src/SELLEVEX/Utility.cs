/*
 * Declares GeometryFormat and SchemaTransformation. Every member has an explicit value,
 * consecutive from zero, so each member's number stays the same even if the declarations are
 * reordered.
 */
using static SELLEVEX.Interpreter;

namespace SELLEVEX
{
    public enum GeometryFormat
    {
        None = 0,
        Invariant = 1,
        Polygon = 2,
        MultiPolygon = 3,
        Line = 4,
        Point = 5,
        JSONArray = 6,
        OverridePoint = 7
    }

    public enum SchemaTransformation
    {
        stNone = 0,
        stSIntToDouble = 1,
        stSIntToFloat = 2,
        stUIntToDouble = 3,
        stUIntToFloat = 4,
        stDoubleToSInt = 5,
        stFloatToSInt = 6,
        stDoubleToUInt = 7,
        stFloatToUInt = 8
    }
}
