using System.Collections.Generic;
using System.Windows.Media;

namespace monitor;

/// <summary>
/// Base of the tree entries that show a load strip (style "TreeViewItemWithLoad"): the last
/// MaxLoads bars, the oldest first.
/// </summary>
internal class TMonBaseWithLoad : TMonBase
{
  public const int MaxLoads = 20;

  private readonly List<TMonLoad> fLoads = new List<TMonLoad>();

  /// <summary>
  /// Adds a bar of two parts (aHeight1 in aColor1, aHeight2 in aColor2) and drops the oldest
  /// beyond MaxLoads. With aNotify the bindings are told; without it the caller refreshes the
  /// node itself.
  /// </summary>
  public void AddLoad(int aHeight1, Color aColor1, int aHeight2, Color aColor2, bool aNotify = true)
  {
    fLoads.Add(new TMonLoad(aHeight1, new SolidColorBrush(aColor1), aHeight2, new SolidColorBrush(aColor2)));
    if (fLoads.Count > MaxLoads)
    {
      fLoads.RemoveAt(0);
    }
    if (aNotify)
    {
      OnPropertyChanged("Loads");
    }
  }

  /// <summary>
  /// The bars as a new array each time, so that a binding sees a changed value.
  /// </summary>
  public TMonLoad[] Loads { get { return fLoads.ToArray(); } }
}
