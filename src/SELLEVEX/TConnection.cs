/*
 * Keeps a client link to the hub. TryConnect opens the subclass's stream, sends the client's
 * identity and the state of every known event entry in one command packet, starts a reader thread
 * and waits for the hub's welcome. The reader splits incoming packets into event packets,
 * dispatched by local event ID, and key/value command packets that carry welcomes, requests,
 * responses and notices. Requests stay in a table keyed by request ID until a response, a
 * time-out, a cancellation or the loss of the stream takes them out, whichever comes first. When
 * both locks are needed, fEntriesLock is taken before fWriteLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SELLEVEX
{
   /// <summary>
   /// A client connection to the hub over a byte stream (TConnectionTCP, TConnectionTLS). Event
   /// names are prefixed with Prefix; a reader thread hands events to their entries. A lost
   /// connection is reported through OnDisconnect and, unless every handler returns false, is
   /// recovered with its events, after which OnRecover is called.
   /// </summary>
   public abstract class TConnection
   {
      /// <summary>
      /// The constructor uses this port when the given port is zero or negative.
      /// </summary>
      public const int DEFAULT_PORT = 4005;
      public const int HEARTBEAT_INTERVAL_MS = 5000;
      public const int WELCOME_TIMEOUT_MS = 5000;
      /// <summary>
      /// TConnectionTCP.OpenSocket uses this as its limit on each TCP connect attempt.
      /// </summary>
      public const int CONNECT_TIMEOUT_MS = 5000;
      /// <summary>
      /// This is the pause between connect attempts, both in Connect and in the recovery thread.
      /// </summary>
      public const int RECOVER_INTERVAL_MS = 1000;

      /// <summary>
      /// Ties a waiting request to the entry that is passed to its callback, and to the optional
      /// timer that ends it as timed out.
      /// </summary>
      private class TPendingRequest
      {
         public TEventEntry EventEntry;
         public TRequest Request;
         public System.Threading.Timer? Timer;

         public TPendingRequest(TEventEntry aEventEntry, TRequest aRequest)
         {
            EventEntry = aEventEntry;
            Request = aRequest;
         }
      }

      protected readonly string fRemoteHost;
      protected readonly int fRemotePort;

      private readonly object fEntriesLock = new object();
      private readonly object fWriteLock = new object();
      /// <summary>
      /// Entries are kept both by full event name, compared case-insensitively, and by the local ID
      /// that incoming event packets carry. Both tables change together under fEntriesLock.
      /// </summary>
      private readonly Dictionary<string, TEventEntry> fEventEntries = new Dictionary<string, TEventEntry>(StringComparer.OrdinalIgnoreCase);
      private readonly Dictionary<uint, TEventEntry> fEventEntriesByID = new Dictionary<uint, TEventEntry>();
      /// <summary>
      /// Holds the last ID handed out, so IDs start at 1 and are not reused.
      /// </summary>
      private uint fLastEventID = 0;
      /// <summary>
      /// Holds requests that were sent but are not yet finished, and is guarded by locking the
      /// table itself.
      /// </summary>
      private readonly Dictionary<Guid, TPendingRequest> fRequests = new Dictionary<Guid, TPendingRequest>();
      private Stream? fStream = null;
      private Thread? fReaderThread = null;
      /// <summary>
      /// The reader sets this on the hub's welcome, and TryConnect waits on it.
      /// </summary>
      private ManualResetEventSlim? fWelcome = null;
      private System.Threading.Timer? fHeartbeatTimer = null;
      /// <summary>
      /// These flags are read and written from the reader, recovery, timer and caller threads.
      /// </summary>
      private volatile bool fConnected = false;
      private volatile bool fClosing = false;

      public Func<TConnection, bool>? OnDisconnect;
      public Func<TConnection, bool, bool>? OnRecover;
      public Action<TConnection, Exception>? OnException;
      public Action<TConnection, string, uint, uint>? OnSubAndPub;

      protected TConnection(string aModelName, string aModelVersion, string aPrefix, string aEventNameFilter, string aRemoteHost, int aRemotePort, bool aIsEventCounter)
      {
         ModelName = aModelName;
         ModelVersion = aModelVersion;
         Prefix = aPrefix;
         EventNameFilter = aEventNameFilter;
         fRemoteHost = aRemoteHost;
         fRemotePort = aRemotePort > 0 ? aRemotePort : DEFAULT_PORT;
         IsEventCounter = aIsEventCounter;
      }

      public string ModelName { get; }
      public string ModelVersion { get; }
      public string Prefix { get; }
      public string EventNameFilter { get; }
      public bool IsEventCounter { get; }
      public Guid UniqueClientID { get; set; } = Guid.NewGuid();
      /// <summary>
      /// The GUID appears as 32 upper-case hex digits without hyphens, between "Clients." and
      /// ".Private".
      /// </summary>
      public string PrivateEventName => "Clients." + UniqueClientID.ToString("N").ToUpper() + ".Private";
      public string MonitorEventName => "Hub.Monitor";
      // the states a model signals on its instance: ready, busy calculating, leaving
      public int StateReady => MCInstance.msReady;
      public int StateNotReady => MCInstance.msBusy;
      public int StateOutOfSync => MCInstance.msStopping;
      public string RemoteHost => fRemoteHost;
      public int RemotePort => fRemotePort;

      protected abstract string URIScheme { get; }

      public Uri RemoteURI()
      {
         return new Uri(URIScheme + "://" + fRemoteHost + ":" + fRemotePort);
      }

      /// <summary>
      /// Opens the byte stream to the hub.
      /// </summary>
      protected abstract Stream OpenStream();

      #region connect

      /// <summary>
      /// Setting true connects when not connected, false disconnects.
      /// </summary>
      public bool Connected
      {
         get => fConnected;
         set
         {
            if (value)
            {
               if (!fConnected)
                  Connect(true, 0);
            }
            else
               Disconnect();
         }
      }

      /// <summary>
      /// Connects to the hub and tries again each second for up to aBlockTimeOutSeconds. Without
      /// block the connecting goes on in the background and the call returns at once.
      /// </summary>
      public bool Connect(bool block = true, int blockTimeOutSeconds = 10)
      {
         // Clearing the flag lets a connection that was closed by Disconnect be opened again.
         fClosing = false;
         if (!block)
         {
            // The blocking form runs on the thread pool, so the value returned here is the state
            // from before it starts.
            Task.Run(() => Connect(true, blockTimeOutSeconds));
            return fConnected;
         }
         DateTime lEnd = DateTime.UtcNow.AddSeconds(blockTimeOutSeconds);
         // TryConnect runs only while not connected and not closing. The deadline is checked only
         // between attempts, so one attempt's own time-outs can carry the call past it.
         while (!fConnected && !fClosing && !TryConnect() && DateTime.UtcNow < lEnd)
            Thread.Sleep(RECOVER_INTERVAL_MS);
         return fConnected;
      }

      private bool TryConnect()
      {
         Stream? lStream = null;
         try
         {
            lStream = OpenStream();
            ManualResetEventSlim lWelcome = new ManualResetEventSlim(false);
            // Holding fEntriesLock means an entry created during the handshake is either in this
            // batch or written after fStream is set. Taking fEntriesLock before fWriteLock matches
            // GetEventEntry, which writes while holding fEntriesLock.
            lock (fEntriesLock)
            {
               lock (fWriteLock)
               {
                  fStream = lStream;
                  fWelcome = lWelcome;
                  TByteBuffers lCommands = new TByteBuffers();
                  lCommands.Add(TByteBuffer.BB_key_string(IMB5Protocol.cmdModelName, ModelName));
                  lCommands.Add(TByteBuffer.BB_key_string(IMB5Protocol.cmdModelVersion, ModelVersion));
                  lCommands.Add(TByteBuffer.BB_key_string(IMB5Protocol.cmdPrefix, Prefix));
                  lCommands.Add(TByteBuffer.BB_key_string(IMB5Protocol.cmdEventNameFilter, EventNameFilter));
                  lCommands.Add(TByteBuffer.BB_key_guid(IMB5Protocol.cmdUniqueClientID, UniqueClientID));
                  foreach (TEventEntry lEventEntry in fEventEntries.Values)
                     lCommands.Add(lEventEntry.StateCommands());
                  lStream.Write(IMB5Protocol.CommandPacket(lCommands.Join()));
               }
            }
            // The reader starts only after the handshake is written, and it is needed to receive
            // the welcome that the wait below looks for.
            Thread lReader = new Thread(() => ReadPackets(lStream)) { IsBackground = true, Name = "imb reader" };
            fReaderThread = lReader;
            lReader.Start();
            // Without a welcome in time, the stream is closed below and the attempt fails.
            if (lWelcome.Wait(WELCOME_TIMEOUT_MS))
            {
               fConnected = true;
               return true;
            }
         }
         catch (Exception e)
         {
            // Failures from OpenStream or the write are logged only at debug level, since Connect
            // retries.
            Log.WriteLn("could not connect to " + RemoteURI() + ": " + e.Message, LogLevel.llDebug);
         }
         // Closing the stream ends the reader, whose ConnectionLost then finds a different stream
         // or none and does nothing.
         CloseStream(lStream);
         return false;
      }

      private void CloseStream(Stream? aStream)
      {
         lock (fWriteLock)
         {
            // fStream is cleared only if it still holds this stream, so a newer connection is not
            // dropped.
            if (aStream != null && fStream == aStream)
               fStream = null;
         }
         aStream?.Dispose();
      }

      /// <summary>
      /// Closes the connection; no recovery follows. Requests still waiting end as timed out.
      /// </summary>
      public void Disconnect()
      {
         // This flag is set first, so that neither the ConnectionLost caused by disposing the
         // stream nor any recovery thread starts a new connection.
         fClosing = true;
         StopHeartbeat();
         fConnected = false;
         Stream? lStream;
         lock (fWriteLock)
         {
            lStream = fStream;
            // fStream is cleared before disposal, so the reader's ConnectionLost fails its
            // identity check and returns.
            fStream = null;
         }
         lStream?.Dispose();
         // Waiting callers are woken, and callbacks run with the timed-out code.
         CloseRequests();
      }

      /// <summary>
      /// Drops the connection, so that setting Connected (or Connect) starts a new one.
      /// </summary>
      public void Reset()
      {
         Disconnect();
      }

      private void ConnectionLost(Stream aStream)
      {
         lock (fWriteLock)
         {
            // Only the current stream is handled, so each loss is reported once and streams closed
            // by TryConnect or Disconnect are ignored.
            if (fStream != aStream)
               return;
            fStream = null;
         }
         aStream.Dispose();
         bool lWasConnected = fConnected;
         fConnected = false;
         CloseRequests();
         // Handlers and recovery are skipped after Disconnect, or when the link was never up, as
         // when a handshake fails.
         if (fClosing || !lWasConnected)
            return;
         // Recovery happens when there are no handlers or when at least one handler returns true.
         // A handler that throws counts as false.
         bool lRecover = OnDisconnect == null;
         if (OnDisconnect != null)
         {
            foreach (Func<TConnection, bool> lHandler in OnDisconnect.GetInvocationList())
            {
               try
               {
                  lRecover |= lHandler(this);
               }
               catch (Exception e)
               {
                  HandleException(e);
               }
            }
         }
         if (lRecover)
         {
            // Recovery runs on its own thread because this code runs on the reader thread, which
            // ends right after. It retries once a second until it connects or Disconnect is
            // called.
            new Thread(() =>
            {
               while (!fClosing)
               {
                  Thread.Sleep(RECOVER_INTERVAL_MS);
                  if (!fClosing && TryConnect())
                  {
                     if (OnRecover != null)
                     {
                        // OnRecover handlers get false as their second argument, and their results
                        // are ignored.
                        foreach (Func<TConnection, bool, bool> lHandler in OnRecover.GetInvocationList())
                        {
                           try
                           {
                              lHandler(this, false);
                           }
                           catch (Exception e)
                           {
                              HandleException(e);
                           }
                        }
                     }
                     break;
                  }
               }
            }) { IsBackground = true, Name = "imb recover" }.Start();
         }
      }

      public void StartHeartbeat()
      {
         lock (fWriteLock)
         {
            // ??= makes a second StartHeartbeat do nothing. The first beat is sent after one
            // interval, and WritePacket drops beats when there is no stream.
            fHeartbeatTimer ??= new System.Threading.Timer((_) => WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdHeartbeat, 0)), null, HEARTBEAT_INTERVAL_MS, HEARTBEAT_INTERVAL_MS);
         }
      }

      public void StopHeartbeat()
      {
         lock (fWriteLock)
         {
            fHeartbeatTimer?.Dispose();
            fHeartbeatTimer = null;
         }
      }

      #endregion

      #region event entries

      /// <summary>
      /// Returns the entry of the event, aEventName relative to the prefix, making it when new.
      /// With create the entry is published.
      /// </summary>
      public TEventEntry EventEntry(string aEventName, bool create = true, bool register = false)
      {
         // For example, prefix "Model" and name "Data" give "Model.Data", while an empty prefix
         // leaves the name as it is.
         TEventEntry lEventEntry = GetEventEntry(Prefix.Length > 0 ? Prefix + "." + aEventName : aEventName);
         if (create)
            lEventEntry.Publish();
         return lEventEntry;
      }

      /// <summary>
      /// Returns the entry of an event that the hub announced by its full name.
      /// </summary>
      public TEventEntry RegisterRemoteEventEntry(string aEventName, uint aRemoteEventID, bool aPublish)
      {
         // aEventName is used as it is, without the prefix.
         TEventEntry lEventEntry = GetEventEntry(aEventName);
         if (aPublish)
            lEventEntry.Publish();
         return lEventEntry;
      }

      private TEventEntry GetEventEntry(string aFullName)
      {
         lock (fEntriesLock)
         {
            if (!fEventEntries.TryGetValue(aFullName, out TEventEntry? lEventEntry))
            {
               // A new entry's state is written at once when connected. Otherwise TryConnect sends
               // it with the handshake.
               lEventEntry = new TEventEntry(this, aFullName, ++fLastEventID);
               fEventEntries[aFullName] = lEventEntry;
               fEventEntriesByID[lEventEntry.EventID] = lEventEntry;
               WriteCommand(lEventEntry.StateCommands());
            }
            return lEventEntry;
         }
      }

      #endregion

      #region writing

      /// <summary>
      /// Writes a packet as it is; without a connection it is dropped.
      /// </summary>
      public void WritePacket(byte[] aPacket)
      {
         lock (fWriteLock)
         {
            try
            {
               // The lock keeps packets from different threads from interleaving on the stream.
               // Exception types other than these two still propagate.
               fStream?.Write(aPacket);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
               // the reader sees the lost connection and reports it
            }
         }
      }

      internal void WriteCommand(byte[] aFields)
      {
         WritePacket(IMB5Protocol.CommandPacket(aFields));
      }

      internal void SendResponse(Guid aRequestID, List<byte[]> aResponses, int aResult)
      {
         // The field order matches HandleCommand: the request ID resets the payload list, the
         // payloads follow, and the result completes the response.
         TByteBuffers lFields = new TByteBuffers(TByteBuffer.BB_key_guid(IMB5Protocol.cmdRequestID, aRequestID));
         foreach (byte[] lResponse in aResponses)
            lFields.Add(TByteBuffer.BB_key_bytes(IMB5Protocol.cmdPayload, lResponse));
         lFields.Add(TByteBuffer.BB_key_int32(IMB5Protocol.cmdResponse, aResult));
         WriteCommand(lFields.Join());
      }

      internal void HandleException(Exception aException)
      {
         // When OnException is set, the exception is passed there and is not logged.
         if (OnException != null)
            OnException(this, aException);
         else
            Log.WriteLn("exception in imb handler: " + aException.Message, LogLevel.llError);
      }

      #endregion

      #region requests

      private TPendingRequest? SendRequest(TEventEntry aEventEntry, byte[] aRequest, TRequest aNewRequest)
      {
         // Callers turn a null result into reNoResponders.
         if (!fConnected)
            return null;
         TPendingRequest lPending = new TPendingRequest(aEventEntry, aNewRequest);
         // The request is registered before the write, so a response that the reader gets right
         // away still finds it.
         lock (fRequests)
            fRequests[aNewRequest.RequestID] = lPending;
         WriteCommand(TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5Protocol.cmdRequestID, aNewRequest.RequestID),
                                          TByteBuffer.BB_key_bytes(IMB5Protocol.cmdPayload, aRequest),
                                          TByteBuffer.BB_key_uint32(IMB5Protocol.cmdRequest, aEventEntry.EventID)));
         return lPending;
      }

      private TPendingRequest? TakeRequest(Guid aRequestID)
      {
         lock (fRequests)
         {
            // Removing under the lock means a request is finished only once. Whichever of the
            // response, the timer, the waiting caller or CloseRequests takes it first handles it,
            // and the others get null.
            if (fRequests.Remove(aRequestID, out TPendingRequest? lPending))
            {
               lPending.Timer?.Dispose();
               return lPending;
            }
            return null;
         }
      }

      internal TByteBuffers Request(TEventEntry aEventEntry, byte[] aRequest, out int aResult, int aTimeoutSeconds, CancellationTokenSource? aCancel, Action<TRequest, int, int>? aOnProgress = null)
      {
         // Responses are read on the reader thread, so blocking that thread here would never see
         // the answer.
         if (Thread.CurrentThread == fReaderThread)
         {
            aResult = TRequest.reRequestOnIMBReaderThread;
            return new TByteBuffers();
         }
         // Without a callback, Finish signals RequestComplete, which this method waits on.
         TRequest lRequest = new TRequest(Guid.NewGuid(), null!);
         if (SendRequest(aEventEntry, aRequest, lRequest) == null)
         {
            aResult = TRequest.reNoResponders;
            return new TByteBuffers();
         }
         WaitHandle[] lWaitHandles = aCancel != null ? new WaitHandle[] { lRequest.RequestComplete, aCancel.Token.WaitHandle } : new WaitHandle[] { lRequest.RequestComplete };
         int lSignalled;
         if (aOnProgress == null)
            lSignalled = WaitHandle.WaitAny(lWaitHandles, aTimeoutSeconds > 0 ? aTimeoutSeconds * 1000 : Timeout.Infinite);
         else
         {
            // aOnProgress gets the request (its answers so far), the time-out and the seconds
            // waited, once a second while waiting
            int lWaited = 0;
            // For example, with a 3-second time-out the callback runs after 1 and 2 seconds, and
            // the loop stops at 3 with lSignalled equal to WaitTimeout. A time-out of zero sets no
            // limit.
            while ((lSignalled = WaitHandle.WaitAny(lWaitHandles, 1000)) == WaitHandle.WaitTimeout)
            {
               lWaited++;
               if (aTimeoutSeconds > 0 && lWaited >= aTimeoutSeconds)
                  break;
               aOnProgress(lRequest, aTimeoutSeconds, lWaited);
            }
         }
         // Index 0 is RequestComplete, index 1 is the cancel token, and WaitTimeout means the
         // time-out passed. The cancelled or timed-out result applies only if this caller takes
         // the request first.
         if (lSignalled != 0 && TakeRequest(lRequest.RequestID) != null)
         {
            aResult = lSignalled == WaitHandle.WaitTimeout ? TRequest.reTimedOut : TRequest.reCancelled;
            return new TByteBuffers();
         }
         // answered, maybe while the wait timed out
         lRequest.RequestComplete.WaitOne();
         // RequestError holds the hub's result or, after a lost connection, the timed-out code
         // added by CloseRequests.
         aResult = lRequest.RequestError;
         return lRequest.Responses;
      }

      internal void Request(TEventEntry aEventEntry, byte[] aRequest, Action<TEventEntry, TRequest> aOnResponse, int aTimeoutSeconds)
      {
         TRequest lRequest = new TRequest(Guid.NewGuid(), aOnResponse);
         TPendingRequest? lPending = SendRequest(aEventEntry, aRequest, lRequest);
         // Without a connection, the callback runs at once on the caller's thread.
         if (lPending == null)
         {
            lRequest.RequestError = TRequest.reNoResponders;
            aOnResponse(aEventEntry, lRequest);
         }
         else if (aTimeoutSeconds > 0)
         {
            // Without a positive time-out, the request waits for a response or for CloseRequests.
            // The timer is created under the lock that TakeRequest uses, so if the response came
            // first, the timer finds nothing to take when it fires.
            lock (fRequests)
            {
               lPending.Timer = new System.Threading.Timer((_) =>
               {
                  if (TakeRequest(lRequest.RequestID) != null)
                     lRequest.Close(aEventEntry);
               }, null, aTimeoutSeconds * 1000, Timeout.Infinite);
            }
         }
      }

      private void CompleteRequest(Guid aRequestID, List<byte[]> aResponses, int aResult)
      {
         // Responses for unknown or already finished requests are dropped.
         TPendingRequest? lPending = TakeRequest(aRequestID);
         if (lPending != null)
         {
            foreach (byte[] lResponse in aResponses)
               lPending.Request.AddResponse(lResponse);
            lPending.Request.RequestError = aResult;
            Finish(lPending);
         }
      }

      private static void Finish(TPendingRequest aPending)
      {
         // Callbacks run on the thread that finishes the request, which for responses is the
         // reader thread.
         if (aPending.Request.OnResponse != null)
            aPending.Request.OnResponse(aPending.EventEntry, aPending.Request);
         else
            aPending.Request.RequestComplete.Set();
      }

      private void CloseRequests()
      {
         List<TPendingRequest> lPendings;
         lock (fRequests)
         {
            // The table is copied and cleared under the lock, and the callbacks run outside it.
            lPendings = new List<TPendingRequest>(fRequests.Values);
            fRequests.Clear();
         }
         foreach (TPendingRequest lPending in lPendings)
         {
            lPending.Timer?.Dispose();
            // The timed-out code is OR-ed into the existing error value.
            lPending.Request.RequestError |= TRequest.reTimedOut;
            Finish(lPending);
         }
      }

      #endregion

      #region reading

      private static void ReadExactly(Stream aStream, byte[] aBuffer)
      {
         aStream.ReadExactly(aBuffer, 0, aBuffer.Length);
      }

      private void ReadPackets(Stream aStream)
      {
         try
         {
            byte[] lHeader = new byte[IMB5Protocol.HEADER_SIZE];
            while (true)
            {
               ReadExactly(aStream, lHeader);
               // The header is a magic byte followed by a 32-bit size in the machine's byte order.
               // A size of zero or more marks an event packet and a negative size a command
               // packet, so -12 means a 12-byte command body.
               if (lHeader[0] != IMB5Protocol.MAGIC)
                  throw new InvalidDataException("no packet start");
               int lSize = BitConverter.ToInt32(lHeader, 1);
               // Math.Abs of int.MinValue throws, and the outer catch treats that as a lost
               // stream.
               byte[] lBody = new byte[Math.Abs(lSize)];
               ReadExactly(aStream, lBody);
               // An error while handling one packet is reported and reading goes on. Only stream
               // errors end the loop.
               try
               {
                  if (lSize >= 0)
                     HandleEventPacket(new TByteBuffer(lBody));
                  else
                     HandleCommand(new TByteBuffer(lBody));
               }
               catch (Exception e)
               {
                  HandleException(e);
               }
            }
         }
         catch (Exception)
         {
            // the stream ended or broke
         }
         // This line is reached on every end of the loop, including when TryConnect or Disconnect
         // closed the stream.
         ConnectionLost(aStream);
      }

      private void HandleEventPacket(TByteBuffer aBuffer)
      {
         // Events whose ID has no entry are dropped.
         uint lEventID = aBuffer.BB_read_uint32();
         TEventEntry? lEventEntry;
         lock (fEntriesLock)
            fEventEntriesByID.TryGetValue(lEventID, out lEventEntry);
         lEventEntry?.HandleEvent(aBuffer);
      }

      private void HandleCommand(TByteBuffer aBuffer)
      {
         Guid lRequestID = Guid.Empty;
         List<byte[]> lPayloads = new List<byte[]>();
         string lEventName = "";
         uint lHubEventID = 0;
         // A command is a run of key/value fields. Later keys use the request ID, payloads, event
         // name and hub ID read before them in the same packet.
         while (aBuffer.Remaining > 0)
         {
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case IMB5Protocol.cmdWelcome:
                  aBuffer.BB_read_uint32();
                  // Reading the value keeps the buffer in step with the fields; only the signal
                  // itself is used.
                  fWelcome?.Set();
                  break;
               case IMB5Protocol.cmdRequestID:
                  lRequestID = aBuffer.BB_read_guid();
                  lPayloads = new List<byte[]>();
                  break;
               case IMB5Protocol.cmdPayload:
                  lPayloads.Add(aBuffer.BB_read_bytes());
                  break;
               case IMB5Protocol.cmdRequest:
                  {
                     uint lEventID = aBuffer.BB_read_uint32();
                     TEventEntry? lEventEntry;
                     lock (fEntriesLock)
                        fEventEntriesByID.TryGetValue(lEventID, out lEventEntry);
                     Guid lID = lRequestID;
                     byte[] lRequest = lPayloads.Count > 0 ? lPayloads[0] : Array.Empty<byte>();
                     if (lEventEntry != null)
                        Task.Run(() => lEventEntry.HandleRequest(lID, lRequest));
                     else
                        SendResponse(lID, new List<byte[]>(), TRequest.reOK);
                     break;
                  }
               case IMB5Protocol.cmdResponse:
                  CompleteRequest(lRequestID, lPayloads, aBuffer.BB_read_int32());
                  break;
               case IMB5Protocol.cmdEventName:
                  lEventName = aBuffer.BB_read_string();
                  break;
               case IMB5Protocol.cmdHubEventID:
                  lHubEventID = aBuffer.BB_read_uint32();
                  break;
               case IMB5Protocol.cmdNotice:
                  OnSubAndPub?.Invoke(this, lEventName, lHubEventID, aBuffer.BB_read_uint32());
                  break;
               default:
                  // Unknown keys are passed to BB_read_skip so that parsing can go on.
                  aBuffer.BB_read_skip(lKey);
                  break;
            }
         }
      }

      #endregion
   }
}
