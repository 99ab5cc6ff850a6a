/*
 * Time stamps are doubles holding OLE Automation dates, with NaN marking a missing stamp. The
 * helpers test for that marker, compare two stamps and format them as text to the millisecond or
 * second.
 */
using System;

namespace SELLEVEX
{
    public static class TWDTimeStamp
    {
        public const double NoTimeStamp = Double.NaN;

        public static bool IsNoTimeStamp(double aValue)
        {
            return Double.IsNaN(aValue);
        }

        public static bool IsTimeStamp(double aValue)
        {
            return !Double.IsNaN(aValue);
        }

        /// <summary>
        /// Equals treats two NaN values as equal, unlike ==, so two missing stamps count as the
        /// same.
        /// </summary>
        public static bool SameTimeStamp(double aTimeStamp1, double aTimeStamp2)
        {
            return aTimeStamp1.Equals(aTimeStamp2);
        }

        public static string ToISOStringMS(double aValue)
        {
            return System.DateTime.FromOADate(aValue).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        public static string ToISOStringS(double aValue)
        {
            return System.DateTime.FromOADate(aValue).ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
