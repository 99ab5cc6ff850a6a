/*
 * Enumerations shared by the program: log message levels and output switches, geometry output
 * formats, numeric type conversions applied to a schema, and the locator's operating mode; the
 * file holds no logic.
 */
namespace SELLEVEX
{
  public enum LogLevel
  {
    llRemark, 
    llDump, 
    llNormal, 
    llStart, 
    llFinish, 
    llPush, 
    llPop, 
    llStamp, 
    llSummary, 
    llWarning, 
    llError, 
    llOK
  }
  public enum LogSwitch 
  {
    llsNotActive, 
    llsTime, 
    llsID, 
    llsThreadID,
    llsNoIndent,
    llsNoPre
  }

  public enum GeometryFormat 
  { 
    None,
    Invariant,
    Polygon,
    MultiPolygon,
    Line,
    Point,
    JSONArray,
    OverridePoint,
  }

  /// <summary>
  /// Each non-identity member names a source and target type, pairing signed or unsigned integers
  /// with double or float in either direction.
  /// </summary>
  public enum SchemaTransformation 
  { 
    stNone,
    stSIntToDouble,
    stSIntToFloat,
    stUIntToDouble,
    stUIntToFloat,
    stDoubleToSInt,
    stFloatToSInt,
    stDoubleToUInt,
    stFloatToUInt
  }

  public enum TLocatorMode
  {
    lmHubServer,
    lmHub,
    lmClient,
  }
}
