// Stand-in for the hub's monitor side (IMB5ProtocolMonitor): a request for the whole state is
// answered on the private event it names with the records of the hub's one listener, its
// connections and its events; a close request ends that client's connection; a client that
// connects or leaves, or defines, subscribes, publishes, responds to an event or ends that, is
// told on the monitor events. Counters (events, bytes, packets) are not kept.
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
               lRecords.Add(MonitorEvent(lEvent));
         }
         return lRecords.Join();
      }

      /// <summary>
      /// The records of one event: its id, its name, and its subscribers, publishers and
      /// responders.
      /// </summary>
      private byte[] MonitorEvent(THubEvent aEvent)
      {
         TByteBuffers lRecords = new TByteBuffers(TByteBuffer.BB_key_uint32(IMB5ProtocolMonitor.keyNewEvent, aEvent.ID));
         lRecords.Add(TByteBuffer.BB_key_string(IMB5ProtocolMonitor.keyEventName, aEvent.Name));
         lock (fEvents)
         {
            foreach (THubClient lClient in aEvent.Subscribers)
               lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyEventSubscriber, lClient.UniqueClientID));
            foreach (THubClient lClient in aEvent.Publishers)
               lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyEventPublisher, lClient.UniqueClientID));
            foreach (THubClient lClient in aEvent.Responders)
               lRecords.Add(TByteBuffer.BB_key_guid(IMB5ProtocolMonitor.keyEventResponder, lClient.UniqueClientID));
         }
         return lRecords.Join();
      }

      /// <summary>
      /// Takes aClient off the subscribers, publishers or responders of aEvent, as the command
      /// aCommand (unsubscribe, unpublish or unrespond) does, and gives the records that tell it:
      /// the event selected and the client removed; none when aClient was not on. Called under
      /// the lock of the events.
      /// </summary>
      private static byte[] MonitorEnd(THubEvent aEvent, THubClient aClient, uint aCommand)
      {
         (HashSet<THubClient> lClients, uint lKey) = aCommand switch
         {
            IMB5Protocol.cmdUnSubscribe => (aEvent.Subscribers, IMB5ProtocolMonitor.keyEventRemovedSubscriber),
            IMB5Protocol.cmdUnPublish => (aEvent.Publishers, IMB5ProtocolMonitor.keyEventRemovedPublisher),
            _ => (aEvent.Responders, IMB5ProtocolMonitor.keyEventRemovedResponder)
         };
         if (!lClients.Remove(aClient))
            return Array.Empty<byte>();
         return TByteBuffer.BB_join(TByteBuffer.BB_key_uint32(IMB5ProtocolMonitor.keyChangedEvent, aEvent.ID), TByteBuffer.BB_key_guid(lKey, aClient.UniqueClientID));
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
