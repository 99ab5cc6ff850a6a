/*
 * Shows a tree of DataSelectBase nodes and routes tree-view mouse, keyboard and context-menu
 * events to the node under the pointer or focus. Each handler climbs the visual tree from the
 * event source to the enclosing TreeViewItem and reads its DataContext as the node. Hub actions
 * are forwarded to the public OnAddHub, OnOpenHub, OnEditHub and OnCloseHub delegates, and nothing
 * happens when a delegate is unset.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace SELLEVEX {
  public partial class DataSelect : UserControl, INotifyPropertyChanged {
    /// <summary>
    /// Root nodes; Link and UnLink iterate only this collection, and each root recurses into its
    /// own children.
    /// </summary>
    public ObservableCollection<DataSelectBase> Tree { get; } = new ObservableCollection<DataSelectBase>();
    private Visibility fTreeContextMenuVisibility;
    
    public DataSelect() {
      InitializeComponent();
      DataContext = this;
    }

    public Visibility TreeContextMenuVisibility {
      get => fTreeContextMenuVisibility;
      // Raises PropertyChanged on every set, even when the value is unchanged.
      set {
        fTreeContextMenuVisibility = value;
        NotifyPropertyChanged();
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Unlinking before clearing lets each root release its parent, expand callback and children
    /// while the roots are still reachable through Tree.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
      UnLink();
      Tree.Clear();
    }

    public void Link() {
      foreach (DataSelectBase iBase in Tree) {
        iBase.Link();
      }
    }

    public void UnLink() {
      foreach (DataSelectBase iBase in Tree) {
        iBase.UnLink();
      }
    }

    /// <summary>
    /// Reapplies the node's current state with null treated as true: null or true give true, and
    /// false gives false. SetChecked then pushes that value through the subtree and recounts the
    /// ancestors.
    /// </summary>
    private void Click_CheckBox(object sender, RoutedEventArgs e) {
      if (sender is CheckBox iCB) {
        if (iCB.DataContext is DataSelectCheckable iNode) {
          iNode.SetChecked(!(iNode.IsChecked == false));
        }
      }
    }

    /// <summary>
    /// OriginalSource is read instead of sender, so the item that actually expanded is notified
    /// even when it is nested.
    /// </summary>
    private void Expanded_TreeViewItem(object sender, RoutedEventArgs e) {
      if (e.OriginalSource is TreeViewItem iTVI) {
        if (iTVI.DataContext is DataSelectBase iNode) {
          iNode.Expanded();
        }
      }
    }

    /// <summary>
    /// Focuses the item under the right click before its context menu opens.
    /// </summary>
    private void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
      // Get the TVI that was clicked on
      TreeViewItem? iTVI = VisualUpwardSearch<TreeViewItem>(e.OriginalSource as DependencyObject);

      // If we have found it, select it as we are about to open a context-menu on it
      if (iTVI != null) {
        iTVI.Focus();
        e.Handled = true;
      }
    }

    /// <summary>
    /// Returns source itself when it is already a T. Returns null when source is null or no
    /// ancestor matches.
    /// </summary>
    public static T? VisualUpwardSearch<T>(DependencyObject? source) where T : class {
      while (source != null && !(source is T))
        source = VisualTreeHelper.GetParent(source);

      return source as T;
    }

    protected void HandleAddHub() {
      OnAddHub?.Invoke(this);
    }

    private void MenuItem_HubAdd_Click(object sender, RoutedEventArgs e) {
      OnAddHub?.Invoke(this);
    }

    /// <summary>
    /// Returns true whenever an enclosing TreeViewItem exists, even if its DataContext is not a T;
    /// aDS is then null.
    /// </summary>
    private static bool FindTreeItem<T>(object? sender, out TreeViewItem? aTVI, out T? aDS ) where T : DataSelectBase {
      if (sender is FrameworkElement iFE) {
        aTVI = VisualUpwardSearch<TreeViewItem>(iFE);
        
        if (aTVI != null) {
          aDS = aTVI.DataContext as T;
          return true;
        }
        aDS =null;
        return false;
      }
      aTVI = null;
      aDS = null;
      return false;
    }

    /// <summary>
    /// The tree item is not an ancestor of the menu item, so the search restarts from the menu's
    /// PlacementTarget.
    /// </summary>
    private static bool FindTreeItemOnContextMenuItem<T>(object? sender, out ContextMenu? aCM, out TreeViewItem? aTVI, out T? aDS) where T : DataSelectBase {
      if (sender is MenuItem iMI) {
        aCM = VisualUpwardSearch<ContextMenu>(iMI);

        if (aCM != null) {
          return FindTreeItem<T>(aCM.PlacementTarget, out aTVI, out aDS);
        }
      }
      aCM = null;
      aTVI = null;
      aDS = null;
      return false;
    }

    private void MenuItem_HubOpen_Click(object sender, RoutedEventArgs e) {
      if (FindTreeItemOnContextMenuItem(sender, out ContextMenu? iCM, out TreeViewItem? iTVI, out DataSelectHub? iDSH)) {
        OnOpenHub?.Invoke(this, iTVI, iDSH);
      }
    }

    private void MenuItem_HubEdit_Click(object sender, RoutedEventArgs e) {
      if (FindTreeItemOnContextMenuItem(sender, out ContextMenu? iCM, out TreeViewItem? iTVI, out DataSelectHub? iDSH)) {
        OnEditHub?.Invoke(this, iTVI, iDSH);
      }
    }

    private void MenuItem_HubClose_Click(object sender, RoutedEventArgs e) {
      if (FindTreeItemOnContextMenuItem(sender, out ContextMenu? iCM, out TreeViewItem? iTVI, out DataSelectHub? iDSH)) {
        OnCloseHub?.Invoke(this, iTVI, iDSH);
      }
    }

    public Action<DataSelect>? OnAddHub;
    public Action<DataSelect, TreeViewItem?, DataSelectHub?>? OnOpenHub;
    public Action<DataSelect, TreeViewItem?, DataSelectHub?>? OnEditHub;
    public Action<DataSelect, TreeViewItem?, DataSelectHub?>? OnCloseHub;

    /// <summary>
    /// Only the second click of a double-click adds a hub.
    /// </summary>
    private void AddHub_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      if (e.ClickCount == 2) {
        HandleAddHub();
      }
    }

    private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
      if (FindTreeItem<DataSelectBase>(sender, out TreeViewItem? iTVI, out DataSelectBase? iDSB)) {
        iDSB.HandleContextMenuOpening(this, ((FrameworkElement)sender).ContextMenu, iTVI);
      }
    }

    /// <summary>
    /// Toggles expansion and calls OnDoubleClick. Nodes without that callback leave the event
    /// unhandled.
    /// </summary>
    private void OtherItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      if (e.ClickCount == 2 && sender is DependencyObject fDO) {
        TreeViewItem? iTVI = VisualUpwardSearch<TreeViewItem>(fDO);
        if (iTVI != null) {
          DataSelectBase? fOnClicked = iTVI.DataContext as DataSelectBase;
          if (fOnClicked != null && fOnClicked.OnDoubleClick != null) {
            iTVI.IsExpanded = !iTVI.IsExpanded;
            fOnClicked.OnDoubleClick(iTVI, fOnClicked);
            e.Handled = true;
          }
        }
      }
    }

    private void AddHub_KeyDown(object sender, KeyEventArgs e) {
      if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Return) {
        HandleAddHub();
      }
    }

    /// <summary>
    /// Handles keys the same way as a double-click. A checkable node with no OnDoubleClick flips
    /// its check instead: false becomes true, and true or null becomes false.
    /// </summary>
    private void OtherItem_KeyDown(object sender, KeyEventArgs e) {
      if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Return) {
        if (e.OriginalSource is DependencyObject fDO) {
          TreeViewItem? iTVI = VisualUpwardSearch<TreeViewItem>(fDO);
          if (iTVI != null) {
            DataSelectBase? fOnClicked = iTVI.DataContext as DataSelectBase;
            if (fOnClicked != null) {
              if (fOnClicked.OnDoubleClick != null) {
                iTVI.IsExpanded = !iTVI.IsExpanded;
                fOnClicked.OnDoubleClick(iTVI, fOnClicked);
              } else if (fOnClicked is DataSelectCheckable iChecked) {
                iChecked.SetChecked(iChecked.IsChecked == false);
              }
            }
          }
        }
      }
    }
  }
}
