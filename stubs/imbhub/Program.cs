// Stand-in for the message hub: starts THub on 127.0.0.1, port -Port (default 4005), with the REST
// API of its store on port -RestPort (default 8080), until Ctrl+C or the end of the process.
using System;
using System.Threading;
using SELLEVEX;

namespace imbhub
{
   public static class Program
   {
      public const int DEFAULT_REST_PORT = 8080;

      public static int Main(string[] args)
      {
         StdIni.CommandlineInitialize(args);
         using THub lHub = new THub(StdIni.GetSetting("Port", TConnection.DEFAULT_PORT), StdIni.GetSetting("RestPort", DEFAULT_REST_PORT));
         lHub.Start();
         Console.WriteLine($"imbhub (stand-in hub) listening on tcp://127.0.0.1:{lHub.Port}, REST on http://127.0.0.1:{lHub.RestPort}{TRestServer.ApiPath}, Ctrl+C to stop");
         ManualResetEvent lStop = new ManualResetEvent(false);
         Console.CancelKeyPress += (_, e) => { e.Cancel = true; lStop.Set(); };
         lStop.WaitOne();
         return 0;
      }
   }
}
