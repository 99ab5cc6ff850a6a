// Stand-in for AutoUpdater.NET's UpdateInfoEventArgs (namespace AutoUpdaterDotNET): the update its
// callers describe before they ask AutoUpdater.DownloadUpdate for it.
using System;

namespace AutoUpdaterDotNET
{
   /// <summary>An update: where to get it, its version and the installed one.</summary>
   public class UpdateInfoEventArgs : EventArgs
   {
      /// <summary>The URL of the installer.</summary>
      public string? DownloadURL { get; set; }
      /// <summary>The version of the update.</summary>
      public string? CurrentVersion { get; set; }
      /// <summary>The version installed now, null when unknown.</summary>
      public Version? InstalledVersion { get; set; }
      /// <summary>Whether the update is newer than the installed version.</summary>
      public bool IsUpdateAvailable { get; set; }
   }
}
