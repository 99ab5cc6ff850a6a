/*
 * Command-line tool that opens an IMB connection, builds an MCControl over it, inquires the
 * current model control state and then runs each requested action in a fixed order: dump or count
 * summary, event monitoring, group lock, unlock and delete, the three wait modes, and stopping
 * instances. The wait modes attach OnInstance handlers that recount instances on a bin and cancel
 * a CancellationTokenSource, while the main thread blocks on that token's wait handle with a
 * timeout. Every action writes to one shared exit code, so the last action that sets it decides
 * what Main returns. The Dump helpers print nodes, setups, instances and groups at indent levels 1
 * and 2, and print a "removed" line when the object is null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SELLEVEX;

namespace mcmon
{
    internal class Program
    {
        /// <summary>
        /// Default wait timeout of 300000 ms (5 minutes), used by -wsr, -w1 and -wr when -wt is
        /// absent, and shown in the help text.
        /// </summary>
        private const int cWaitReadyTimeoutMS = 300000;
        /// <summary>
        /// Group state written by -sgl, both to an existing group 0 and to a newly added one.
        /// </summary>
        private const int cStateGroupStateDisabled = -2;
        /// <summary>
        /// Group state written by -sgu, and by -wsr just before it starts waiting.
        /// </summary>
        private const int cStateGroupStateIdle = 0;
        /// <summary>
        /// Instances with State above this value count as not ready in the ready checks. -w1 treats
        /// State at or above it as active, so 0 itself counts both as ready and as active.
        /// </summary>
        private const int cStateActiveStateIdle = 0;
        /// <summary>
        /// Passed as the state argument to CountInstancesOnBin in the -wr checks, which decide
        /// whether to wait at all.
        /// </summary>
        private const int cStateActiveStateBusy = 1;

        /// <summary>
        /// Returns the process exit code. With no arguments beyond help, or after a failed connect,
        /// this stays 0.
        /// </summary>
        static int Main(string[] args)
        {
            // Runs before everything else with the raw arguments. The help flag and every StdIni
            // setting read below are only checked after it.
            MCTool.Init(args);

            // Exit code values: 1 means a wait timed out, 2 means an empty bin argument, 3 means
            // -wr found no busy instance, and 4 means -wsr found no group 0. A later action can
            // overwrite the value left by an earlier one, for example a successful -wr after a
            // failed -sgl returns 0.
            int lResult = 0;

            // Help mode only prints the options and never connects, so Main returns 0.
            if (MCTool.DoShowHelp)
            {
                MCTool.ShowConnectionHelp();
                Console.WriteLine("   tool");
                // Each switch and short name is left-aligned and padded to 35 characters by
                // ",-35", so the descriptions line up in one column.
                Console.WriteLine($"   {"-d                 dump",-35} dump model control state");
                Console.WriteLine($"   {"-m                 monitor",-35} monitor model control messages, q or esc to quit");
                Console.WriteLine($"   {"-n                 mon state",-35} monitor state messages, q or esc to quit");
                Console.WriteLine($"   {"-w1:<bin>          wait one",-35} wait for at least 1 active instance on specified bin");
                
                // -checkNotBusy and -wt are indented as sub-options. -wt is read by each of -wsr,
                // -w1 and -wr, while -checkNotBusy is read only by -wr.
                Console.WriteLine($"   {"-wr:<bin>          wait ready",-35} wait for ready state of all models on specified bin");
                Console.WriteLine($"   {"   -checkNotBusy   no busy check",-35} do not check for any busy model before waiting");
                Console.WriteLine($"   {"   -wt:<ms>        wait timeout",-35} wait for ready timeout in milli seconds, default {cWaitReadyTimeoutMS}");

                Console.WriteLine($"   {"-sgl:<bin>         lock state",-35} lock state engine on specific bin");
                Console.WriteLine($"   {"-sgu:<bin>         unlock state",-35} unlock state engine on specific bin");
                Console.WriteLine($"   {"-sgd:<bin>         delete lock",-35} delete state engine lock on specific bin");

                Console.WriteLine($"   {"-wsr:<bin>         wait s-ready",-35} wait for ready state of all models on specified bin after state engine unlock");

                Console.WriteLine($"   {"-sb:<bin>          stop instances",-35} stop all instances on specified bin");

                Console.WriteLine($"   {"-rec               reconnect",-35} try to reconnect on disconnect of IMB connection (default=false)");
            }
            else
            {
                // Logged before the connect attempt, so it shows even if the connection fails.
                Log.WriteLn("initializing");

                // If ConnectIMB fails, no action runs, DisconnectIMB is not called, and Main
                // returns 0.
                if (MCTool.ConnectIMB(out TConnection lConnection, "mcmon", 3, 10, true, true, false))
                {
                    MCControl lMC = new MCControl(lConnection, false, true);
                    // Inquire is called before the dump and the summary read the four collections
                    // and before any wait checks counts.
                    lMC.Inquire();

                    // With -d, all four collections are dumped in the order nodes, setups,
                    // instances, groups. Without it, only one line of counts is written.
                    if (StdIni.SettingExists("d"))
                    {
                        // The suffix adds "s" for any count other than 1: 0 gives "0 nodes" and 1
                        // gives "1 node".
                        Log.WriteLn($"{lMC.Nodes.Objects.Count} node{(lMC.Nodes.Objects.Count != 1 ? "s" : "")}");

                        // Each collection's Objects dictionary stays locked while it is
                        // enumerated.
                        lock (lMC.Nodes.Objects)
                        {
                            foreach (KeyValuePair<Guid, MCNode> lKVP in lMC.Nodes.Objects)
                                DumpNode(lKVP.Key, lKVP.Value);
                        }

                        Log.WriteLn($"{lMC.Setups.Objects.Count} setup{(lMC.Setups.Objects.Count != 1 ? "s" : "")}");

                        // DumpSetup also locks Nodes.Objects while this lock is held, so the lock
                        // order here is Setups then Nodes. DumpInstance does the same below with
                        // Instances then Nodes.
                        lock (lMC.Setups.Objects)
                        {
                            foreach (KeyValuePair<Guid, MCSetup> lKVP in lMC.Setups.Objects)
                                DumpSetup(lMC, lKVP.Key, lKVP.Value);
                        }

                        Log.WriteLn($"{lMC.Instances.Objects.Count} instance{(lMC.Instances.Objects.Count != 1 ? "s" : "")}");

                        lock (lMC.Instances.Objects)
                        {
                            foreach (KeyValuePair<Guid, MCInstance> lKVP in lMC.Instances.Objects)
                                DumpInstance(lMC, lKVP.Key, lKVP.Value);
                        }

                        Log.WriteLn($"{lMC.Groups.Objects.Count} group{(lMC.Groups.Objects.Count != 1 ? "s" : "")}");

                        lock (lMC.Groups.Objects)
                        {
                            foreach (KeyValuePair<Guid, MCGroup> lKVP in lMC.Groups.Objects)
                                DumpGroup(lKVP.Key, lKVP.Value);
                        }
                    }
                    else
                        Log.WriteLn($"Found: {lMC.Nodes.Objects.Count} node{(lMC.Nodes.Objects.Count != 1 ? "s" : "")}, {lMC.Setups.Objects.Count} setup{(lMC.Setups.Objects.Count != 1 ? "s" : "")}, {lMC.Instances.Objects.Count} instance{(lMC.Instances.Objects.Count != 1 ? "s" : "")}, {lMC.Groups.Objects.Count} group{(lMC.Groups.Objects.Count != 1 ? "s" : "")}");

                    // -m and -n can be combined, and both register their handlers before the
                    // single wait for the quit key. The handlers stay attached afterwards, so
                    // events raised during later wait actions are still dumped.
                    if (StdIni.SettingExists("m") || StdIni.SettingExists("n"))
                    {
                        if (StdIni.SettingExists("m"))
                        {
                            // aNewOrChanged is ignored. A null aObject reaches DumpNode and is
                            // printed as a removed node.
                            lMC.OnNode += (MCControl aControl, Guid aID, MCNode aObject, bool aNewOrChanged) =>
                            {
                                Log.WriteLn("node");
                                DumpNode(aID, aObject);
                            };

                            lMC.OnSetup += (MCControl aControl, Guid aID, MCSetup aObject, bool aNewOrChanged) =>
                            {
                                Log.WriteLn("setup");
                                DumpSetup(aControl, aID, aObject);
                            };

                            lMC.OnInstance += (MCControl aControl, Guid aID, MCInstance aObject, bool aNewOrChanged) =>
                            {
                                Log.WriteLn("instance");
                                DumpInstance(aControl, aID, aObject);
                            };
                        }

                        if (StdIni.SettingExists("n"))
                        {
                            // Only group events are printed for -n. Instance events are not,
                            // unless -m is also given.
                            lMC.OnGroup += (MCControl aControl, Guid aID, MCGroup aObject, bool aNewOrChanged) =>
                            {
                                Log.WriteLn("group");
                                DumpGroup(aID, aObject);
                            };
                        }

                        // Blocks until the quit key is pressed. Only then do the lock, wait and
                        // stop actions below run.
                        MCTool.WaitForQuitKeyPressed();
                    }

                    // -sgl locks group 0 on the bin, either by setting the state of the existing
                    // group or by adding a new group 0 already in that state.
                    if (StdIni.SettingExists("sgl"))
                    {
                        string lBin = StdIni.GetSetting("sgl", "");

                        if (lBin.Length > 0)
                        {
                            // FindGroup gives back a tuple whose Item1 is used as the group key,
                            // or null when the bin has no group 0.
                            var g = lMC.FindGroup(lBin, 0);

                            if (g != null)
                            {
                                Log.WriteLn("locked existing group 0 on bin " + lBin);
                                lMC.SetGroupState(g.Item1, cStateGroupStateDisabled);
                            }
                            else
                            {
                                Log.WriteLn("locked new group 0 on bin " + lBin);
                                // The new group gets a fresh random Guid as its key and is created
                                // directly in the locked state, so no separate SetGroupState call
                                // is needed.
                                lMC.AddGroup(Guid.NewGuid(), lBin, 0, cStateGroupStateDisabled);
                            }
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to lock state engine", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // -sgu mirrors -sgl with the idle state. It also adds group 0 when missing, so
                    // the bin always ends up with an explicit idle group.
                    if (StdIni.SettingExists("sgu"))
                    {
                        string lBin = StdIni.GetSetting("sgu", "");

                        if (lBin.Length > 0)
                        {
                            var g = lMC.FindGroup(lBin, 0);

                            if (g != null)
                            {
                                Log.WriteLn("unlocked existing group 0 on bin " + lBin);
                                lMC.SetGroupState(g.Item1, cStateGroupStateIdle);
                            }
                            else
                            {
                                Log.WriteLn("unlocked new group 0 on bin " + lBin);
                                lMC.AddGroup(Guid.NewGuid(), lBin, 0, cStateGroupStateIdle);
                            }
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to unlock (idle) state engine", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // -sgd removes group 0 instead of changing its state. A missing group only
                    // logs a warning and leaves the exit code unchanged.
                    if (StdIni.SettingExists("sgd"))
                    {
                        string lBin = StdIni.GetSetting("sgd", "");

                        if (lBin.Length > 0)
                        {
                            var g = lMC.FindGroup(lBin, 0);

                            if (g != null)
                            {
                                Log.WriteLn("deleted group 0 on bin " + lBin);
                                // The group's key is cleared with NaN as the second argument, and
                                // Commit is then called on the Groups collection.
                                lMC.Groups.SetNoObject(g.Item1, Double.NaN);
                                lMC.Groups.Commit();
                            }
                            else
                            {
                                Log.WriteLn("no group 0 on bin " + lBin + " to delete", LogLevel.llWarning);
                            }
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to delete state engine block", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // -wsr needs an existing group 0. It attaches its handler before setting the
                    // group idle, so instance updates caused by the unlock are not missed.
                    if (StdIni.SettingExists("wsr"))
                    {
                        string lBin = StdIni.GetSetting("wsr", "");
                        // -wt is read as an int in milliseconds, with 300000 as the default.
                        int lTimeout = StdIni.GetSetting("wt", cWaitReadyTimeoutMS);

                        if (lBin.Length > 0)
                        {
                            var g = lMC.FindGroup(lBin, 0);

                            if (g != null)
                            {
                                // The timeout is only logged when it differs from the default.
                                if (lTimeout != cWaitReadyTimeoutMS)
                                    Log.WriteLn($"using timeout {lTimeout}", LogLevel.llNormal, 1);

                                CancellationTokenSource lCTS = new CancellationTokenSource();
                                // Records whether any instance on the bin has been seen busy since
                                // the handler was attached. The wait only ends after busy has been
                                // seen and later everything is ready. Example: an update showing 0
                                // busy is ignored, then 2 busy sets the flag, then 0 busy with 3
                                // ready cancels. If no instance is ever seen busy, the wait runs
                                // out and returns 1.
                                bool lModelsHaveBeenBusy = false;

                                // Runs on every instance event. Instead of looking only at the
                                // changed instance, it recounts all instances on the bin.
                                lMC.OnInstance += (MCControl aControl, Guid aID, MCInstance aObject, bool aNewOrChanged) =>
                                {
                                    int lNotReady = 0;
                                    int lReady = 0;

                                    foreach (KeyValuePair<Guid, MCInstance> lKVP in lMC.Instances.Objects)
                                    {
                                        // The bin matches case-insensitively, and null instances
                                        // or instances with a null bin are not counted at all.
                                        if ((lKVP.Value != null) && (lKVP.Value.Bin != null) && (lKVP.Value.Bin.Equals(lBin, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            // Any State above 0 counts as not ready. 0 and
                                            // negative states count as ready.
                                            if (lKVP.Value.State > cStateActiveStateIdle)
                                            {
                                                lNotReady++;

                                                Log.WriteLn($"{lKVP.Key} not ready ({lKVP.Value.State})", LogLevel.llRemark, 1);
                                            }
                                            else
                                            {
                                                lReady++;
                                            }
                                        }
                                    }

                                    if (lNotReady > 0)
                                    {
                                        if (lModelsHaveBeenBusy)
                                            Log.WriteLn($"still waiting for {lNotReady} instances out of {lReady}");
                                        else
                                        {
                                            lModelsHaveBeenBusy = true;
                                            Log.WriteLn($"{lNotReady} instances have been busy, now waiting for all to become ready");
                                        }
                                    }
                                    else
                                    {
                                        if (lModelsHaveBeenBusy)
                                        {
                                            // If the bin has no instances left after being busy,
                                            // lReady is 0. A warning is logged, but the wait still
                                            // ends as a success.
                                            if (lReady > 0)
                                                Log.WriteLn($"all {lReady} instances are ready");
                                            else
                                                Log.WriteLn("no instances found", LogLevel.llWarning);

                                            // Cancelling signals the token's wait handle, which
                                            // releases the WaitOne below.
                                            lCTS.Cancel();
                                        }
                                    }
                                };

                                Log.WriteLn("waiting for ready state for all instances on bin " + lBin);
                                // The group is set idle only after the handler is attached, so the
                                // handler is already counting when instances react to the unlock.
                                lMC.SetGroupState(g.Item1, cStateGroupStateIdle);

                                // WaitOne returns true once the handler cancels and false after
                                // lTimeout ms, which maps to exit codes 0 and 1.
                                if (lCTS.Token.WaitHandle.WaitOne(lTimeout))
                                {
                                    Log.WriteLn("all instances on bin " + lBin + " are no longer busy");
                                    lResult = 0;
                                }
                                else
                                {
                                    Log.WriteLn("timeout waiting for all instances on bin " + lBin + " to become ready", LogLevel.llWarning);
                                    lResult = 1;
                                }
                            }
                            else
                            {
                                // Exit code 4: -wsr never adds a group, unlike -sgu.
                                Log.WriteLn("no state group 0 found on bin " + lBin + " to unlock during wait for an active instance", LogLevel.llError);
                                lResult = 4;
                            }
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to wait for ready states", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // -w1 waits for any instance on the bin with State at or above 0. The handler
                    // is attached before the count check, so an instance appearing between the
                    // check and the wait still ends it.
                    if (StdIni.SettingExists("w1"))
                    {
                        string lBin = StdIni.GetSetting("w1", "");
                        int lTimeout = StdIni.GetSetting("wt", cWaitReadyTimeoutMS);

                        if (lBin.Length > 0)
                        {
                            if (lTimeout != cWaitReadyTimeoutMS)
                                Log.WriteLn($"using timeout {lTimeout}", LogLevel.llNormal, 1);

                            CancellationTokenSource lCTS = new CancellationTokenSource();

                            lMC.OnInstance += (MCControl aControl, Guid aID, MCInstance aObject, bool aNewOrChanged) =>
                            {
                                // Like the ready checks, instances without a bin are skipped.
                                if ((aObject != null) && (aObject.State >= cStateActiveStateIdle) && (aObject.Bin != null) && (aObject.Bin.Equals(lBin, StringComparison.OrdinalIgnoreCase)))
                                {
                                    lCTS.Cancel();
                                }
                            };

                            // A zero count for state 0 starts the wait. Any other count means an
                            // active instance already exists, so the exit code is set to 0 without
                            // waiting.
                            if (lMC.CountInstancesOnBin(lBin, cStateActiveStateIdle) == 0)
                            {
                                Log.WriteLn("waiting for any active instance on bin " + lBin);

                                if (lCTS.Token.WaitHandle.WaitOne(lTimeout))
                                {
                                    Log.WriteLn("found an active instance on bin " + lBin);
                                    lResult = 0;
                                }
                                else
                                {
                                    Log.WriteLn("timeout waiting any active instance on bin " + lBin, LogLevel.llWarning);
                                    lResult = 1;
                                }
                            }
                            else
                            {
                                Log.WriteLn("already found an active instance on bin " + lBin);
                                lResult = 0;
                            }
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to wait for an active instance", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // -wr has no busy flag, unlike -wsr. The first instance event that finds no
                    // busy instance on the bin ends the wait, even when the bin has no instances
                    // at all.
                    if (StdIni.SettingExists("wr"))
                    {
                        string lBin = StdIni.GetSetting("wr", "");
                        int lTimeout = StdIni.GetSetting("wt", cWaitReadyTimeoutMS);

                        if (lBin.Length > 0)
                        {
                            if (lTimeout != cWaitReadyTimeoutMS)
                                Log.WriteLn($"using timeout {lTimeout}", LogLevel.llNormal, 1);

                            CancellationTokenSource lCTS = new CancellationTokenSource();

                            lMC.OnInstance += (MCControl aControl, Guid aID, MCInstance aObject, bool aNewOrChanged) =>
                            {
                                int lNotReady = 0;
                                int lReady = 0;

                                foreach (KeyValuePair<Guid, MCInstance> lKVP in lMC.Instances.Objects)
                                {
                                    if ((lKVP.Value != null) && (lKVP.Value.Bin != null) && (lKVP.Value.Bin.Equals(lBin, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        if (lKVP.Value.State > cStateActiveStateIdle)
                                        {
                                            lNotReady++;

                                            Log.WriteLn($"{lKVP.Key} not ready ({lKVP.Value.State})", LogLevel.llRemark, 1);
                                        }
                                        else
                                        {
                                            lReady++;
                                        }
                                    }
                                }

                                // With no instances on the bin, both counts are 0, so this branch
                                // logs "all 0 instances are ready" and still cancels.
                                if (lNotReady > 0)
                                {
                                    Log.WriteLn($"still waiting for {lNotReady} instances out of {lReady}");
                                }
                                else
                                {
                                    Log.WriteLn($"all {lReady} instances are ready");

                                    lCTS.Cancel();
                                }
                            };

                            // The cases are: with -checkNotBusy and 0 busy, return 0 at once; with
                            // -checkNotBusy and some busy, wait; without it and some busy, wait;
                            // without it and 0 busy, skip the wait and return 3.
                            if (StdIni.SettingExists("checkNotBusy") || (lMC.CountInstancesOnBin(lBin, cStateActiveStateBusy) > 0))
                            {
                                if (StdIni.SettingExists("checkNotBusy") && (lMC.CountInstancesOnBin(lBin, cStateActiveStateBusy) == 0))
                                {
                                    Log.WriteLn("all instances are ready on bin " + lBin);
                                    lResult = 0;
                                }
                                else
                                {
                                    Log.WriteLn("waiting for ready state for all instances on bin " + lBin);

                                    // Once waiting, the outcome depends only on the handler
                                    // cancelling before lTimeout ms, giving 0, or the timeout,
                                    // giving 1.
                                    if (lCTS.Token.WaitHandle.WaitOne(lTimeout))
                                    {
                                        Log.WriteLn("all instances on bin " + lBin + " are no longer busy");
                                        lResult = 0;
                                    }
                                    else
                                    {
                                        Log.WriteLn("timeout waiting for all instances on bin " + lBin + " to become ready", LogLevel.llWarning);
                                        lResult = 1;
                                    }
                                }
                            }
                            else
                            {
                                Log.WriteLn("no instances found on bin " + lBin + " in busy state", LogLevel.llWarning);
                                lResult = 3;
                            }
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to wait for ready states", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // -sb asks the instances on the bin to stop without waiting for them.
                    if (StdIni.SettingExists("sb"))
                    {
                        string lBin = StdIni.GetSetting("sb", "");

                        if (lBin.Length > 0)
                        {
                            // StopInstancesOnBin returns how many instances were asked to stop. A
                            // count of 0 is logged as a warning but leaves the exit code
                            // unchanged.
                            int lCount = lMC.StopInstancesOnBin(lBin);

                            Log.WriteLn($"asked {lCount} instances on bin {lBin} to stop", ((lCount > 0) ? LogLevel.llNormal : LogLevel.llWarning));
                        }
                        else
                        {
                            Log.WriteLn("no bin specified to stop instances for", LogLevel.llError);
                            lResult = 2;
                        }
                    }

                    // Reached after every action has run, on any outcome of the waits, as long as
                    // the connect succeeded.
                    MCTool.DisconnectIMB(ref lConnection);
                }
            }

            return lResult;
        }

        /// <summary>
        /// Prints the name and tags, each padded to 16 characters, then the id at indent 1. A null
        /// node is printed as "removed".
        /// </summary>
        private static void DumpNode(Guid aNodeID, MCNode aNode)
        {
            if (aNode != null)
            {
                Log.WriteLn($"{aNode.Name,-16} {aNode.Tags,-16} {aNodeID}", LogLevel.llNormal, 1);
            }
            else
            {
                Log.WriteLn($"{"removed",-16} {"node",-16} {aNodeID}", LogLevel.llNormal, 1);
            }
        }

        /// <summary>
        /// Prints a header line at indent 1 and the details at indent 2. The node name is looked up
        /// from the setup's NodeID under the Nodes lock.
        /// </summary>
        private static void DumpSetup(MCControl aMCControl, Guid aSetupID, MCSetup aSetup)
        {
            if (aSetup != null)
            {
                Log.WriteLn($"{aSetup.Name,-16} {aSetup.Version,-16} {aSetupID}", LogLevel.llNormal, 1);

                if (!string.IsNullOrEmpty(aSetup.ParametersName))
                    Log.WriteLn($"{"paramsName:",-13} {aSetup.ParametersName}", LogLevel.llNormal, 2);

                if (!string.IsNullOrEmpty(aSetup.Tags))
                    Log.WriteLn($"{"tags:",-13} {aSetup.Tags}", LogLevel.llNormal, 2);

                Log.WriteLn($"{"dynamic:",-13} {aSetup.Dynamic}", LogLevel.llNormal, 2);

                // Fallback used when NodeID is not in Nodes.Objects. For example, a missing node
                // shows as "<unknown:" plus the NodeID plus ">".
                string lNodeName = $"<unknown:{aSetup.NodeID}>";

                lock (aMCControl.Nodes.Objects)
                {
                    if (aMCControl.Nodes.Objects.TryGetValue(aSetup.NodeID, out MCNode m))
                        lNodeName = m.Name;
                }

                Log.WriteLn($"{"node:",-13} {lNodeName,-16} {aSetup.NodeID}", LogLevel.llNormal, 2);

                // The config is parsed as a JSON object and printed on one line without
                // indentation. Invalid JSON, or JSON whose root is not an object, throws, and then
                // the raw text is logged at error level instead.
                if (aSetup.Config != null && !string.IsNullOrEmpty(aSetup.Config))
                {
                    try
                    {
                        Newtonsoft.Json.Linq.JObject lCJ = Newtonsoft.Json.Linq.JObject.Parse(aSetup.Config);

                        Log.WriteLn($"{"config:",-13} {lCJ.ToString(Newtonsoft.Json.Formatting.None)}", LogLevel.llNormal, 2);
                    }
                    catch (Exception)
                    {
                        Log.WriteLn($"{"config:",-13} {aSetup.Config}", LogLevel.llError, 2);
                    }
                }
            }
            else
                Log.WriteLn($"{"removed:",-16} {"setup",-16} {aSetupID}", LogLevel.llNormal, 1);
        }

        /// <summary>
        /// Resolves the node name the same way as DumpSetup. The instance name comes from
        /// NameOfInstance, with "&lt;unknown:" plus the SetupID plus "&gt;" passed as the fallback.
        /// </summary>
        private static void DumpInstance(MCControl aMCControl, Guid aInstanceID, MCInstance aInstance)
        {
            if (aInstance != null)
            {
                string lNodeName = $"<unknown:{aInstance.NodeID}>";

                lock (aMCControl.Nodes.Objects)
                {
                    if (aMCControl.Nodes.Objects.TryGetValue(aInstance.NodeID, out MCNode m))
                        lNodeName = m.Name;
                }

                string lInstanceName = aMCControl.NameOfInstance(aInstance, $"<unknown:{aInstance.SetupID}>");

                Log.WriteLn($"{lInstanceName,-16} {lNodeName,-16} {aInstanceID}", LogLevel.llNormal, 1);

                Log.WriteLn($"{"setup id:",-13} {aInstance.SetupID}", LogLevel.llNormal, 2);
                Log.WriteLn($"{"node id:",-13} {aInstance.NodeID}", LogLevel.llNormal, 2);

                Log.WriteLn($"{"bin:",-13} {aInstance.Bin}", LogLevel.llNormal, 2);

                Log.WriteLn($"{"state:",-13} {aInstance.CombinedState()}", LogLevel.llNormal, 2);
                // The creation time is formatted with a 24-hour clock, followed by CreatedBy.
                Log.WriteLn($"{"created ",-13} @ {aInstance.CreatedDateTime:yyyy-MM-dd HH:mm:ss} by {aInstance.CreatedBy}", LogLevel.llNormal, 2);

                // The group line is only printed for a StateGroup of 0 or above, showing the
                // requested state and the group state as text.
                if (aInstance.StateGroup >= 0)
                {
                    Log.WriteLn($"{"group:",-13} {aInstance.StateGroup}: requesting {MCInstance.StateRequestedToString(aInstance.StateGroupRequested)} state {MCGroup.StateToString(aInstance.StateGroupState)}", LogLevel.llNormal, 2);
                }
            }
            else
                Log.WriteLn($"{"removed:",-16} {"instance",-16} {aInstanceID}", LogLevel.llNormal, 1);
        }

        /// <summary>
        /// Prints the group id at indent 1, then its bin, group number and state at indent 2. A
        /// null group is printed as "removed".
        /// </summary>
        private static void DumpGroup(Guid aGroupID, MCGroup aGroup)
        {
            if (aGroup != null)
            {
                Log.WriteLn($"{"id",-16} {"",-16} {aGroupID}", LogLevel.llNormal, 1);

                Log.WriteLn($"{"bin:",-13} {aGroup.Bin}", LogLevel.llNormal, 2);
                Log.WriteLn($"{"group:",-13} {aGroup.Group}", LogLevel.llNormal, 2);
                // The state appears twice: as the text from StateToString and then as the raw
                // number in parentheses.
                Log.WriteLn($"{"state:",-13} {MCGroup.StateToString(aGroup.State)} ({aGroup.State})", LogLevel.llNormal, 2);
            }
            else
                Log.WriteLn($"{"removed:",-16} {"group",-16} {aGroupID}", LogLevel.llNormal, 1);
        }
    }
}
