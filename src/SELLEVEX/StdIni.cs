/*
 * Parses command-line arguments into a case-insensitive switch table and a list of positional
 * arguments, then answers lookups from that table. CommandlineInitialize must run first and clears
 * any earlier results. The typed GetSetting overloads read through the string overload and fall
 * back to the given default.
 */
using System;
using System.Collections.Generic;

namespace SELLEVEX
{
   /// <summary>
   /// Settings from the command line: switches -x, -x:value, -x=value and /x=value, with names
   /// compared case-insensitively, and the positional arguments in Arguments.
   /// </summary>
   public static class StdIni
   {
      private static readonly Dictionary<string, string> fSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      public static List<string> Arguments { get; } = new List<string>();

      public static void CommandlineInitialize(string[] aArgs)
      {
         lock (fSettings)
         {
            fSettings.Clear();
            Arguments.Clear();
            foreach (string lArg in aArgs)
            {
               // A lone "-" or "/" counts as a positional argument, and a repeated switch keeps
               // its last value.
               if (lArg.Length > 1 && (lArg[0] == '-' || lArg[0] == '/'))
               {
                  // The search starts after the switch sign, so the first ':' or '=' splits the
                  // name from the value: "-a=b:c" gives name a and value b:c.
                  int lSeparator = lArg.IndexOfAny(new char[] { ':', '=' }, 1);
                  if (lSeparator > 0)
                     fSettings[lArg.Substring(1, lSeparator - 1)] = lArg.Substring(lSeparator + 1);
                  else
                     fSettings[lArg.Substring(1)] = "";
               }
               else
                  Arguments.Add(lArg);
            }
         }
      }

      public static bool SettingExists(string aName)
      {
         lock (fSettings)
            return fSettings.ContainsKey(aName);
      }

      public static string GetSetting(string aName, string aDefault)
      {
         lock (fSettings)
            return fSettings.TryGetValue(aName, out string? lValue) ? lValue : aDefault;
      }

      public static int GetSetting(string aName, int aDefault)
      {
         // A switch given without a value yields "" and so returns the default, as does "-n=abc".
         return int.TryParse(GetSetting(aName, ""), out int lValue) ? lValue : aDefault;
      }

      /// <summary>
      /// A switch given without a value is on.
      /// </summary>
      public static bool GetSetting(string aName, bool aDefault)
      {
         if (!SettingExists(aName))
            return aDefault;
         string lValue = GetSetting(aName, "").Trim();
         if (lValue == "" || lValue == "1" || lValue.Equals("yes", StringComparison.OrdinalIgnoreCase))
            return true;
         if (lValue == "0" || lValue.Equals("no", StringComparison.OrdinalIgnoreCase))
            return false;
         // Any other text, such as "-v:maybe", also returns the default.
         return bool.TryParse(lValue, out bool lResult) ? lResult : aDefault;
      }
   }
}
