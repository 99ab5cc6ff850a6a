using System;
using System.Collections.Generic;
using System.IO;

namespace SELLEVEX
{
   /// <summary>
   /// Puts streams back together from their parts: a stream id (key 82), then a header with the
   /// stream name (58), body chunks (66) and an end with a cancel flag (72). Parts of several
   /// streams may be interleaved; each part refers to the stream id read last.
   /// </summary>
   public class TStreamCache
   {
      public const uint keyStreamHeader = 58;
      public const uint keyStreamBody = 66;
      public const uint keyStreamEnd = 72;
      public const uint keyStreamID = 82;

      private class TStreamState
      {
         public string Name = "";
         public Stream? Stream;
      }

      private readonly Dictionary<Guid, TStreamState> fStreams = new Dictionary<Guid, TStreamState>();

      public TStreamCache()
      {
      }

      public static bool IsStreamKey(uint aKey)
      {
         return aKey == keyStreamHeader || aKey == keyStreamBody || aKey == keyStreamEnd || aKey == keyStreamID;
      }

      /// <summary>
      /// Starts a stream; without a stream of the caller's the parts are collected in memory.
      /// </summary>
      public void HandleStreamHeader(Guid aStreamID, string aName, Stream? aStream = null)
      {
         lock (fStreams)
            fStreams[aStreamID] = new TStreamState { Name = aName, Stream = aStream ?? new MemoryStream() };
      }

      public void HandleStreamBody(Guid aStreamID, byte[] aChunk)
      {
         Stream? lStream;
         lock (fStreams)
            lStream = fStreams.TryGetValue(aStreamID, out TStreamState? lState) ? lState.Stream : null;
         lStream?.Write(aChunk, 0, aChunk.Length);
      }

      /// <summary>
      /// Ends a stream and removes it from the cache; returns the stream, positioned at its start,
      /// or null when the stream is unknown.
      /// </summary>
      public Stream? HandleStreamEnd(Guid aStreamID, bool aCancel)
      {
         string lName = "";
         Stream? lStream = FindStream(aStreamID, ref lName);
         RemoveStream(aStreamID);
         if (lStream != null && lStream.CanSeek)
            lStream.Position = 0;
         return lStream;
      }

      public Stream? FindStream(Guid aStreamID, ref string aName)
      {
         lock (fStreams)
         {
            if (fStreams.TryGetValue(aStreamID, out TStreamState? lState))
            {
               aName = lState.Name;
               return lState.Stream;
            }
            return null;
         }
      }

      public void RemoveStream(Guid aStreamID)
      {
         lock (fStreams)
            fStreams.Remove(aStreamID);
      }

      /// <summary>
      /// Reads the value of aKey when it is a stream part, else skips it. aStreamID holds the id
      /// read last; a stream that ends without cancel is handed to aOnStreamComplete.
      /// </summary>
      public void HandleStreamKeysOrSkip(TByteBuffer aBuffer, uint aKey, ref Guid aStreamID, Action<Stream>? aOnStreamComplete = null)
      {
         switch (aKey)
         {
            case keyStreamID:
               aStreamID = aBuffer.BB_read_guid();
               break;
            case keyStreamHeader:
               HandleStreamHeader(aStreamID, aBuffer.BB_read_string());
               break;
            case keyStreamBody:
               HandleStreamBody(aStreamID, aBuffer.BB_read_bytes());
               break;
            case keyStreamEnd:
               bool lCancel = aBuffer.BB_read_bool();
               Stream? lStream = HandleStreamEnd(aStreamID, lCancel);
               if (lStream != null && !lCancel)
                  aOnStreamComplete?.Invoke(lStream);
               break;
            default:
               aBuffer.BB_read_skip(aKey);
               break;
         }
      }
   }
}
