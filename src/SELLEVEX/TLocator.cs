using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
   /// <summary>
   /// Finds hubs on the local network over UDP on a port. A client (lmClient) sends a query to the
   /// port as a broadcast (IPv4) or to the all-nodes multicast group (IPv6) every QUERY_INTERVAL_MS
   /// and lists the hubs that answer; a hub (lmHub, lmHubServer) answers each query with its own
   /// id, name, URI and info. A listed hub that has not answered for ENTRY_TIMEOUT_MS is removed.
   /// Datagrams are JSON objects: a query {"query":"&lt;id&gt;"}, an answer
   /// {"id","name","uri","info"}.
   /// </summary>
   public class TLocator
   {
      public const int QUERY_INTERVAL_MS = 5000;
      public const int ENTRY_TIMEOUT_MS = 3 * QUERY_INTERVAL_MS;

      /// <summary>
      /// (locator, id, entry, new entry): a hub answered; new entry is true the first time a handler
      /// hears of it, so answers that came before a handler was attached are not lost.
      /// </summary>
      public event Action<TLocator, Guid, TLocatorEntry, bool>? onEntryCommit;

      /// <summary>
      /// (locator, id): a listed hub stopped answering.
      /// </summary>
      public event Action<TLocator, Guid>? onEntryRemove;

      private readonly ManualResetEvent fChangedEvent;
      private readonly Guid fID;
      private readonly string fName;
      private readonly string fURI;
      private readonly string fInfo;
      private readonly int fPort;
      private readonly Socket fSocket;
      private readonly Thread fThread;
      private readonly Dictionary<Guid, TLocatorEntry> fEntries = new();
      private readonly HashSet<Guid> fCommitted = new();
      private volatile bool fTerminated;

      /// <summary>
      /// Starts locating at once. aChangedEvent is set whenever an entry is added or removed. The
      /// name, URI and info are what a hub answers; a client does not use them.
      /// </summary>
      public TLocator(ManualResetEvent aChangedEvent, Guid aID, TLocatorMode aMode, string aName, string aURI, string aInfo, int aPort, AddressFamily aAddressFamily)
      {
         fChangedEvent = aChangedEvent;
         fID = aID;
         fName = aName;
         fURI = aURI;
         fInfo = aInfo;
         fPort = aPort;
         fSocket = new Socket(aAddressFamily, SocketType.Dgram, ProtocolType.Udp);
         IPAddress lAny = aAddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
         if (aMode == TLocatorMode.lmClient)
         {
            if (aAddressFamily == AddressFamily.InterNetwork)
               fSocket.EnableBroadcast = true;
            fSocket.Bind(new IPEndPoint(lAny, 0));
            fThread = new Thread(() => RunClient(aAddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.Parse("ff02::1") : IPAddress.Broadcast));
         }
         else
         {
            fSocket.Bind(new IPEndPoint(lAny, aPort));
            fThread = new Thread(RunHub);
         }
         fThread.IsBackground = true;
         fThread.Name = "locator";
         fThread.Start();
      }

      /// <summary>
      /// Stops locating and closes the socket; no events follow.
      /// </summary>
      public void Terminate()
      {
         fTerminated = true;
         fSocket.Close();
         if (Thread.CurrentThread != fThread)
            fThread.Join();
      }

      /// <summary>
      /// Queries the port each interval, commits the answers and removes the entries that timed out.
      /// </summary>
      private void RunClient(IPAddress aQueryAddress)
      {
         byte[] lQuery = Encoding.UTF8.GetBytes(new JObject { ["query"] = fID.ToString() }.ToString(Newtonsoft.Json.Formatting.None));
         byte[] lBuffer = new byte[0x10000];
         try
         {
            while (!fTerminated)
            {
               // A send or receive that fails (no network at the moment) is tried again in the
               // next round.
               try
               {
                  fSocket.SendTo(lQuery, new IPEndPoint(aQueryAddress, fPort));
               }
               catch (SocketException) when (!fTerminated)
               {
               }
               DateTime lNextQuery = DateTime.UtcNow.AddMilliseconds(QUERY_INTERVAL_MS);
               for (TimeSpan lWait = lNextQuery - DateTime.UtcNow; lWait > TimeSpan.Zero && !fTerminated; lWait = lNextQuery - DateTime.UtcNow)
               {
                  try
                  {
                     if (fSocket.Poll((int)lWait.TotalMicroseconds, SelectMode.SelectRead))
                     {
                        int lSize = fSocket.Receive(lBuffer);
                        HandleAnswer(Encoding.UTF8.GetString(lBuffer, 0, lSize));
                     }
                  }
                  catch (SocketException) when (!fTerminated)
                  {
                  }
               }
               RemoveTimedOutEntries();
            }
         }
         catch (Exception) when (fTerminated)
         {
         }
      }

      /// <summary>
      /// An answer commits its entry; a datagram that is no answer is skipped.
      /// </summary>
      private void HandleAnswer(string aDatagram)
      {
         JObject? lAnswer = ParseDatagram(aDatagram);
         if (lAnswer != null && Guid.TryParse((string?)lAnswer["id"], out Guid lID) && lID != Guid.Empty)
         {
            bool lNewEntry;
            TLocatorEntry? lEntry;
            Action<TLocator, Guid, TLocatorEntry, bool>? lOnEntryCommit = onEntryCommit;
            lock (fEntries)
            {
               if (!fEntries.TryGetValue(lID, out lEntry))
               {
                  lEntry = new TLocatorEntry();
                  fEntries[lID] = lEntry;
                  fChangedEvent.Set();
               }
               lNewEntry = !fCommitted.Contains(lID);
               if (lOnEntryCommit != null)
                  fCommitted.Add(lID);
               lEntry.Name = (string?)lAnswer["name"] ?? "";
               lEntry.Uri = (string?)lAnswer["uri"] ?? "";
               lEntry.Info = (string?)lAnswer["info"] ?? "";
               lEntry.LastSeen = DateTime.UtcNow;
            }
            lOnEntryCommit?.Invoke(this, lID, lEntry, lNewEntry);
         }
      }

      private void RemoveTimedOutEntries()
      {
         List<Guid> lRemoved = new();
         lock (fEntries)
         {
            foreach (KeyValuePair<Guid, TLocatorEntry> lPair in fEntries)
            {
               if ((DateTime.UtcNow - lPair.Value.LastSeen).TotalMilliseconds > ENTRY_TIMEOUT_MS)
                  lRemoved.Add(lPair.Key);
            }
            foreach (Guid lID in lRemoved)
            {
               fEntries.Remove(lID);
               fCommitted.Remove(lID);
            }
         }
         foreach (Guid lID in lRemoved)
         {
            onEntryRemove?.Invoke(this, lID);
            fChangedEvent.Set();
         }
      }

      /// <summary>
      /// Answers every query that reaches the port with this hub's entry.
      /// </summary>
      private void RunHub()
      {
         byte[] lAnswer = Encoding.UTF8.GetBytes(new JObject
         {
            ["id"] = fID.ToString(),
            ["name"] = fName,
            ["uri"] = fURI,
            ["info"] = fInfo
         }.ToString(Newtonsoft.Json.Formatting.None));
         byte[] lBuffer = new byte[0x10000];
         try
         {
            while (!fTerminated)
            {
               try
               {
                  EndPoint lFrom = new IPEndPoint(fSocket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                  int lSize = fSocket.ReceiveFrom(lBuffer, ref lFrom);
                  JObject? lQuery = ParseDatagram(Encoding.UTF8.GetString(lBuffer, 0, lSize));
                  if (lQuery != null && lQuery.ContainsKey("query"))
                     fSocket.SendTo(lAnswer, lFrom);
               }
               catch (SocketException) when (!fTerminated)
               {
                  // an answer that could not be sent, or an error a closed client left; the next
                  // query is answered again
               }
            }
         }
         catch (Exception) when (fTerminated)
         {
         }
      }

      /// <summary>
      /// The datagram as a JSON object, or null when it is none.
      /// </summary>
      private static JObject? ParseDatagram(string aDatagram)
      {
         try
         {
            return JObject.Parse(aDatagram);
         }
         catch (Newtonsoft.Json.JsonException)
         {
            return null;
         }
      }
   }
}
