/*
 * Checks the hub's monitor protocol. It encodes requests with IMB5ProtocolMonitor, sends them as
 * event packets on a connection's monitor event, and decodes the answers into "key:value" strings.
 * Listen queues raw payloads, and Records turns each payload into an ordered list, reading every
 * value with the type its key needs. Selected cuts out the records that follow one selector (new
 * listener, new connection or new event) up to the next one, and RequestState combines these to
 * ask for the initial state. The tests compare these string lists, so the order of records within
 * a section matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// The hub's monitor as 008's TMonHub uses it: its requests made as TMonHub makes them
   /// (IMB5ProtocolMonitor in an event packet on the monitor event), the answers read with the
   /// keys of IMB5ProtocolMonitor and the value types TMonHub.HandleMonitorEvent reads them as.
   /// </summary>
   public class MonitorTests : IClassFixture<HubFixture>
   {
      /// <summary>
      /// The hub shared by all tests of this class.
      /// </summary>
      private readonly HubFixture fHub;

      public MonitorTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      /// <summary>
      /// The payloads signalled on an event of aConnection, from when the hub has the
      /// subscription; subscribed as TMonHub.Subscribe does.
      /// </summary>
      private static BlockingCollection<byte[]> Listen(TConnection aConnection, string aEventName, out TEventEntry aEventEntry)
      {
         BlockingCollection<byte[]> lPayloads = new BlockingCollection<byte[]>();
         aEventEntry = aConnection.EventEntry(aEventName, false, true).Subscribe();
         // A range on an array makes a new array, so each queued payload holds only its bytes from
         // Offset up to Limit.
         aEventEntry.OnEvent += (e, b) => lPayloads.Add(b.Buffer[b.Offset..b.Limit]);
         // The request's round trip means the hub has the subscription before Listen returns, so
         // later signals aren't missed.
         aConnection.EventEntry("test.nobody").Request(new byte[0], out _);
         return lPayloads;
      }

      private static byte[] Wait(BlockingCollection<byte[]> aPayloads)
      {
         // Fails with "nothing signalled" after 5 seconds.
         Assert.True(aPayloads.TryTake(out byte[]? lPayload, 5000), "nothing signalled");
         return lPayload!;
      }

      /// <summary>
      /// The records of the first payload signalled that holds aRecord.
      /// </summary>
      private static List<string> WaitFor(BlockingCollection<byte[]> aPayloads, string aRecord)
      {
         // Skips whole payloads until one holds aRecord, and returns all that payload's records,
         // including those before aRecord.
         List<string> lRecords;
         do
            lRecords = Records(Wait(aPayloads));
         while (!lRecords.Contains(aRecord));
         return lRecords;
      }

      private static string Record(uint aKey, object aValue)
      {
         // A Guid formats with hyphens and no colon, so splitting a record on ':' yields the key
         // and then the whole value.
         return aKey + ":" + aValue;
      }

      /// <summary>
      /// A monitor payload as "key:value" lines, each value read as TMonHub reads that key;
      /// fails on a key TMonHub does not read.
      /// </summary>
      private static List<string> Records(byte[] aPayload)
      {
         List<string> lRecords = new List<string>();
         TByteBuffer lBuffer = new TByteBuffer(aPayload);
         // Each record is a uint32 key followed by a value whose type depends on the key.
         while (lBuffer.Remaining > 0)
         {
            uint lKey = lBuffer.BB_read_uint32();
            object lValue;
            switch (lKey)
            {
               case IMB5ProtocolMonitor.keyNewListener:
               case IMB5ProtocolMonitor.keyNewConnection:
               case IMB5ProtocolMonitor.keyRemovedConnection:
               case IMB5ProtocolMonitor.keyConnectionListener:
               case IMB5ProtocolMonitor.keyEventSubscriber:
               case IMB5ProtocolMonitor.keyEventPublisher:
               case IMB5ProtocolMonitor.keyEventResponder:
               case IMB5ProtocolMonitor.keyEventRemovedSubscriber:
               case IMB5ProtocolMonitor.keyEventRemovedPublisher:
               case IMB5ProtocolMonitor.keyEventRemovedResponder:
                  // Listener, connection and client IDs are read as Guids.
                  lValue = lBuffer.BB_read_guid();
                  break;
               case IMB5ProtocolMonitor.keyListenerName:
               case IMB5ProtocolMonitor.keyListenerState:
               case IMB5ProtocolMonitor.keyConnectionModelName:
               case IMB5ProtocolMonitor.keyConnectionModelVersion:
               case IMB5ProtocolMonitor.keyConnectionRemoteAddr:
               case IMB5ProtocolMonitor.keyEventName:
                  lValue = lBuffer.BB_read_string();
                  break;
               case IMB5ProtocolMonitor.keyListenerConnects:
                  // The listener's connect count is read as int32.
                  lValue = lBuffer.BB_read_int32();
                  break;
               case IMB5ProtocolMonitor.keyConnectionState:
               case IMB5ProtocolMonitor.keyNewEvent:
               case IMB5ProtocolMonitor.keyChangedEvent:
                  // The connection state and the IDs of new and changed events are read as uint32.
                  lValue = lBuffer.BB_read_uint32();
                  break;
               default:
                  // A key of unknown type leaves the value's length unknown, so the rest of the
                  // payload can't be read.
                  throw new Xunit.Sdk.XunitException("a key TMonHub does not read: " + lKey);
            }
            lRecords.Add(Record(lKey, lValue));
         }
         return lRecords;
      }

      /// <summary>
      /// The records after the selector record aSelector up to the next selector.
      /// </summary>
      private static List<string> Selected(List<string> aRecords, string aSelector)
      {
         // Uses the first match of aSelector.
         int lIndex = aRecords.IndexOf(aSelector);
         Assert.True(lIndex >= 0, "no " + aSelector);
         // With an empty value, each selector is just "key:", so StartsWith matches that key with
         // any value; removed connections don't end a section.
         string[] lSelectors = { Record(IMB5ProtocolMonitor.keyNewListener, ""), Record(IMB5ProtocolMonitor.keyNewConnection, ""), Record(IMB5ProtocolMonitor.keyNewEvent, "") };
         // Skipping lIndex + 1 leaves the selector itself out.
         return aRecords.Skip(lIndex + 1).TakeWhile((r) => !lSelectors.Any((s) => r.StartsWith(s))).ToList();
      }

      /// <summary>
      /// The records of the whole state, asked as TMonHub.SignalRequestInitialState asks; aNews
      /// gets what the monitor event signals from before the request.
      /// </summary>
      private static List<string> RequestState(TConnection aMonitor, out BlockingCollection<byte[]> aNews)
      {
         // The monitor event is listened to before the request, so aNews gets everything signalled
         // from then on.
         aNews = Listen(aMonitor, aMonitor.MonitorEventName, out TEventEntry lMonitorEvent);
         // The answer comes on the private event, whose name goes in the request.
         BlockingCollection<byte[]> lState = Listen(aMonitor, aMonitor.PrivateEventName, out TEventEntry lPrivateEvent);
         aMonitor.WritePacket(IMB5Protocol.EventPacket(lMonitorEvent.EventID, IMB5ProtocolMonitor.RequestInitialState(lPrivateEvent.EventName)));
         // The first payload on the private event is taken as the whole state.
         return Records(Wait(lState));
      }

      [Fact]
      public void InitialStateHoldsTheListenerConnectionsAndEvents()
      {
         TConnection lMonitor = fHub.Connect("monitor");
         TConnection lOther = fHub.Connect("other");
         lOther.EventEntry("test.monitored").Subscribe();
         // The round trip puts the subscription at the hub before the state is asked for.
         lOther.EventEntry("test.nobody").Request(new byte[0], out _);

         List<string> lRecords = RequestState(lMonitor, out _);

         // Single requires exactly one listener in the state.
         string lListener = lRecords.Single((r) => r.StartsWith(Record(IMB5ProtocolMonitor.keyNewListener, "")));
         // The listener's name is the tcp URI on the fixture's port.
         Assert.Contains(Record(IMB5ProtocolMonitor.keyListenerName, "tcp://127.0.0.1:" + fHub.Hub.Port), Selected(lRecords, lListener));
         string lRemoteAddr = Record(IMB5ProtocolMonitor.keyConnectionRemoteAddr, "");
         List<string> lConnection = Selected(lRecords, Record(IMB5ProtocolMonitor.keyNewConnection, lOther.UniqueClientID));
         // All records but the remote address are compared in order; the address is checked by
         // prefix only, since the client's port varies.
         Assert.Equal(new[] { Record(IMB5ProtocolMonitor.keyConnectionModelName, "other"), Record(IMB5ProtocolMonitor.keyConnectionModelVersion, "1"),
                              Record(IMB5ProtocolMonitor.keyConnectionState, IMB5ProtocolMonitor.csClient),
                              Record(IMB5ProtocolMonitor.keyConnectionListener, lListener.Split(':')[1]) },
                      lConnection.Where((r) => !r.StartsWith(lRemoteAddr)));
         Assert.StartsWith(lRemoteAddr + "127.0.0.1:", lConnection.Single((r) => r.StartsWith(lRemoteAddr)));
         // The record before the event's name is its new-event selector; the name carries the
         // "world." prefix the connections were given.
         string lEvent = lRecords[lRecords.IndexOf(Record(IMB5ProtocolMonitor.keyEventName, "world.test.monitored")) - 1];
         Assert.StartsWith(Record(IMB5ProtocolMonitor.keyNewEvent, ""), lEvent);
         Assert.Equal(new[] { Record(IMB5ProtocolMonitor.keyEventName, "world.test.monitored"), Record(IMB5ProtocolMonitor.keyEventSubscriber, lOther.UniqueClientID),
                              Record(IMB5ProtocolMonitor.keyEventPublisher, lOther.UniqueClientID) },
                      Selected(lRecords, lEvent));
         lMonitor.Disconnect();
         lOther.Disconnect();
      }

      [Fact]
      public void MonitorHearsEventsSubscribedAndEndedAfterItsState()
      {
         TConnection lMonitor = fHub.Connect("monitor");
         TConnection lOther = fHub.Connect("other");
         // The state is asked for before test.followed exists, and lNews collects what is
         // signalled from then on.
         Assert.DoesNotContain(Record(IMB5ProtocolMonitor.keyEventName, "world.test.followed"), RequestState(lMonitor, out BlockingCollection<byte[]> lNews));
         Guid lOtherID = lOther.UniqueClientID;

         // defined, published and subscribed: the event as TMonHub adds it, with its name and clients
         TEventEntry lFollowed = lOther.EventEntry("test.followed").Subscribe();
         // lAdded[0] is the new-event record, whose value is the event ID used in the later
         // checks.
         List<string> lAdded = WaitFor(lNews, Record(IMB5ProtocolMonitor.keyEventSubscriber, lOtherID));
         string lEventID = lAdded[0].Split(':')[1];
         Assert.Equal(new[] { Record(IMB5ProtocolMonitor.keyNewEvent, lEventID), Record(IMB5ProtocolMonitor.keyEventName, "world.test.followed"),
                              Record(IMB5ProtocolMonitor.keyEventSubscriber, lOtherID), Record(IMB5ProtocolMonitor.keyEventPublisher, lOtherID) },
                      lAdded);
         // unsubscribed: the known event selected and the subscriber removed
         lFollowed.UnSubscribe();
         // An unsubscribe arrives as the known event's changed-event selector followed by the
         // removed subscriber.
         Assert.Equal(new[] { Record(IMB5ProtocolMonitor.keyChangedEvent, lEventID), Record(IMB5ProtocolMonitor.keyEventRemovedSubscriber, lOtherID) },
                      WaitFor(lNews, Record(IMB5ProtocolMonitor.keyEventRemovedSubscriber, lOtherID)));
         // left: its publication ended before its connection is removed
         lOther.Disconnect();
         // A disconnect ends the publication first and then removes the connection, all in the one
         // payload.
         Assert.Equal(new[] { Record(IMB5ProtocolMonitor.keyChangedEvent, lEventID), Record(IMB5ProtocolMonitor.keyEventRemovedPublisher, lOtherID),
                              Record(IMB5ProtocolMonitor.keyRemovedConnection, lOtherID) },
                      WaitFor(lNews, Record(IMB5ProtocolMonitor.keyRemovedConnection, lOtherID)));
         lMonitor.Disconnect();
      }

      [Fact]
      public void CloseRequestEndsThatClientsConnection()
      {
         TConnection lMonitor = fHub.Connect("monitor");
         // Built without the fixture's Connect, so the handler is attached before the connection
         // opens.
         TConnection lClosed = new TConnectionTCP("closed", "1", "world", "", "127.0.0.1", fHub.Hub.Port, false);
         BlockingCollection<string> lDisconnected = new BlockingCollection<string>();
         // false: no recovery after the hub closed it
         lClosed.OnDisconnect += (c) => { lDisconnected.Add("disconnected"); return false; };
         Assert.True(lClosed.Connect(true, 5));
         BlockingCollection<byte[]> lNews = Listen(lMonitor, lMonitor.MonitorEventName, out TEventEntry lMonitorEvent);

         // The close request names the client by its UniqueClientID and is sent on the monitor
         // event.
         lMonitor.WritePacket(IMB5Protocol.EventPacket(lMonitorEvent.EventID, IMB5ProtocolMonitor.CloseConnection(lClosed.UniqueClientID)));
         Assert.True(lDisconnected.TryTake(out _, 5000), "not disconnected");
         Assert.False(lClosed.Connected);
         // the monitors hear of it, as TMonHub removes a connection
         WaitFor(lNews, Record(IMB5ProtocolMonitor.keyRemovedConnection, lClosed.UniqueClientID));
         // After the close, the hub no longer finds the client.
         Assert.Null(fHub.Hub.FindClient(lClosed.UniqueClientID));
         lMonitor.Disconnect();
      }
   }
}
