namespace SELLEVEX
{
   /// <summary>
   /// The kinds of items in a bin, numbered as TWDBin's OnStateUpdate numbers them.
   /// </summary>
   public enum TWDObjectType
   {
      KeyValueSet = 0,
      Collection = 1,
      Matrix = 2
   }
}
