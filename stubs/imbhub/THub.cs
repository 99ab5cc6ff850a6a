// Stand-in for the message hub that the suite's programs connect to through TConnection. It
// listens on 127.0.0.1, routes events to subscribers (the sender too when subscribed), passes requests to
// an event's responders and collects their answers, tells wildcard subscribers of new
// subscriptions, and signals "Clients" when a client connects or leaves. It speaks the framing of
// the core's IMB5Protocol, and hosts the world store (TWorldStore): the store answers the requests
// on the names it serves beside the client responders, and takes every event clients signal.
// With a REST port it also serves the REST API over the same store (TRestServer). It answers hub
// locators (TLocator, as mccontrol's) on the UDP port of its own number.
// Monitor events ("Hub.Monitor") take the monitor's requests (THub.Monitor.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SELLEVEX;

namespace imbhub
{
   public class THubEvent
   {
      public THubEvent(string aName, uint aID)
      {
         Name = aName;
         ID = aID;
      }

      public string Name { get; }
      public uint ID { get; }
      public HashSet<THubClient> Subscribers { get; } = new HashSet<THubClient>();
      public HashSet<THubClient> Publishers { get; } = new HashSet<THubClient>();
      public HashSet<THubClient> Responders { get; } = new HashSet<THubClient>();

      public bool IsWildcard => Name.EndsWith("*");

      public bool Matches(string aEventName)
      {
         return IsWildcard && aEventName.StartsWith(Name.Substring(0, Name.Length - 1), StringComparison.OrdinalIgnoreCase);
      }
   }

   public class THubClient
   {
      private readonly Stream fStream;

      public THubClient(Stream aStream)
      {
         fStream = aStream;
      }

      public Guid UniqueClientID { get; set; } = Guid.Empty;
      public string ModelName { get; set; } = "";
      public string ModelVersion { get; set; } = "";
      public string Prefix { get; set; } = "";
      public string RemoteAddr { get; set; } = "";
      public Dictionary<uint, THubEvent> Events { get; } = new Dictionary<uint, THubEvent>();
      public Dictionary<THubEvent, uint> EventIDs { get; } = new Dictionary<THubEvent, uint>();

      public void Write(byte[] aPacket)
      {
         lock (fStream)
         {
            try
            {
               fStream.Write(aPacket);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
               // the client's reader ends and removes it
            }
         }
      }

      public void WriteCommand(params byte[][] aFields)
      {
         Write(IMB5Protocol.CommandPacket(TByteBuffer.BB_join(aFields)));
      }

      /// <summary>
      /// Sends an event to the client under the client's own id of it.
      /// </summary>
      public void WriteEvent(THubEvent aEvent, byte[] aPayload)
      {
         uint lEventID;
         lock (this)
         {
            if (!EventIDs.TryGetValue(aEvent, out lEventID))
               return;
         }
         Write(IMB5Protocol.EventPacket(lEventID, aPayload));
      }

      public void Close()
      {
         fStream.Dispose();
      }
   }

   public partial class THub : IDisposable
   {
      // "Clients" payloads
      private const uint keyClientEvent = (5 << 3) | TByteBuffer.wtVarInt;
      private const uint keyClientRemoved = IMB5ProtocolEntities.NoObject;
      private const uint keyClientContext = IMB5ProtocolEntities.ID;

      /// <summary>
      /// A request waiting for its responders: from a client (Requester), or from inside the hub
      /// (Requester null), which Done then tells.
      /// </summary>
      private class TPendingRequest
      {
         public THubClient? Requester;
         public HashSet<THubClient> Outstanding = new HashSet<THubClient>();
         public List<byte[]> Responses = new List<byte[]>();
         public TaskCompletionSource<List<byte[]>?> Done = new TaskCompletionSource<List<byte[]>?>(TaskCreationOptions.RunContinuationsAsynchronously);

         public TPendingRequest(THubClient? aRequester)
         {
            Requester = aRequester;
         }
      }

      private readonly TcpListener fListener;
      private readonly List<THubClient> fClients = new List<THubClient>();
      private readonly Dictionary<string, THubEvent> fEvents = new Dictionary<string, THubEvent>(StringComparer.OrdinalIgnoreCase);
      private readonly Dictionary<Guid, TPendingRequest> fRequests = new Dictionary<Guid, TPendingRequest>();
      private readonly int fRestPort;
      private TLocator? fLocator;
      private uint fLastEventID = 0;
      private bool fStopped = false;

      /// <summary>
      /// A hub on 127.0.0.1 at aPort, with the REST API at aRestPort (none when negative); port 0
      /// takes a free port, which Port and RestPort then tell.
      /// </summary>
      public THub(int aPort, int aRestPort = -1)
      {
         fListener = new TcpListener(IPAddress.Loopback, aPort);
         fRestPort = aRestPort;
         Store = new TWorldStore(this);
      }

      public TWorldStore Store { get; }

      public TRestServer? Rest { get; private set; }

      public int Port => ((IPEndPoint)fListener.LocalEndpoint).Port;

      public int RestPort => Rest?.Port ?? 0;

      public void Start()
      {
         fListener.Start();
         new Thread(AcceptClients) { IsBackground = true, Name = "hub listener" }.Start();
         try
         {
            fLocator = new TLocator(new ManualResetEvent(false), Guid.NewGuid(), TLocatorMode.lmHubServer, "imbhub", "tcp://127.0.0.1:" + Port, "", Port, AddressFamily.InterNetwork);
         }
         catch (SocketException)
         {
            // the UDP port is taken: the hub runs without answering locators
         }
         if (fRestPort >= 0)
         {
            Rest = new TRestServer(this, fRestPort);
            Rest.Start();
         }
      }

      public void Dispose()
      {
         fStopped = true;
         fLocator?.Terminate();
         Rest?.Dispose();
         fListener.Stop();
         lock (fClients)
         {
            foreach (THubClient lClient in fClients)
               lClient.Close();
         }
      }

      private void AcceptClients()
      {
         try
         {
            while (!fStopped)
            {
               Socket lSocket = fListener.AcceptSocket();
               lSocket.NoDelay = true;
               THubClient lClient = new THubClient(new NetworkStream(lSocket, true)) { RemoteAddr = lSocket.RemoteEndPoint?.ToString() ?? "" };
               Interlocked.Increment(ref fConnects);
               lock (fClients)
                  fClients.Add(lClient);
               new Thread(() => ReadClient(lClient, new NetworkStream(lSocket, false))) { IsBackground = true, Name = "hub client" }.Start();
            }
         }
         catch (Exception) when (fStopped)
         {
         }
      }

      #region events

      public THubEvent GetEvent(string aName)
      {
         lock (fEvents)
         {
            if (!fEvents.TryGetValue(aName, out THubEvent? lEvent))
            {
               lEvent = new THubEvent(aName, ++fLastEventID);
               fEvents[aName] = lEvent;
            }
            return lEvent;
         }
      }

      /// <summary>
      /// Sends an event to its subscribers, the sender among them when it subscribed.
      /// </summary>
      public void Signal(THubEvent aEvent, byte[] aPayload)
      {
         List<THubClient> lSubscribers;
         lock (fEvents)
            lSubscribers = new List<THubClient>(aEvent.Subscribers);
         foreach (THubClient lSubscriber in lSubscribers)
            lSubscriber.WriteEvent(aEvent, aPayload);
      }

      /// <summary>
      /// Signals on every event named "Clients" or ending in ".Clients".
      /// </summary>
      private void SignalClients(byte[] aPayload)
      {
         List<THubEvent> lEvents = new List<THubEvent>();
         lock (fEvents)
         {
            foreach (THubEvent lEvent in fEvents.Values)
            {
               if (lEvent.Name.Equals("Clients", StringComparison.OrdinalIgnoreCase) || lEvent.Name.EndsWith(".Clients", StringComparison.OrdinalIgnoreCase))
                  lEvents.Add(lEvent);
            }
         }
         foreach (THubEvent lEvent in lEvents)
            Signal(lEvent, aPayload);
      }

      /// <summary>
      /// Tells the wildcard subscribers whose pattern matches aEvent that a command was done on it.
      /// </summary>
      private void Notice(THubEvent aEvent, uint aCommand)
      {
         List<THubClient> lListeners = new List<THubClient>();
         lock (fEvents)
         {
            foreach (THubEvent lWildcard in fEvents.Values)
            {
               if (lWildcard.Matches(aEvent.Name))
                  lListeners.AddRange(lWildcard.Subscribers);
            }
         }
         foreach (THubClient lListener in lListeners)
            WriteNotice(lListener, aEvent, aCommand);
      }

      private static void WriteNotice(THubClient aClient, THubEvent aEvent, uint aCommand)
      {
         aClient.WriteCommand(TByteBuffer.BB_key_string(IMB5Protocol.cmdEventName, aEvent.Name),
                              TByteBuffer.BB_key_uint32(IMB5Protocol.cmdHubEventID, aEvent.ID),
                              TByteBuffer.BB_key_uint32(IMB5Protocol.cmdNotice, aCommand));
      }

      private void Subscribe(THubClient aClient, THubEvent aEvent)
      {
         List<THubEvent> lMatching = new List<THubEvent>();
         lock (fEvents)
         {
            aEvent.Subscribers.Add(aClient);
            if (aEvent.IsWildcard)
            {
               foreach (THubEvent lEvent in fEvents.Values)
               {
                  if (lEvent.Subscribers.Count > 0 && aEvent.Matches(lEvent.Name))
                     lMatching.Add(lEvent);
               }
            }
         }
         foreach (THubEvent lEvent in lMatching)
            WriteNotice(aClient, lEvent, IMB5Protocol.cmdSubscribe);
         if (!aEvent.IsWildcard)
            Notice(aEvent, IMB5Protocol.cmdSubscribe);
      }

      /// <summary>
      /// Signals an event from inside the hub (the REST side) as a client would: to the store
      /// (first, so that a subscriber that asks on hearing it finds it stored), and to the
      /// subscribers.
      /// </summary>
      public void Publish(string aEventName, byte[] aPayload)
      {
         Store.HandleEvent(aEventName, aPayload);
         Signal(GetEvent(aEventName), aPayload);
      }

      #endregion

      #region requests

      /// <summary>
      /// A request from inside the hub (the REST side): the answers of the event's responders
      /// and the store; null when nobody answers, or not all within aTimeoutMS.
      /// </summary>
      public List<byte[]>? Request(string aEventName, byte[] aRequest, int aTimeoutMS)
      {
         Guid lRequestID = Guid.NewGuid();
         TPendingRequest lPending = new TPendingRequest(null);
         HandleRequest(lPending, GetEvent(aEventName), lRequestID, aRequest);
         if (lPending.Done.Task.Wait(aTimeoutMS))
            return lPending.Done.Task.Result;
         lock (fRequests)
            fRequests.Remove(lRequestID);
         return null;
      }

      private void HandleRequest(TPendingRequest aPending, THubEvent aEvent, Guid aRequestID, byte[] aRequest)
      {
         lock (fEvents)
            aPending.Outstanding.UnionWith(aEvent.Responders);
         // the store answers at once, beside the client responders
         List<byte[]>? lStoreAnswers = Store.HandleRequest(aEvent.Name, aRequest);
         if (lStoreAnswers != null)
            aPending.Responses.AddRange(lStoreAnswers);
         if (aPending.Outstanding.Count == 0)
         {
            if (lStoreAnswers != null)
               WriteResponses(aRequestID, aPending);
            else if (aPending.Requester == null)
               aPending.Done.TrySetResult(null);
            else
               aPending.Requester.WriteCommand(TByteBuffer.BB_key_guid(IMB5Protocol.cmdRequestID, aRequestID),
                                               TByteBuffer.BB_key_int32(IMB5Protocol.cmdResponse, TRequest.reNoResponders));
            return;
         }
         lock (fRequests)
            fRequests[aRequestID] = aPending;
         foreach (THubClient lResponder in new List<THubClient>(aPending.Outstanding))
         {
            uint lEventID;
            lock (lResponder)
               lEventID = lResponder.EventIDs[aEvent];
            lResponder.WriteCommand(TByteBuffer.BB_key_guid(IMB5Protocol.cmdRequestID, aRequestID),
                                    TByteBuffer.BB_key_bytes(IMB5Protocol.cmdPayload, aRequest),
                                    TByteBuffer.BB_key_uint32(IMB5Protocol.cmdRequest, lEventID));
         }
      }

      /// <summary>
      /// Takes the answer of one responder; when all have answered, the requester gets them all.
      /// </summary>
      private void HandleResponse(THubClient aResponder, Guid aRequestID, List<byte[]> aResponses)
      {
         TPendingRequest? lPending;
         lock (fRequests)
         {
            if (!fRequests.TryGetValue(aRequestID, out lPending) || !lPending.Outstanding.Remove(aResponder))
               return;
            lPending.Responses.AddRange(aResponses);
            if (lPending.Outstanding.Count > 0)
               return;
            fRequests.Remove(aRequestID);
         }
         WriteResponses(aRequestID, lPending);
      }

      private static void WriteResponses(Guid aRequestID, TPendingRequest aPending)
      {
         if (aPending.Requester == null)
         {
            aPending.Done.TrySetResult(aPending.Responses);
            return;
         }
         TByteBuffers lFields = new TByteBuffers(TByteBuffer.BB_key_guid(IMB5Protocol.cmdRequestID, aRequestID));
         foreach (byte[] lResponse in aPending.Responses)
            lFields.Add(TByteBuffer.BB_key_bytes(IMB5Protocol.cmdPayload, lResponse));
         lFields.Add(TByteBuffer.BB_key_int32(IMB5Protocol.cmdResponse, TRequest.reOK));
         aPending.Requester.WriteCommand(lFields.Join());
      }

      #endregion

      #region clients

      /// <summary>
      /// The connected client with this unique client id, null when there is none.
      /// </summary>
      public THubClient? FindClient(Guid aUniqueClientID)
      {
         lock (fClients)
            return fClients.Find((c) => c.UniqueClientID == aUniqueClientID);
      }

      private void ReadClient(THubClient aClient, Stream aStream)
      {
         try
         {
            byte[] lHeader = new byte[IMB5Protocol.HEADER_SIZE];
            while (true)
            {
               aStream.ReadExactly(lHeader, 0, lHeader.Length);
               if (lHeader[0] != IMB5Protocol.MAGIC)
                  break;
               int lSize = BitConverter.ToInt32(lHeader, 1);
               byte[] lBody = new byte[Math.Abs(lSize)];
               aStream.ReadExactly(lBody, 0, lBody.Length);
               TByteBuffer lBuffer = new TByteBuffer(lBody);
               if (lSize >= 0)
               {
                  uint lEventID = lBuffer.BB_read_uint32();
                  THubEvent? lEvent;
                  lock (aClient)
                     aClient.Events.TryGetValue(lEventID, out lEvent);
                  if (lEvent != null && IsMonitorEvent(lEvent))
                     HandleMonitorRequest(aClient, lBody[lBuffer.Offset..]);
                  else if (lEvent != null)
                  {
                     byte[] lPayload = lBody[lBuffer.Offset..];
                     Signal(lEvent, lPayload);
                     Store.HandleEvent(lEvent.Name, lPayload);
                  }
               }
               else
                  HandleCommand(aClient, lBuffer);
            }
         }
         catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
         {
         }
         RemoveClient(aClient);
      }

      private void HandleCommand(THubClient aClient, TByteBuffer aBuffer)
      {
         string lEventName = "";
         Guid lRequestID = Guid.Empty;
         List<byte[]> lPayloads = new List<byte[]>();
         bool lHello = false;
         while (aBuffer.Remaining > 0)
         {
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case IMB5Protocol.cmdModelName: aClient.ModelName = aBuffer.BB_read_string(); break;
               case IMB5Protocol.cmdModelVersion: aClient.ModelVersion = aBuffer.BB_read_string(); break;
               case IMB5Protocol.cmdPrefix: aClient.Prefix = aBuffer.BB_read_string(); break;
               case IMB5Protocol.cmdUniqueClientID:
                  aClient.UniqueClientID = aBuffer.BB_read_guid();
                  lHello = true;
                  break;
               case IMB5Protocol.cmdEventName: lEventName = aBuffer.BB_read_string(); break;
               case IMB5Protocol.cmdEventDefine:
                  {
                     uint lEventID = aBuffer.BB_read_uint32();
                     THubEvent lEvent = GetEvent(lEventName);
                     lock (aClient)
                     {
                        aClient.Events[lEventID] = lEvent;
                        aClient.EventIDs[lEvent] = lEventID;
                     }
                     SignalMonitor(MonitorEvent(lEvent));
                     break;
                  }
               case IMB5Protocol.cmdSubscribe:
               case IMB5Protocol.cmdUnSubscribe:
               case IMB5Protocol.cmdPublish:
               case IMB5Protocol.cmdUnPublish:
               case IMB5Protocol.cmdRespond:
               case IMB5Protocol.cmdUnRespond:
               case IMB5Protocol.cmdRequest:
                  {
                     uint lEventID = aBuffer.BB_read_uint32();
                     THubEvent? lEvent;
                     lock (aClient)
                        aClient.Events.TryGetValue(lEventID, out lEvent);
                     if (lEvent != null)
                        HandleEventCommand(aClient, lEvent, lKey, lRequestID, lPayloads);
                     break;
                  }
               case IMB5Protocol.cmdRequestID:
                  lRequestID = aBuffer.BB_read_guid();
                  lPayloads = new List<byte[]>();
                  break;
               case IMB5Protocol.cmdPayload: lPayloads.Add(aBuffer.BB_read_bytes()); break;
               case IMB5Protocol.cmdResponse:
                  aBuffer.BB_read_int32();
                  HandleResponse(aClient, lRequestID, lPayloads);
                  break;
               default: aBuffer.BB_read_skip(lKey); break;
            }
         }
         if (lHello)
         {
            aClient.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdWelcome, 1));
            SignalClients(TByteBuffer.BB_join(TByteBuffer.BB_key_guid(keyClientContext, aClient.UniqueClientID), TByteBuffer.BB_key_int32(keyClientEvent, 0)));
            SignalMonitor(MonitorConnection(aClient));
         }
      }

      private void HandleEventCommand(THubClient aClient, THubEvent aEvent, uint aCommand, Guid aRequestID, List<byte[]> aPayloads)
      {
         switch (aCommand)
         {
            case IMB5Protocol.cmdSubscribe:
               Subscribe(aClient, aEvent);
               break;
            case IMB5Protocol.cmdRequest:
               HandleRequest(new TPendingRequest(aClient), aEvent, aRequestID, aPayloads.Count > 0 ? aPayloads[0] : Array.Empty<byte>());
               return;
            case IMB5Protocol.cmdPublish:
            case IMB5Protocol.cmdRespond:
               lock (fEvents)
                  (aCommand == IMB5Protocol.cmdPublish ? aEvent.Publishers : aEvent.Responders).Add(aClient);
               break;
            default:
               {
                  byte[] lEnded;
                  lock (fEvents)
                     lEnded = MonitorEnd(aEvent, aClient, aCommand);
                  if (lEnded.Length > 0)
                     SignalMonitor(lEnded);
                  return;
               }
         }
         // the monitors hear the event as it is now
         SignalMonitor(MonitorEvent(aEvent));
      }

      /// <summary>
      /// Drops a client that left: its subscriptions, and its part in the requests it was to
      /// answer; then "Clients" tells the others, and the monitors hear the subscriptions,
      /// publications and responders it ended and the connection removed.
      /// </summary>
      private void RemoveClient(THubClient aClient)
      {
         aClient.Close();
         lock (fClients)
            fClients.Remove(aClient);
         TByteBuffers lEnded = new TByteBuffers();
         lock (fEvents)
         {
            foreach (THubEvent lEvent in fEvents.Values)
            {
               foreach (uint lCommand in new[] { IMB5Protocol.cmdUnSubscribe, IMB5Protocol.cmdUnPublish, IMB5Protocol.cmdUnRespond })
                  lEnded.Add(MonitorEnd(lEvent, aClient, lCommand));
            }
         }
         List<Guid> lWaiting = new List<Guid>();
         lock (fRequests)
         {
            foreach (KeyValuePair<Guid, TPendingRequest> lPair in fRequests)
            {
               if (lPair.Value.Outstanding.Contains(aClient))
                  lWaiting.Add(lPair.Key);
            }
         }
         foreach (Guid lRequestID in lWaiting)
            HandleResponse(aClient, lRequestID, new List<byte[]>());
         if (aClient.UniqueClientID != Guid.Empty && !fStopped)
         {
            SignalClients(TByteBuffer.BB_join(TByteBuffer.BB_key_guid(keyClientRemoved, aClient.UniqueClientID), TByteBuffer.BB_key_int32(keyClientEvent, 1)));
            lEnded.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyRemovedConnection, aClient.UniqueClientID));
            SignalMonitor(lEnded.Join());
         }
      }

      #endregion
   }
}
