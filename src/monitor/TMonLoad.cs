using System.Windows.Media;

namespace monitor;

/// <summary>
/// One bar of a load strip: two parts side by side, each a height in pixels and a brush.
/// </summary>
internal class TMonLoad
{
  public TMonLoad(int aHeight1, Brush aBrush1, int aHeight2, Brush aBrush2)
  {
    Height1 = aHeight1;
    Brush1 = aBrush1;
    Height2 = aHeight2;
    Brush2 = aBrush2;
  }

  public int Height1 { get; }
  public Brush Brush1 { get; }
  public int Height2 { get; }
  public Brush Brush2 { get; }
}
