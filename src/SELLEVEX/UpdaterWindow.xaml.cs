/*
 * Backs a WPF update dialog whose XAML binds to this window's own properties. Setup overrides the
 * defaults. LoadVersions fetches the latest version record through TRest, reads the installed
 * version from the registry and sets the status text and colour, and the Update and Cancel buttons
 * return the choice as the dialog result. Static helpers keep an auto-update interval in days and
 * the time of the last check under a registry key, so callers can decide whether to show the
 * dialog at all.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Runtime.CompilerServices;

using Newtonsoft.Json.Linq;

namespace SELLEVEX
{
   /// <summary>
   /// Interaction logic for UpdaterWindow.xaml
   /// </summary>
   public partial class UpdaterWindow : Window, INotifyPropertyChanged
   {
      #region Constructor

      public UpdaterWindow()
      {
         InitializeComponent();
         // Bindings in the XAML resolve against this window, so each setter below raises
         // PropertyChanged to refresh them.
         DataContext = this;
      }

      #endregion

      #region NotifyPropertyChanged support

      public event PropertyChangedEventHandler PropertyChanged;

      protected void NotifyPropertyChanged([CallerMemberName] string aPropertyName = "")
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aPropertyName));
      }

      /// <summary>
      /// Raises PropertyChanged for any name passed in from outside the class.
      /// </summary>
      public void SignalPropertyChanged(string aPropertyName)
      {
         NotifyPropertyChanged(aPropertyName);
      }

      #endregion

      #region Properties

      private const string DEFAULT_SETUP_TITLE = "Updating to the latest version of the Urban Strategy Tools";

      private string fSetupTitle = DEFAULT_SETUP_TITLE;

      public string SetupTitle
      {
         get { return fSetupTitle; }
         set { fSetupTitle = value; NotifyPropertyChanged("SetupTitle"); }
      }

      private string fSetupModeAndOption = "";

      public string SetupModeAndOption
      {
         get { return fSetupModeAndOption; }
         set { fSetupModeAndOption = value; NotifyPropertyChanged("SetupModeAndOption"); }
      }

      private bool fAutoCheckForUpdates;

      /// <summary>
      /// Every assignment, including the one in LoadVersions, writes the AutoUpdate registry value:
      /// DEFAULT_AUTO_UPDATE_VALUE (7) when true and 0 when false, rather than AutoUpdateDefault.
      /// </summary>
      public bool AutoCheckForUpdates
      {
         get { return fAutoCheckForUpdates; }
         set
         {
            fAutoCheckForUpdates = value;
            StoreAutoUpdate(value ? DEFAULT_AUTO_UPDATE_VALUE : 0);
            NotifyPropertyChanged("AutoCheckForUpdates");
         }
      }

      /// <summary>
      /// Per-user key holding AutoUpdate (interval in days, 0 for off) and LastAutoUpdate (UTC
      /// ticks).
      /// </summary>
      private const string DEFAULT_AUTO_UPDATE_REGISTRY_KEY = @"HKEY_CURRENT_USER\SOFTWARE\Pelnovio\Urban Strategy\Tools";

      private string fAutoUpdateRegistryKey = DEFAULT_AUTO_UPDATE_REGISTRY_KEY;

      public string AutoUpdateRegistryKey
      {
         get { return fAutoUpdateRegistryKey; }
         set { fAutoUpdateRegistryKey = value; NotifyPropertyChanged("AutoUpdateRegistryKey"); }
      }

      private const int DEFAULT_AUTO_UPDATE_VALUE = 7;

      private int fAutoUpdateDefault = DEFAULT_AUTO_UPDATE_VALUE;

      public int AutoUpdateDefault
      {
         get { return fAutoUpdateDefault; }
         set { fAutoUpdateDefault = value; NotifyPropertyChanged("AutoUpdateDefault"); }
      }

      private string fSetupURL = "https://setup.example/tools/windows";

      public string SetupURL
      {
         get { return fSetupURL; }
         set { fSetupURL = value; NotifyPropertyChanged("SetupURL"); }
      }

      /// <summary>
      /// Machine-wide key under which LoadVersions reads &lt;option&gt;\&lt;mode&gt;\Version.
      /// </summary>
      private const string DEFAULT_SETUP_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pelnovio\Urban Strategy\Tools";

      private string fSetupRegistryKey = DEFAULT_SETUP_REGISTRY_KEY;

      public string SetupRegistryKey
      {
         get { return fSetupRegistryKey; }
         set { fSetupRegistryKey = value; NotifyPropertyChanged("SetupRegistryKey"); }
      }

      /// <summary>
      /// Shown until LoadVersions replaces it; it becomes null when no version is found.
      /// </summary>
      private string fLatestVersion = "5.0";

      public string LatestVersion
      {
         get { return fLatestVersion; }
         set { fLatestVersion = value; NotifyPropertyChanged("LatestVersion"); }
      }

      private string fInstalledVersion = "5.0";

      public string InstalledVersion
      {
         get { return fInstalledVersion; }
         set { fInstalledVersion = value; NotifyPropertyChanged("InstalledVersion"); }
      }

      private bool fCanUpdate;

      public bool CanUpdate
      {
         get { return fCanUpdate; }
         set { fCanUpdate = value; NotifyPropertyChanged("CanUpdate"); }
      }

      private string fUpdateAction = "";

      public string UpdateAction
      {
         get { return fUpdateAction; }
         set { fUpdateAction = value; NotifyPropertyChanged("UpdateAction"); }
      }

      private Brush fUpdateActionColor = SystemColors.WindowTextBrush;

      public Brush UpdateActionColor
      {
         get { return fUpdateActionColor; }
         set { fUpdateActionColor = value; NotifyPropertyChanged("UpdateActionColor"); }
      }

      #endregion

      #region Properies Fields

      /// <summary>
      /// Plain fields filled by LoadVersions; changing them raises no PropertyChanged.
      /// </summary>
      public string LatestName;
      public string LatestMSI;

      #endregion

      #region Support

      private void StoreAutoUpdate(int aState)
      {
         Microsoft.Win32.Registry.SetValue(AutoUpdateRegistryKey, "AutoUpdate", aState);
      }

      /// <summary>
      /// A null argument keeps the current value; each assignment still raises PropertyChanged.
      /// </summary>
      public void Setup(string? aSetupTitle = null, string? aSetupURL = null, string? aSetupRegistryKey = null, string? aAutoUpdateRegistryKey = null, int? aAutoUpdateDefault = null)
      {
         SetupTitle = aSetupTitle ?? SetupTitle;
         SetupURL = aSetupURL ?? SetupURL;
         SetupRegistryKey = aSetupRegistryKey ?? SetupRegistryKey;

         AutoUpdateRegistryKey = aAutoUpdateRegistryKey ?? AutoUpdateRegistryKey;
         AutoUpdateDefault = aAutoUpdateDefault ?? AutoUpdateDefault;
      }

      /// <summary>
      /// A positive AutoUpdate value is the interval in days after the stored LastAutoUpdate ticks.
      /// A missing value uses the default, and a missing timestamp counts as tick 0, which makes a
      /// check due. With 7 and a last check eight days ago the result is true; 0 disables checks.
      /// </summary>
      public static bool DoAutoUpdateCheck(string? aAutoUpdateRegistryKey = null, int? aAutoUpdateDefault = null)
      {
         string lAutoUpdateRegistryKey = aAutoUpdateRegistryKey ?? DEFAULT_AUTO_UPDATE_REGISTRY_KEY;
         int lAutoUpdateDefault = aAutoUpdateDefault ?? DEFAULT_AUTO_UPDATE_VALUE;

         int lAutoUpdateSetting = (int)(Microsoft.Win32.Registry.GetValue(lAutoUpdateRegistryKey, "AutoUpdate", null) ?? lAutoUpdateDefault);

         if (lAutoUpdateSetting > 0)
         {
            long lLastAutoUpdate = (long)(Microsoft.Win32.Registry.GetValue(lAutoUpdateRegistryKey, "LastAutoUpdate", null) ?? (long)0);

            DateTime lLastUpdate = new DateTime(lLastAutoUpdate);
            DateTime lNextUpdate = lLastUpdate.AddDays(lAutoUpdateSetting);

            return DateTime.UtcNow >= lNextUpdate;
         }

         return false;
      }

      public bool DoAutoUpdateCheck()
      {
         return DoAutoUpdateCheck(AutoUpdateRegistryKey, AutoUpdateDefault);
      }

      /// <summary>
      /// Stores the current UTC time as ticks in a QWord, which DoAutoUpdateCheck reads back as a
      /// long.
      /// </summary>
      public static void MarkLastAutoUpdate(string? aAutoUpdateRegistryKey = null)
      {
         Microsoft.Win32.Registry.SetValue(aAutoUpdateRegistryKey ?? DEFAULT_AUTO_UPDATE_REGISTRY_KEY,
                                           "LastAutoUpdate", 
                                           DateTime.UtcNow.Ticks, 
                                           Microsoft.Win32.RegistryValueKind.QWord);
      }

      public void MarkLastAutoUpdate()
      {
         MarkLastAutoUpdate(AutoUpdateRegistryKey);
      }

      /// <summary>
      /// Writes the AutoUpdate registry value through AutoCheckForUpdates as a side effect. Returns
      /// true when the product is missing or the installed and latest strings differ, whether the
      /// latest is newer or older. Returns false when they match or the record gives no version.
      /// </summary>
      public bool LoadVersions(string aVersionFileName, string aMode, string aOption)
      {
         SetupModeAndOption = aMode + "/" + aOption;

         AutoCheckForUpdates = ((int)(Microsoft.Win32.Registry.GetValue(AutoUpdateRegistryKey, "AutoUpdate", null) ?? AutoUpdateDefault)) != 0;

         // The base URL gets a trailing slash before the version file name is requested.
         TRest lRest = new TRest(SetupURL.EndsWith('/') ? SetupURL : (SetupURL + "/"));

         JToken? versions = lRest.Get(aVersionFileName, true);

         LatestVersion = versions?.Value<string>("version");
         LatestName = versions?.Value<string>("name");
         LatestMSI = versions?.Value<string>("msi");

         // Read from <SetupRegistryKey>\<option>\<mode>; a missing or non-string value gives null,
         // which counts as not installed.
         InstalledVersion = Microsoft.Win32.Registry.GetValue($@"{SetupRegistryKey}\{aOption}\{aMode}", "Version", null) as string;

         if (LatestVersion != null)
         {
            if (InstalledVersion != null)
            {
               if (LatestVersion != InstalledVersion)
               {
                  int lCompare = IsNewerVersion(InstalledVersion, LatestVersion);

                  if (lCompare > 0)
                  {
                     UpdateAction = "A newer version is available...";
                     UpdateActionColor = Brushes.Green;
                     return true;
                  }
                  else
                  {
                     UpdateAction = "Only an older version is available...";
                     UpdateActionColor = Brushes.Orange;
                     return true;
                  }
               }
               else
               {
                  UpdateAction = "Latest version is already installed...";
                  UpdateActionColor = Brushes.Black;
                  return false;
               }
            }
            else
            {
               UpdateAction = "Product is not yet installed...";
               UpdateActionColor = Brushes.Blue;
               return true;
            }
         }
         else
         {
            UpdateAction = "Latest available version could not be etsablished!";
            UpdateActionColor = Brushes.Orange;
            return false;
         }
      }

      /// <summary>
      /// Compares dot-separated parts as numbers, treating non-numeric parts as 0. Returns 1 when
      /// the latest is higher at the first differing part and -1 when it is lower. Returns 2 when
      /// all shared parts match and the latest has more parts (5.0 vs 5.0.1), 0 when it has equal
      /// or fewer, and -2 for null or identical strings. LoadVersions treats 0 like -1, so
      /// installed 5.0.1 with latest 5.0 is reported as older.
      /// </summary>
      private static int IsNewerVersion(string aInstalledVersion, string aLatestVersion)
      {
         if ((aLatestVersion != null) && (aInstalledVersion != null) && (aLatestVersion != aInstalledVersion))
         {
            string[] lLatestParts = aLatestVersion.Split('.');
            string[] lInstalledParts = aInstalledVersion.Split('.');

            for (int i = 0; (i < lLatestParts.Length) && (i < lInstalledParts.Length); ++i)
            {
               int lLatest = int.TryParse(lLatestParts[i], out int n) ? n : 0;
               int lInstalled = int.TryParse(lInstalledParts[i], out int m) ? m : 0;

               if (lLatest < lInstalled)
               {
                  return -1;
               }
               else if (lLatest > lInstalled)
               {
                  return 1;
               }
            }

            return lLatestParts.Length > lInstalledParts.Length ? 2 : 0;
         }
         else
         {
            return -2;
         }
      }

      /// <summary>
      /// Removes one slash from the end of the base and one from the start of the path, then joins
      /// them with a single slash: "a/" and "/b" give "a/b".
      /// </summary>
      public static string CombineUri(string aBaseUri, string aRelaivePath)
      {
         if (aBaseUri.EndsWith('/'))
         {
            aBaseUri = aBaseUri.Substring(0, aBaseUri.Length-1);
         }

         if (aRelaivePath.StartsWith('/'))
         {
            aRelaivePath = aRelaivePath[1..];
         }

         return aBaseUri + "/" + aRelaivePath;
      }

      /// <summary>
      /// Setting DialogResult makes ShowDialog return true to the caller; Cancel does the same with
      /// false.
      /// </summary>
      private void Button_Update_Clicked(object sender, RoutedEventArgs e)
      {
         DialogResult = true;
         Close();
      }

      private void Button_Cancel_Clicked(object sender, RoutedEventArgs e)
      {
         DialogResult = false;
         Close();
      }

      #endregion
   }
}
