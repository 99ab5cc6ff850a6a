/*
 * Named static references to WPF's predefined Brushes instances, so other code can use these
 * fields instead of calling Brushes directly; those brushes are frozen and can be shared.
 */
using System.Windows;
using System.Windows.Media;

namespace SELLEVEX;

public static class SolidColorBrushes
{
  public static readonly SolidColorBrush SCB_Blue = Brushes.Blue;
  public static readonly SolidColorBrush SCB_Red = Brushes.Red;
  public static readonly SolidColorBrush SCB_Green = Brushes.Green;
  public static readonly SolidColorBrush SCB_Black = Brushes.Black;
  public static readonly SolidColorBrush SCB_Gray = Brushes.Gray;
  public static readonly SolidColorBrush SCB_Gold = Brushes.Gold;
  public static readonly SolidColorBrush SCB_Orange = Brushes.Orange;
  public static readonly SolidColorBrush SCB_WHITE = Brushes.White;
  public static readonly SolidColorBrush SCB_SANDY_BROWN = Brushes.SandyBrown;
}
