// Part of the stand-in hub (stubs/imbhub): a bin of the stand-in world store.
using System;
using System.Collections.Generic;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// A bin: its collections, key/value sets and matrices, by kind (the key that names an item of
   /// that kind on the bin event: keyCollection, keyKeyValueSet, keyMatrix) and name.
   /// </summary>
   public class TStoreBin
   {
      public static readonly uint[] Kinds = { IMB5ProtocolWorld.keyCollection, IMB5ProtocolWorld.keyKeyValueSet, IMB5ProtocolWorld.keyMatrix };

      public bool Loaded { get; set; } = true;
      public double LastActive { get; set; } = DateTime.UtcNow.ToOADate();
      public Dictionary<uint, Dictionary<string, TStoreItem>> Items { get; } = new Dictionary<uint, Dictionary<string, TStoreItem>>();

      public TStoreBin()
      {
         foreach (uint lKind in Kinds)
            Items[lKind] = new Dictionary<string, TStoreItem>(StringComparer.OrdinalIgnoreCase);
      }

      public static TStoreItem NewItem(uint aKind)
      {
         switch (aKind)
         {
            case IMB5ProtocolWorld.keyKeyValueSet: return new TStoreKeyValueSet();
            case IMB5ProtocolWorld.keyMatrix: return new TStoreMatrix();
            default: return new TStoreCollection();
         }
      }

      public TStoreBin Clone()
      {
         TStoreBin lClone = new TStoreBin();
         foreach (uint lKind in Kinds)
         {
            foreach (KeyValuePair<string, TStoreItem> lItem in Items[lKind])
               lClone.Items[lKind][lItem.Key] = lItem.Value.Clone();
         }
         return lClone;
      }
   }
}
