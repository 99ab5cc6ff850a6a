namespace SELLEVEX
{
   public static class TWDProc
   {
      /// <summary>
      /// The inquire query that asks for all of an item's content.
      /// </summary>
      public const string FIELD_ROALL = "ROALL";
   }
}
