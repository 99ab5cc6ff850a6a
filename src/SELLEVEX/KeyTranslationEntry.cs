namespace SELLEVEX
{
   /// <summary>
   /// The destination key of a source field key, and whether its value changes between single and
   /// double.
   /// </summary>
   public class KeyTranslationEntry
   {
      public uint Key;
      public bool TypeConversion;

      public override string ToString()
      {
         return Key.ToString() + (TypeConversion ? " (converted)" : "");
      }
   }
}
