/*
 * Tree nodes for a REST store: a group node holds bin nodes, and each bin node holds two child
 * nodes, one for collections and one for key-value sets. Menu actions ask the user through
 * dialogs, then call the hub connection's BinCopy, BinRename, BinRemove or BinGet. After a change
 * they call InquireBins on the hub so the tree is refetched from the server. Bin contents are
 * fetched on demand: HandleExpand calls Open, which adds child nodes for items not yet listed, and
 * unloading a bin resets it so the next expand fetches again. Group copy and matrix conversion run
 * on a worker task that reports to a progress dialog, and that task changes the tree only through
 * the Dispatcher.
 */
using AutoUpdaterDotNET;
using ColorPicker;
using ColorPicker.Models;
using DotSpatial.Projections;
using SELLEVEX;
using Microsoft.Win32;
using NetTopologySuite.Operation.Distance;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Legends;
using OxyPlot.Series;
using Proj4Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace storeeditor
{
  /// <summary>
  /// Tree node for a group of bins; its Header is the group name, which the copy and rename actions
  /// treat as the leading part of every bin name in Bins.
  /// </summary>
  public class TreeNodeBinGroupRest: TreeNodeBase
  {
    public ObservableCollection<TreeNodeBinRest> Bins { get; set; } = new ObservableCollection<TreeNodeBinRest>();
    
    public TreeNodeBinGroupRest(TreeNodeHubRest aParent, Dispatcher aDispatcher, string aBinsName):
      base(aDispatcher, aBinsName, aParent)
    {
      // Group nodes are always shown in italics, unlike bins, whose style follows their Loaded
      // state.
      FontStyle = System.Windows.FontStyles.Italic;
    }

    /// <summary>
    /// Unlinks every bin before unlinking the group itself, so the children are detached first.
    /// </summary>
    public override void Unlink()
    {
      foreach(TreeNodeBinRest bin in Bins)
      {
        bin.Unlink();
      }
      base.Unlink();
    }

    /// <summary>
    /// The bin whose name equals the group name ignoring case, or null when the group has no such
    /// bin.
    /// </summary>
    public TreeNodeBinRest BaseBin
    {
      get
      {
        foreach (TreeNodeBinRest bin in Bins)
        {
          if (bin.Header.Equals(Header, StringComparison.OrdinalIgnoreCase))
          {
            return bin;
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Looks up bins by name ignoring case. When none matches, a new bin node is added with the
    /// given Loaded state; otherwise every match gets that state and the first match is returned.
    /// Setting Loaded to false on a loaded bin unloads its contents, so passing false for an
    /// already loaded bin collapses it.
    /// </summary>
    public TreeNodeBinRest AddOrGetBinInUI(string aBinID, bool aLoaded)
    {
      var bins = from bin in Bins
                 where bin.Header.Equals(aBinID, StringComparison.OrdinalIgnoreCase)
                 select bin;
      var list = bins.ToList();
      if (list.Count == 0)
      {
        var bin = new TreeNodeBinRest(this, fDispatcher, aBinID)
        {
          Loaded = aLoaded
        };
        Bins.Add(bin);
        return bin;
      }
      else
      {
        foreach (var bin in list)
        {
          bin.Loaded = aLoaded;
        }
        return list[0];
      }
    }

    /// <summary>
    /// Copies every bin of the group under a new group name on a worker task. Nothing happens when
    /// the dialog is cancelled, and a name equal to the current one ignoring case gives an error
    /// box instead.
    /// </summary>
    public void MICopy()
    {
      var dialog = new OneQuestionDialog()
      {
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Title = "Copy group",
        DialogQuestion = "How should the copy of the group be named",
        DialogAnswer = Header
      };
      if (dialog.ShowDialog() == true)
      {
        if (!dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase))
        {
          var progress = ProgressDialog.Create(System.Windows.Application.Current.MainWindow, dialog.Title, "initialising",
            System.Windows.WindowStartupLocation.CenterOwner, 0, true);
          // The copy loop runs on a thread-pool task; the method returns right after starting it,
          // and tree changes go through fDispatcher.
          var tbin = Task.Run(() => 
          {
            if (Hub.Hub is TreeNodeHubRest hubRest)
            {
              var i = 0;
              progress.ProgressAction = $"Copying {Bins.Count} bins";
              // ToArray takes a snapshot, so changes to Bins during the loop do not break the
              // enumeration.
              foreach (var bin in Bins.ToArray())
              {
                // Expands the bin before copying so its collections and key-value sets are listed
                // first. The tree nodes are added on the UI thread.
                fDispatcher.Invoke(() => bin.HandleExpand(true));
                // Example: group "city" copied as "town" turns bin "city.2020" into "town.2020"; a
                // bin name shorter than the group name would make Substring throw.
                var binID = bin.Header;
                // Only the group name at the start of the bin ID is replaced.
                var binIDTo = dialog.DialogAnswer + binID.Substring(Header.Length);
                // A failed copy flags the progress dialog and is logged, but the remaining bins
                // are still copied.
                if (!hubRest.Connection.BinCopy(binID, binIDTo))
                {
                  progress.ProgressError = true;
                  Log.WriteLn($"Could not copy bin {binID} to {binIDTo}", LogLevel.llError);
                }
                i++;
                // Integer percentage: with 3 bins it reads 33, 66, 100. A cancel request stops the
                // loop only after the bin in progress has been copied.
                progress.ProgressValuePercent = 100 * i / Bins.Count;
                if (progress.IsCancelled) break;
              }
              if (progress.ProgressError)
              {
                progress.ProgressAction = "Could not copy all bins";
              }
              // The bin list is refreshed on the UI thread without the worker waiting for it, so
              // the new bins show up in the tree.
              fDispatcher.BeginInvoke(() => { hubRest.InquireBins(); });
            }
            else
            {
              progress.ProgressError = true;
              progress.ProgressAction = "## NOT a REST Hub";
            }
            if (progress != null) progress.DispatchCheckedClose();
        });
        }
        else
        {
          SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot copy bin to itself", "Cannot not copy bins");
        }
      }
    }

    /// <summary>
    /// Renames every bin of the group on the UI thread by swapping the group-name prefix, so
    /// "old.a" becomes "new.a" when "old" is renamed to "new". Each failed rename shows its own
    /// error box and the other bins continue; the bin list is refreshed afterwards.
    /// </summary>
    public void MIRename()
    {
      var dialog = new OneQuestionDialog()
      {
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Title = "Rename group",
        DialogQuestion = "How should the group be renamed",
        DialogAnswer = Header
      };
      if (dialog.ShowDialog() == true)
      {
        if (!dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase))
        {
          if (Hub.Hub is TreeNodeHubRest hubRest)
          {
            foreach (var bin in Bins)
            {
              var binID = bin.Header;
              // Only the group name at the start of the bin ID is replaced.
              var binIDTo = dialog.DialogAnswer + binID.Substring(Header.Length);
              if (!hubRest.Connection.BinRename(binID, binIDTo))
              {
                SELLEVEX.MessageBoxes.ShowMessageBoxError($"Could not rename bin {binID} to {binIDTo}", "Could not rename bin");
              }
            }
            hubRest.InquireBins();
          }
        }
        else
        {
          SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot rename group to itself", "Cannot not rename group");
        }
      }
    }

    /// <summary>
    /// The hub receives the group name and the names of all its bins and handles the removal
    /// itself.
    /// </summary>
    public void MIRemove()
    {
      if (Hub is TreeNodeHubRest hubRest)
      {
        hubRest.RemoveGroup(Header, Bins.Select(b => b.Header));
      }
    }

    /// <summary>
    /// Shows the element selection dialog and converts each selected element into the TRAF_ODMATRIX
    /// matrix of the same bin on a worker task. Whether data.Connection reports TRAF_ODMATRIX as a
    /// float matrix picks the element type: values are cast to float then, and kept as double
    /// otherwise.
    /// </summary>
    internal static void ConvertSelectedMatrices(SelectElementsWindow dialog, TWDData data)
    {
      if (dialog.ShowDialog() == true)
      {
        var progress = ProgressDialog.Create(System.Windows.Application.Current.MainWindow, "Convert matrices", "initialising",
          System.Windows.WindowStartupLocation.CenterOwner, 0, true);
        // Number of selected elements, used as the divisor below; when it is zero the division is
        // never reached, because i only advances for selected elements.
        var cnt = dialog.Elements.Count(e => e.Selected);
        var i = 0;
        // The method returns once the task has started; progress, errors and cancellation pass
        // through the progress dialog's properties.
        var tbin = Task.Run(() =>
        {
          foreach (var element in dialog.Elements)
          {
            if (element.Selected)
            {
              progress.ProgressAction = "Converting " + element.Bin + "." + element.Element;
              var bin = data.GetBin(element.Bin, true);
              if (TreeNodeMatrices.IsFloatMatrix(data.Connection, "TRAF_ODMATRIX"))
              {
                if (!ODMatrix4<float>.ConvertMatrix((double aValue) => (float)aValue,
                bin, element.Element, -1, bin, "TRAF_ODMATRIX", -2, 0, progress.CancellationTokenSource))
                {
                  // A failed conversion only flags the dialog; the remaining elements are still
                  // converted.
                  progress.ProgressError = true;
                }
              }
              else
              {
                if (!ODMatrix4<double>.ConvertMatrix((double aValue) => (double)aValue,
                bin, element.Element, -1, bin, "TRAF_ODMATRIX", -2, 0, progress.CancellationTokenSource))
                {
                  progress.ProgressError = true;
                }
              }
              i++;
              // Example: with 4 selected elements the bar shows 25, 50, 75, 100.
              progress.ProgressValuePercent = 100 * i / cnt;
            }
            // Cancellation is checked after every element, selected or not.
            if (progress.IsCancelled) break;
          }
          if (progress != null) progress.DispatchCheckedClose();
        });
      }
    }

    /// <summary>
    /// Passes the expand state to every bin's ExpandAll.
    /// </summary>
    protected override void ExpandChildren(bool aExpand)
    {
      foreach (TreeNodeBinRest item in Bins)
      {
        item.ExpandAll(aExpand);
      }
    }

  }

  /// <summary>
  /// Tree node for one bin; the constructor gives Groups two children, the collections node and the
  /// key-value sets node.
  /// </summary>
  public class TreeNodeBinRest : TreeNodeBase
  {
    public ObservableCollection<TreeNodeBase> Groups { get; set; } = new ObservableCollection<TreeNodeBase>();

    /// <summary>
    /// True while the bin counts as loaded; the node is shown in italics then.
    /// </summary>
    protected bool fLoaded = false;
    /// <summary>
    /// Set by the first expand after creation or after the last unload; a loaded bin fetches its
    /// contents from the hub only while this is false.
    /// </summary>
    private bool fFirstTimeExpanded = false;

    public string SrcEPSG = "";
    public string DstEPSG = "";

    public TreeNodeBinRest(TreeNodeBinGroupRest aParent, Dispatcher aDispatcher, string aBinName) :
      base(aDispatcher, aBinName, aParent)
    {
      // The collections node is added before the key-value sets node, which fixes their order
      // under the bin.
      Collections = new TreeNodeCollectionsRest(this, aDispatcher);
      Groups.Add(Collections);
      KeyValueSets = new TreeNodeKeyValueSetsRest(this, aDispatcher);
      Groups.Add(KeyValueSets);
    }

    public TreeNodeBinGroupRest BinGroup
    {
      get
      {
        return ParentNode as TreeNodeBinGroupRest;
      }
    }

    /// <summary>
    /// Turning a loaded bin to unloaded first clears its children through HandleUnload, before the
    /// field changes; any other change only updates the flag and the font.
    /// </summary>
    public bool Loaded
    {
      get
      {
        return fLoaded;
      }
      set
      {
        if (fLoaded && !value)
        {
          HandleUnload();
        }
        fLoaded = value;
        FontStyle = fLoaded ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
      }
    }

    public override void Unlink()
    {
      foreach (TreeNodeBase node in Groups)
      {
        node.Unlink();
      }
      base.Unlink();
    }

    public TreeNodeCollectionsRest Collections { get; private set; } = null;
    public TreeNodeKeyValueSetsRest KeyValueSets { get; private set; } = null;

    /// <summary>
    /// Unloads the collections child and any child that is a TreeNodeKeyValueSets, then collapses
    /// the bin and clears the first-expand flag, so the next expand calls Open again.
    /// </summary>
    public void HandleUnload()
    {
      foreach (var group in Groups)
      {
        if (group is TreeNodeCollectionsRest collections)
        {
          collections.HandleUnload();
        }
        else if (group is TreeNodeKeyValueSets keyValueSets)
        {
          keyValueSets.HandleUnload();
        }
      }
      IsExpanded = false;
      fFirstTimeExpanded = false;
    }

    /// <summary>
    /// Copies this whole bin to a new name on the server and refreshes the bin list. The bin is
    /// expanded first, which calls Open when needed, even when the entered name turns out to be the
    /// current one.
    /// </summary>
    public void MICopy()
    {
      var dialog = new OneQuestionDialog()
      {
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Title = "Copy bin",
        DialogQuestion = "How should the copy of the bin be named",
        DialogAnswer = Header
      };
      if (dialog.ShowDialog() == true)
      {
        HandleExpand(true);
        if (!dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase))
        {
          if (Hub is TreeNodeHubRest hubRest)
          {
            if (hubRest.Connection.BinCopy(Header, dialog.DialogAnswer))
            {
              hubRest.InquireBins();
            }
            else
            {
              SELLEVEX.MessageBoxes.ShowMessageBoxError($"Could not copy bin {Header} to {dialog.DialogAnswer}", "Could not copy bin");
            }
          }
        }
        else
        {
          SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot copy bin to itself", "Cannot not copy bin");
        }
      }
    }

    /// <summary>
    /// Asks for a bin of the hub and the name to copy item aName of this bin to (aKind names the
    /// item's kind in the texts); false when cancelled, or when that is the item itself.
    /// </summary>
    public bool AskCopyTarget(TreeNodeHubRest aHub, string aKind, string aName, out string aBin, out string aNewName)
    {
      var dialog = new SELLEVEX.usercontrols.dialogs.TwoQuestionDialogWithCombo
      {
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Title = $"Copy {aKind} to other bin",
        DialogQuestion = $"Select the destination bin and specify how the copy of {aKind} {aName} from bin {Header} should be named",
        DialogAnswer = aName
      };
      // The combo lists every bin of the hub, with groups sorted by name and bins sorted by name
      // within each group; this bin is preselected.
      foreach (TreeNodeBinGroupRest group in aHub.BinGroups.OrderBy(g => g.Header))
      {
        foreach (TreeNodeBinRest bin in group.Bins.OrderBy(b => b.Header))
          dialog.ComboOptions.Add(bin.Header);
      }
      dialog.SelectedComboOption = Header;
      // The out values stay empty strings whenever false is returned.
      aBin = "";
      aNewName = "";
      if (dialog.ShowDialog() != true)
        return false;
      // The item counts as copied onto itself only when the name matches ignoring case and the
      // chosen bin matches this bin's name exactly, case included.
      if (dialog.DialogAnswer.Equals(aName, StringComparison.OrdinalIgnoreCase) && dialog.SelectedComboOption.Equals(Header))
      {
        SELLEVEX.MessageBoxes.ShowMessageBoxError($"Cannot copy {aKind} to itself", $"Cannot not copy {aKind}");
        return false;
      }
      aBin = dialog.SelectedComboOption;
      aNewName = dialog.DialogAnswer;
      return true;
    }

    /// <summary>
    /// Copies item aName, under its name, to each bin checked of the bins of this bin's group
    /// (those with a dot in their name): aCopy copies it to a bin; with RemoveBeforeCopy an item of
    /// that name there (aExists) is removed first (aRemove). aTitle, when given, titles the window.
    /// </summary>
    public void CopyToMultipleBins(string aKind, string aName, string? aTitle, Func<string, bool> aExists, Action<string> aRemove, Func<string, bool> aCopy)
    {
      CopyCollectionToMultipleBinsWindow dialog = new CopyCollectionToMultipleBinsWindow
      {
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Header = $"Copy {aKind} {aName} from bin {Header} to the selected bins"
      };
      if (aTitle != null)
        dialog.Title = aTitle;
      // Offers only the other bins of this group whose names contain a dot, sorted by name and
      // unchecked; this needs a TreeNodeBinGroupRest parent, since BinGroup is used without a null
      // check.
      foreach (TreeNodeBinRest bin in BinGroup.Bins.OrderBy(b => b.Header))
      {
        if (bin != this && bin.Header.Contains('.'))
          dialog.Bins.Add(new BinSelected { IsChecked = false, Name = bin.Header });
      }
      if (dialog.ShowDialog() == true)
      {
        int copyCount = 0;
        int errorCount = 0;
        foreach (BinSelected bin in dialog.Bins)
        {
          if (bin.IsChecked)
          {
            // copyCount counts every checked bin, including those whose copy fails.
            copyCount++;
            if (dialog.RemoveBeforeCopy && aExists(bin.Name))
              aRemove(bin.Name);
            if (!aCopy(bin.Name))
            {
              errorCount++;
              SELLEVEX.MessageBoxes.ShowMessageBoxError($"Could not copy {aKind} {aName} to bin {bin.Name}", $"Could not copy {aKind}");
            }
          }
        }
        // The summary only appears when no copy failed; checking no bin still reports 0 bins
        // copied.
        if (errorCount == 0)
          SELLEVEX.MessageBoxes.ShowMessageBoxInfo($"Copied {aKind} to {copyCount} bins", $"Copied {aKind}");
      }
    }

    /// <summary>
    /// Renames this bin on the server to the entered name and refreshes the bin list; a failure
    /// shows an error box and leaves the tree unchanged.
    /// </summary>
    public void MIRename()
    {
      var dialog = new OneQuestionDialog()
      {
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Title = "Rename bin",
        DialogQuestion = "How should the bin be renamed",
        DialogAnswer = Header
      };
      if (dialog.ShowDialog() == true)
      {
        if (!dialog.DialogAnswer.Equals(Header, StringComparison.OrdinalIgnoreCase))
        {
          if (Hub is TreeNodeHubRest hubRest)
          {
            if (hubRest.Connection.BinRename(Header, dialog.DialogAnswer))
            {
              hubRest.InquireBins();
            }
            else
            {
              SELLEVEX.MessageBoxes.ShowMessageBoxError($"Could not rename bin {Header} to {dialog.DialogAnswer}", "Could not rename bin");
            }
          }
        }
        else
        {
          SELLEVEX.MessageBoxes.ShowMessageBoxError("Cannot rename bin to itself", "Cannot not rename bin");
        }
      }
    }

    /// <summary>
    /// Removes the bin on the server only after the user confirms; the bin list is then refreshed,
    /// or an error box is shown when removal fails.
    /// </summary>
    public void MIRemove()
    {
      if (SELLEVEX.MessageBoxes.ShowMessageBoxConfirm($"Are you sure you want to remove bin {Header} ?", "Remove bin", MessageBoxImage.Warning, MessageBoxResult.Cancel))
      {
        if (Hub is TreeNodeHubRest hubRest)
        {
          if (hubRest.Connection.BinRemove(Header))
          {
            hubRest.InquireBins();
          }
          else
          {
            SELLEVEX.MessageBoxes.ShowMessageBoxError($"Could not remove bin {Header}", "Could not remove bin");
          }
        }
      }
    }
    /// <summary>
    /// Asks the hub for this bin's collection and key-value set names; the third value of the
    /// result is not used here. Each name is added as an unloaded child, and children already
    /// listed get Loaded set to false.
    /// </summary>
    public void Open()
    {
      if (Hub is TreeNodeHubRest hubRest)
      {
        // Items already listed are kept, so a second Open adds only the new ones.
        var (collections, keyvaluesets, _) = hubRest.Connection.BinGet(Header);
        foreach (var collection in collections)
        {
          AddOrGetCollection(collection, false);
        }
        foreach (var keyvalueset in keyvaluesets)
        {
          AddOrGetKeyValueSet(keyvalueset, false);
        }
      }
    }

    protected override void ExpandChildren(bool aExpand)
    {
      foreach (TreeNodeBase item in Groups)
      {
        item.ExpandAll(aExpand);
      }
    }

    public bool FirstTimeExpanded {  get { return fFirstTimeExpanded; } }

    /// <summary>
    /// On expand, Open runs when the bin is not loaded or has not been expanded since creation or
    /// the last unload. So an unloaded bin is queried on every expand and a loaded one only once;
    /// collapsing does nothing.
    /// </summary>
    public override void HandleExpand(bool aIsExpanded)
    {
      if (aIsExpanded)
      {
        if (!Loaded || !fFirstTimeExpanded)
        {
          fFirstTimeExpanded = true;
          Open();
        }
      }
    }

    /// <summary>
    /// Same rule as AddOrGetBinInUI, for the collections node: case-insensitive match, create when
    /// missing, otherwise set Loaded on all matches and return the first.
    /// </summary>
    protected TreeNodeCollectionRest AddOrGetCollection(string aCollectionID, bool aLoaded)
    {
      var collections = from c in Collections.Collections
                        where c.Header.Equals(aCollectionID, StringComparison.OrdinalIgnoreCase)
                        select c;
      var list = collections.ToList();
      if (list.Count == 0)
      {
        var collection = new TreeNodeCollectionRest(Collections, fDispatcher, aCollectionID) { Loaded = aLoaded};
        Collections.Collections.Add(collection);
        return collection;
      }
      else
      {
        foreach (var c in list)
        {
          c.Loaded = aLoaded;
        }
        return list[0];
      }
    }

    /// <summary>
    /// Removes every collection whose name equals the ID exactly, case included, and returns
    /// whether any was removed. The matches are copied to an array first, so the list can be
    /// changed while looping.
    /// </summary>
    protected bool RemoveCollection(string aCollectionID)
    {
      bool found = false;
      var collections = from c in Collections.Collections
                        where c.Header.Equals(aCollectionID)
                        select c;
      foreach (var c in collections.ToArray())
      {
        Collections.Collections.Remove(c);
        found = true;
      }
      return found;
    }

    /// <summary>
    /// Same rule as AddOrGetCollection, applied to the key-value sets node.
    /// </summary>
    protected TreeNodeKeyValueSetRest AddOrGetKeyValueSet(string aKeyValueSetID, bool aLoaded)
    {
      var keyValueSets = from kvs in KeyValueSets.KeyValueSets
                         where kvs.Header.Equals(aKeyValueSetID, StringComparison.OrdinalIgnoreCase)
                         select kvs;
      var list = keyValueSets.ToList();
      if (list.Count == 0)
      {
        var keyValueSet = new TreeNodeKeyValueSetRest(KeyValueSets, fDispatcher, aKeyValueSetID) { Loaded = aLoaded };
        KeyValueSets.KeyValueSets.Add(keyValueSet);
        return keyValueSet;
      }
      else
      {
        foreach (var c in list)
        {
          c.Loaded = aLoaded;
        }
        return list[0];
      }
    }

    /// <summary>
    /// Same as RemoveCollection, for key-value sets: an exact, case-sensitive match, and all
    /// matches are removed.
    /// </summary>
    protected bool RemoveKeyValueSet(string aKeyValueSetID)
    {
      bool found = false;
      var keyValueSets = from kvs in KeyValueSets.KeyValueSets
                         where kvs.Header.Equals(aKeyValueSetID)
                         select kvs;
      foreach (var c in keyValueSets.ToArray())
      {
        KeyValueSets.KeyValueSets.Remove(c);
        found = true;
      }
      return found;
    }

    /// <summary>
    /// Returns the same fixed EPSG code for every bin; SrcEPSG and DstEPSG are not consulted.
    /// </summary>
    public string FindBaseProjectEPSG()
    {
      return $"EPSG:{28992}";
    }
  }
}
