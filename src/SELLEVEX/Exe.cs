/*
 * Derives path pieces from the location of the assembly containing this class; ShortName drops the
 * extension, so "tool.dll" becomes "tool." and then "tool".
 */
using System;
using System.IO;
using System.Reflection;

namespace SELLEVEX
{
   public static class Exe
   {
      public static string FullExePath { get => Assembly.GetExecutingAssembly().Location; }
      public static string Folder { get => Path.GetDirectoryName(FullExePath) ?? ""; }
      public static string Name { get => Path.GetFileName(FullExePath); }
      public static string ShortName { get => Path.ChangeExtension(Name, "").TrimEnd('.'); }
   }
}
