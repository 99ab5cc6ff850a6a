/*
 * Declares the LogSwitch and LogLevel enumerations. Neither sets explicit values, so each member's
 * number is its position in the list, starting at zero.
 */
using Microsoft.VisualBasic;
using System.Collections.Concurrent;
using static SELLEVEX.MCControl;


namespace SELLEVEX
{
    public enum LogSwitch
    {
        llsNotActive,
        llsTime,
        llsID,
        llsThreadID,
        llsNoIndent,
        llsNoPre
    }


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
}
