/*
 * Declares shared SELLEVEX types: a delegate whose ref parameters let a handler rewrite a model's
 * start settings in place, and enums for locator mode, geometry format, logging and schema
 * conversion.
 */
using System;


namespace SELLEVEX
{

    public delegate void Prepare(ref string aModelName, ref string aModelVersion, ref string aPrefix, ref string aBin, ref string aBaseBin, ref System.Guid aID, ref TConnection aConnection, ref bool aManualStart);
    public enum TLocatorMode { lmHubServer, lmHub, lmClient } //HubServers allow incoming connections from clients, Hubs only accept incoming hub connections, Clients set up incoming connections

    /// <summary>
    /// None of these enums sets explicit values, so each counts from zero and its default is its
    /// first member.
    /// </summary>
    public enum GeometryFormat { None, Invariant, Polygon, MultiPolygon, Line, Point, JSONArray, OverridePoint }
    public enum LogSwitch { llsNotActive, llsTime, llsID, llsThreadID, llsNoIndent, llsNoPre }
    public enum LogLevel { llRemark, llDump, llNormal, llStart, llFinish, llPush, llPop, llStamp, llSummary, llWarning, llError, llOK }
    public enum SchemaTransformation { stNone, stSIntToDouble, stSIntToFloat, stUIntToDouble, stUIntToFloat, stDoubleToSInt, stFloatToSInt, stDoubleToUInt, stFloatToUInt }

}
