// Part of the stand-in hub (stubs/imbhub): a key/value set in a bin of the stand-in world store.
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// String values by string key: [98 key][26 value] sets a value, [90 key] removes it, [34 ""]
   /// removes all; Inquire answers all pairs.
   /// </summary>
   public class TStoreKeyValueSet : TStoreItem
   {
      private readonly Dictionary<string, string> fValues = new Dictionary<string, string>();

      public override ulong Size => (ulong)fValues.Sum((p) => (long)Encode(p).Length);

      public override ulong Fingerprint()
      {
         ulong lFingerprint = 0;
         foreach (KeyValuePair<string, string> lPair in fValues)
            lFingerprint += new TByteBuffer(Encode(lPair)).Fingerprint();
         return lFingerprint;
      }

      public override TStoreItem Clone()
      {
         TStoreKeyValueSet lClone = new TStoreKeyValueSet();
         foreach (KeyValuePair<string, string> lPair in fValues)
            lClone.fValues[lPair.Key] = lPair.Value;
         return lClone;
      }

      protected override void Apply(TByteBuffer aBuffer)
      {
         string lKey = "";
         while (aBuffer.Remaining > 0)
         {
            uint lFieldKey = aBuffer.BB_read_uint32();
            switch (lFieldKey)
            {
               case IMB5ProtocolWorld.keyKey: lKey = aBuffer.BB_read_string(); break;
               case IMB5ProtocolWorld.keyValue: fValues[lKey] = aBuffer.BB_read_string(); break;
               case IMB5ProtocolWorld.keyKeyRemoved: fValues.Remove(aBuffer.BB_read_string()); break;
               case IMB5ProtocolWorld.keyTruncate:
                  aBuffer.BB_read_skip(lFieldKey);
                  fValues.Clear();
                  break;
               default: aBuffer.BB_read_skip(lFieldKey); break;
            }
         }
      }

      protected override List<byte[]> HandleRequest(byte[] aRequest)
      {
         List<byte[]> lAnswers = new List<byte[]>();
         if (fValues.Count > 0 && TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
            lAnswers.Add(TByteBuffer.BB_join(fValues.Select(Encode).ToList()));
         return lAnswers;
      }

      private static byte[] Encode(KeyValuePair<string, string> aPair)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyKey, aPair.Key), TByteBuffer.BB_key_string(IMB5ProtocolWorld.keyValue, aPair.Value));
      }
   }
}
