/*
 * Models one node of a selection tree: a header, children, a parent reference and display styling,
 * all with change notification. Paths join ancestor headers with "/". Typed lookups such as Hub
 * climb parent references, starting from the node itself. Link sets parent references from the top
 * down, and UnLink clears them recursively. Check propagation here only recurses and is filled in
 * by subclasses.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELLEVEX {
  public class DataSelectBase : NotifyPropertyChangedBase {
    // Our header value
    private string fHeader;
    public string Header {
      get => fHeader;
      set {
        if (fHeader != value) {
          fHeader = value;
          NotifyPropertyChanged();
        }
      }
    }

    public ObservableCollection<DataSelectBase> Children { get; set; } = new ObservableCollection<DataSelectBase>();

    // Display full path
    public virtual string Path => ParentPath + Header;
    /// <summary>
    /// Example: a root "hubA" with child "bin1" gives the child ParentPath "hubA/" and Path
    /// "hubA/bin1".
    /// </summary>
    public string ParentPath => fParent == null ? "" : (fParent.Path + "/");
    /// <summary>
    /// Either argument may be null, so one call can add, remove or swap a child; it returns
    /// aNewChild for the caller to store.
    /// </summary>
    public DataSelectBase? ReplaceChild(DataSelectBase? aPrevChild, DataSelectBase? aNewChild) {
      // Make sure we've unlinked any previous child, and remove it from our child list
      if (aPrevChild != null) {
        aPrevChild.UnLink();
        Children.Remove(aPrevChild);
      }

      // Next link our new child and add it to our child list
      if (aNewChild != null) { 
        aNewChild.Link(this);
        Children.Add(aNewChild);
      }

      // Return our new child
      return aNewChild;
    }

    /// <summary>
    /// Children are unlinked recursively before Children is cleared.
    /// </summary>
    public virtual void UnLink() { 
      fParent = null;
      OnExpand = null;

      foreach (DataSelectBase iDS in Children) {
        iDS.UnLink();
      }

      Children.Clear();
    }

    public void Link(DataSelectBase? aParent = null) { 
      fParent = aParent;
      foreach (DataSelectBase iDS in Children) {
        iDS.Link(this);
      }
    }

    public DataSelectBase? FindChild(string aHeader) {
      foreach (DataSelectBase iChild in Children) {
        // Matching is ordinal and ignores case, so "Bin" matches "bin"; the first child in order
        // wins.
        if (iChild.Header.Equals(aHeader, StringComparison.OrdinalIgnoreCase)) {
          return iChild;
        }
      }
      return null;
    }

    protected DataSelectBase? fParent;
    public DataSelectBase? Parent => fParent;

    private FontStyle fFontStyle = FontStyles.Normal;
    public FontStyle FontStyle {
      get => fFontStyle;
      set {
        if (fFontStyle != value) {
          fFontStyle = value;
          NotifyPropertyChanged();
        }
      }
    }

    private Brush fFontColor = Brushes.Black;
    public Brush FontColor {
      get => fFontColor;
      set {
        if(fFontColor != value) {
          fFontColor = value;
          NotifyPropertyChanged();
        }
      }
    }

    public DataSelectBase(string aHeader, DataSelectBase? aParent = null) { 
      Header = aHeader;
      fParent = aParent;
    }

    public DataSelectHub? Hub => GetParent<DataSelectHub>();
    public DataSelectBinGroup? BinGroup => GetParent<DataSelectBinGroup>();
    public DataSelectBin? Bin => GetParent<DataSelectBin>();

    protected T? GetParent<T>() where T : DataSelectBase {
      DataSelectBase? iDB = this;

      while (iDB != null && !(iDB is T)) {
        iDB = iDB.fParent;
      }
      return iDB as T;
    }

    // Set this node's checked state (and all it's children's)
    protected virtual void SetCheckedThisAndChildren(bool? aState) {
      // Plain nodes have no check state, so they only pass the value on to their children.
      foreach (DataSelectBase iChild in Children) {
        iChild.SetCheckedThisAndChildren(aState);
      }
    }

    /// <summary>
    /// Lets a recount started below still reach checkable ancestors.
    /// </summary>
    public virtual void UpdateCheckedBasedOnChildren() {
      fParent?.UpdateCheckedBasedOnChildren();
    }

    public Action<DataSelectBase, bool>? OnExpand;
    public bool FirstExpand = true;
    /// <summary>
    /// Passes true only on the first expansion.
    /// </summary>
    public void Expanded() { 
      OnExpand?.Invoke(this, FirstExpand);
      FirstExpand = false;
    }

    public Action<TreeViewItem, DataSelectBase>? OnDoubleClick;

    private Visibility fContextMenuVisibility;
    public Visibility ContextMenuVisibility{
      get => fContextMenuVisibility;
      set {
        fContextMenuVisibility = value;
        NotifyPropertyChanged();
      }
    }
    public Action<DataSelect, ContextMenu, TreeViewItem, DataSelectBase>? OnContextMenuOpening;
    /// <summary>
    /// The menu is cleared each time it opens, so items never pile up; OnContextMenuOpening runs
    /// last and can change the standard items.
    /// </summary>
    public virtual void HandleContextMenuOpening(DataSelect aDataSelect, ContextMenu aContextMenu, TreeViewItem aTreeViewItem) {
      aContextMenu.Items.Clear();

      aContextMenu.Items.Add(new MenuItem() {
        Header = "Expand all",
        Command = new CommandHandler(() => { aTreeViewItem.ExpandSubtree(); })
      }) ;

      aContextMenu.Items.Add(new MenuItem() {
        Header = "Collapse all",
        Command = new CommandHandler(() => { CollapseSubTree(aTreeViewItem); })
      });

      if (this is DataSelectCheckable iChk) {
        aContextMenu.Items.Add(new MenuItem() {
          Header = "Invert child selection",
          Command = new CommandHandler(() => { iChk.InvertSelectionChildren(aTreeViewItem); })
        });
      }

      OnContextMenuOpening?.Invoke(aDataSelect, aContextMenu, aTreeViewItem, this);
    }

    /// <summary>
    /// Items whose container has not been generated come back as null and are skipped.
    /// </summary>
    private static void CollapseSubTree(TreeViewItem? aTVI) {
      if (aTVI != null) {
        foreach (var iChild in aTVI.Items) {
          CollapseSubTree(aTVI.ItemContainerGenerator.ContainerFromItem(iChild) as TreeViewItem);
        }
        aTVI.IsExpanded = false;
      }
    }
  }

}
