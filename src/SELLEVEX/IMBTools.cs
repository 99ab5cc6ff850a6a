/*
 * Provides the plumbing for programs that talk to an IMB hub. MCParameters keeps named parameters
 * loaded from JSON and hands back typed values, using a default when a name is absent. MCService
 * builds a connection from settings, probes the schema, store and node services, and runs a
 * subclass through Start, a Process loop and Stop. MCTool offers the same connection setup and
 * console key handling for interactive tools. The static fTerminated and fFinished events are
 * shared by every instance in the process: Quit sets fTerminated, which ends the wait loop, and
 * Finished sets fFinished, which the process-exit handler waits on for up to 5000 ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SELLEVEX {
  /// <summary>
  /// Holds MCParameter objects keyed by their Name. Every typed getter returns the caller's
  /// default, or an empty array, when the name is absent, and otherwise leaves the conversion to
  /// MCParameter.
  /// </summary>
  public class MCParameters {
    /// <summary>
    /// Each returned key is a model name whose value in the bin's "parameters" set is the JSON
    /// array that the bin constructor parses.
    /// </summary>
    public static string[] GetModelNames(TWDBin aBin) {
      return aBin.GetKeyValueSet("parameters").InquireKeys();
    }

    /// <summary>
    /// Keys ignore case, so "Speed" and "speed" collide; in the constructors that use Add, such a
    /// duplicate throws ArgumentException.
    /// </summary>
    private readonly Dictionary<string, MCParameter> fParameters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tokens that are not objects (numbers, strings, nested arrays) are skipped without notice;
    /// aLog is passed on to each MCParameter.
    /// </summary>
    public MCParameters(JArray aParameters, bool aLog = true) {
      foreach (JToken lToken in aParameters) {
        if (lToken is JObject lObject) {
          MCParameter lParam = new(lObject, aLog);
          fParameters.Add(lParam.Name, lParam);
        }
      }
    }

    /// <summary>
    /// Stores the given instances directly; a duplicate name throws.
    /// </summary>
    public MCParameters(IEnumerable<MCParameter> aParameters) {
      foreach (MCParameter lParam in aParameters)
        fParameters.Add(lParam.Name, lParam);
    }

    /// <summary>
    /// Parses the text first, so malformed JSON, or text whose root is not an array, throws from
    /// JArray.Parse before anything is added.
    /// </summary>
    public MCParameters(string aParameters, bool aLog = true) {
      foreach (JToken lToken in JArray.Parse(aParameters)) {
        if (lToken is JObject lObject) {
          MCParameter lParam = new(lObject, aLog);
          fParameters.Add(lParam.Name, lParam);
        }
      }
    }

    /// <summary>
    /// A model name with no entry yields "", which leaves the collection empty. The indexer
    /// assignment means a later duplicate name replaces the earlier one instead of throwing.
    /// </summary>
    public MCParameters(TWDBin aBin, string aModelName, bool aLog = true) {
      string lJSON = aBin.GetKeyValueSet("parameters").GetValue(aModelName, "");
      if (!string.IsNullOrEmpty(lJSON)) {
        foreach (JToken lToken in JArray.Parse(lJSON)) {
          if (lToken is JObject lObject) {
            MCParameter lParam = new(lObject, aLog);
            fParameters[lParam.Name] = lParam;
          }
        }
      }
    }

    /// <summary>
    /// Returns the live dictionary, so changes made through it show up in every getter and in JSON.
    /// </summary>
    public Dictionary<string, MCParameter> Parameters => fParameters;

    /// <summary>
    /// Rebuilt on each read from every parameter's own JSON, in dictionary order; the string
    /// constructor accepts its text form.
    /// </summary>
    public JArray JSON {
      get {
        JArray lRes = new();
        foreach (var lPair in Parameters) {
          lRes.Add(lPair.Value.JSON);
        }

        return lRes;
      }
    }

    public bool ValueExists(string aName) {
      return fParameters.ContainsKey(aName);
    }

    /// <summary>
    /// The default is also passed to MCParameter, which decides what to return when the stored
    /// value does not fit.
    /// </summary>
    public string GetValue(string aName, string aDefault = "") {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return aDefault;
      return lPar.GetValue(aDefault);
    }

    public int GetValue(string aName, int aDefault) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return aDefault;
      return lPar.GetValue(aDefault);
    }

    public bool GetValue(string aName, bool aDefault) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return aDefault;
      return lPar.GetValue(aDefault);
    }

    public double GetValue(string aName, double aDefault) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return aDefault;
      return lPar.GetValue(aDefault);
    }

    public float GetValue(string aName, float aDefault) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return aDefault;
      return lPar.GetValue(aDefault);
    }

    /// <summary>
    /// Never returns null for a missing name, so callers can iterate the result without a check.
    /// </summary>
    public string[] GetArrayString(string aName) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return Array.Empty<string>();
      return lPar.GetArrayString();
    }

    public int[] GetArrayInt(string aName) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return Array.Empty<int>();
      return lPar.GetArrayInt();
    }

    public bool[] GetArrayBool(string aName) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return Array.Empty<bool>();
      return lPar.GetArrayBool();
    }

    public double[] GetArrayDouble(string aName) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return Array.Empty<double>();
      return lPar.GetArrayDouble();
    }

    public float[] GetArraySingle(string aName) {
      if (!fParameters.TryGetValue(aName, out MCParameter? lPar)) return Array.Empty<float>();
      return lPar.GetArraySingle();
    }
  }


  /// <summary>
  /// Base for long-running services. A subclass overrides Start, Process and Stop and is launched
  /// through RunService&lt;T&gt;, which sets the connection and loggers.
  /// </summary>
  public class MCService {
    /// <summary>
    /// Bit flags for TestServices; for example stcSchema | stcStore = 3 probes schema and store but
    /// not node.
    /// </summary>
    public const int stcSchema = 1;
    public const int stcStore = 2;
    public const int stcNode = 4;

    /// <summary>
    /// Equals 102400; passed to LogFile.GetLogLines when answering a request on the private event.
    /// </summary>
    public const int MAX_REQUESTABLE_LOG_SIZE = 100 * 1024;

    public TConnection? Connection { get; set; }
    public LogConsole? LogConsole { get; set; }
    public LogFile? LogFile { get; set; }
    public MCControl? MCControl { get; set; }
    /// <summary>
    /// Invoked by the disconnect handler that RunService attaches; its result goes back to the
    /// connection, and true is used when it is unset.
    /// </summary>
    public Func<bool>? OnDisconnect;
    public Func<bool, bool>? OnRecover;


    /// <summary>
    /// Time the wait loop blocks on the terminated event between Process calls, taken from the
    /// "ProcessLoopTime" setting (default 500 ms).
    /// </summary>
    protected int fProcessSleepTimeMilliseconds;

    /// <summary>
    /// Each instance adds a ProcessExit handler. The handler calls Quit so the wait loop ends, then
    /// blocks up to 5000 ms for Finished to be signalled.
    /// </summary>
    public MCService() {
      AppDomain.CurrentDomain.ProcessExit += (_, _) => {
        Quit();
        fFinished.WaitOne(MAX_FINISHED_WAIT_TIME_MS);
      };

      fProcessSleepTimeMilliseconds = StdIni.GetSetting(switchProcessLoopTime, defaultProcessLoopTimeMilliseconds);
      // When a LogIMB5 is already registered, the field stays null and Start and Stop skip
      // enabling and disabling it.
      fIMB5Logger = Log.Contains<LogIMB5>() ? null : Log.AddLogger(new LogIMB5()) as LogIMB5;
    }

    /// <summary>
    /// Finalizer disconnects the connection if one is still assigned.
    /// </summary>
    ~MCService() {
      Connection?.Disconnect();
    }

    private readonly LogIMB5? fIMB5Logger;
    private TEventEntry? fPrivateEvent;

    /// <summary>
    /// Connection must be set before this call, since it is dereferenced without a check. The
    /// private event answers any string request with "name:version\n", followed by recent log text
    /// or a placeholder line.
    /// </summary>
    public virtual void Start() {
      fIMB5Logger?.Enable(Connection, LogSubEventName);
      Connection.StartHeartbeat();
      fPrivateEvent = Connection.EventEntry(Connection.PrivateEventName, false, true);
      fPrivateEvent.Respond().OnStringRequest += (aRequestString) => {
        string lRes = $"{Connection?.ModelName}:{Connection?.ModelVersion}\n";
        if (LogFile != null)
          lRes += LogFile.GetLogLines(MAX_REQUESTABLE_LOG_SIZE);
        else
          lRes += ">> no log available\n";

        return lRes;
      };
    }

    /// <summary>
    /// Runs on the waiting thread once per wait timeout; the default does nothing.
    /// </summary>
    public virtual void Process() { }

    /// <summary>
    /// Undoes Start: stops the heartbeat, then disables the IMB5 logger.
    /// </summary>
    public virtual void Stop() {
      Connection.StopHeartbeat();
      fIMB5Logger?.Disable();
    }

    /// <summary>
    /// Because fTerminated is static, this ends the wait loop of every service in the process, not
    /// just this one.
    /// </summary>
    public virtual void Quit() {
      fTerminated?.Set();
    }

    public static ManualResetEvent? TerminatedEvent => fTerminated;
    public static ManualResetEvent? FinishedEvent => fFinished;

    /// <summary>
    /// Lets the ProcessExit handler stop waiting before its 5000 ms limit.
    /// </summary>
    public static void Finished() {
      fFinished.Set();
    }

    /// <summary>
    /// Does not block: it reads at most one key, and only when one is available; any other key is
    /// consumed and discarded.
    /// </summary>
    public static bool QuitKeyPressed() {
      if (Console.KeyAvailable) {
        ConsoleKeyInfo lKeyInfo = Console.ReadKey(true);
        if ((lKeyInfo.Key == ConsoleKey.Escape) || (lKeyInfo.Key == ConsoleKey.Q)) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Returns true when the loop ends because the terminated event was set, and false when Process
    /// or key handling throws, which also ends the loop.
    /// </summary>
    protected virtual bool WaitForTermination(bool aCheckKeyboard) {
      bool lRes = true;
      try {
        if (aCheckKeyboard)
          Console.WriteLine("Press escape or q to exit..");
        // A null event counts as signalled because of ?? true. With the 500 ms default, Process
        // runs after each 500 ms timeout, so about twice a second minus its own run time.
        while (!(fTerminated?.WaitOne(fProcessSleepTimeMilliseconds) ?? true)) {
          Process();

          // Console.KeyAvailable throws InvalidOperationException when input is redirected, so key
          // checks are skipped then.
          if (aCheckKeyboard && !Console.IsInputRedirected) {
            // Drains every pending key; after a quit key sets the event, the next WaitOne returns
            // at once and the loop exits.
            while (Console.KeyAvailable) {
              if (QuitKeyPressed()) {
                fTerminated?.Set();
              }
            }
          }
        }
      } catch (Exception e) {
        Log.WriteExceptionWithStackTrace("in termination check loop", e);
        lRes = false;
      }

      return lRes;
    }

    public int ProcessSleepTimeMilliseconds => fProcessSleepTimeMilliseconds;

    /// <summary>
    /// Sends an inquire with empty text and NaN values as a request on the root event. The service
    /// counts as present only when the out code is 0 and the reply has bytes left; a null event
    /// gives a null reply and so false.
    /// </summary>
    public static bool TestServiceRequest(TEventEntry? aServiceRootEvent) {
      int lRes = 0;
      TByteBuffers? lResult = aServiceRootEvent?.Request(IMB5ProtocolWorld.Inquire("", double.NaN, double.NaN), out lRes);
      return (lRes == 0) && (lResult?.TotalRemaining > 0);
    }

    /// <summary>
    /// Sleeps 1 s after each failed probe except the last: with 10 cycles and no answer, that is 10
    /// requests and 9 s of sleep. A value of 0 or less sends nothing and reports the service not
    /// found.
    /// </summary>
    public static bool TestService(string aServiceName, TEventEntry? aServiceRootEvent, int aWaitCycles = 10, bool aLogging = true) {
      if (aServiceRootEvent != null) {
        if (aLogging)
          Log.Progress("Looking for " + aServiceName + " service");
        while ((aWaitCycles > 0) && !TestServiceRequest(aServiceRootEvent)) {
          aWaitCycles--;
          if (aWaitCycles > 0)
            Thread.Sleep(1000);
        }

        if (aLogging && (aWaitCycles <= 0))
          Log.WriteLn(aServiceName + " service not found", LogLevel.llError);
        return aWaitCycles > 0;
      } else {
        if (aLogging)
          Log.WriteLn("No connection defined to check for " + aServiceName + " service", LogLevel.llError);
      }

      return false;
    }

    public static bool TestSchemaService(TConnection aConnection, int aWaitCycles = 10, bool aLogging = true) {
      const string lName = "schema";
      // A null connection yields a null event, which TestService logs as no connection.
      return TestService(lName, aConnection?.EventEntry(lName), aWaitCycles, aLogging);
    }

    public static bool TestStoreService(TConnection aConnection, int aWaitCycles = 10, bool aLogging = true) {
      const string lName = "store";
      // The store service is probed through the "data" event rather than an event named "store".
      return TestService(lName, aConnection?.EventEntry("data"), aWaitCycles, aLogging);
    }

    public static bool TestNodeService(TConnection aConnection, int aWaitCycles = 10, bool aLogging = true) {
      const string lName = "node";
      return TestService(lName, aConnection?.EventEntry("mc.bins.control.collections.MCNodes"), aWaitCycles, aLogging);
    }

    /// <summary>
    /// Probes every selected service even after one fails, so each missing one gets logged; the
    /// result is true only when all selected services answer, and true when none are selected.
    /// </summary>
    public static bool TestServices(TConnection aConnection, int aServicesToCheck = stcSchema | stcStore, int aWaitCycles = 10) {
      bool lRes = true;
      if ((aServicesToCheck & stcSchema) != 0) {
        if (!TestSchemaService(aConnection, aWaitCycles))
          lRes = false;
      }

      if ((aServicesToCheck & stcStore) != 0) {
        if (!TestStoreService(aConnection, aWaitCycles))
          lRes = false;
      }

      if ((aServicesToCheck & stcNode) != 0) {
        if (!TestNodeService(aConnection, aWaitCycles))
          lRes = false;
      }

      return lRes;
    }

    protected virtual string LogSubEventName => "";

    /// <summary>
    /// A "RemoteURI" setting takes precedence, with surrounding quotes stripped. Otherwise a
    /// "ConnectionCertificate" setting selects TLS, else plain TCP, both on RemoteHost and
    /// RemotePort (localhost:4005 by default). Errors are logged and rethrown.
    /// </summary>
    public static TConnection ConnectToIMB(string aModelName, string aModelVersion, string aPrefix, string aEventNameFilter = "", bool aIsEventCounter = false) {
      if (StdIni.SettingExists("RemoteURI")) {
        string lValue = "";
        try {
          lValue = StdIni.GetSetting("RemoteURI", "").Trim('"');
          // A scheme that is neither TLS nor TCP makes ConnectToIMBOnURI return null, which is
          // passed straight back.
          return ConnectToIMBOnURI(new Uri(lValue), aModelName, aModelVersion, aPrefix, aEventNameFilter, aIsEventCounter);
        } catch (Exception e) {
          Log.WriteExceptionWithStackTrace("connecting IMB to URI " + lValue, e);
          throw;
        }
      } else {
        try {
          if (StdIni.SettingExists("ConnectionCertificate"))
            return new TConnectionTLS(StdIni.GetSetting("ConnectionCertificate", "client.pfx"), StdIni.GetSetting("ConnectionCertificateKey", "CERTIFICATE_PASSPHRASE"),
              StdIni.GetSetting("RootCertificate", "root-ca-imb.crt"), StdIni.GetSetting("StrictCertificateCheck", false),
              aModelName, aModelVersion, aPrefix, aEventNameFilter,
              StdIni.GetSetting("RemoteHost", "localhost"), StdIni.GetSetting("RemotePort", 4005),
              aIsEventCounter);
          return new TConnectionTCP(aModelName, aModelVersion, aPrefix, aEventNameFilter, StdIni.GetSetting("RemoteHost", "localhost"), StdIni.GetSetting("RemotePort", 4005),
            aIsEventCounter);
        } catch (Exception e) {
          Log.WriteLn(e);
          throw;
        }
      }
    }

    /// <summary>
    /// The scheme is matched case-insensitively, TLS first. Host and port come from the URI, while
    /// the TLS certificate paths and check flag still come from settings.
    /// </summary>
    public static TConnection? ConnectToIMBOnURI(Uri aURI, string aModelName, string aModelVersion, string aPrefix, string aEventNameFilter = "", bool aIsEventCounter = false) {
      if (aURI.Scheme.Equals(TConnectionTLS.Scheme, StringComparison.InvariantCultureIgnoreCase))
        return new TConnectionTLS(StdIni.GetSetting("ConnectionCertificate", "client.pfx"), StdIni.GetSetting("ConnectionCertificateKey", "CERTIFICATE_PASSPHRASE"),
          StdIni.GetSetting("RootCertificate", "root-ca-imb.crt"), StdIni.GetSetting("StrictCertificateCheck", false), aModelName, aModelVersion, aPrefix, aEventNameFilter,
          aURI.Host, aURI.Port, aIsEventCounter);
      if (aURI.Scheme.Equals(TConnectionTCP.Scheme, StringComparison.InvariantCultureIgnoreCase))
        return new TConnectionTCP(aModelName, aModelVersion, aPrefix, aEventNameFilter, aURI.Host, aURI.Port, aIsEventCounter);
      return null;
    }

    /// <summary>
    /// Each logger is skipped when its argument is true or when its "NoLogConsole" or "NoLogFile"
    /// setting exists; a skipped logger is null in the tuple. The file logger gets aID, the empty
    /// Guid by default.
    /// </summary>
    public static Tuple<LogConsole?, LogFile?> RunServiceLogging(bool aNoConsoleLogger = false, bool aNoFileLogger = false, Guid aID = new Guid()) {
      LogConsole? lLogConsole = aNoConsoleLogger || StdIni.SettingExists("NoLogConsole") ? null : new LogConsole();
      if (lLogConsole != null) Log.AddLogger(lLogConsole);
      LogFile? lLogFile = aNoFileLogger || StdIni.SettingExists("NoLogFile") ? null : new LogFile();
      if (lLogFile != null) {
        lLogFile.LogID = aID;
        Log.AddLogger(lLogFile);
      }

      return new Tuple<LogConsole?, LogFile?>(lLogConsole, lLogFile);
    }

    /// <summary>
    /// Returns the exit code: 0 only when the connection succeeds and the wait loop ends without an
    /// exception, otherwise 1. Missing services are logged but do not stop startup.
    /// </summary>
    public static int RunService<T>(string aServiceName, string aServiceVersion, string aPrefix, bool aNoConsoleLogger = false, int aServicesToCheck = stcSchema | stcStore, string aEventNameFilter = "", bool aIsEventCounter = false)
      where T : MCService, new() {
      int lRes = 1;
      MCService lService;

      Tuple<LogConsole?, LogFile?> lLogs = RunServiceLogging(aNoConsoleLogger, false);
      Log.WriteLn("initializing service " + aServiceName + " " + aServiceVersion);

      AppDomain.CurrentDomain.UnhandledException += (aSender, aException) => {
        if (aException.ExceptionObject is Exception lException) {
          Log.WriteLn($"unhandled exception ({aException.IsTerminating}): {lException.Message}\nstack trace:\n{lException.StackTrace ?? "<not available>"}", LogLevel.llError);
        } else {
          Log.WriteLn($"unhandled unknown exception ({aException.IsTerminating})", LogLevel.llError);
        }
      };
      Log.WriteLn("linked global unhandled service exception logger");


      // Exceptions from ConnectToIMB propagate out of RunService.
      TConnection lIMB = ConnectToIMB(aServiceName, aServiceVersion, aPrefix, aEventNameFilter, aIsEventCounter);
      Log.WriteLn("connecting to " + lIMB.RemoteURI());

      // Connecting uses up to 10 cycles, while each service probe below uses 60, so a missing
      // service can cost about 59 s.
      if (lIMB.Connect(true, TSS_MAX_WAIT_CYCLES)) {
        lIMB.OnException += (_, aException) => Log.WriteLn("unhandled imb exception: " + aException, LogLevel.llError);
        Log.WriteLn("Connected " + lIMB.ModelName + " " + lIMB.ModelVersion + " to " + lIMB.RemoteURI(), LogLevel.llOK);
        TestServices(lIMB, aServicesToCheck, TSS_MAX_WAIT_CYCLES_SERVICES);

        // The object initializer runs after T's constructor, so that constructor sees Connection,
        // LogFile and MCControl as null.
        lService = new T() {
          Connection = lIMB,
          LogConsole = lLogs.Item1,
          LogFile = lLogs.Item2,
          MCControl = new MCControl(lIMB, false, true)
        };

        // The handlers read lService's delegates at call time, so OnDisconnect and OnRecover may
        // be assigned later, for example in Start.
        lIMB.OnDisconnect += (aConnection) => {
          Log.WriteLn("imb connection disconnected", LogLevel.llWarning);
          return lService.OnDisconnect?.Invoke() ?? true;
        };
        lIMB.OnRecover += (_, aQuick) => {
          Log.WriteLn($"imb connection recovered: quick={aQuick}", LogLevel.llWarning);
          // Services are probed again after recovery, before the subclass hook runs.
          TestServices(lIMB, aServicesToCheck, TSS_MAX_WAIT_CYCLES_SERVICES);
          return lService.OnRecover?.Invoke(aQuick) ?? true;
        };

        lService.Start();
        lService.MCControl?.Inquire();
        Log.WriteLn("started");
        // The keyboard is watched unless a "Docker" setting exists.
        if (lService.WaitForTermination(!StdIni.SettingExists("Docker")))
          lRes = 0;
        Log.WriteLn("stopped");
        lService.Stop();
        Log.WriteLn("finished");
        lIMB.Disconnect();
        Log.WriteLn("disconnected");
      } else {
        Log.WriteLn("Could not connect " + lIMB.ModelName + " " + lIMB.ModelVersion + " to " + lIMB.RemoteURI(), LogLevel.llError);
      }

      return lRes;
    }

    /// <summary>
    /// Flags written to the version file, one bit each; the default wvffSERVICE | wvffDOTNET |
    /// wvffLINUX | wvffWINDOWS is 2+64+256+512 = 834.
    /// </summary>
    public const ulong wvffHUB = (ulong)1 << 0;
    public const ulong wvffSERVICE = (ulong)1 << 1;
    public const ulong wvffGATEWAY = (ulong)1 << 2;
    public const ulong wvffMODULE = (ulong)1 << 3;
    public const ulong wvffTOOL = (ulong)1 << 4;
    public const ulong wvffCUDA = (ulong)1 << 5;
    public const ulong wvffDOTNET = (ulong)1 << 6;
    public const ulong wvffWEB = (ulong)1 << 7;
    public const ulong wvffLINUX = (ulong)1 << 8;
    public const ulong wvffWINDOWS = (ulong)1 << 9;
    public const ulong wvffMCTool = (ulong)1 << 10;
    public const ulong wvffPython = (ulong)1 << 11;

    public static readonly string switchVersion = "Version";
    public const int TSS_MAX_WAIT_CYCLES = 10;
    public const int TSS_MAX_WAIT_CYCLES_SERVICES = 60;
    public const int MAX_FINISHED_WAIT_TIME_MS = 5000;

    /// <summary>
    /// Static and shared by all instances; this class never resets them, so once set, any later
    /// wait loop ends immediately.
    /// </summary>
    protected static readonly ManualResetEvent fTerminated = new ManualResetEvent(false);
    protected static readonly ManualResetEvent fFinished = new ManualResetEvent(false);

    public const string switchProcessLoopTime = "ProcessLoopTime";
    public const int defaultProcessLoopTimeMilliseconds = 500; //used by services

    /// <summary>
    /// Acts only when the "Version" setting exists. It then writes a one-line JSON description to
    /// "version" in the executable's folder and prints the flags in binary (834 prints as
    /// 1101000010). It returns whether the setting was present.
    /// </summary>
    public static bool HandleVersionFile(string aName, string aVersion, ulong aFlags = wvffSERVICE | wvffDOTNET | wvffLINUX | wvffWINDOWS, string aTags = "", JObject? aConfig = null, string aParametersName = "") {
      bool lRes = StdIni.SettingExists(switchVersion);
      if (lRes) {
        JObject lJSONVersion = new() {
          {"name", aName},
          {"parametersName", aParametersName},
          {"version", aVersion},
          {"flags", aFlags},
          {"tags", aTags},
          {"executable", Exe.Name},
          {"config", aConfig ?? new JObject()}
        };

        Console.WriteLine($"{aName}: {aVersion} ({Convert.ToString((int)aFlags, 2)})");
        File.WriteAllText(Path.Combine(Exe.Folder, "version"), lJSONVersion.ToString(Newtonsoft.Json.Formatting.None));
      }

      return lRes;
    }
  }

  /// <summary>
  /// Helpers for interactive command-line tools: settings, loggers, hub connection and a console
  /// key loop, without the service lifecycle.
  /// </summary>
  public class MCTool {
    /// <summary>
    /// True when any of the settings "?", "h" or "help" is present.
    /// </summary>
    public static bool DoShowHelp => StdIni.SettingExists("?") || StdIni.SettingExists("h") || StdIni.SettingExists("help");

    /// <summary>
    /// The -35 alignment pads each option name to 35 characters so the descriptions line up.
    /// </summary>
    public static void ShowConnectionHelp(bool aShowBinSwitch = true) {
      Console.WriteLine(Exe.ShortName + " [options]");
      Console.WriteLine($"   {"-? -h              help",-35} show this help");
      Console.WriteLine("   connection");
      if (aShowBinSwitch)
        Console.WriteLine($"   -{"bin",-35} bin to operate on");
      Console.WriteLine($"   -{"RemoteHost",-35} hostname of hub (default:localhost)");
      Console.WriteLine($"   -{"RemotePort",-35} tcp port of hub (default:4005)");
      Console.WriteLine($"   -{"RemoteURI",-35} uri to hub, protocol {TConnectionTCP.Scheme} or {TConnectionTLS.Scheme} (default:{TConnectionTCP.Scheme}://localhost:4005)");
      Console.WriteLine("   tls specific");
      Console.WriteLine($"   -{"ConnectionCertificate",-35} override tls certificate path (default:client.pfx)");
      Console.WriteLine($"   -{"ConnectionCertificateKey",-35} override tls certificate passphrase");
      Console.WriteLine($"   -{"RootCertificate",-35} override tls root certificate path (default:root-ca-imb.crt)");
      Console.WriteLine($"   -{"StrictCertificateCheck",-35} use strict certificate checking (default:{false})");
    }

    /// <summary>
    /// Parses the command line into settings, which ConnectIMB and the other helpers read
    /// afterwards.
    /// </summary>
    public static void Init(string[] args) {
      StdIni.CommandlineInitialize(args);
      AddStandardLoggers();
      LogUnhandledExceptions();
    }

    /// <summary>
    /// Unlike RunServiceLogging, this ignores NoLogConsole and NoLogFile and adds both loggers.
    /// </summary>
    public static void AddStandardLoggers() {
      Log.AddLogger(new LogConsole());
      Log.AddLogger(new LogFile());
    }

    /// <summary>
    /// Each call adds another handler; Init followed by ConnectIMB with aLogUnhandledExceptions
    /// true registers two, so each unhandled exception is written twice.
    /// </summary>
    public static void LogUnhandledExceptions() {
      AppDomain.CurrentDomain.UnhandledException += (aSender, aException) => {
        if (aException.ExceptionObject is Exception lException) {
          Log.WriteLn($"unhandled exception ({aException.IsTerminating}): {lException.Message}\nstack trace:\n{lException.StackTrace ?? "<not available>"}", LogLevel.llError);
        } else {
          Log.WriteLn($"unhandled unknown exception ({aException.IsTerminating})", LogLevel.llError);
        }
      };
    }

    /// <summary>
    /// Uses V.SOLUTION and V.VERSION and the prefix "world". Returns true when it connects and
    /// every requested service answers; when services are missing it returns
    /// aContinueWithMissingServices, disconnecting if that is false. aConnection stays assigned on
    /// every path.
    /// </summary>
    public static bool ConnectIMB(out TConnection? aConnection, string? aModelName = null, int aTestServices = MCService.stcSchema | MCService.stcStore, int aWaitCycles = 10, bool aLogDisconnect = true, bool aLogUnhandledExceptions = true, bool aContinueWithMissingServices = false) {
      aModelName ??= V.SOLUTION;
      aConnection = MCService.ConnectToIMB(aModelName, V.VERSION, "world", "", false);
      if (StdIni.SettingExists("ID")) {
        // The Guid constructor throws FormatException for a malformed "ID"; the empty Guid is
        // logged at debug level.
        Guid lID = new(StdIni.GetSetting("ID", ""));
        Log.WriteLn($"id: {lID.ToString("N")}", lID == Guid.Empty ? LogLevel.llDebug : LogLevel.llOK, 1);
        aConnection.UniqueClientID = lID;
      }
      Log.WriteLn("connecting to " + aConnection.RemoteURI());
      if (aConnection.Connect(true, aWaitCycles)) {
        if (aLogUnhandledExceptions) {
          LogUnhandledExceptions();
          LogIMBReaderException(aConnection);
        }

        LogConnected(aConnection);

        // Disconnect and recover logging is attached only when every requested service answered.
        if (MCService.TestServices(aConnection, aTestServices, MCService.TSS_MAX_WAIT_CYCLES_SERVICES)) {
          if (aLogDisconnect)
            LogDisconnect(aConnection);
          return true;
        }

        Log.WriteLn($"not all requested services ({aTestServices}) were found",
          aContinueWithMissingServices ? LogLevel.llDebug : LogLevel.llFatal);
        if (!aContinueWithMissingServices) {
          aConnection.Disconnect();
        }

        return aContinueWithMissingServices;
      } else {
        Log.WriteLn("Could not connect " + aConnection.ModelName + " " + aConnection.ModelVersion + " to " + aConnection.RemoteURI(), LogLevel.llError);
      }

      return false;
    }

    public static void LogDisconnect(TConnection aConnection, string aConnectionDescription = "imb connection") {
      aConnection.OnDisconnect += _ => {
        Log.WriteLn(aConnectionDescription + " disconnected", LogLevel.llWarning);
        return true;
      };
      aConnection.OnRecover += (_, aQuick) => {
        Log.WriteLn($"{aConnectionDescription}  recovered: quick={aQuick}", LogLevel.llWarning);
        return true;
      };
    }

    public static void LogIMBReaderException(TConnection aConnection, string aConnectionDescription = "imb connection") {
      aConnection.OnException += (aC, aException) => { Log.WriteLn($"exception in {aConnectionDescription} reader: {aException.Message}", LogLevel.llError); };
    }

    public static void LogConnected(TConnection aConnection) {
      Log.WriteLn("Connected " + aConnection.ModelName + " " + aConnection.ModelVersion + " to " + aConnection.RemoteURI(), LogLevel.llOK);
    }

    /// <summary>
    /// Blocks on ReadKey until Q or Escape. The Help key or '?' shows aShowHelp or the default
    /// help, and every other key goes to aKeyHandler when one is given.
    /// </summary>
    public static void WaitForQuitKeyPressed(Action<ConsoleKeyInfo>? aKeyHandler = null, Action? aShowHelp = null) {
      if (aShowHelp != null)
        aShowHelp();
      else
        Console.WriteLine("Press Q or escape to quit...");

      for (ConsoleKeyInfo lKeyInfo = Console.ReadKey(true); lKeyInfo.Key != ConsoleKey.Escape && lKeyInfo.Key != ConsoleKey.Q; lKeyInfo = Console.ReadKey(true)) {
        if (lKeyInfo.Key == ConsoleKey.Help) {
          if (aShowHelp != null)
            aShowHelp();
          else
            ShowConsoleHelp();
        } else if (lKeyInfo.KeyChar == '?') {
          if (aShowHelp != null)
            aShowHelp();
          else
            ShowConsoleHelp();
        } else if (aKeyHandler != null)
          aKeyHandler(lKeyInfo);
      }

      Console.WriteLine();
    }

    public static void ShowConsoleHelp() {
      Console.WriteLine("Press these keys in the console:");
      Console.WriteLine("   ? to show this help");
      Console.WriteLine("   Q or escape to quit");
    }

    /// <summary>
    /// Through ref the caller's variable becomes null; with a null connection it only logs.
    /// </summary>
    public static void DisconnectIMB(ref TConnection? aConnection) {
      aConnection?.StopHeartbeat();
      aConnection?.Disconnect();
      aConnection = null;
      Log.WriteLn("disconnected", LogLevel.llNormal);
    }
  }
}
