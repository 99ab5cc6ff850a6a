/*
 * Gives a tree node a set of exclusive filter modes with display names, where at most one mode is
 * on, and keeps its child nodes sorted by bin and then by name. Changing the mode array, the names
 * or the selected index raises property-change notifications, so bound views update.
 */
using System;
using System.ComponentModel;
using System.Windows.Data;

namespace mccontrol;

// belongs to TreeNodeHub

public class TreeNodeAllInstances : TreeNodeBase
{
  public Action<int>? OnSelectedFilterMode;
  private bool[] fFilterModes = Array.Empty<bool>();
  private string[] fFilterNames = Array.Empty<string>();

  public TreeNodeAllInstances(TreeNodeBase aParent, int aMenuItems)
    : base(aParent, aMenuItems)
  {
  }

  /// <summary>
  /// Builds the group name from the parent's name, e.g. parent "hubA" gives "Filter_hubA", so nodes
  /// under different parents get different group names.
  /// </summary>
  public string FilterGroup => "Filter_" + Parent.Name;

  public bool[] FilterModes {
    get => fFilterModes;
    set {
      fFilterModes = value;
      NotifyPropertyChanged();
    }
  }

  public string[] FilterNames {
    get => fFilterNames;
    set {
      fFilterNames = value;
      NotifyPropertyChanged();
    }
  }

  public int SelectedFilterMode {
    // Array.IndexOf returns the first true entry, or -1 when no mode is on or the array is empty.
    get => Array.IndexOf(fFilterModes, true);
    set {
      // Sets exactly one entry when value is in range, e.g. value 2 on four modes gives [false,
      // false, true, false]; an out-of-range value such as -1 clears all of them.
      for (int i = 0; i < fFilterModes.Length; i++) {
        fFilterModes[i] = i == value;
      }
      // The array is changed in place and not replaced, so FilterModes has to be announced by name
      // for bindings to see the change.
      NotifyPropertyChanged("FilterModes");
    }
  }

  protected override void EnableSorting()
  {
    // Works on the shared default view of Children, so every binding to Children sees this sort
    // order. Clearing first lets repeated calls replace the sort keys instead of stacking them.
    var lCollectionView = CollectionViewSource.GetDefaultView(Children);
    lCollectionView.SortDescriptions.Clear();
    lCollectionView.SortDescriptions.Add(new SortDescription("Bin", ListSortDirection.Ascending));
    lCollectionView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
    // Live sorting lets the view move a child again when its Bin or Name changes after it was
    // added.
    if (lCollectionView is ListCollectionView lListCollectionView) {
      lListCollectionView.IsLiveSorting = true; // for some weird reason, this doesn't work when I call lListCollectionView in the constructor, hence it has to be called here!!! due to every ']=#{@#$%^%$#@!!!, where it crashes
    }
  }

}
