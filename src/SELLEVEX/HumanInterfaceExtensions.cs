namespace SELLEVEX
{
   /// <summary>
   /// HumanInterface's conversions as extension methods of the numbers they take.
   /// </summary>
   public static class HumanInterfaceExtensions
   {
      /// <summary>
      /// aBytes as HumanInterface.BytesToStr writes it ("1.50 kB").
      /// </summary>
      public static string BytesToStr(this long aBytes)
      {
         return HumanInterface.BytesToStr(aBytes);
      }
   }
}
