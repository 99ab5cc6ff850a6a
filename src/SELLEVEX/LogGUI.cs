/*
 * Log sink that shows lines in a WPF ListBox by passing them to a LogGUIHelper, which caps the
 * list at the given count (200 by default). The constructor applies a default set of levels and
 * the time switch through the base class before it creates the helper. Writing and clearing are
 * forwarded to that helper.
 */
namespace SELLEVEX;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

public class LogGUI : LogBase
{
    private readonly LogGUIHelper fHelper;

    public LogGUI(ListBox aListBox, int aMaxListBoxCount = 200)
    {
        SetDefaultLogLevel();

        fHelper = new LogGUIHelper(aListBox, aMaxListBoxCount);
    }

    public override void WriteLn(string aLine, LogLevel aLevel, bool aCore = false)
    {
        // The aCore flag is not passed on, so only the text and level reach the helper, which adds
        // its own timestamp.
        fHelper?.WriteLn(aLine, aLevel);
    }

    public void Clear()
    {
        fHelper?.Clear();
    }

    protected void SetDefaultLogLevel()
    {
        // This enables eight levels together with the time switch in one call to the base class.
        SetLogLevel(new HashSet<LogLevel> {LogLevel.llRemark,
                                                  LogLevel.llNormal,
                                                  LogLevel.llStart,
                                                  LogLevel.llFinish,
                                                  LogLevel.llSummary,
                                                  LogLevel.llWarning,
                                                  LogLevel.llError,
                                                  LogLevel.llOK},
                    new HashSet<LogSwitch> { LogSwitch.llsTime });

    }
}
