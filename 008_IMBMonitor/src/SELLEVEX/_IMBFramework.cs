/*
 * Declares four integer-backed enums for log levels, log display switches, locator roles and
 * geometry formats, each member with an explicit numeric value.
 */
namespace SELLEVEX
{
    using System.Diagnostics.CodeAnalysis;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using Newtonsoft.Json;

    using Proj4Net.Core;

    /// <summary>
    /// Members run from 0 to 11 without gaps, so casting any int in that range gives a named level;
    /// other ints give unnamed values.
    /// </summary>
    public enum LogLevel : int
    {
        llRemark = 0,
        llDump = 1,
        llNormal = 2,
        llStart = 3,
        llFinish = 4,
        llPush = 5,
        llPop = 6,
        llStamp = 7,
        llSummary = 8,
        llWarning = 9,
        llError = 10,
        llOK = 11
    }

    /// <summary>
    /// Values run from 0 to 5, and the default value of the type is llsNotActive.
    /// </summary>
    public enum LogSwitch : int
    {
        llsNotActive = 0,
        llsTime = 1,
        llsID = 2,
        llsThreadID = 3,
        llsNoIndent = 4,
        llsNoPre = 5
    }

    /// <summary>
    /// lmHubServer is 0, so an unset TLocatorMode field holds it.
    /// </summary>
    public enum TLocatorMode : int
    {
        lmHubServer = 0,
        lmHub = 1,
        lmClient = 2
    }

    /// <summary>
    /// None is 0, so an unset GeometryFormat defaults to it.
    /// </summary>
    public enum GeometryFormat : int
    {
        None = 0, 
        Invariant = 1, 
        Polygon = 2, 
        MultiPolygon = 3, 
        Line = 4,
        Point = 5,
        JSONArray = 6,
        OverridePoint = 7,
    }
}
