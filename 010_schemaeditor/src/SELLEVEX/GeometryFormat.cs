/*
 * Names the geometry formats as int-backed values, numbered from zero in declaration order.
 */
namespace SELLEVEX {
  public enum GeometryFormat: int {
    None,
    Invariant,
    Polygon,
    MultiPolygon,
    Line,
    Point,
    JSONArray,
    OverridePoint
  };
}
