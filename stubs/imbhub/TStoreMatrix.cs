// Part of the stand-in hub (stubs/imbhub): a matrix in a bin of the stand-in world store.
using System;
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// Column ids, row ids and per field key the raw values, row by row (stride: the number of
   /// columns), 8 bytes each when the key's wire type is 64-bit, else 4. Unset cells are NaN.
   /// </summary>
   public class TStoreMatrix : TStoreItem
   {
      private int[] fColumns = Array.Empty<int>();
      private int[] fRows = Array.Empty<int>();
      private readonly Dictionary<uint, byte[]> fFields = new Dictionary<uint, byte[]>();

      public override ulong Size => (ulong)(4L * (fColumns.Length + fRows.Length) + fFields.Values.Sum((d) => (long)d.Length));

      public override ulong Fingerprint()
      {
         ulong lFingerprint = new TByteBuffer(EncodeIndex()).Fingerprint();
         foreach (uint lKey in fFields.Keys)
            lFingerprint += new TByteBuffer(EncodeField(lKey)).Fingerprint();
         return lFingerprint;
      }

      public override TStoreItem Clone()
      {
         TStoreMatrix lClone = new TStoreMatrix { fColumns = fColumns, fRows = fRows };
         foreach (KeyValuePair<uint, byte[]> lField in fFields)
            lClone.fFields[lField.Key] = (byte[])lField.Value.Clone();
         return lClone;
      }

      protected override void Apply(TByteBuffer aBuffer)
      {
         uint lFieldKey = 0;
         int lStart = 0;
         while (aBuffer.Remaining > 0)
         {
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case IMB5ProtocolWorld.keyMatrixIndexX: SetIndex(aBuffer.BB_read_vector_data<int>(), fRows); break;
               case IMB5ProtocolWorld.keyMatrixIndexY: SetIndex(fColumns, aBuffer.BB_read_vector_data<int>()); break;
               case IMB5ProtocolWorld.keyMatrixFields: AddFields(aBuffer.BB_read_vector_data<uint>()); break;
               case IMB5ProtocolWorld.keyMatrixFieldRemoved: fFields.Remove(aBuffer.BB_read_uint32()); break;
               case IMB5ProtocolWorld.keyTruncate:
                  aBuffer.BB_read_skip(lKey);
                  fColumns = Array.Empty<int>();
                  fRows = Array.Empty<int>();
                  foreach (uint lTruncatedKey in fFields.Keys.ToList())
                     fFields[lTruncatedKey] = Array.Empty<byte>();
                  break;
               case IMB5ProtocolWorld.keyFieldKey:
                  lFieldKey = aBuffer.BB_read_uint32();
                  lStart = 0;
                  break;
               case IMB5ProtocolWorld.keyFieldStart: lStart = (int)aBuffer.BB_read_uint32(); break;
               case IMB5ProtocolWorld.keyFieldData:
                  byte[] lValues = aBuffer.BB_read_bytes();
                  int lOffset = lStart * ElementSize(lFieldKey);
                  byte[] lData = fFields.TryGetValue(lFieldKey, out byte[]? lOld) ? lOld : Array.Empty<byte>();
                  if (lOffset + lValues.Length > lData.Length)
                  {
                     byte[] lGrown = NaNs(lFieldKey, (lOffset + lValues.Length + ElementSize(lFieldKey) - 1) / ElementSize(lFieldKey));
                     lData.CopyTo(lGrown, 0);
                     lData = lGrown;
                  }
                  lValues.CopyTo(lData, lOffset);
                  fFields[lFieldKey] = lData;
                  lStart += lValues.Length / ElementSize(lFieldKey);
                  break;
               default: aBuffer.BB_read_skip(lKey); break;
            }
         }
      }

      /// <summary>
      /// A request with a field key (288) answers that field's values; one with field keys (266)
      /// adds those fields; Inquire answers the ids and the field keys.
      /// </summary>
      protected override List<byte[]> HandleRequest(byte[] aRequest)
      {
         List<byte[]> lAnswers = new List<byte[]>();
         if (TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyFieldKey, out TByteBuffer lValue))
         {
            uint lFieldKey = lValue.BB_read_uint32();
            if (fFields.ContainsKey(lFieldKey))
               lAnswers.Add(EncodeField(lFieldKey));
         }
         else if (TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyMatrixFields, out lValue))
            AddFields(lValue.BB_read_vector_data<uint>());
         else if (TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
            lAnswers.Add(TByteBuffer.BB_join(EncodeIndex(), TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixFields, fFields.Keys.ToArray())));
         return lAnswers;
      }

      private byte[] EncodeIndex()
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexX, fColumns),
                                    TByteBuffer.BB_key_vector_data(IMB5ProtocolWorld.keyMatrixIndexY, fRows));
      }

      private byte[] EncodeField(uint aFieldKey)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldKey, aFieldKey),
                                    TByteBuffer.BB_key_uint32(IMB5ProtocolWorld.keyFieldStart, 0),
                                    TByteBuffer.BB_key_bytes(IMB5ProtocolWorld.keyFieldData, fFields[aFieldKey]));
      }

      private void AddFields(uint[] aFieldKeys)
      {
         foreach (uint lFieldKey in aFieldKeys)
         {
            if (!fFields.ContainsKey(lFieldKey))
               fFields[lFieldKey] = NaNs(lFieldKey, fColumns.Length * fRows.Length);
         }
      }

      /// <summary>
      /// Takes new ids; when their counts change, each field is laid out again for the new
      /// stride, keeping its cells by row and column.
      /// </summary>
      private void SetIndex(int[] aColumns, int[] aRows)
      {
         if (aColumns.Length != fColumns.Length || aRows.Length != fRows.Length)
         {
            foreach (uint lFieldKey in fFields.Keys.ToList())
            {
               int lSize = ElementSize(lFieldKey);
               byte[] lOld = fFields[lFieldKey];
               byte[] lNew = NaNs(lFieldKey, aColumns.Length * aRows.Length);
               int lOldStride = (fColumns.Length > 0 ? fColumns.Length : aColumns.Length) * lSize;
               for (int lRow = 0; lRow < aRows.Length && lRow * lOldStride < lOld.Length; lRow++)
                  Buffer.BlockCopy(lOld, lRow * lOldStride, lNew, lRow * aColumns.Length * lSize, Math.Min(Math.Min(lOldStride, aColumns.Length * lSize), lOld.Length - lRow * lOldStride));
               fFields[lFieldKey] = lNew;
            }
         }
         fColumns = aColumns;
         fRows = aRows;
      }

      private static int ElementSize(uint aFieldKey)
      {
         return TByteBuffer.KeyToWireType(aFieldKey) == TByteBuffer.wt32Bit ? 4 : 8;
      }

      private static byte[] NaNs(uint aFieldKey, int aCount)
      {
         byte[] lNaN = ElementSize(aFieldKey) == 4 ? BitConverter.GetBytes(float.NaN) : BitConverter.GetBytes(double.NaN);
         byte[] lData = new byte[aCount * lNaN.Length];
         for (int i = 0; i < lData.Length; i += lNaN.Length)
            lNaN.CopyTo(lData, i);
         return lData;
      }
   }
}
