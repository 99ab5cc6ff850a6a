using System.Reflection;

namespace SELLEVEX
{
   /// <summary>
   /// Version and solution name of the program that runs, read from its entry assembly.
   /// </summary>
   public static class V
   {
      public static readonly string VERSION = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0.0";
      public static readonly string SOLUTION = Assembly.GetEntryAssembly()?.GetName().Name ?? "SELLEVEX";
   }
}
