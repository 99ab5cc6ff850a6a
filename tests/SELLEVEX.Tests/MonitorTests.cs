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
   /// record codes and value types of TMonHub.HandleMonitorEvent.
   /// </summary>
   public class MonitorTests : IClassFixture<HubFixture>
   {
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
         aEventEntry.OnEvent += (e, b) => lPayloads.Add(b.Buffer[b.Offset..b.Limit]);
         aConnection.EventEntry("test.nobody").Request(new byte[0], out _);
         return lPayloads;
      }

      private static byte[] Wait(BlockingCollection<byte[]> aPayloads)
      {
         Assert.True(aPayloads.TryTake(out byte[]? lPayload, 5000), "nothing signalled");
         return lPayload!;
      }

      /// <summary>
      /// A monitor payload as "code:value" lines, each value read as TMonHub reads that code;
      /// fails on a code TMonHub does not read.
      /// </summary>
      private static List<string> Records(byte[] aPayload)
      {
         List<string> lRecords = new List<string>();
         TByteBuffer lBuffer = new TByteBuffer(aPayload);
         while (lBuffer.Remaining > 0)
         {
            uint lCode = lBuffer.BB_read_uint32();
            string lValue;
            switch (lCode)
            {
               case 8650: case 8250: case 8346: case 8338: case 8442: case 8458: case 8490:
                  lValue = lBuffer.BB_read_guid().ToString();
                  break;
               case 8666: case 8138: case 8274: case 8282: case 8298: case 8434:
                  lValue = lBuffer.BB_read_string();
                  break;
               case 8144:
                  lValue = lBuffer.BB_read_int32().ToString();
                  break;
               case 8304: case 8408:
                  lValue = lBuffer.BB_read_uint32().ToString();
                  break;
               default:
                  throw new Xunit.Sdk.XunitException("a code TMonHub does not read: " + lCode);
            }
            lRecords.Add(lCode + ":" + lValue);
         }
         return lRecords;
      }

      /// <summary>
      /// The records after the selector record aSelector up to the next selector.
      /// </summary>
      private static List<string> Selected(List<string> aRecords, string aSelector)
      {
         int lIndex = aRecords.IndexOf(aSelector);
         Assert.True(lIndex >= 0, "no " + aSelector);
         string[] lSelectors = { "8650:", "8250:", "8408:" };
         return aRecords.Skip(lIndex + 1).TakeWhile((r) => !lSelectors.Any((s) => r.StartsWith(s))).ToList();
      }

      [Fact]
      public void InitialStateHoldsTheListenerConnectionsAndEvents()
      {
         TConnection lMonitor = fHub.Connect("monitor");
         TConnection lOther = fHub.Connect("other");
         lOther.EventEntry("test.monitored").Subscribe();
         lOther.EventEntry("test.nobody").Request(new byte[0], out _);
         Listen(lMonitor, lMonitor.MonitorEventName, out TEventEntry lMonitorEvent);
         BlockingCollection<byte[]> lState = Listen(lMonitor, lMonitor.PrivateEventName, out TEventEntry lPrivateEvent);

         lMonitor.WritePacket(IMB5Protocol.EventPacket(lMonitorEvent.EventID, IMB5ProtocolMonitor.RequestInitialState(lPrivateEvent.EventName)));
         List<string> lRecords = Records(Wait(lState));

         string lListener = lRecords.Single((r) => r.StartsWith("8650:"));
         Assert.Contains("8666:tcp://127.0.0.1:" + fHub.Hub.Port, Selected(lRecords, lListener));
         Assert.Equal(new[] { "8274:other", "8282:1", "8304:2", "8338:" + lListener.Substring(5) },
                      Selected(lRecords, "8250:" + lOther.UniqueClientID).Where((r) => !r.StartsWith("8298:")));
         Assert.StartsWith("8298:127.0.0.1:", Selected(lRecords, "8250:" + lOther.UniqueClientID).Single((r) => r.StartsWith("8298:")));
         string lEvent = lRecords[lRecords.IndexOf("8434:world.test.monitored") - 1];
         Assert.StartsWith("8408:", lEvent);
         Assert.Equal(new[] { "8434:world.test.monitored", "8442:" + lOther.UniqueClientID, "8458:" + lOther.UniqueClientID }, Selected(lRecords, lEvent));
         lMonitor.Disconnect();
         lOther.Disconnect();
      }

      [Fact]
      public void CloseRequestEndsThatClientsConnection()
      {
         TConnection lMonitor = fHub.Connect("monitor");
         TConnection lClosed = new TConnectionTCP("closed", "1", "world", "", "127.0.0.1", fHub.Hub.Port, false);
         BlockingCollection<string> lDisconnected = new BlockingCollection<string>();
         // false: no recovery after the hub closed it
         lClosed.OnDisconnect += (c) => { lDisconnected.Add("disconnected"); return false; };
         Assert.True(lClosed.Connect(true, 5));
         BlockingCollection<byte[]> lNews = Listen(lMonitor, lMonitor.MonitorEventName, out TEventEntry lMonitorEvent);

         lMonitor.WritePacket(IMB5Protocol.EventPacket(lMonitorEvent.EventID, IMB5ProtocolMonitor.CloseConnection(lClosed.UniqueClientID)));
         Assert.True(lDisconnected.TryTake(out _, 5000), "not disconnected");
         Assert.False(lClosed.Connected);
         // the monitors hear of it, as TMonHub removes a connection
         while (!Records(Wait(lNews)).Contains("8346:" + lClosed.UniqueClientID))
         {
         }
         Assert.Null(fHub.Hub.FindClient(lClosed.UniqueClientID));
         lMonitor.Disconnect();
      }
   }
}
