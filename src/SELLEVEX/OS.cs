/*
 * Reports which operating system the process is running on, through RuntimeInformation; each
 * property is evaluated on every read.
 */
using System.Runtime.InteropServices;

namespace SELLEVEX
{
   public static class OS
   {
      public static bool IsWindows
      {
         get => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
      }

      public static bool IsMacOS
      {
         get => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
      }

      public static bool IsLinux
      {
         get => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
      }
   }
}
