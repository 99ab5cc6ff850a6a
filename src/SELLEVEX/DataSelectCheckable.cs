using System.Windows;
using System.Windows.Controls;

namespace SELLEVEX {
  public class DataSelectCheckable : DataSelectBase {
    private bool? fIsChecked;
    public bool? IsChecked {
      get => fIsChecked;
      set {
        // Simple optimization, only notify the property-changed if it has actually changed value
        if (fIsChecked != value) {
          fIsChecked = value;
          NotifyPropertyChanged();
        }
      }
    }

    private Visibility fCheckMarkVisible;
    public DataSelectCheckable(bool? aChecked, string aHeader, DataSelectBase? aParent = null, Visibility aCheckMarkVisible = Visibility.Visible) : base(aHeader, aParent) {
      CheckMarkVisible = aCheckMarkVisible;
      IsChecked = aChecked;
    }

    public Visibility CheckMarkVisible {
      get => fCheckMarkVisible;
      set {
        fCheckMarkVisible = value;
        NotifyPropertyChanged();
      }
    }

    private bool fCheckMarkEnabled = true;
    public bool CheckMarkEnabled {
      get => fCheckMarkEnabled;
      set {
        fCheckMarkEnabled = value;
        NotifyPropertyChanged();
      }
    }

    /// <summary>
    /// Children are set first because each parent recomputes its state from its children on the way
    /// up.
    /// </summary>
    public virtual void SetChecked(bool? aState) {
      // First update all children
      SetCheckedThisAndChildren(aState);

      // Then update all our parents (recursively)
      fParent?.UpdateCheckedBasedOnChildren();
    }

    // Set this node's IsChecked value and set all nodes children's IsChecked values
    protected override void SetCheckedThisAndChildren(bool? aState) {
      IsChecked = aState;
      base.SetCheckedThisAndChildren(aState);
    }

    /// <summary>
    /// Children that are not checkable are ignored. With no checkable children the result is null.
    /// Examples: true,true gives true; true,false gives null; true,null gives null.
    /// </summary>
    public override void UpdateCheckedBasedOnChildren() {
      // Update whether nodes are checked based on whether their children are checked

      bool fFirst = true;
      bool? fIsChecked = null;

      // Iterate through all children
      foreach (DataSelectBase iChild in Children) {
        if (iChild is DataSelectCheckable iChk) {
          if (fFirst) {
            // If this is the first child, keep its checked state until we find another
            // with a differing state, at which time we will downgrade to indeterminate below
            fIsChecked = iChk.IsChecked;
            fFirst = false;
          } else {
            // If its checked status doesn't match our expectation of checked,
            // then our state is indeterminate
            if (iChk.IsChecked == null || (iChk.IsChecked == true && fIsChecked == false) || (iChk.IsChecked == false && fIsChecked == true)) {
              fIsChecked = null;
            }
          }
          // This next optimization means that if we have determined there is a disagreement
          // between this node's children's check-status, we should not continue to search
          if(fIsChecked == null) { 
            // Once the state is null, no further child can change it.
            break; 
          }
        }
      }

      // Update our checked value
      IsChecked = fIsChecked;

      // Update our parent's checked state based on its children
      // (that now include us), and perpetuate up the tree
      fParent?.UpdateCheckedBasedOnChildren();
    }

    /// <summary>
    /// aTVI.Items holds the bound data nodes. Each child flips from true to false, or from false or
    /// null to true, across its whole subtree. The upward recount from this node runs once, after all
    /// children are set.
    /// </summary>
    public void InvertSelectionChildren(TreeViewItem aTVI) {
      foreach (var fClickedListView in aTVI.Items) {
        if (fClickedListView is DataSelectCheckable iChk) {
          // If 'true', uncheck all children. Otherwise, check all children
          iChk.SetCheckedThisAndChildren(!(iChk.IsChecked == true));
        }
      }

      // Don't forget to update this node (when it has children to count) and the parents
      if (Children.Any(iChild => iChild is DataSelectCheckable))
        UpdateCheckedBasedOnChildren();
      else
        fParent?.UpdateCheckedBasedOnChildren();
    }
  }
}
