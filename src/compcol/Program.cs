/*
 * Compares the same kind of item at two URIs and exits with a bit-flag code. It reads switches
 * through StdIni, connects to both URIs, checks that services answer on each, then passes both
 * data handles and the options to Compare.CompareItems and ORs its result into the exit code. A
 * failure at any step sets bit 1, and so does an unhandled exception, through a handler that
 * captures res.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SELLEVEX;

namespace compcol
{
    class Program
    {
        private static int Main (string[] args)
        {
            // Accumulated with OR so several outcomes are reported together; e.g. 4 | 8 = 12 means
            // missing rows and differing values, per the help text.
            int res = 0;
            const string CheckKeysSwitch = "CheckKeys";
            const string CheckFieldNamesSwitch = "CheckFieldNames";
            const string EpsilonSwitch = "Epsilon";
            const string MaxDiffLogSwitch = "MaxDiffLog";
            const string MatrixSwitch = "Matrix";
            StdIni.CommandlineInitialize (args);
            // Help is shown on request or when fewer than two positional arguments are given, and
            // res then stays 0.
            if (StdIni.SettingExists ("?") || StdIni.SettingExists ("h") || StdIni.SettingExists ("help") || StdIni.Arguments.Count < 2)
            {
                Console.WriteLine ("compcol [options]");
                Console.WriteLine ($"   {"uri1",-35} tcp://host:port/bin/itemname");
                Console.WriteLine ($"   {"uri2",-35} tcp://host:port/bin/itemname");
                Console.WriteLine ($"   -{CheckKeysSwitch,-35}");
                Console.WriteLine ($"   -{CheckFieldNamesSwitch,-35}=fieldname1;fieldnamex if left out all fields are checked");
                Console.WriteLine ($"   -{EpsilonSwitch,-35}=epsilon used to compare float field values");
                Console.WriteLine ($"   -{MaxDiffLogSwitch,-35}=maximum of difference to log per item, default {25}");
                Console.WriteLine ($"   -{MatrixSwitch,-35} compare matrices instead of collections");
                Console.WriteLine ($"   {"-? -h",-35} show this help");
                Console.WriteLine ($"exit codes bits");
                Console.WriteLine ($"   {0,-35} the sets are the same (if no other bit is set) or no action");
                Console.WriteLine ($"   {1,-35} an error occured");
                Console.WriteLine ($"   {2,-35} the schemas are not the same");
                Console.WriteLine ($"   {4,-35} there are rows missing");
                Console.WriteLine ($"   {8,-35} different in values");
                Console.WriteLine ($"   {16,-35} specified data does not exist in one of the bins");
                Console.WriteLine ($"   {32,-35} one or more of the bins does not exist");
                Console.WriteLine ($"   {64,-35} one or more of the matrices differs in the indices");
                Console.WriteLine ($"   {128,-35} one or more of the matrices differs in the fields");
            }
            else
            {
                MCService.RunServiceLogging (false, false, new Guid ());
                Log.WriteLn ("initializing");
                // The lambda captures the local res, so bit 1 set by the handler lands in the
                // value Main returns.
                AppDomain.CurrentDomain.UnhandledException += (aSender, aException) =>
                {
                    if (aException.ExceptionObject is Exception exception)
                    {
                        Log.WriteLn ($"unhandled exception ({aException.IsTerminating}): {exception.Message}\nstacktrace:\n{exception.StackTrace ?? "<not available>"}", LogLevel.llError);
                    }
                    else
                    {
                        Log.WriteLn ($"unhandled unknown exception ({aException.IsTerminating})", LogLevel.llError);
                    }
                    res |= 1;
                };
                bool doCheckKeys = StdIni.SettingExists (CheckKeysSwitch);
                // Names are separated by semicolons, with empty entries dropped; an absent switch
                // yields no names, which per the help text means all fields are checked.
                string[] checkFieldNames = StdIni.GetSetting (CheckFieldNamesSwitch, "").Split (';', StringSplitOptions.RemoveEmptyEntries);
                // Parsed with the invariant culture, so a dot is the decimal separator whatever
                // the locale; an unparsable value throws FormatException.
                double epsilon = StdIni.SettingExists (EpsilonSwitch) ? double.Parse (StdIni.GetSetting (EpsilonSwitch, ""), CultureInfo.InvariantCulture) : 0.000001;
                int maxDiffs = StdIni.GetSetting (MaxDiffLogSwitch, 25);

                Uri uri1 = new Uri (StdIni.Arguments[0]);
                Uri uri2 = new Uri (StdIni.Arguments[1]);
                TConnection imbConn1 = MCService.ConnectToIMBOnURI (uri1, "CompCol", V.VERSION, "world", "", false);
                TConnection imbConn2 = MCService.ConnectToIMBOnURI (uri2, "CompCol", V.VERSION, "world", "", false);
                Log.WriteLn ("connecting 1 to " + imbConn1.RemoteURI ());
                Log.WriteLn ("connecting 2 to " + imbConn2.RemoteURI ());
                // Both connects are attempted before either result is tested, so a failure on each
                // side gets logged.
                bool con1 = imbConn1.Connect (true, 10);
                bool con2 = imbConn2.Connect (true, 10);
                if (con1 && con2)
                {
                    imbConn1.StartHeartbeat ();
                    MCTool.LogIMBReaderException (imbConn1, "imb connection 1");
                    MCTool.LogConnected (imbConn1);
                    imbConn2.StartHeartbeat ();
                    MCTool.LogIMBReaderException (imbConn2, "imb connection 2");
                    MCTool.LogConnected (imbConn2);

                    // Both connections must pass; && skips the second test when the first fails.
                    if (MCService.TestServices (imbConn1, 3, 60) && MCService.TestServices (imbConn2, 3, 60))
                    {
                        Log.WriteLn ("Tested services are up and running");
                        MCTool.LogDisconnect (imbConn1, "imb connection 1");
                        MCTool.LogDisconnect (imbConn2, "imb connection 2");

                        if (checkFieldNames.Length > 0)
                        {
                            Log.WriteLn ("Checking specific fields: " + string.Join (';', checkFieldNames), LogLevel.llWarning);
                        }

                        HashSet<string> checkFieldNamesHash = new HashSet<string> ();
                        foreach (string checkFieldName in checkFieldNames)
                        {
                            // Stored lowercased, so lookups against this set must lowercase too.
                            checkFieldNamesHash.Add (checkFieldName.ToLower ());
                        }
                        // Comparing exactly against the defaults only decides whether to log a
                        // warning about a non-default setting.
                        if (epsilon != 0.000001)
                        {
                            Log.WriteLn ("using specified epsilon: " + epsilon.ToString (CultureInfo.InvariantCulture), LogLevel.llWarning);
                        }
                        if (maxDiffs != 25)
                        {
                            Log.WriteLn ($"suppressing more then {maxDiffs} differences per item in the log", LogLevel.llWarning);
                        }
                        TWDData wd1 = new TWDData (imbConn1, "data");
                        TWDData wd2 = new TWDData (imbConn2, "data");
                        TWDData.UriToBinAndElement (uri1, out string bin1, out string element1);
                        TWDData.UriToBinAndElement (uri2, out string bin2, out string element2);

                        // The Matrix switch selects mode 2, otherwise mode 1 is used, and the
                        // returned flags are ORed into res.
                        res |= Compare.CompareItems (StdIni.SettingExists (MatrixSwitch) ? 2 : 1, wd1, bin1, element1, wd2, bin2, element2, doCheckKeys, checkFieldNamesHash, epsilon, maxDiffs);
                    }
                    else
                    {
                        Log.WriteLn ("NOT all tested services are up and running", LogLevel.llError);
                        res |= 1;
                    }

                    // Reached whether or not the service test passed, so both connections are
                    // always closed here.
                    imbConn1.Disconnect ();
                    imbConn2.Disconnect ();

                    Log.WriteLn ("disconnected");
                }
                else
                {
                    // Logs only the side or sides that failed to connect.
                    if (!con1)
                    {
                        Log.WriteLn ("Could not connect " + imbConn1.ModelName + " " + imbConn1.ModelVersion + " to " + imbConn1.RemoteURI (), LogLevel.llError);
                    }
                    if (!con2)
                    {
                        Log.WriteLn ("Could not connect " + imbConn2.ModelName + " " + imbConn2.ModelVersion + " to " + imbConn2.RemoteURI (), LogLevel.llError);
                    }
                    res |= 1;
                }
            }
            Log.WriteLn ($"exit code {res}");
            return res;
        }
    }
}
