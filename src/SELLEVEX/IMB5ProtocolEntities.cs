namespace SELLEVEX
{
   /// <summary>
   /// Field keys of the world store's collection and schema payloads (tag &lt;&lt; 3 | wire
   /// type). The store gives none of these tags, nor the stream tags 7 to 10, to a schema field.
   /// </summary>
   public static class IMB5ProtocolEntities
   {
      // collection objects
      public const uint ID = (12 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint NoObject = (11 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint TimeStamp = (15 << 3) | TByteBuffer.wt64Bit;
      public const uint NoValue = (13 << 3) | TByteBuffer.wtVarInt;
      public const uint TimeStampInitOnObjectId = (16 << 3) | TByteBuffer.wtVarInt;
      public const uint TypeClass = (17 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint Projection = (19 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint Truncate = (4 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint TruncateTimestamped = (10 << 3) | TByteBuffer.wtVarInt;
      public const uint QueryTimestamp = (14 << 3) | TByteBuffer.wt64Bit;
      public const uint NameCopy = (27 << 3) | TByteBuffer.wtLengthDelimited;
      // schema records: name, type and options, then the key that closes the record
      public const uint Name = (12 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint Type = (16 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint Options = (17 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint Key = (15 << 3) | TByteBuffer.wtVarInt;
   }
}
