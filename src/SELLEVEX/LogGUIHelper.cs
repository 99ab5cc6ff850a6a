/*
 * Appends coloured, optionally time-stamped lines to a WPF ListBox and keeps the list near a fixed
 * length. WriteLn builds the text on the calling thread, then queues the list update on the
 * ListBox's dispatcher so it can be called from any thread. On the dispatcher, old items are
 * removed from the top before the new TextBlock is added and scrolled into view. Each level's
 * brush is chosen on first use and cached.
 */
namespace SELLEVEX;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public class LogGUIHelper
{

    private readonly Dictionary<LogLevel, Brush> fLevelToBrush = new();
    private readonly ListBox fListBox;

    /// <summary>
    /// These are public fields, so the cap and timestamping can be changed after construction, but
    /// the constructor overwrites the cap with its argument.
    /// </summary>
    public int MAX_LISTBOX_COUNT = 200;
    public bool SHOW_LOG_TIME = true;

    public LogGUIHelper(ListBox aListBox, int aMaxListBoxCount = 200)
    {
        MAX_LISTBOX_COUNT = aMaxListBoxCount;
        fListBox = aListBox;
    }

    public void WriteLn(string aLine, LogLevel aLevel)
    {
        if (fListBox != null)
        {

            // The timestamp is taken here, at call time, not when the dispatcher later runs the
            // update.
            string lLine = (SHOW_LOG_TIME ? CurrentLogTime() + aLine : aLine);

            fListBox.Dispatcher.BeginInvoke(() =>
            {
                // Trimming happens while the count exceeds the cap and before the add, so with a
                // cap of 200 a list of 200 is not trimmed and grows to 201, and later calls keep
                // it at 201.
                while (fListBox.Items.Count > MAX_LISTBOX_COUNT)
                {
                    fListBox.Items.RemoveAt(0);
                }

                TextBlock item = new TextBlock() { Text = lLine, Foreground = LevelToBrush(aLevel) };

                fListBox.Items.Add(item);
                fListBox.ScrollIntoView(item);
            }, null);
        }
    }

    public void Clear()
    {
        // Unlike WriteLn, this runs directly on the calling thread, so it has to be called on the
        // ListBox's UI thread.
        fListBox.Items.Clear();
    }

    private Brush LevelToBrush(LogLevel aLevel)
    {
        // The first lookup for a level picks a brush and stores it. Levels without a case, such as
        // llNormal or llStart, get black.
        if (!fLevelToBrush.TryGetValue(aLevel, out Brush? brush))
        {
            switch (aLevel)
            {
                case LogLevel.llRemark:
                    brush = Brushes.Blue;
                    break;
                case LogLevel.llWarning:
                    brush = Brushes.Gold;
                    break;
                case LogLevel.llError:
                    brush = Brushes.Red;
                    break;
                case LogLevel.llOK:
                    brush = Brushes.Green;
                    break;
                default:
                    // This case should not occur, but just in case we'll return
                    // a valid brush
                    brush = Brushes.Black;
                    break;
            }

            fLevelToBrush[aLevel] = brush;
        }

        return brush;
    }

    private static string CurrentLogTime()
    {
        // hh:mm:ss.msec (12 characters including space)
        return System.DateTime.Now.ToString("HH:mm:ss.fff ");
    }

}
