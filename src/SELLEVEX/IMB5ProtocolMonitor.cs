namespace SELLEVEX
{
   /// <summary>
   /// The hub's monitor: the requests a monitor signals on the hub's monitor event
   /// (TConnection.MonitorEventName), and the records the hub signals back, on the monitor event
   /// when a client connects or leaves, or defines, subscribes, publishes, responds to an event
   /// or ends that, and on the private event a request names with the whole state. Keys are
   /// tag &lt;&lt; 3 | wire type, as in TByteBuffer; the record keys are the numbers 008's
   /// TMonHub reads. A selector record (a new or removed listener, connection or event, or a
   /// known event, with its id) comes before the field records of what it selects.
   /// </summary>
   public static class IMB5ProtocolMonitor
   {
      // requests
      public const uint keyRequestInitialState = (1100 << 3) | TByteBuffer.wtLengthDelimited;
      public const uint keyCloseConnection = (1101 << 3) | TByteBuffer.wtLengthDelimited;

      // listeners: id (guid), then name, state (strings) and number of connects (int32)
      public const uint keyNewListener = 8650;
      public const uint keyListenerName = 8666;
      public const uint keyListenerState = 8138;
      public const uint keyListenerConnects = 8144;

      // connections: unique client id (guid), then model name, model version, remote address
      // (strings), state (uint32, 2 for a client) and listener id (guid)
      public const uint keyNewConnection = 8250;
      public const uint keyRemovedConnection = 8346;
      public const uint keyConnectionModelName = 8274;
      public const uint keyConnectionModelVersion = 8282;
      public const uint keyConnectionRemoteAddr = 8298;
      public const uint keyConnectionState = 8304;
      public const uint keyConnectionListener = 8338;
      public const uint csClient = 2;

      // events: hub event id (uint32), then its name (string) and the unique client ids (guids)
      // of its subscribers, publishers and responders
      public const uint keyNewEvent = 8408;
      public const uint keyEventName = 8434;
      public const uint keyEventSubscriber = 8442;
      public const uint keyEventPublisher = 8458;
      public const uint keyEventResponder = 8490;
      // an event already known (hub event id, uint32), then the unique client ids (guids) that
      // stopped subscribing, publishing or responding to it
      public const uint keyChangedEvent = 8416;
      public const uint keyEventRemovedSubscriber = 8450;
      public const uint keyEventRemovedPublisher = 8466;
      public const uint keyEventRemovedResponder = 8498;

      /// <summary>
      /// Asks the hub for its whole state, to be signalled on aPrivateEventName (relative to the
      /// requesting connection's prefix).
      /// </summary>
      public static byte[] RequestInitialState(string aPrivateEventName)
      {
         return TByteBuffer.BB_key_string(keyRequestInitialState, aPrivateEventName);
      }

      /// <summary>
      /// Asks the hub to close the connection of the client aUniqueClientID.
      /// </summary>
      public static byte[] CloseConnection(Guid aUniqueClientID)
      {
         return TByteBuffer.BB_key_guid(keyCloseConnection, aUniqueClientID);
      }
   }
}
