// Stand-in for AutoUpdater.NET's AutoUpdater (namespace AutoUpdaterDotNET): DownloadUpdate. No
// update server is here, so it downloads and starts nothing; it says so in a message box and
// answers false (no update started).
using System.Windows;

namespace AutoUpdaterDotNET
{
   /// <summary>Downloads and starts updates; here there is no update server.</summary>
   public static class AutoUpdater
   {
      /// <summary>
      /// Tells that no update can be downloaded here (naming aArgs' URL and version) and returns
      /// false: nothing was downloaded or started.
      /// </summary>
      public static bool DownloadUpdate(UpdateInfoEventArgs aArgs)
      {
         MessageBox.Show("No update server is reachable here: version " + (aArgs.CurrentVersion ?? "?") + " from " + (aArgs.DownloadURL ?? "?") + " is not downloaded.",
            "Update", MessageBoxButton.OK, MessageBoxImage.Information);
         return false;
      }
   }
}
