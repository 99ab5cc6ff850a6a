using System;

namespace SELLEVEX
{
   /// <summary>
   /// Logger that signals each line on the hub's event "Log" or "Log.&lt;sub event name&gt;", with
   /// the client id as source, the model name, the line and its level.
   /// </summary>
   public class LogIMB5 : LogBase
   {
      public const uint keyLogSource = IMB5ProtocolEntities.ID;
      public const uint keyLogName = (1202 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyLogLevel = (1201 << 3) | TByteBuffer.wtVarInt;
      public const uint keyLogLine = (1200 << 3) | TByteBuffer.wtLengthDelimited;

      private TEventEntry? fEventEntry = null;

      // set while a line is signalled, so a line logged by the signalling itself is not sent again
      [ThreadStatic]
      private static bool tsWriting;

      public void Enable(TConnection? aConnection, string aSubEventName)
      {
         fEventEntry = aConnection?.EventEntry(aSubEventName.Length > 0 ? "Log." + aSubEventName : "Log", true, true);
      }

      public void Disable()
      {
         fEventEntry?.UnPublish();
         fEventEntry = null;
      }

      public override void WriteLn(string aLine, LogLevel aLevel, bool aMaxLineLength)
      {
         TEventEntry? lEventEntry = fEventEntry;
         if (lEventEntry != null && lEventEntry.Connection.Connected && !tsWriting)
         {
            tsWriting = true;
            try
            {
               lEventEntry.SignalEvent(LogLine(lEventEntry.Connection.UniqueClientID, lEventEntry.Connection.ModelName, aLine, (uint)aLevel));
            }
            catch (Exception)
            {
               // a line that can not be sent is lost: logging it would end up here again
            }
            finally
            {
               tsWriting = false;
            }
         }
      }

      public static byte[] LogLine(Guid aSource, string aName, string aLine, uint aLevel)
      {
         return TByteBuffer.BB_join(TByteBuffer.BB_key_guid(keyLogSource, aSource), TByteBuffer.BB_key_string(keyLogName, aName),
                                    TByteBuffer.BB_key_uint32(keyLogLevel, aLevel), TByteBuffer.BB_key_string(keyLogLine, aLine));
      }

      public static void DecodeLogLine(TByteBuffer aBuffer, out Guid aSource, out string aName, out string aLine, out uint aLevel)
      {
         aSource = Guid.Empty;
         aName = "";
         aLine = "";
         aLevel = (uint)LogLevel.llNormal;
         while (aBuffer.Remaining > 0)
         {
            uint lKey = aBuffer.BB_read_uint32();
            switch (lKey)
            {
               case keyLogSource: aSource = aBuffer.BB_read_guid(); break;
               case keyLogName: aName = aBuffer.BB_read_string(); break;
               case keyLogLevel: aLevel = aBuffer.BB_read_uint32(); break;
               case keyLogLine: aLine = aBuffer.BB_read_string(); break;
               default: aBuffer.BB_read_skip(lKey); break;
            }
         }
      }
   }
}
