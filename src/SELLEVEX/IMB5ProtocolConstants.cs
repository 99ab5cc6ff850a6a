namespace SELLEVEX
{
   public static class IMB5ProtocolConstants
   {
      // request results, as TRequest gives them
      public const int stOK = TRequest.reOK;
      public const int stMonitorReaderThread = TRequest.reRequestOnIMBReaderThread;
      // the key of a timestamp in a collection payload
      public const uint wtTimeStamp = IMB5ProtocolEntities.TimeStamp;
   }
}
