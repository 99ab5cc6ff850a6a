// Stand-in for the hub's monitor side (IMB5ProtocolMonitor): a request for the whole state is
// answered on the private event it names with the records of the hub's one listener, its
// connections and its events; a close request ends that client's connection; a client that
// connects or leaves is told on the monitor events. Counters (events, bytes, packets) are not
// kept.
using System;
using System.Collections.Generic;
using SELLEVEX;

namespace imbhub
{
   public partial class THub
   {
      private const string MonitorEventName = "Hub.Monitor";

      private readonly Guid fListenerID = Guid.NewGuid();
      private int fConnects = 0;

      /// <summary>
      /// True for the event named "Hub.Monitor" or ending in ".Hub.Monitor".
      /// </summary>
      private static bool IsMonitorEvent(THubEvent aEvent)
      {
         return aEvent.Name.Equals(MonitorEventName, StringComparison.OrdinalIgnoreCase) || aEvent.Name.EndsWith("." + MonitorEventName, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Signals on every monitor event.
      /// </summary>
      private void SignalMonitor(byte[] aPayload)
      {
         List<THubEvent> lEvents = new List<THubEvent>();
         lock (fEvents)
         {
            foreach (THubEvent lEvent in fEvents.Values)
            {
               if (IsMonitorEvent(lEvent))
                  lEvents.Add(lEvent);
            }
         }
         foreach (THubEvent lEvent in lEvents)
            Signal(lEvent, aPayload);
      }

      /// <summary>
      /// Takes the requests a client signalled on a monitor event.
      /// </summary>
      private void HandleMonitorRequest(THubClient aClient, byte[] aPayload)
      {
         TByteBuffer lBuffer = new TByteBuffer(aPayload);
         while (lBuffer.Remaining > 0)
         {
            uint lKey = lBuffer.BB_read_uint32();
            switch (lKey)
            {
               case IMB5ProtocolMonitor.keyRequestInitialState:
                  {
                     string lEventName = lBuffer.BB_read_string();
                     Signal(GetEvent(aClient.Prefix.Length > 0 ? aClient.Prefix + "." + lEventName : lEventName), MonitorState());
                     break;
                  }
               case IMB5ProtocolMonitor.keyCloseConnection:
                  FindClient(lBuffer.BB_read_guid())?.Close();
                  break;
               default: lBuffer.BB_read_skip(lKey); break;
            }
         }
      }

      /// <summary>
      /// The records of the listener, the connections and the events.
      /// </summary>
      private byte[] MonitorState()
      {
         TByteBuffers lRecords = new TByteBuffers();
         lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyNewListener, fListenerID));
         lRecords.Add(TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyListenerName, "tcp://127.0.0.1:" + Port));
         lRecords.Add(TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyListenerState, "running"));
         lRecords.Add(TByteBuffer.BB_key_int32(IMB5ProtocolMonitor.keyListenerConnects, fConnects));
         List<THubClient> lClients;
         lock (fClients)
            lClients = new List<THubClient>(fClients);
         foreach (THubClient lClient in lClients)
         {
            if (lClient.UniqueClientID != Guid.Empty)
               lRecords.Add(MonitorConnection(lClient));
         }
         lock (fEvents)
         {
            foreach (THubEvent lEvent in fEvents.Values)
            {
               lRecords.Add(TByteBuffer.BB_key_uint32(IMB5ProtocolMonitor.keyNewEvent, lEvent.ID));
               lRecords.Add(TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyEventName, lEvent.Name));
               foreach (THubClient lClient in lEvent.Subscribers)
                  lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyEventSubscriber, lClient.UniqueClientID));
               foreach (THubClient lClient in lEvent.Publishers)
                  lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyEventPublisher, lClient.UniqueClientID));
               foreach (THubClient lClient in lEvent.Responders)
                  lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyEventResponder, lClient.UniqueClientID));
            }
         }
         return lRecords.Join();
      }

      /// <summary>
      /// The records of one connection.
      /// </summary>
      private byte[] MonitorConnection(THubClient aClient)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyNewConnection, aClient.UniqueClientID),
                                    TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyConnectionModelName, aClient.ModelName),
                                    TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyConnectionModelVersion, aClient.ModelVersion),
                                    TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyConnectionRemoteAddr, aClient.RemoteAddr),
                                    TByteBuffer.BB_key_uint32(IMB5ProtocolMonitor.keyConnectionState, IMB5ProtocolMonitor.csClient),
                                    TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyConnectionListener, fListenerID));
      }
   }
}
