/*
 * Routes lines from the static Log class to every registered LogBase logger, and each logger
 * decides per level which decorations to add and whether to output at all. Log.WriteLn builds a
 * prefix from a logger's switches for that level and passes the full line to that logger's WriteLn
 * override. Progress lines are transient: Log.Progress marks a progress state, and the next
 * WriteLn has each logger erase the progress line first. The logger list also serves as the lock,
 * exposed as Log.LockObject, which LogFile takes to close or rename its file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SELLEVEX
{
   /// <summary>
   /// Keeps a set of switches per level. A level with no entry has no switches, so its lines still
   /// get indentation and the level marker but no time or ID. The base output methods do nothing.
   /// </summary>
   public class LogBase
   {
      /// <summary>
      /// Start, finish and stamp lines get time and ID; subclasses can only add to these, because
      /// SetLogLevel merges.
      /// </summary>
      public LogBase()
      {
         SetLogLevel(new HashSet<LogLevel> { LogLevel.llStart, LogLevel.llFinish, LogLevel.llStamp },
                     new HashSet<LogSwitch> { LogSwitch.llsTime, LogSwitch.llsID });
      }

      public static readonly HashSet<LogLevel> AllLogLevels = new HashSet<LogLevel>
      {
         LogLevel.llRemark, LogLevel.llDump, LogLevel.llNormal, LogLevel.llStart, LogLevel.llFinish, LogLevel.llPush, LogLevel.llPop,
         LogLevel.llStamp, LogLevel.llSummary, LogLevel.llWarning, LogLevel.llError, LogLevel.llOK,
         LogLevel.llDebug, LogLevel.llFatal, LogLevel.llCritical, LogLevel.llSuccess, LogLevel.llDebugWarning
      };

      protected readonly Dictionary<LogLevel, HashSet<LogSwitch>> fSwitchesPerLevel = new Dictionary<LogLevel, HashSet<LogSwitch>>();

      /// <summary>
      /// Creates a level's set on first use and merges the given switches into it, so calling twice
      /// with different switches leaves their union.
      /// </summary>
      public void SetLogLevel(HashSet<LogLevel> aLevels, HashSet<LogSwitch> aSwitches)
      {
         foreach (LogLevel lLevel in aLevels)
         {
            if (!fSwitchesPerLevel.TryGetValue(lLevel, out HashSet<LogSwitch>? lSwitches))
            {
               lSwitches = new HashSet<LogSwitch>();
               fSwitchesPerLevel.Add(lLevel, lSwitches);
            }

            lSwitches.UnionWith(aSwitches);
         }
      }

      /// <summary>
      /// Removes the switches only from levels that already have a set; other levels are skipped.
      /// </summary>
      public void ResetLogLevel(HashSet<LogLevel> aLevels, HashSet<LogSwitch> aSwitches)
      {
         foreach (LogLevel lLevel in aLevels)
         {
            if (fSwitchesPerLevel.TryGetValue(lLevel, out HashSet<LogSwitch>? lSwitches))
            {
               lSwitches.ExceptWith(aSwitches);
            }
         }
      }

      public void ClearLogLevels()
      {
         fSwitchesPerLevel.Clear();
      }

      public bool IsActive(LogLevel aLevel, LogSwitch aSwitch)
      {
         return Switches(aLevel).Contains(aSwitch);
      }

      /// <summary>
      /// Adds llsNotActive to every level, which makes Log.WriteLn skip this logger; removing that
      /// switch with ResetLogLevel, or calling ClearLogLevels, reverses it.
      /// </summary>
      public void SetInActive()
      {
         SetLogLevel(AllLogLevels, new HashSet<LogSwitch> { LogSwitch.llsNotActive });
      }

      #region Interface

      public virtual void WriteLn(string aLine, LogLevel aLevel, bool aMaxLineLength)
      {
      }

      /// <summary>
      /// Set by a logger whose cursor handling failed; Log then stops sending it Progress and
      /// NoProgress calls.
      /// </summary>
      public bool NoProgressCalls { get; set; } = false;

      public virtual void Progress(string aLine)
      {
      }

      public virtual void NoProgress()
      {
      }

      #endregion

      /// <summary>
      /// Returns the logger's own set for a configured level, so changes to it take effect.
      /// Otherwise it returns a new empty set, and changes to that set are lost.
      /// </summary>
      public HashSet<LogSwitch> Switches(LogLevel aLevel)
      {
         if (fSwitchesPerLevel.TryGetValue(aLevel, out HashSet<LogSwitch>? lSwitches))
         {
            return lSwitches;
         }
         else
         {
            return new HashSet<LogSwitch>();
         }
      }
   }

   public static class Log
   {
      #region Fields

      /// <summary>
      /// Used as the number of spaces per indentation step, so aIndentation 2 gives six spaces.
      /// </summary>
      private const int LOG_PREFIXES_COUNT = 3;

      private static string? fHostName = null;
      private static string? fUserName = null;
      private static string? fCurrentID = null;

      /// <summary>
      /// True from a Progress call until the next WriteLn has let every logger erase the progress
      /// line.
      /// </summary>
      private static bool fInProgress = false;

      private static readonly List<LogBase> fLoggers = new List<LogBase>();

      /// <summary>
      /// Indexed by (int)LogLevel, so this order must follow the enum order that AllLogLevels
      /// lists. There are 17 entries.
      /// </summary>
      private static readonly string[] LOG_PREFIXES = { "// ", "", "   ", "",
                                                        "", "-> ", "<- ",
                                                        "", "-- ", ">> ", "## ",
                                                        "OK ", "// ", "## ", "## ",
                                                        "OK ", ">> " };

      #endregion

      #region Log registration

      /// <summary>
      /// Returns the argument unchanged; null is returned but never added to the list.
      /// </summary>
      public static LogBase AddLogger(LogBase aLogger)
      {
         if (aLogger != null)
         {
            lock (fLoggers)
               fLoggers.Add(aLogger);
         }

         return aLogger!;
      }

      public static void RemoveLogger(LogBase aLogger)
      {
         lock (fLoggers)
            fLoggers.Remove(aLogger);
      }

      /// <summary>
      /// Compares exact runtime types, so a subclass of T does not count.
      /// </summary>
      public static bool Contains<T>()
      {
         lock (fLoggers)         
         {
            foreach (LogBase lLogger in fLoggers)
            {
               if (lLogger.GetType() == typeof(T))
               {
                  return true;
               }
            }

            return false;
         }
      }

      #endregion

      /// <summary>
      /// Holds the lock for the whole pass, so lines written through Log from several threads do
      /// not interleave. The prefix is built in a fixed order: time, ID, thread ID, indentation
      /// unless llsNoIndent, then the level marker unless llsNoPre. A logger with llsTime and llsID
      /// gets "&lt;time&gt; &lt;user@host&gt; " before the indentation, marker and text.
      /// </summary>
      public static void WriteLn(string aLine, LogLevel aLevel = LogLevel.llNormal, int aIndentation = 0, bool aMaxLineLength = false)
      {
         string lIndentPart = (aIndentation > 0) ? new string(' ', aIndentation * LOG_PREFIXES_COUNT) : "";

         lock (fLoggers)
         {
            foreach (LogBase lLogger in fLoggers)
            {
               if (fInProgress)
               {
                  if (lLogger?.NoProgressCalls != true)
                  {
                     lLogger.NoProgress();
                  }
               }

               HashSet<LogSwitch> lSwitches = lLogger.Switches(aLevel);
               if (!lSwitches.Contains(LogSwitch.llsNotActive))
               {
                  string lPrefixPart = "";

                  if (lSwitches.Contains(LogSwitch.llsTime))
                  {
                     lPrefixPart = lPrefixPart + CurrentTime + " ";
                  }

                  if (lSwitches.Contains(LogSwitch.llsID))
                  {
                     lPrefixPart = lPrefixPart + CurrentID + " ";
                  }

                  if (lSwitches.Contains(LogSwitch.llsThreadID))
                  {
                     lPrefixPart = lPrefixPart + CurrentThreadID + " ";
                  }

                  if (!lSwitches.Contains(LogSwitch.llsNoIndent))
                  {
                     lPrefixPart = lPrefixPart + lIndentPart;
                  }

                  if (!lSwitches.Contains(LogSwitch.llsNoPre))
                  {
                     lPrefixPart = lPrefixPart + LOG_PREFIXES[(int)aLevel];
                  }

                  lLogger.WriteLn(lPrefixPart + aLine, aLevel, aMaxLineLength);
               }
            }

            // Cleared only after every logger has had its chance to erase the progress line.
            fInProgress = false;
         }
      }

      public static void WriteLn(Exception e, string? aCallerName = null)
      {
         // By default the caller name comes from stack frame 2, which is the method that called
         // this overload. Message and stack trace are logged as one error-level entry.
         WriteLn($"Exception in {aCallerName ?? GetCurrentCallerName(2)}: {e.Message}\n{e.StackTrace ?? "NO stack trace available"}", LogLevel.llError);
      }

      public static void WriteExceptionWithStackTrace(string aLine, Exception e, int aIndentation = 0)
      {
         WriteLn($"Exception {aLine}\n{e?.Message ?? "NO message available"}\n{e?.StackTrace ?? "NO stack trace available"}", LogLevel.llError, aIndentation);
      }

      public static void WriteLine(string aLine, LogLevel aLevel = LogLevel.llNormal, int aIndentation = 0)
      {
         WriteLn(aLine, aLevel, aIndentation);
      }

      /// <summary>
      /// Progress text gets the same indentation as WriteLn, but no time, ID or level marker.
      /// </summary>
      public static void Progress(string aLine, int aIndentation = 0)
      {
         string lLine = ((aIndentation > 0) ? new string(' ', aIndentation * LOG_PREFIXES_COUNT) : "") + aLine;

         lock (fLoggers)
         {
            fInProgress = true;

            foreach (LogBase logger in fLoggers)
            {
               if (logger?.NoProgressCalls == false)
               {
                  logger?.Progress(lLine);
               }
            }
         }
      }

      public static bool InProgress { get { return fInProgress; } }

      /// <summary>
      /// Machine and user names are read once and cached; CurrentID joins them as user@host.
      /// </summary>
      public static string HostName { get { fHostName ??= Environment.MachineName; return fHostName; } }
      public static string UserName { get { fUserName ??= Environment.UserName; return fUserName; } }
      public static string CurrentID { get { fCurrentID ??= UserName + "@" + HostName; return fCurrentID; } }
      public static string CurrentTime { get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"); } }


      public static string CurrentThreadID { get { return Environment.CurrentManagedThreadId.ToString(); } }
      public static string CurrentThreadName { get { return Thread.CurrentThread.Name; } }

      /// <summary>
      /// Frame 0 is this method, so aCaller 1 names its direct caller; the result reads
      /// "Method@Module".
      /// </summary>
      public static string GetCurrentCallerName(int aCaller)
      {
         StackFrame lStackFrame = new StackTrace().GetFrame(aCaller)!;
         return lStackFrame.GetMethod()!.Name + "@" + lStackFrame.GetMethod()!.Module.Name;
      }

      public static object LockObject { get { return fLoggers; } }
   }

   /// <summary>
   /// Colours lines by level, and draws progress text on a single console row that later output
   /// overwrites.
   /// </summary>
   public class LogConsole : LogBase
   {
      public const string logNoConsole = "NoLogConsole";

      public override void WriteLn(string aLine, LogLevel aLevel, bool aMaxLineLength)
      {
         switch (aLevel)
         {
            case LogLevel.llRemark: Console.ForegroundColor = ConsoleColor.Blue; break;
            case LogLevel.llWarning: Console.ForegroundColor = ConsoleColor.Yellow; break;
            case LogLevel.llError: Console.ForegroundColor = ConsoleColor.Red; break;
            case LogLevel.llOK: Console.ForegroundColor = ConsoleColor.Green; break;
            default: Console.ResetColor(); break;
         }

         // With aMaxLineLength set, a line as long as the window is cut to WindowWidth-3
         // characters plus "..": 80 columns gives 77 characters and "..". The colour is reset
         // afterwards.
         Console.WriteLine(aMaxLineLength ? ((aLine.Length < Console.WindowWidth) ? aLine : aLine.Substring(0, Console.WindowWidth - 3) + "..") : aLine);
         Console.ResetColor();
      }

      /// <summary>
      /// Returns to column 0, writes the text cut as in WriteLn, blanks the rest of the row and
      /// returns to column 0, so the next output overwrites it. Any exception disables further
      /// progress calls for this logger.
      /// </summary>
      public override void Progress(string aLine)
      {
         try
         {
            Console.SetCursorPosition(0, Console.CursorTop);
            Console.Write((aLine.Length < Console.WindowWidth) ? aLine : String.Concat(aLine.AsSpan(0, Console.WindowWidth - 3), ".."));
            ClrEol();
            Console.SetCursorPosition(0, Console.CursorTop);
         }
         catch (System.Exception)
         {
            NoProgressCalls = true;
         }
      }

      public override void NoProgress()
      {
         try
         {
            Console.SetCursorPosition(0, Console.CursorTop);
            ClrEol();
            Console.SetCursorPosition(0, Console.CursorTop);
         }
         catch (System.Exception)
         {
            NoProgressCalls = true;
         }
      }

      /// <summary>
      /// Pads with spaces from the cursor to one column before the right edge, leaving the last
      /// column unwritten.
      /// </summary>
      protected static void ClrEol()
      {
         Console.Write(new string(' ', Console.WindowWidth - Console.CursorLeft - 1));
      }
   }

   /// <summary>
   /// Appends lines to a file that is opened on the first write and stays open until it is closed,
   /// renamed or read back.
   /// </summary>
   public class LogFile : LogBase
   {
      public const string logNoFile = "NoLogFile";

      /// <summary>
      /// Read only when the file name is first computed, so it must be set before the first write
      /// or LogFileName access to change the name.
      /// </summary>
      public Guid LogID;

      /// <summary>
      /// The base constructor already gives start and finish time and ID; SetDefaultLogLevel adds
      /// time to the common levels, so start and finish keep both.
      /// </summary>
      public LogFile() : base()
      {
         SetDefaultLogLevel();
      }

      public LogFile(string aLogFileName) : base()
      {
         fLogFileName = aLogFileName;
         SetDefaultLogLevel();
      }

      protected void SetDefaultLogLevel()
      {
         SetLogLevel(new HashSet<LogLevel> { LogLevel.llRemark, LogLevel.llNormal, LogLevel.llStart, LogLevel.llFinish,
                                          LogLevel.llSummary, LogLevel.llWarning, LogLevel.llError, LogLevel.llOK },
                     new HashSet<LogSwitch> { LogSwitch.llsTime });
      }

      public override void WriteLn(string aLine, LogLevel aLevel, bool aMaxLineLength)
      {
         // On a sharing violation, a sibling file with a GUID suffix is opened. For the other
         // listed HResult, a GUID-named file under Exe.ShortName in the temp folder is opened. Any
         // other error propagates, and so do errors from these fallbacks.
         if (fLogFile == null)
         {
            try
            {
               fLogFile = File.AppendText(LogFileName);
            }
            catch (Exception e)
            {
               if (e.HResult == -2147024864)  //   ERROR_SHARING_VIOLATION  The process cannot access the file 'file' because it is being used by another process.
               {
                  fLogFile = File.AppendText(LogFileName + "." + Guid.NewGuid().ToString());
               }
               else if (e.HResult == -2147024891)
               {
                  string lLogFileInTemp = Path.Join(Path.GetTempPath(), Exe.ShortName + ".log." + Guid.NewGuid());
                  fLogFile = File.AppendText(lLogFileInTemp);
               }
               else
               {
                  throw;
               }
            }
            // Flushes each line at once, so the file stays current while it is held open.
            fLogFile.AutoFlush = true;
         }

         fLogFile?.WriteLine(aLine);
      }

      /// <summary>
      /// Takes the Log lock, so this never runs during a Log write; the next WriteLn reopens the
      /// file and appends to it.
      /// </summary>
      public void Close()
      {
         lock (Log.LockObject)
         {
            fLogFile?.Close();
            fLogFile = null;
         }
      }

      private StreamWriter? fLogFile;

      private string fLogFileName = "";

      /// <summary>
      /// Computed once when empty: the assembly path with a .log extension (tool.dll gives
      /// tool.log), plus "." and LogID as 32 hex digits if LogID is set. A non-empty LogFolder
      /// setting moves the file into that folder, which is created. The setter closes the open file
      /// so the next write uses the new name; assigning "" makes the getter compute the default
      /// again.
      /// </summary>
      public string LogFileName
      {
         get
         {
            if (fLogFileName.Length == 0)
            {
               fLogFileName = Path.ChangeExtension(Exe.FullExePath, ".log");

               if (LogID != Guid.Empty)
               {
                  fLogFileName = fLogFileName + "." + LogID.ToString("N");
               }

               string lLogFolder = StdIni.GetSetting("LogFolder", "");
               if (lLogFolder.Length > 0)
               {
                  fLogFileName = Path.Combine(lLogFolder, Path.GetFileName(fLogFileName));
                  Directory.CreateDirectory(Path.GetDirectoryName(fLogFileName));
               }

               Console.WriteLine("   using base log file '" + fLogFileName + "'");
            }

            return fLogFileName;
         }
         set
         {
            lock (Log.LockObject)
            {
               fLogFileName = value;
               fLogFile?.Close();
               fLogFile = null;
            }
         }
      }

      /// <summary>
      /// Closes the file so it can be read, then reads at most the last aMaxLogSize bytes and marks
      /// a cut with "... ". The seek may land inside a line, so the first line can be partial.
      /// Lines are rejoined with "\n".
      /// </summary>
      public string GetLogLines(int aMaxLogSize)
      {
         string lLines = "";

         lock (Log.LockObject)
         {
            fLogFile?.Close();
            fLogFile = null;

            if (File.Exists(LogFileName))
            {
               using (FileStream fs = new FileStream(LogFileName, FileMode.Open))
               {
                  if (fs.Length > aMaxLogSize)
                  {
                     fs.Seek(-aMaxLogSize, SeekOrigin.End);
                     lLines = lLines + "... ";
                  }

                  using (StreamReader sr = new StreamReader(fs))
                  {
                     string? line = "";
                     while ((line = sr.ReadLine()) != null)
                     {
                        lLines = lLines + line + "\n";
                     }
                  }
               }
            }
            else
            {
               lLines = lLines + ">> could not open log file";
            }
         }

         return lLines;
      }
   }

   /// <summary>
   /// Accepts every call and outputs nothing; it keeps LogBase's default levels.
   /// </summary>
   public class LogDebug : LogBase
   {
      public override void WriteLn(string aLine, LogLevel aLevel, bool aMaxLineLength)
      {
      }
   }
}
