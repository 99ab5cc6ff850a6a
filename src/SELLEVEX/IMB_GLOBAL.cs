/*
 * Declares shared enumerations with no explicit values, so each member's integer value is its
 * position counting from zero. The file holds no behaviour or state.
 */
using System.Runtime.CompilerServices;

#region GLOBAL

namespace SELLEVEX
{
    public enum GeometryFormat
    {
        None,
        Invariant,
        Polygon,
        MultiPolygon,
        Line,
        Point,
        JSONArray,
        OverridePoint
    };


    #region UTILS
    public enum LogSwitch { llsNotActive, llsTime, llsID, llsThreadID, llsNoIndent, llsNoPre };

    /// <summary>
    /// Members number from zero in order, so llRemark is 0 and llDebugWarning is 16; inserting a
    /// member shifts every later value.
    /// </summary>
    public enum LogLevel { llRemark, llDump, llNormal, llStart, llFinish, llPush, llPop, llStamp, llSummary, llWarning, llError, llOK,
                           llDebug, llFatal, llCritical, llSuccess, llDebugWarning };
    #endregion

    #region ENUMs
    public enum TLocatorMode
    {
        lmHubServer,
        lmHub,
        lmClient
    };

    public enum SchemaTransformation
    {
        stNone,
        stSIntToDouble, stSIntToFloat,
        stUIntToDouble, stUIntToFloat,
        stDoubleToSInt, stFloatToSInt,
        stDoubleToUInt, stFloatToUInt
    };
    #endregion

}
#endregion
