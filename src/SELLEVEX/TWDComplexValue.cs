using System;
using System.Collections.Generic;

namespace SELLEVEX
{
   /// <summary>
   /// A value of a collection field that encodes itself into bytes, such as a geometry, a palette
   /// or a layer. Each class registers a factory under its field type, so a value whose class name
   /// arrives with it can be made again.
   /// </summary>
   public abstract class TWDComplexValue
   {
      private static readonly Dictionary<string, Func<TWDComplexValue>> fClasses = new Dictionary<string, Func<TWDComplexValue>>(StringComparer.OrdinalIgnoreCase);

      public abstract byte[] Encode();
      public abstract TWDComplexValue Decode(TByteBuffer aBuffer);
      public abstract string FieldType { get; }

      public virtual string GetJSON()
      {
         return "";
      }

      public static void RegisterClass<T>(string aFieldType) where T : TWDComplexValue, new()
      {
         lock (fClasses)
            fClasses[aFieldType] = () => new T();
      }

      /// <summary>
      /// A new value of the class registered under aClassName, null when none is.
      /// </summary>
      public static TWDComplexValue? CreateComplexValue(string aClassName)
      {
         Func<TWDComplexValue>? lFactory;
         lock (fClasses)
            fClasses.TryGetValue(aClassName, out lFactory);
         return lFactory?.Invoke();
      }

      /// <summary>
      /// The value of class aClassName decoded from its bytes, null for an unknown class.
      /// </summary>
      public static TWDComplexValue? DecodeStatic(byte[] aValue, string aClassName)
      {
         return CreateComplexValue(aClassName)?.Decode(new TByteBuffer(aValue));
      }

      /// <summary>
      /// The value as field aKey of an encoded object, preceded by its class name (as
      /// TWDCollectionBase.SetValueDynamic sends it), so the receiver can decode it by class.
      /// </summary>
      public byte[] EncodeDynamicProperty(uint aKey)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_string(IMB5ProtocolEntities.TypeClass, FieldType), TByteBuffer.BB_key_bytes(aKey, Encode()));
      }
   }
}
