/*
 * Shows a colored, level-filtered tail of a LogInstance's entries. New entries come in through
 * AddLogEntryViaDispatcher, which Window_Closed removes from the log's OnUpdate delegate, and are
 * marshalled to the UI thread. Toggling a level flag or replacing LogInstance instead rebuilds
 * ConsoleOutput from the stored Entries through Refresh. Both paths end in AddConsoleLine, which
 * trims the list to MaxConsoleLines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace mccontrol
{
    public partial class ModelConsoleLogWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// These brushes are static, so every window shares the same objects; ConsoleSelected only
        /// highlights the TextBlock whose context menu is open.
        /// </summary>
        public static readonly SolidColorBrush ConsoleDefault = new(Color.FromRgb(0xcc, 0xcc, 0xcc));
        public static readonly SolidColorBrush ConsoleError = new(Color.FromRgb(0xe7, 0x48, 0x56));
        public static readonly SolidColorBrush ConsoleOK = new(Color.FromRgb(0x16, 0xc6, 0x0c));
        public static readonly SolidColorBrush ConsoleWarning = new(Color.FromRgb(0xf9, 0xf1, 0xa5));
        public static readonly SolidColorBrush ConsoleRemark = new(Color.FromRgb(0x3b, 0x78, 0xff));
        public static readonly SolidColorBrush ConsoleSelected = new(Colors.Azure);
        // Verwendet ObservableCollection, wenn das größer wird muss was anderes verwendet werden.
        public ObservableCollection<ConsoleLine> ConsoleOutput { get; } = new();

        /// <summary>
        /// Each level flag setter calls Refresh, so a toggle rebuilds the display from stored
        /// entries and lines hidden earlier reappear.
        /// </summary>
        private bool fLogErrors = true;
        public bool LogErrors { get => fLogErrors;
            set { fLogErrors = value; NotifyPropertyChanged(); Refresh(); }
        }
        private  bool fLogWarnings = true;

        public bool LogWarnings
        {
            get => fLogWarnings; set { fLogWarnings = value; NotifyPropertyChanged(); Refresh(); }
        }
        private bool fLogOK = true;

        public bool LogOK
        {
            get => fLogOK;set { fLogOK = value; NotifyPropertyChanged(); Refresh(); }
        }
        private bool fLogNormal = true;

        public bool LogNormal
        {
            get => fLogNormal; set { fLogNormal = value; NotifyPropertyChanged(); Refresh(); }
        }
        /// <summary>
        /// Remarks (level 0) start hidden, while every other level starts visible.
        /// </summary>
        private bool fLogRemarks = false;
        public bool LogRemarks
        {
            get => fLogRemarks; set { fLogRemarks = value; NotifyPropertyChanged(); Refresh(); }
        }
        private int fMaxConsoleLines = 1000;

        /// <summary>
        /// The setter does not refresh, so a new limit takes effect only with the next added line
        /// or the next Refresh.
        /// </summary>
        public int MaxConsoleLines
        {
            get => fMaxConsoleLines; set { fMaxConsoleLines = value; NotifyPropertyChanged(); }
        }

        private LogInstance? fLogInstance = null;

        public LogInstance? LogInstance
        {
            get => fLogInstance;
            // Assigning a log rebuilds the display from its entries; assigning null clears it.
            set { fLogInstance = value; NotifyPropertyChanged(); Refresh(); }
        }

        public bool ContainsErrors { get => LogInstance?.ContainsErrors ?? false; }

        public ModelConsoleLogWindow()
        {
            InitializeComponent();
            // Makes this window the binding source for its own markup, so ConsoleOutput and the
            // flags bind directly.
            DataContext = this;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// The level filter is checked on the caller's thread at call time, and only accepted lines
        /// are queued with BeginInvoke, which returns without waiting; ConsoleOutput is then
        /// changed on the window's UI thread.
        /// </summary>
        public void AddLogEntryViaDispatcher(LogEntry aEntry)
        {
            // Level mapping: 0 remark, 9 warning, 10 error, 11 OK, any other value normal text.
            switch (aEntry.Level)
            {
                case 0:
                    if (LogRemarks)
                    {
                        Dispatcher.BeginInvoke(() => AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleRemark));
                    }
                    break;
                case 9:
                    if (LogWarnings)
                    {
                        Dispatcher.BeginInvoke(() => AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleWarning));
                    }
                    break;
                case 10:
                    if (LogErrors)
                    {
                        Dispatcher.BeginInvoke(() => AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleError));
                    }
                    break;
                case 11:
                    if (LogOK)
                    {
                        Dispatcher.BeginInvoke(() => AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleOK));
                    }
                    break;
                default:
                    if (LogNormal)
                    {
                        Dispatcher.BeginInvoke(() => AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleDefault));
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs synchronously, so the caller must already be on the UI thread, as Refresh is.
        /// </summary>
        protected void AddLogEntryDirect(LogEntry aEntry)
        {
            switch (aEntry.Level)
            {
                case 0:
                    if (LogRemarks)
                    {
                        AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleRemark);
                    }
                    break;
                case 9:
                    if (LogWarnings)
                    {
                        AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleWarning);
                    }
                    break;
                case 10:
                    if (LogErrors)
                    {
                        AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleError);
                    }
                    break;
                case 11:
                    if (LogOK)
                    {
                        AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleOK);
                    }
                    break;
                default:
                    if (LogNormal)
                    {
                        AddConsoleLine(aEntry.Timestamp, aEntry.Line, ConsoleDefault);
                    }
                    break;
            }

        }

        public void AddConsoleLine(DateTime aTimestamp, string aText, SolidColorBrush aColor)
        {
            ConsoleOutput.Add(new ConsoleLine { Timestamp = aTimestamp, Text = aText, Color = aColor });

            // Drops the oldest lines first: with the default 1000, adding a 1001st line removes
            // index 0 once.
            while (ConsoleOutput.Count > MaxConsoleLines)
            {
                ConsoleOutput.RemoveAt(0);
            }
            ConsoleOutputScrollViewer.ScrollToBottom();
        }

        public void Refresh()
        {
            ConsoleOutput.Clear();
            if (LogInstance != null)
            {
                // Starts at the last MaxConsoleLines entries: with 1500 entries and limit 1000, i
                // runs from 500; with 300 entries Math.Max yields 0. Filtering comes afterwards,
                // so fewer lines than the limit may show.
                for (int i = Math.Max(0, LogInstance.Entries.Count - this.MaxConsoleLines); i < LogInstance.Entries.Count ; i++)
                {
                    AddLogEntryDirect(LogInstance.Entries[i]);
                }
            }
        }
        private void MenuItem_CopyLineToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Walks from the clicked item to its ContextMenu, then to the TextBlock it opened on,
            // whose DataContext is the row's ConsoleLine; any other shape is ignored.
            if (sender is MenuItem mi && mi.Parent is ContextMenu cm && cm.PlacementTarget is TextBlock tb && tb.DataContext is ConsoleLine line)
            {
                Clipboard.SetText($"{line.Timestamp:u} {line.Text}");
            }

        }
        #region Window

        private void MenuItem_CopyAllVisibleLinesToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Copies only what ConsoleOutput holds, that is, the filtered and trimmed lines.
            Clipboard.SetText(string.Join("\n", ConsoleOutput.Select(line => $"{line.Timestamp:u} {line.Text}")));
        }

        private void MenuItem_CopyAllAvailbleLinesToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Copies every stored entry, including filtered-out levels and lines beyond
            // MaxConsoleLines.
            Clipboard.SetText(string.Join("\n", LogInstance!.Entries.Select(entry => $"{entry.Timestamp:u} {entry.Line}")));
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is TextBlock tb)
            {
                // Highlights the line while its menu is open; the closing handler resets the
                // background to null.
                tb.Background =  ConsoleSelected;
            }
        }

        private void ContextMenu_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            if (sender is TextBlock tb)
            {
                tb.Background = null;
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            if (LogInstance != null)
            {
                // Detaching stops the log from queueing lines into a closed window; setting
                // LogInstance to null then triggers Refresh, which empties ConsoleOutput.
                LogInstance.OnUpdate -= this.AddLogEntryViaDispatcher;
                LogInstance.Window = null;
                LogInstance = null;
            }
        }
        #endregion Window
    }
    public class LogInstance
    {
        public Guid ID;
        public readonly List<LogEntry> Entries = new();
        public Action<LogEntry>? OnUpdate;
        public ModelConsoleLogWindow? Window;
        
        private bool fContainsErrors = false;
        public bool ContainsErrors { get => fContainsErrors; internal set { fContainsErrors = value; } }

        public void Add(LogEntry aEntry)
        {
            // Once set, the flag stays true even if Limit later removes that error entry, since
            // Add never clears it.
            if (aEntry.Level == 10)
            {
                fContainsErrors = true;
            }
            Entries.Add(aEntry);

        }
        /// <summary>
        /// Drops the oldest entries so at most aMaxEntryCount remain, and reports whether any were
        /// removed: 1200 entries with limit 1000 removes indices 0 to 199 and returns true.
        /// </summary>
        public bool Limit(int aMaxEntryCount)
        {
            var lOverflow = Entries.Count - aMaxEntryCount;
            if (lOverflow > 0)
            {
                Entries.RemoveRange(0, lOverflow);
                return true;
            }
            return false;
        }


    }
    public class LogEntry
    {
        public DateTime Timestamp;
        public string Line = null!;
        public uint Level;
    }
    /// <summary>
    /// Model-Console
    /// Dort werden alle Fehlermeldungen, Warnungen, Statusmeldungen etc angezeigt.
    /// </summary>
    public class ConsoleLine
    {
        public DateTime Timestamp { get; set; }
        public string? Text { get; set; }
        public SolidColorBrush? Color { get; set; }
    }

}
