using System;

namespace SELLEVEX
{
   /// <summary>
   /// Framing between a connection and the hub. Each packet is a magic byte and a signed 32-bit
   /// size: a positive size is an event (the event id as varint, then the payload), a negative
   /// size is a command (keyed fields). Command keys are tag &lt;&lt; 3 | wire type, as in
   /// TByteBuffer.
   /// </summary>
   public static class IMB5Protocol
   {
      public const byte MAGIC = 0xFE;
      public const int HEADER_SIZE = 5;

      // connect: client to hub, and the hub's answer
      public const uint cmdModelName = (1 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdModelVersion = (2 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdPrefix = (3 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdUniqueClientID = (4 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdEventName = (5 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdEventDefine = (6 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdWelcome = (7 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdHeartbeat = (8 << 3) | TByteBuffer.wtVarInt;
      // event use, each with the client's event id
      public const uint cmdSubscribe = (9 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdPublish = (10 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdUnPublish = (11 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdRespond = (12 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdUnRespond = (13 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdUnSubscribe = (62 << 3) | TByteBuffer.wtVarInt;
      // requests: the id and payload come first, the event id or result last
      public const uint cmdRequest = (14 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdRequestID = (15 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdPayload = (16 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint cmdResponse = (17 << 3) | TByteBuffer.wtVarInt;
      // notice to a client with a wildcard subscription: event name, hub event id, then the
      // command that was done on it
      public const uint cmdNotice = (18 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdHubEventID = (20 << 3) | TByteBuffer.wtVarInt;
      public const uint cmdEventNameFilter = (19 << 3) | TByteBuffer.wtLengthDelimited;

      // plain payloads
      public const uint keyString = (1 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyInt = (2 << 3) | TByteBuffer.wtVarInt;
      public const uint keyAction = (3 << 3) | TByteBuffer.wtVarInt;
      public const uint keyObjectID = (4 << 3) | TByteBuffer.wtVarInt;
      public const uint keyAttribute = (5 << 3) | TByteBuffer.wtLengthDelimited;

      public static byte[] Packet(int aSize, byte[] aBody)
      {
         byte[] lPacket = new byte[HEADER_SIZE + aBody.Length];
         lPacket[0] = MAGIC;
         BitConverter.GetBytes(aSize).CopyTo(lPacket, 1);
         aBody.CopyTo(lPacket, HEADER_SIZE);
         return lPacket;
      }

      public static byte[] CommandPacket(byte[] aFields)
      {
         return Packet(-aFields.Length, aFields);
      }

      public static byte[] EventPacket(uint aEventID, byte[] aPayload)
      {
         byte[] lBody = TByteBuffer.BB_join(TByteBuffer.BB_uint32(aEventID), aPayload);
         return Packet(lBody.Length, lBody);
      }

      public static byte[] String(string aValue)
      {
         return TByteBuffer.BB_key_string(keyString, aValue);
      }

      public static byte[] IntString(int aValue, string aString)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_int32(keyInt, aValue), TByteBuffer.BB_key_string(keyString, aString));
      }

      public static byte[] ChangeObject(int aAction, int aObjectID, string aAttribute)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_int32(keyAction, aAction), TByteBuffer.BB_key_int32(keyObjectID, aObjectID),
                                    TByteBuffer.BB_key_string(keyAttribute, aAttribute));
      }
   }
}
