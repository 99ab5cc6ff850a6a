// Part of the stand-in hub (stubs/imbhub): the base of the items that the stand-in world store
// (TWorldStore) keeps in a bin: collections, key/value sets and matrices.
using System;
using System.Collections.Generic;
using System.IO;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// An item of a bin: it takes the events signalled on its event (stream parts are put
   /// together first), answers the requests on it, and tells its size and fingerprint.
   /// </summary>
   public abstract class TStoreItem
   {
      // statistics keys, as TWDData.DecodeStatistics reads them
      public const uint keyStatBinName = (1301 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStatKeyValueSetName = (1302 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStatCollectionName = (1303 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStatMatrixName = (1304 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyStatSizeObjects = (1311 << 3) | TByteBuffer.wtVarInt;
      public const uint keyStatSizeDeltas = (1312 << 3) | TByteBuffer.wtVarInt;
      public const uint keyStatObjectsLoaded = (1313 << 3) | TByteBuffer.wtVarInt;
      public const uint keyStatLastActive = (1315 << 3) | TByteBuffer.wt64Bit;
      public const uint keyStatSizeTimestamped = (1319 << 3) | TByteBuffer.wtVarInt;
      public const uint keyStatTimestamps = (1320 << 3) | TByteBuffer.wtLengthDelimited;

      private readonly TStreamCache fStreams = new TStreamCache();
      private Guid fStreamID = Guid.Empty;

      public bool Loaded { get; set; } = true;

      /// <summary>
      /// The bytes the item's content takes.
      /// </summary>
      public abstract ulong Size { get; }

      /// <summary>
      /// A fingerprint of the content that does not depend on the order of objects or fields.
      /// </summary>
      public abstract ulong Fingerprint();

      public abstract TStoreItem Clone();

      /// <summary>
      /// Applies one payload of the item's protocol.
      /// </summary>
      protected abstract void Apply(TByteBuffer aBuffer);

      /// <summary>
      /// Answers the item's own requests (Fingerprint is answered by Request).
      /// </summary>
      protected abstract List<byte[]> HandleRequest(byte[] aRequest);

      public void HandleEvent(byte[] aPayload)
      {
         TByteBuffer lBuffer = new TByteBuffer(aPayload);
         if (lBuffer.Remaining == 0 || !TStreamCache.IsStreamKey(new TByteBuffer(aPayload).BB_read_uint32()))
         {
            Apply(lBuffer);
            return;
         }
         while (lBuffer.Remaining > 0)
            fStreams.HandleStreamKeysOrSkip(lBuffer, lBuffer.BB_read_uint32(), ref fStreamID, (aStream) => Apply(new TByteBuffer(((MemoryStream)aStream).ToArray())));
      }

      public List<byte[]> Request(byte[] aRequest)
      {
         if (TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyFingerprint, out _))
            return new List<byte[]> { TByteBuffer.BB_key_uint64(IMB5ProtocolWorld.keyFingerprint, Fingerprint()) };
         return HandleRequest(aRequest);
      }

      /// <summary>
      /// The statistics fields that come before the item's name in a report.
      /// </summary>
      public virtual byte[] Statistics()
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_bool(IMB5ProtocolWorld.IMB5_LOADED, Loaded),
                                    TByteBuffer.BB_key_uint64(keyStatSizeObjects, Size),
                                    TByteBuffer.BB_key_bool(keyStatObjectsLoaded, Loaded));
      }
   }
}
