namespace SELLEVEX
{
   public static class TMCStore
   {
      /// <summary>
      /// The key of the store's id (a guid) in the store's answers on a domain event.
      /// </summary>
      public const uint IMB5_STORE_ID = IMB5ProtocolWorld.IMB5_STORE_ID;
   }
}
