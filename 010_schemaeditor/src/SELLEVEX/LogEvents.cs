/*
 * Declares two int-backed logging enums, a level and a switch; each member is numbered from zero
 * in declaration order.
 */
namespace SELLEVEX {
  public enum LogLevel: int {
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

  public enum LogSwitch: int {
    llsNotActive,
    llsTime,
    llsID,
    llsThreadID,
    llsNoIndent,
    llsNoPre
  };
}
