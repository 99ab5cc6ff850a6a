/*
 * xUnit tests that drive TConnection and TEventEntry through the fixture's hub: plain events,
 * requests with their result codes, streams, client connect and disconnect notices, and recovery
 * after the hub is stopped and started again. Each connection sends on its own link, so tests
 * often make a throwaway request on a connection before relying on an earlier subscribe or respond
 * on it. The reply to that request comes back only after the hub has handled what was sent before
 * it. Handlers running on reader threads push what they receive onto BlockingCollections, and the
 * test thread takes it back with a timeout, so a lost message fails the test instead of hanging
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using SELLEVEX;
using Xunit;

namespace SELLEVEX.Tests
{
   /// <summary>
   /// All tests share one HubFixture, and each opens fresh connections with fHub.Connect(), so no
   /// test depends on another's subscriptions.
   /// </summary>
   public class ConnectionTests : IClassFixture<HubFixture>
   {
      private readonly HubFixture fHub;

      public ConnectionTests(HubFixture aHub)
      {
         fHub = aHub;
      }

      /// <summary>
      /// Takes the next item a handler queued, waiting up to 5000 ms. If the queue is still empty,
      /// the assert fails with "nothing arrived", so the null-forgiving return is reached only with
      /// an item in hand.
      /// </summary>
      private static T Wait<T>(BlockingCollection<T> aQueue)
      {
         Assert.True(aQueue.TryTake(out T? lItem, 5000), "nothing arrived");
         return lItem!;
      }

      [Fact]
      public void EventReachesSubscribersButNotOneThatUnsubscribed()
      {
         TConnection lSender = fHub.Connect();
         TConnection lReceiver = fHub.Connect();
         TConnection lLeaver = fHub.Connect();
         BlockingCollection<string> lReceived = new BlockingCollection<string>();
         BlockingCollection<string> lLeft = new BlockingCollection<string>();
         TEventEntry lReceiverEntry = lReceiver.EventEntry("test.event").Subscribe();
         // The handler tags the body with the entry's own name, so the expected text shows the
         // name as subscribed, "test.event", even though the sender used "Test.Event".
         lReceiverEntry.OnEvent += (e, b) => lReceived.Add(e.EventName + ":" + b.BB_read_string());
         // the hub knows names in any case: so does the connection, one entry to a name
         Assert.Same(lReceiverEntry, lReceiver.EventEntry("TEST.Event"));
         TEventEntry lLeaverEntry = lLeaver.EventEntry("test.event").Subscribe();
         lLeaverEntry.OnEvent += (e, b) => lLeft.Add(b.BB_read_string());
         // A handler is hung on the leaver before unsubscribing, so anything that lands in lLeft
         // means the hub still routed the event to it.
         lLeaverEntry.UnSubscribe();
         // the unsubscribe travels on its own connection: a request on it comes back after it
         lLeaver.EventEntry("nobody").Request(new byte[0], out _);
         // Same barrier for the receiver's subscribe, so the event below cannot overtake it.
         lReceiver.EventEntry("test.nobody").Request(new byte[0], out _);
         lSender.EventEntry("Test.Event").SignalEvent(TByteBuffer.BB_string("hello"));
         Assert.Equal("test.event:hello", Wait(lReceived));
         // After the receiver's copy has arrived, the leaver gets 300 ms more; any item in lLeft
         // fails the test.
         Assert.False(lLeft.TryTake(out _, 300));
      }

      [Fact]
      public void RequestsGetTheAnswersOrTheirErrorCodes()
      {
         TConnection lRequester = fHub.Connect();
         TConnection lResponder = fHub.Connect();
         TEventEntry lService = lResponder.EventEntry("test.service");
         // Setting done to true marks the request as answered here; the returned buffer is the
         // answer, here "re:" plus the request's string, so "q" becomes "re:q".
         lService.Respond().OnRequest += (TEventEntry e, Guid id, TByteBuffer b, ref bool done) =>
         {
            done = true;
            return TByteBuffer.BB_string("re:" + b.BB_read_string());
         };
         // the respond travels on the responder's connection: a request on it comes back after it
         lResponder.EventEntry("test.nobody").Request(new byte[0], out _);
         // The result code comes back through lResult and the answers as a TByteBuffers, and
         // Single() demands exactly one answer buffer.
         TByteBuffers lResponses = lRequester.EventEntry("test.service").Request(TByteBuffer.BB_string("q"), out int lResult, 5);
         Assert.Equal(TRequest.reOK, lResult);
         Assert.Equal("re:q", new TByteBuffer(lResponses.Buffers.Single()).BB_read_string());

         // No entry responds on test.nobody, so the code is reNoResponders.
         lRequester.EventEntry("test.nobody").Request(new byte[0], out lResult, 5);
         Assert.Equal(TRequest.reNoResponders, lResult);
         // a string request that is not answered gives no lines at all
         Assert.Null(lRequester.EventEntry("test.nobody").RequestString());

         // a request made in an event handler, on the reader thread, is refused at once
         BlockingCollection<int> lInHandler = new BlockingCollection<int>();
         lResponder.EventEntry("test.trigger").Subscribe().OnEvent += (e, b) =>
         {
            // This handler runs on the responder's reader thread, the same thread that would have
            // to deliver the answer. The code is queued instead of asserted here, so the check
            // happens on the test's thread.
            lService.Request(new byte[0], out int lHandlerResult, 5);
            lInHandler.Add(lHandlerResult);
         };
         lResponder.EventEntry("test.nobody").Request(new byte[0], out _);
         // A one-byte body, which the handler ignores; only the arrival of the event matters.
         lRequester.EventEntry("test.trigger").SignalEvent(new byte[] { 0 });
         Assert.Equal(TRequest.reRequestOnIMBReaderThread, Wait(lInHandler));

         // the private event answers string requests
         lResponder.EventEntry(lResponder.PrivateEventName, false, true).Respond().OnStringRequest += (s) => "line 1\nline 2\n";
         lResponder.EventEntry("test.nobody").Request(new byte[0], out _);
         // The requester reaches the private event by a name built from the responder's
         // UniqueClientID: "Clients.", then the GUID as 32 upper-case hex digits without dashes,
         // then ".Private".
         Assert.Equal(new[] { "line 1", "line 2" }, lRequester.EventEntry("Clients." + lResponder.UniqueClientID.ToString("N").ToUpper() + ".Private").RequestString());
      }

      [Fact]
      public void StreamLargerThanOneEventArrivesWhole()
      {
         TConnection lSender = fHub.Connect();
         TConnection lReceiver = fHub.Connect();
         BlockingCollection<byte[]> lStreams = new BlockingCollection<byte[]>();
         TEventEntry lEntry = lReceiver.EventEntry("test.stream").Subscribe();
         // OnStreamCreate supplies the stream the chunks are written into. OnStreamEnd hands that
         // same stream back, so it can be cast to MemoryStream and read whole.
         lEntry.OnStreamCreate += (e, n) => new MemoryStream();
         lEntry.OnStreamEnd += (e, n, s, c) => lStreams.Add(((MemoryStream)s).ToArray());
         lReceiver.EventEntry("test.nobody").Request(new byte[0], out _);
         // Three full chunks plus 17 bytes, so the last chunk is partial. The cast of i * 7 to
         // byte wraps, so byte values vary with position and a dropped or reordered chunk changes
         // the result.
         byte[] lData = Enumerable.Range(0, 3 * TEventEntry.STREAM_CHUNK_SIZE + 17).Select(i => (byte)(i * 7)).ToArray();
         lSender.EventEntry("test.stream").SignalEventOrStream(lData, 1000);
         // The whole array must come back in one piece, which shows the chunks were joined in
         // order.
         Assert.Equal(lData, Wait(lStreams));
      }

      [Fact]
      public void ClientsTellOfConnectAndDisconnect()
      {
         TConnection lWatcher = fHub.Connect();
         // lOther is connected only later through Connect, after the watcher is linked and the
         // handlers are in place, so its connect notice cannot come too early.
         TConnection lOther = new TConnectionTCP("test", "1", "world", "", "127.0.0.1", fHub.Hub.Port, false);
         // MCHub's callbacks are shared by the whole process: only lOther's are looked at
         BlockingCollection<string> lSeen = new BlockingCollection<string>();
         Action<Guid> lOnConnect = (id) => { if (id == lOther.UniqueClientID) lSeen.Add("connect"); };
         Action<Guid> lOnDisconnect = (id) => { if (id == lOther.UniqueClientID) lSeen.Add("disconnect"); };
         MCHub.OnConnect += lOnConnect;
         MCHub.OnDisconnect += lOnDisconnect;
         // Link hooks lWatcher into MCHub's notices; the request that follows is the usual
         // barrier, so the link is in place before lOther connects.
         Assert.True(MCHub.Link(lWatcher));
         lWatcher.EventEntry("test.nobody").Request(new byte[0], out _);
         Assert.True(lOther.Connect(true, 5));
         Assert.Equal("connect", Wait(lSeen));
         lOther.Disconnect();
         Assert.Equal("disconnect", Wait(lSeen));
         // MCHub's events are static, so unlinking and removing both handlers keeps them from
         // running for every later test in the process.
         MCHub.UnLink(lWatcher);
         MCHub.OnConnect -= lOnConnect;
         MCHub.OnDisconnect -= lOnDisconnect;
      }
   }
}

namespace SELLEVEX.Tests
{
   /// <summary>
   /// Uses a hub of its own instead of the fixture's, because the test stops the hub and starts a
   /// new one.
   /// </summary>
   public class RecoveryTests
   {
      [Fact]
      public void LostConnectionRecoversWithItsSubscriptions()
      {
         imbhub.THub lHub = new imbhub.THub(0);
         lHub.Start();
         // The port of the first hub is kept, so the second hub can be created on the same port
         // the receiver was connected to.
         int lPort = lHub.Port;
         TConnection lReceiver = new TConnectionTCP("test", "1", "world", "", "127.0.0.1", lPort, false);
         Assert.True(lReceiver.Connect(true, 5));
         BlockingCollection<string> lSeen = new BlockingCollection<string>();
         // The handlers queue markers in the order things happen: disconnect first, then recover,
         // then the event sent after recovery.
         lReceiver.OnDisconnect += (c) => { lSeen.Add("disconnect"); return true; };
         lReceiver.OnRecover += (c, q) => { lSeen.Add("recover"); return true; };
         // The subscription is made before the hub goes down; only if recovery restores it can the
         // final event reach this handler.
         lReceiver.EventEntry("test.event").Subscribe().OnEvent += (e, b) => lSeen.Add(b.BB_read_string());
         lHub.Dispose();
         Assert.True(lSeen.TryTake(out string? lFirst, 5000));
         Assert.Equal("disconnect", lFirst);
         lHub = new imbhub.THub(lPort);
         lHub.Start();
         // Recovery is given 10000 ms, twice the wait used for the other steps.
         Assert.True(lSeen.TryTake(out string? lSecond, 10000));
         Assert.Equal("recover", lSecond);
         TConnection lSender = new TConnectionTCP("test", "1", "world", "", "127.0.0.1", lPort, false);
         Assert.True(lSender.Connect(true, 5));
         // Sent from a new connection on the new hub, so it reaches the receiver only through the
         // restored subscription.
         lSender.EventEntry("test.event").SignalEvent(TByteBuffer.BB_string("after"));
         Assert.True(lSeen.TryTake(out string? lThird, 5000));
         Assert.Equal("after", lThird);
         lReceiver.Disconnect();
         lSender.Disconnect();
         lHub.Dispose();
      }
   }
}
