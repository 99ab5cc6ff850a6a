/*
 * Formats byte counts and time spans as short human-readable text. Both byte formatters scale by
 * 1024 through the shared Units table. UnitToInt maps a unit name back to its index in that table,
 * which is also the RBS_UNIT_* value for that unit.
 */
using System;

namespace SELLEVEX
{
   public class HumanInterface
   {
      #region Humanized bytes display

      public static readonly string[] Units = { "Bytes", "kB", "MB", "GB", "TB" };

      /// <summary>
      /// Divides by 1024 until the value is below 1024 or the unit is TB, then picks decimals by
      /// size: plain bytes and values over 100 get none, values over 10 get one, the rest get two.
      /// So 1536 gives "1.50 kB" and 150000 gives "146 kB", in the current culture.
      /// </summary>
      public static string BytesToStr(double n)
      {
         int lUnit = 0;
         while ((n >= 1024) && (lUnit < (Units.Length - 1)))
         {
            n /= 1024;
            lUnit++;
         }
         if ((n > 10) || (lUnit == 0))
         {
            if ((n > 100) || (lUnit == 0))
            {
               return n.ToString("F0") + " " + Units[lUnit];
            }
            else
            {
               return n.ToString("F1") + " " + Units[lUnit];
            }
         }
         else
         {
            return n.ToString("F2") + " " + Units[lUnit];
         }
      }

      public const int RBS_UNIT_AUTO = -1; // Like: 950 Bytes, 10.4 MB, etc
      public const int RBS_UNIT_BYTES = 0; // Like: 123456 Bytes
      public const int RBS_UNIT_KB = 1;    // Like: 123 kB
      public const int RBS_UNIT_MB = 2;    // Like: 1.2 MB
      public const int RBS_UNIT_GB = 3;    // Like: 12.34 GB
      public const int RBS_UNIT_TB = 4;    // Like: 123.45 TB


      public static string ReadableBytesSize(long aSize, int aUnit = RBS_UNIT_AUTO, System.Globalization.CultureInfo? aCultureInfo = null)
      {
         // Formats the magnitude, then puts a minus sign in front for negative sizes.
         string ret = ReadableBytesSize((ulong)Math.Abs(aSize), aUnit, aCultureInfo);
         return (aSize < 0) ? "-" + ret : ret;
      }

      /// <summary>
      /// In auto mode a unit is taken only once the value reaches 2048 of it, so 1500 stays "1500
      /// Bytes" while 3000 gives "2.9 kB"; values under 20 in a larger unit get one decimal. A
      /// fixed unit always uses one decimal, so 1572864 with RBS_UNIT_MB gives "1.5 MB".
      /// RBS_UNIT_BYTES returns just the digits, with no unit name.
      /// </summary>
      public static string ReadableBytesSize(ulong aSize, int aUnit = RBS_UNIT_AUTO, System.Globalization.CultureInfo? aCultureInfo = null)
      {
         if (aCultureInfo == null) aCultureInfo = System.Globalization.CultureInfo.InvariantCulture;

         if (aUnit != RBS_UNIT_BYTES)
         {
            double ret = aSize;
            int unit = (aUnit == RBS_UNIT_AUTO) ? 0 : aUnit;
            if (aUnit == RBS_UNIT_AUTO)
            {
               if (aSize == 0) return "0 " + Units[0];
               while (ret >= 1024 * 2 && unit < Units.Length - 1)
               {
                  unit += 1;
                  ret /= 1024;
               }
               return (((ret < 20) && (unit > 0)) ? ret.ToString("N1", aCultureInfo) : Math.Round(ret).ToString(aCultureInfo)) + " " + Units[unit];
            }
            else
            {
               for (int i = 0; i < unit; i++)
               {
                  ret /= 1024;
               }
               return ((aSize == 0) ? "0" : ret.ToString("F1", aCultureInfo)) + " " + Units[unit];
            }
         }
         else
            return aSize.ToString();
      }

      /// <summary>
      /// Searches from TB down to Bytes, ignoring case; an unknown name ends at -1, the same value
      /// as RBS_UNIT_AUTO.
      /// </summary>
      public static int UnitToInt(string aUnit)
      {
         int i = Units.Length - 1;
         while (i >= 0 && !Units[i].Equals(aUnit, StringComparison.OrdinalIgnoreCase)) i--;
         return i;
      }

      #endregion

      #region TimeSpan humanization

      /// <summary>
      /// Picks the first unit whose value is under its threshold (2000 us, 2000 ms, 120 s, 120 min,
      /// 48 h), so 90 seconds prints "90.0 s" and 90 minutes "90.0 min". Numbers use the current
      /// culture's grouping.
      /// </summary>
      public static string Duration(TimeSpan aTimeSpan)
      {
         if (aTimeSpan.TotalMicroseconds < 2000)
         {
            return $"{aTimeSpan.TotalMicroseconds:N0} us";
         }
         else if (aTimeSpan.TotalMilliseconds < 2000)
         {
            return $"{aTimeSpan.TotalMilliseconds:N1} ms";
         }
         else if (aTimeSpan.TotalSeconds < 120)
         {
            return $"{aTimeSpan.TotalSeconds:N1} s";
         }
         else if (aTimeSpan.TotalMinutes < 120)
         {
            return $"{aTimeSpan.TotalMinutes:N1} min";
         }
         else if (aTimeSpan.TotalHours < 48)
         {
            return $"{aTimeSpan.TotalHours:N1} h";
         }
         else
         {
            return $"{aTimeSpan.TotalDays:N1} d";
         }
      }

      #endregion
   }
}
