// Part of the stand-in hub (stubs/imbhub): a collection in a bin of the stand-in world store.
using System;
using System.Collections.Generic;
using System.Linq;
using SELLEVEX;

namespace imbhub
{
   /// <summary>
   /// Objects by id, each a list of field values keyed by schema key and timestamp. Payloads
   /// follow IMB5ProtocolEntities; answers give per object its class name (when one came before
   /// its id), its id, its untimed values, then its timed values after their timestamps.
   /// </summary>
   public class TStoreCollection : TStoreItem
   {
      public const int ANSWER_SIZE = 400 * 1024;

      private readonly Dictionary<Guid, List<TStoreValue>> fObjects = new Dictionary<Guid, List<TStoreValue>>();
      // the class name that came before an object's id (TWDCollectionBase.SwitchObject)
      private readonly Dictionary<Guid, string> fClassNames = new Dictionary<Guid, string>();

      public override ulong Size => (ulong)fObjects.Sum((o) => (long)Encode(o.Key, o.Value, double.IsNaN).Length);

      public ulong SizeTimestamped => (ulong)fObjects.Values.Sum((o) => o.Where((v) => !double.IsNaN(v.TimeStamp)).Sum((v) => (long)v.Bytes.Length));

      public SortedSet<double> TimeStamps => new SortedSet<double>(fObjects.Values.SelectMany((o) => o).Select((v) => v.TimeStamp).Where((t) => !double.IsNaN(t)));

      public override ulong Fingerprint()
      {
         ulong lFingerprint = 0;
         foreach (KeyValuePair<Guid, List<TStoreValue>> lObject in fObjects)
            lFingerprint += new TByteBuffer(Encode(lObject.Key, lObject.Value, (t) => true)).Fingerprint();
         return lFingerprint;
      }

      public override TStoreItem Clone()
      {
         TStoreCollection lClone = new TStoreCollection();
         foreach (KeyValuePair<Guid, List<TStoreValue>> lObject in fObjects)
            lClone.fObjects[lObject.Key] = new List<TStoreValue>(lObject.Value);
         foreach (KeyValuePair<Guid, string> lClassName in fClassNames)
            lClone.fClassNames[lClassName.Key] = lClassName.Value;
         return lClone;
      }

      public override byte[] Statistics()
      {
         return TByteBuffer.BB_join(base.Statistics(),
                                    TByteBuffer.BB_key_uint64(keyStatSizeDeltas, 0),
                                    TByteBuffer.BB_key_uint64(keyStatSizeTimestamped, SizeTimestamped),
                                    TByteBuffer.BB_key_bytes(keyStatTimestamps, TimeStamps.SelectMany(BitConverter.GetBytes).ToArray()));
      }

      protected override void Apply(TByteBuffer aBuffer)
      {
         List<TStoreValue>? lObject = null;
         double lTimeStamp = double.NaN;
         bool lInitOnObjectID = true;
         string lClassName = "";
         while (aBuffer.Remaining > 0)
         {
            int lStart = aBuffer.Offset;
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case IMB5ProtocolEntities.ID:
                  Guid lID = aBuffer.BB_read_guid();
                  if (!fObjects.TryGetValue(lID, out lObject))
                  {
                     lObject = new List<TStoreValue>();
                     fObjects[lID] = lObject;
                  }
                  if (lClassName.Length > 0)
                     fClassNames[lID] = lClassName;
                  lClassName = "";
                  if (lInitOnObjectID)
                     lTimeStamp = double.NaN;
                  break;
               case IMB5ProtocolEntities.NoObject:
                  Guid lRemovedID = aBuffer.BB_read_guid();
                  fObjects.Remove(lRemovedID);
                  fClassNames.Remove(lRemovedID);
                  lObject = null;
                  if (lInitOnObjectID)
                     lTimeStamp = double.NaN;
                  break;
               case IMB5ProtocolEntities.TimeStamp: lTimeStamp = aBuffer.BB_read_double(); break;
               case IMB5ProtocolEntities.TimeStampInitOnObjectId: lInitOnObjectID = aBuffer.BB_read_bool(); break;
               case IMB5ProtocolEntities.TypeClass: lClassName = aBuffer.BB_read_string(); break;
               case IMB5ProtocolEntities.NoValue:
                  uint lNoValueKey = aBuffer.BB_read_uint32();
                  lObject?.RemoveAll((v) => v.Key == lNoValueKey && v.TimeStamp.Equals(lTimeStamp));
                  break;
               case IMB5ProtocolEntities.Truncate:
                  aBuffer.BB_read_skip(lKey);
                  fObjects.Clear();
                  fClassNames.Clear();
                  lObject = null;
                  break;
               case IMB5ProtocolEntities.TruncateTimestamped:
                  int lGroup = aBuffer.BB_read_int32();
                  foreach (List<TStoreValue> lValues in fObjects.Values)
                     lValues.RemoveAll((v) => !double.IsNaN(v.TimeStamp) && (int)v.TimeStamp == lGroup);
                  break;
               case IMB5ProtocolEntities.Projection: aBuffer.BB_read_skip(lKey); break;
               default:
                  aBuffer.BB_read_skip(lKey);
                  if (lObject != null)
                  {
                     lObject.RemoveAll((v) => v.Key == lKey && v.TimeStamp.Equals(lTimeStamp));
                     lObject.Add(new TStoreValue(lKey, lTimeStamp, lClassName, aBuffer.Buffer[lStart..aBuffer.Offset]));
                  }
                  lClassName = "";
                  break;
            }
         }
      }

      /// <summary>
      /// Moves the values of field aOldKey, read as aOldType, to aNewKey as aNewType; both types
      /// are numbers (see Schema.IsDataMigrationSupported), else the values are left as they are.
      /// </summary>
      public void Migrate(uint aOldKey, string aOldType, uint aNewKey, string aNewType)
      {
         if (!Schema.IsDataMigrationSupported(aOldType, aNewType))
            return;
         foreach (List<TStoreValue> lValues in fObjects.Values)
         {
            for (int lIndex = 0; lIndex < lValues.Count; lIndex++)
            {
               if (lValues[lIndex].Key != aOldKey)
                  continue;
               TByteBuffer lBuffer = new TByteBuffer(lValues[lIndex].Bytes);
               lBuffer.BB_read_uint32();
               double lDouble;
               long lLong;
               switch (aOldType.ToLowerInvariant())
               {
                  case "double": lDouble = lBuffer.BB_read_double(); lLong = (long)lDouble; break;
                  case "single": lDouble = lBuffer.BB_read_single(); lLong = (long)lDouble; break;
                  case "int32": lLong = lBuffer.BB_read_int32(); lDouble = lLong; break;
                  case "uint32": lLong = lBuffer.BB_read_uint32(); lDouble = lLong; break;
                  case "int64": lLong = lBuffer.BB_read_int64(); lDouble = lLong; break;
                  default: lLong = (long)lBuffer.BB_read_uint64(); lDouble = lLong; break;
               }
               byte[] lBytes;
               switch (aNewType.ToLowerInvariant())
               {
                  case "double": lBytes = TByteBuffer.BB_key_double(aNewKey, lDouble); break;
                  case "single": lBytes = TByteBuffer.BB_key_single(aNewKey, (float)lDouble); break;
                  case "int32": lBytes = TByteBuffer.BB_key_int32(aNewKey, (int)lLong); break;
                  case "uint32": lBytes = TByteBuffer.BB_key_uint32(aNewKey, (uint)lLong); break;
                  case "int64": lBytes = TByteBuffer.BB_key_int64(aNewKey, lLong); break;
                  default: lBytes = TByteBuffer.BB_key_uint64(aNewKey, (ulong)lLong); break;
               }
               lValues[lIndex] = lValues[lIndex] with { Key = aNewKey, Bytes = lBytes };
            }
         }
      }

      /// <summary>
      /// Inquire answers the objects (with a timestamp range only the values in it and the untimed
      /// ones), in payloads of about ANSWER_SIZE; QueryTimestamp answers the distinct timestamps.
      /// </summary>
      protected override List<byte[]> HandleRequest(byte[] aRequest)
      {
         List<byte[]> lAnswers = new List<byte[]>();
         if (TWorldStore.FindKey(aRequest, IMB5ProtocolEntities.QueryTimestamp, out _))
         {
            byte[] lTimeStamps = TByteBuffer.BB_join(TimeStamps.Select((t) => TByteBuffer.BB_key_double(IMB5ProtocolConstants.wtTimeStamp, t)).ToList());
            if (lTimeStamps.Length > 0)
               lAnswers.Add(lTimeStamps);
         }
         else if (TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyInquire, out _))
         {
            double lLower = TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyInquireLower, out TByteBuffer lValue) ? lValue.BB_read_double() : double.NaN;
            double lUpper = TWorldStore.FindKey(aRequest, IMB5ProtocolWorld.keyInquireUpper, out lValue) ? lValue.BB_read_double() : double.NaN;
            Func<double, bool> lInRange = (t) => double.IsNaN(t) || double.IsNaN(lLower) || (lLower <= t && (double.IsNaN(lUpper) ? t == lLower : t < lUpper));
            TByteBuffers lAnswer = new TByteBuffers();
            foreach (KeyValuePair<Guid, List<TStoreValue>> lObject in fObjects)
            {
               lAnswer.Add(Encode(lObject.Key, lObject.Value, lInRange));
               if (lAnswer.TotalRemaining >= ANSWER_SIZE)
               {
                  lAnswers.Add(lAnswer.Join());
                  lAnswer.Clear();
               }
            }
            if (lAnswer.TotalRemaining > 0)
               lAnswers.Add(lAnswer.Join());
         }
         return lAnswers;
      }

      /// <summary>
      /// An object's class name (if any) and id and the values that pass aFilter on their
      /// timestamp: untimed ones by key, then timed ones by timestamp and key, each timestamp and
      /// class name before its values.
      /// </summary>
      private byte[] Encode(Guid aID, List<TStoreValue> aValues, Func<double, bool> aFilter)
      {
         TByteBuffers lFields = new TByteBuffers();
         if (fClassNames.TryGetValue(aID, out string? lClassName))
            lFields.Add(TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, lClassName));
         lFields.Add(TByteBuffer.BB_key_guid(IMB5ProtocolEntities.ID, aID));
         double lTimeStamp = double.NaN;
         foreach (TStoreValue lValue in aValues.Where((v) => aFilter(v.TimeStamp)).OrderBy((v) => !double.IsNaN(v.TimeStamp)).ThenBy((v) => v.TimeStamp).ThenBy((v) => v.Key))
         {
            if (!lValue.TimeStamp.Equals(lTimeStamp))
            {
               lTimeStamp = lValue.TimeStamp;
               lFields.Add(TByteBuffer.BB_key_double(IMB5ProtocolEntities.TimeStamp, lTimeStamp));
            }
            if (lValue.ClassName.Length > 0)
               lFields.Add(TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, lValue.ClassName));
            lFields.Add(lValue.Bytes);
         }
         return lFields.Join();
      }
   }
}
