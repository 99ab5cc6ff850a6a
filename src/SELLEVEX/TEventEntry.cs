using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SELLEVEX
{
   /// <summary>
   /// Answers a request on an event; the returned bytes, when not null, go back to the requester.
   /// A responder that handled the request sets aDone.
   /// </summary>
   public delegate byte[]? TOnRequest(TEventEntry aEventEntry, Guid aRequestID, TByteBuffer aRequestData, ref bool aDone);

   /// <summary>
   /// One named event on a connection: subscribe to it, signal on it, send requests to its
   /// responders or answer them. Names are relative to the connection's prefix. Handlers of events
   /// run on the connection's reader thread; request handlers run on the thread pool.
   /// </summary>
   public class TEventEntry : TStreamCache
   {
      public const uint keyStringRequest = (1 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStringResponse = (2 << 3) | TByteBuffer.wtLengthDelimited;
      public const int STREAM_CHUNK_SIZE = 512 * 1024;
      public const int DEFAULT_STREAM_THRESHOLD = 400 * 1024;

      private readonly TConnection fConnection;
      private readonly string fFullName;
      private readonly uint fEventID;
      private int fSubscribers = 0;
      private int fResponders = 0;
      private bool fPublished = false;

      public Action<TEventEntry, TByteBuffer>? OnEvent;
      public Func<TEventEntry, string, Stream?>? OnStreamCreate;
      public Action<TEventEntry, string, Stream, bool>? OnStreamEnd;
      public TOnRequest? OnRequest;
      public Func<string, string>? OnStringRequest;
      public Action<TEventEntry, Guid, string, string, uint>? OnLog;
      public Action<TEventEntry>? OnCounterStart;
      public Action<TEventEntry>? OnCounterStop;
      public Action<TEventEntry, int>? OnCounterError;

      public TEventEntry(TConnection aConnection, string aFullName, uint aEventID)
      {
         fConnection = aConnection;
         fFullName = aFullName;
         fEventID = aEventID;
      }

      public TConnection Connection => fConnection;
      public uint EventID => fEventID;
      public string FullName => fFullName;
      /// <summary>
      /// The name without the connection's prefix.
      /// </summary>
      public string EventName => fFullName.StartsWith(fConnection.Prefix + ".") ? fFullName.Substring(fConnection.Prefix.Length + 1) : fFullName;
      public bool IsSubscribed => fSubscribers > 0;
      public bool IsPublished => fPublished;
      public bool IsResponder => fResponders > 0;

      #region subscribe, publish and respond

      /// <summary>
      /// Subscriptions are counted: the hub is told on the first and, by UnSubscribe, on the last.
      /// </summary>
      public TEventEntry Subscribe()
      {
         if (Interlocked.Increment(ref fSubscribers) == 1)
            fConnection.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdSubscribe, fEventID));
         return this;
      }

      public TEventEntry UnSubscribe()
      {
         if (fSubscribers > 0 && Interlocked.Decrement(ref fSubscribers) == 0)
            fConnection.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdUnSubscribe, fEventID));
         return this;
      }

      public TEventEntry Publish()
      {
         if (!fPublished)
         {
            fPublished = true;
            fConnection.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdPublish, fEventID));
         }
         return this;
      }

      public void UnPublish()
      {
         if (fPublished)
         {
            fPublished = false;
            fConnection.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdUnPublish, fEventID));
         }
      }

      public TEventEntry Respond()
      {
         if (Interlocked.Increment(ref fResponders) == 1)
            fConnection.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdRespond, fEventID));
         return this;
      }

      public TEventEntry UnRespond()
      {
         if (fResponders > 0 && Interlocked.Decrement(ref fResponders) == 0)
            fConnection.WriteCommand(TByteBuffer.BB_key_uint32(IMB5Protocol.cmdUnRespond, fEventID));
         return this;
      }

      public TEventEntry RegisterEvent()
      {
         return Publish();
      }

      public void UnRegisterEvent()
      {
         UnPublish();
      }

      /// <summary>
      /// Drops the handlers of incoming streams.
      /// </summary>
      public void ClearStreamEventHandlers()
      {
         OnStreamCreate = null;
         OnStreamEnd = null;
      }

      public void ClearAllEventHandlers()
      {
         OnEvent = null;
         OnStreamCreate = null;
         OnStreamEnd = null;
         OnRequest = null;
         OnStringRequest = null;
         OnLog = null;
         OnCounterStart = null;
         OnCounterStop = null;
         OnCounterError = null;
      }

      /// <summary>
      /// The commands that put this entry's state on a (new) hub connection.
      /// </summary>
      internal byte[] StateCommands()
      {
         return TByteBuffer.BB_join(
            TByteBuffer.BB_key_string(IMB5Protocol.cmdEventName, fFullName),
            TByteBuffer.BB_key_uint32(IMB5Protocol.cmdEventDefine, fEventID),
            fSubscribers > 0 ? TByteBuffer.BB_key_uint32(IMB5Protocol.cmdSubscribe, fEventID) : null,
            fPublished ? TByteBuffer.BB_key_uint32(IMB5Protocol.cmdPublish, fEventID) : null,
            fResponders > 0 ? TByteBuffer.BB_key_uint32(IMB5Protocol.cmdRespond, fEventID) : null);
      }

      #endregion

      #region signal

      public void SignalEvent(byte[] aPayload)
      {
         fConnection.WritePacket(IMB5Protocol.EventPacket(fEventID, aPayload));
      }

      /// <summary>
      /// A payload larger than aStreamThreshold is sent as a stream, else as one event.
      /// </summary>
      public void SignalEventOrStream(byte[] aPayload, int aStreamThreshold = DEFAULT_STREAM_THRESHOLD)
      {
         if (aPayload.Length > aStreamThreshold)
         {
            using (MemoryStream lStream = new MemoryStream(aPayload))
               SignalStream("", lStream);
         }
         else
            SignalEvent(aPayload);
      }

      /// <summary>
      /// Sends the stream from its current position as events: a header, body chunks and an end.
      /// </summary>
      public void SignalStream(string aStreamName, Stream aStream)
      {
         byte[] lID = TByteBuffer.BB_key_guid(keyStreamID, Guid.NewGuid());
         SignalEvent(TByteBuffer.BB_join(lID, TByteBuffer.BB_key_string(keyStreamHeader, aStreamName)));
         byte[] lChunk = new byte[STREAM_CHUNK_SIZE];
         int lRead;
         while ((lRead = aStream.Read(lChunk, 0, lChunk.Length)) > 0)
            SignalEvent(TByteBuffer.BB_join(lID, TByteBuffer.BB_key_bytes(keyStreamBody, lChunk[..lRead])));
         SignalEvent(TByteBuffer.BB_join(lID, TByteBuffer.BB_key_bool(keyStreamEnd, false)));
      }

      #endregion

      #region requests

      /// <summary>
      /// Sends a request to the event's responders and waits for all their answers. aResult is a
      /// TRequest code: reOK, reNoResponders, reTimedOut (after aTimeoutSeconds, 0 waits without
      /// limit), reCancelled, or reRequestOnIMBReaderThread when called from an event handler, where
      /// waiting would block the answer. The answers are returned, an empty list when there are none.
      /// </summary>
      public TByteBuffers Request(byte[] aRequest, out int aResult, int aTimeoutSeconds = 0, CancellationTokenSource? aCancel = null, Action<TRequest, int, int>? aOnProgress = null)
      {
         return fConnection.Request(this, aRequest, out aResult, aTimeoutSeconds, aCancel, aOnProgress);
      }

      /// <summary>
      /// Sends a request without waiting; aOnResponse gets the request with its answers and error.
      /// </summary>
      public void Request(byte[] aRequest, Action<TEventEntry, TRequest> aOnResponse, int aTimeoutSeconds = 0)
      {
         fConnection.Request(this, aRequest, aOnResponse, aTimeoutSeconds);
      }

      /// <summary>
      /// Sends a string request, answered by a responder's OnStringRequest; returns the lines of
      /// the answers, or null when the request did not succeed.
      /// </summary>
      public List<string>? RequestString(string aRequest = "", int aTimeoutSeconds = 15)
      {
         List<string> lLines = new List<string>();
         TByteBuffers lResponses = Request(TByteBuffer.BB_key_string(keyStringRequest, aRequest), out int lResult, aTimeoutSeconds);
         if (lResult != TRequest.reOK)
            return null;
         else
         {
            foreach (byte[] lResponse in lResponses.Buffers)
            {
               TByteBuffer lBuffer = new TByteBuffer(lResponse);
               while (lBuffer.Remaining > 0)
               {
                  uint lKey = lBuffer.BB_read_uint32();
                  if (lKey == keyStringResponse)
                     lLines.AddRange(lBuffer.BB_read_string().Split('\n', StringSplitOptions.RemoveEmptyEntries));
                  else
                     lBuffer.BB_read_skip(lKey);
               }
            }
         }
         return lLines;
      }

      /// <summary>
      /// Answers a request that the hub passed on; runs on the thread pool.
      /// </summary>
      internal void HandleRequest(Guid aRequestID, byte[] aRequest)
      {
         List<byte[]> lResponses = new List<byte[]>();
         try
         {
            TByteBuffer lRequest = new TByteBuffer(aRequest);
            Func<string, string>? lOnStringRequest = OnStringRequest;
            if (lOnStringRequest != null && lRequest.Remaining > 0 && lRequest.BB_read_uint32() == keyStringRequest)
               lResponses.Add(TByteBuffer.BB_key_string(keyStringResponse, lOnStringRequest(lRequest.BB_read_string())));
            else if (OnRequest != null)
            {
               foreach (TOnRequest lHandler in OnRequest.GetInvocationList())
               {
                  bool lDone = false;
                  byte[]? lResponse = lHandler(this, aRequestID, new TByteBuffer(aRequest), ref lDone);
                  if (lResponse != null && lResponse.Length > 0)
                     lResponses.Add(lResponse);
               }
            }
         }
         catch (Exception e)
         {
            fConnection.HandleException(e);
         }
         fConnection.SendResponse(aRequestID, lResponses, TRequest.reOK);
      }

      #endregion

      #region incoming events

      /// <summary>
      /// Hands an event to each handler, each reading the payload from its start. A stream part
      /// goes to OnStreamCreate and OnStreamEnd when those are set; OnLog gets the fields of a log
      /// line.
      /// </summary>
      public void HandleEvent(TByteBuffer aBuffer)
      {
         int lStart = aBuffer.Offset;
         if ((OnStreamCreate != null || OnStreamEnd != null) && aBuffer.Remaining > 0 && IsStreamKey(aBuffer.BB_read_uint32()))
         {
            aBuffer.Offset = lStart;
            HandleStreamPart(aBuffer);
            return;
         }
         if (OnEvent != null)
         {
            foreach (Action<TEventEntry, TByteBuffer> lHandler in OnEvent.GetInvocationList())
            {
               aBuffer.Offset = lStart;
               lHandler(this, aBuffer);
            }
         }
         if (OnLog != null)
         {
            aBuffer.Offset = lStart;
            LogIMB5.DecodeLogLine(aBuffer, out Guid lSource, out string lName, out string lLine, out uint lLevel);
            OnLog(this, lSource, lName, lLine, lLevel);
         }
      }

      private Guid fCurrentStreamID = Guid.Empty;

      private void HandleStreamPart(TByteBuffer aBuffer)
      {
         while (aBuffer.Remaining > 0)
         {
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case keyStreamID:
                  fCurrentStreamID = aBuffer.BB_read_guid();
                  break;
               case keyStreamHeader:
                  string lName = aBuffer.BB_read_string();
                  HandleStreamHeader(fCurrentStreamID, lName, OnStreamCreate?.Invoke(this, lName));
                  break;
               case keyStreamBody:
                  HandleStreamBody(fCurrentStreamID, aBuffer.BB_read_bytes());
                  break;
               case keyStreamEnd:
                  bool lCancel = aBuffer.BB_read_bool();
                  string lStreamName = "";
                  FindStream(fCurrentStreamID, ref lStreamName);
                  Stream? lStream = HandleStreamEnd(fCurrentStreamID, lCancel);
                  if (lStream != null)
                  {
                     OnStreamEnd?.Invoke(this, lStreamName, lStream, lCancel);
                     lStream.Dispose();
                  }
                  break;
               default:
                  aBuffer.BB_read_skip(lKey);
                  break;
            }
         }
      }

      #endregion
   }
}
