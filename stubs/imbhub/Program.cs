// Stand-in for the message hub: starts THub on 127.0.0.1, port -Port (default 4005), until
// Ctrl+C or the end of the process.
using System;
using System.Threading;
using SELLEVEX;

namespace imbhub
{
   public static class Program
   {
      public static int Main(string[] args)
      {
         StdIni.CommandlineInitialize(args);
         using THub lHub = new THub(StdIni.GetSetting("Port", TConnection.DEFAULT_PORT));
         lHub.Start();
         Console.WriteLine($"imbhub (stand-in hub) listening on tcp://127.0.0.1:{lHub.Port}, Ctrl+C to stop");
         ManualResetEvent lStop = new ManualResetEvent(false);
         Console.CancelKeyPress += (_, e) => { e.Cancel = true; lStop.Set(); };
         lStop.WaitOne();
         return 0;
      }
   }
}
