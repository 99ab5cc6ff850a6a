using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using SELLEVEX;

namespace mccontrol
{
    /// <summary>
    /// Basisklasse für alle Knoten der SELRIVAN - TreeView.
    /// Hält nur den Knotennamen und menüzugehörigkeitsbits vor.
    /// 
    /// </summary>
    public class TreeNodeBase : NotifyPropertyChangedBase
    {
        public ObservableCollection<TreeNodeBase> Children { get; } = new();

        internal TreeNodeBase? Parent;

        public int MenuItems = 0;   // Welche Untermenues sind relevant für diesen Knoten
        public static readonly SolidColorBrush PreDelete = SolidColorBrushes.SCB_Gray;
        /// <summary>Farbe wird teils für das löschen verwendet</summary>
        private SolidColorBrush fFontColor = SolidColorBrushes.SCB_Black;

        private FontWeight fFontWeight = FontWeights.Regular;
        private FontStyle fFontStyle = FontStyles.Normal;
        /// <summary>
        /// Frei zuweisbare ID. Eine Default ID ist die Guid.Empty.
        /// Die Default ID wird bei Bedarf mit einer Guid überschrieben, auch um beim DataBinding
        /// die Aktualisierung der Anzeige auszulösen.
        /// </summary>
        private Guid fID = Guid.Empty;
        protected string? fName;
        private bool fIsExpanded;
        protected int fMinChildCountToShow = 2;

        public TreeNodeBase() { }

        public TreeNodeBase(TreeNodeBase? aParent, int aMenuItems)
        {
            this.Parent = aParent;
            this.MenuItems = aMenuItems;
            if (aParent != null)
            {
                aParent.Children.Add(this);
                if (this.Name != null)
                {
                    // The parent's Name can include its child count, so adding a child has to
                    // refresh the parent's displayed name.
                    aParent.NotifyPropertyChanged(nameof(Name));    // Das aufrufende Objekt erhält eine Meldung das der Name des implizierten Objekts geändert wurde
                }
            }
        }
        /// <summary>
        /// Used for top-level nodes. The node goes into the given collection but has no Parent, so
        /// FindParent finds nothing from it.
        /// </summary>
        public TreeNodeBase(ObservableCollection<TreeNodeBase> aParentsChildren, int aMenuItems)
        {
            Parent = null;
            this.MenuItems = aMenuItems;
            aParentsChildren.Add(this);
        }
        /// <summary>
        /// Eine Default ID ist die Guid.Empty, diese Default ID wird überschrieben, auch
        /// um beim DataBinding die Aktualisierung der Anzeige auszulösen.
        /// </summary>
        public Guid ID { get => fID; set { fID = value; NotifyPropertyChanged(); } }

        public virtual string Name { 
            get
            {
                // With the default minimum of 2, a node named "A" with 3 children displays "A
                // (3)". A value of -1 turns the count suffix off.
                if (fMinChildCountToShow != -1 && Children.Count >= fMinChildCountToShow)
                {
                    return $"{fName} ({Children.Count})";
                }
                else
                {
                    return fName!;
                }
            }
            set { fName = value; NotifyPropertyChanged(); } 
        }

        public bool IsExpanded { get => fIsExpanded; set { fIsExpanded = value;NotifyPropertyChanged();} }

        /// <summary>
        /// Achtung, diese Methode muss nach dem hinzufügen von vorhandenen Children aufgerufen werden. 
        /// Spätere Children werden automatisch hingefügt.
        /// </summary>
        public bool SortingEnabled { set { if (value) EnableSorting(); } }
        /// <summary>
        /// Sorts the default view of Children by Name, which includes any count suffix. Live
        /// sorting re-sorts the view when a child's Name changes, and later children are placed
        /// automatically.
        /// </summary>
        protected virtual void EnableSorting()
        {
            ICollectionView cv = CollectionViewSource.GetDefaultView(Children);
            cv.SortDescriptions.Clear();
            cv.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            if (cv is ListCollectionView lcv)
            {
                lcv.IsLiveSorting = true;   // Necessary for ThenBy to function: https://learn.microsoft.com/de-de/dotnet/api/system.windows.data.listcollectionview.islivesorting?view=netframework-4.8
            }
        }

        /// <summary>
        /// Definiert die Schriftfarbe des in diesem Knoten verlinkten TreeNode
        /// Änderung setzt NotifyPropertyChanged ab.
        /// </summary>
        public SolidColorBrush FontColor { get => fFontColor; set { fFontColor = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// Definiert die Schriftdicke des in diesem Knoten verlinkten TreeNode
        /// Änderung setzt NotifyPropertyChanged ab.
        /// </summary>
        public FontWeight FontWeight { get => fFontWeight; set { fFontWeight = value; NotifyPropertyChanged(); } }
        /// <summary>
        /// Definiert den Schriftstil des in diesem Knoten verlinkten TreeNode
        /// Änderung setzt NotifyPropertyChanged ab.
        /// </summary>
        public FontStyle FontStyle { get => fFontStyle; set { fFontStyle = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// Diese Funktion erlaubt das Considoning der Expand-Eigenschaft direkt
        /// beim Erstellen des Objektes.
        /// </summary>
        /// <param name="aRecursive"> Wenn true, dann wird auch bei den Post dieses Post gesetzt</param>
        public void SetExpanded(bool aExpanded, bool aRecursive = false)
        {
            // Recursion reaches every descendant, including collapsed ones.
            IsExpanded = aExpanded;
            if (aRecursive)
            {
                foreach (var item in Children)
                {
                    item.SetExpanded(aExpanded, aRecursive);
                }
            }
        }

        /// <summary>
        /// Hier werden die Children Knoten der Post dieses Post durchsucht, ob ein gegebener Name schon exestiert.
        /// Gibt es den Namen schon, dann hat der Post den gesuchten Knoten.
        /// Gibt es den Namen noch nicht, dann wird er neu in der Liste der Post angelegt.
        /// Diese Funktion wird aufgerufen, wenn die Struktur der Parameterdatei bzw. dessen History
        /// verarbeitet wird. 
        /// Hier wird auch die Menügehörigkeit aggregiert, so das im Endeffekt der erste Knoten mit 
        /// einem bestimmten Namen Menüzugehörigkeit aller ihn referenzierenden Parameter hat.
        /// 
        /// </summary>
        public TreeNodeBase GetOrAddChildNode<T>(string aName, int aMenuItems, bool aSortingEnabled = false)
            where T : TreeNodeBase, new()
        {
            // Matches on fName rather than Name, so a count suffix never blocks a match, and the
            // comparison ignores case. On a match, the menu bits are OR-ed into the existing node,
            // which therefore gathers the menus of every caller that referenced it.
            foreach (var item in Children)              // Checke, ob es diesen Knoten schon gibt
            {
                if (item.fName?.Equals(aName, StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    item.MenuItems |= aMenuItems;
                    return item;                        // and return it
                }
            }
            // The parameterless constructor does not add the node to Children, so it is added
            // explicitly below. SortingEnabled is set in the initializer before any children
            // exist.
            T newNode = new()                           // Wenn nicht, dann neuen Knotenanlegen
            {
                Parent = this,
                MenuItems = aMenuItems,
                Name = aName,
                SortingEnabled = aSortingEnabled
            };
            Children.Add(newNode);
            return newNode;
        }


        /// <summary>
        /// Depth-first, pre-order search: each child is checked before its own subtree, then the
        /// next sibling. Only the first match is returned, or null if there is none.
        /// </summary>
        public TreeNodeBase? FindChild(Guid aID, bool aRecursive = false)
        {
            foreach (var item in Children)              // Checke, ob es diesen Knoten schon gibt
            {
                if (item.ID == aID)
                {
                    return item;                        // and return it
                }
                if (aRecursive)
                {
                    var result = item.FindChild(aID, aRecursive);
                    if (result != null)
                    {
                        return result;                        // and return it
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Does not descend into a node that matches, so matching nodes nested under another match
        /// are not returned.
        /// </summary>
        public List<TreeNodeBase> FindChildren(Guid aID, bool aRecursive)
        {
            List<TreeNodeBase> r = new();
            foreach (var item in Children)              // Checke, ob es diesen Knoten schon gibt
            {
                if (item.ID == aID)
                {
                    r.Add(item);                        // and return it
                }
                else if (aRecursive)
                {
                    r.AddRange(item.FindChildren(aID, aRecursive));
                }
            }
            return r;
        }

        /// <summary>
        /// The index advances only when nothing is removed at i, because a removal shifts the next
        /// child into position i. In recursive mode, a child emptied by the removal is removed as
        /// well and counted. For example, a child whose only grandchild matches adds 2 to the
        /// result.
        /// </summary>
        public int RemoveChild(Guid aID, bool aRecursive)
        {
            int n = 0;
            for (int i = 0; i < Children.Count;)
            {
                var child = Children[i];
                if (child != null)
                {
                    if (child.ID == aID)
                    {
                        Children.RemoveAt(i);
                        ++n;
                    }
                    else
                    {
                        if (aRecursive)
                        {
                            int r = child.RemoveChild(aID, aRecursive);
                            n += r;
                            if (r > 0 && child.Children.Count == 0)
                            {
                                Children.RemoveAt(i);
                                ++n;
                                continue;
                            }
                        }
                        ++i;
                    }
                }else
                {
                    ++i;
                }
            }
            return n;
        }

        /// <summary>
        /// Starts at Parent, so the node itself is never returned, even when it is of type T.
        /// </summary>
        public T? FindParent<T>() where T : TreeNodeBase
        {
            TreeNodeBase? p = Parent;
            while (p != null)
            {
                if (p is T n)
                {
                    return n;
                }
                p = p.Parent;
            }
            return null;
        }
    }

    /// <summary>
    /// Definiert die Auswahl ob und welcher Bin zur 
    /// Datenaktualisierung verwendet wird.
    /// </summary>
    public class BinSelectionNode : TreeNodeBase
    {
        public ObservableCollection<string> BinGroups { get; } = new();
        /// <summary>Property, die immer alle Bins enthält.</summary>
        public ObservableCollection<string> Bins { get; } = new();
        public ObservableCollection<string> FilteredBins { get; } = new();

        private string fSelectedBinGroup = "";
        private string fSelectedBin = "";
        private bool fTimeLimited;

        /// <summary>
        /// Receives the bin group, the bin and TimeLimited after every change to any of them.
        /// </summary>
        public Action<string, string, bool?>?OnChange;

        public BinSelectionNode(TreeNodeBase aParent, int aMenuItems) : base(aParent, aMenuItems)
        {
        }
        public bool TimeLimited { get => fTimeLimited; 
            set 
            { 
                fTimeLimited = value; 
                NotifyPropertyChanged(); 
                OnChange?.Invoke(SelectedBinGroup, SelectedBin, TimeLimited);
            } 
        }

        /// <summary>SelectedBinGroup enthält den ausgewählten Bingroup-String, er ist ein Wert, der aus Bins ermittelt wird.
        /// Das setzen dieses Wertes triggert die Aktualisierung der Property FilteredBins, den davon abhängigen
        /// DatenBinding, der ComboBox anzeige Bins im Bingroup, die neu ausgwsählt wurde.</summary>
        public string SelectedBinGroup { get => fSelectedBinGroup; 
            // Setting the group refilters FilteredBins and can clear SelectedBin if that bin is
            // not in the new group.
            set 
            { 
                fSelectedBinGroup = value; 
                NotifyPropertyChanged(); 
                UpdateFilteredBins(); 
            } 
        }
        /// <summary>SelectedBin enthält den ausgewählten  vollen Bin-String.</summary>
        public string SelectedBin { get => fSelectedBin; 
            set 
            {
                fSelectedBin = value; 
                NotifyPropertyChanged();
                OnChange?.Invoke(SelectedBinGroup, SelectedBin, TimeLimited);
            }
        }

        /// <summary>
        /// Duplicate check is case-sensitive. FilteredBins is updated before the group is
        /// registered.
        /// </summary>
        public bool AddBin(string aBin)
        {
            if (!Bins.Contains(aBin))
            {
                Bins.Add(aBin);
                UpdateFilteredBins();
                AddBinGroup(Bin2BinGroup(aBin));
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool RemoveBin(string aBin)
        {
            // The group is removed only when no remaining bin maps to it; that comparison ignores
            // case.
            bool r = Bins.Remove(aBin);
            if (r)
            {
                UpdateFilteredBins();
                var binGroup = Bin2BinGroup(aBin);
                if (!BinOnGroupExists(binGroup))
                {
                    RemoveBinGroup(binGroup);
                }
            }
            return r;
        }
        public bool AddBinGroup(string aBinGroup)
        {
            // This check is case-sensitive, unlike the group matching used in filtering.
            if (!BinGroups.Contains(aBinGroup))
            {
                AddElementSorted(aBinGroup, BinGroups);
                return true;
            }
            return false;
        }
        public bool RemoveBinGroup(string aBinGroup)
        {
            return BinGroups.Remove(aBinGroup);
        }

        /// <summary>
        /// If SelectedBin is cleared here, its setter fires OnChange, and OnChange then fires again
        /// at the end, so subscribers can be notified twice.
        /// </summary>
        public void UpdateFilteredBins()
        {
            FilterBinsOnBinGroup(SelectedBinGroup, Bins, FilteredBins);     // Filter the bins on BinGroup selection change
            if (!string.IsNullOrEmpty(SelectedBin) && !string.IsNullOrEmpty(SelectedBinGroup))
            {
                if (!Bin2BinGroup(SelectedBin).Equals(SelectedBinGroup ?? "",StringComparison.OrdinalIgnoreCase))     // if the BinGroup is hard set and does not match the Bin, remove the bin
                {
                    SelectedBin = "";
                }
            }
            OnChange?.Invoke(SelectedBinGroup, SelectedBin, TimeLimited);
        }

        private bool BinOnGroupExists(string aBinGroup)
        {
            foreach (var b in Bins)
            {
                if (aBinGroup.Equals(Bin2BinGroup(b), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Edits aFilteredBins in place, removing stale entries and inserting missing ones in
        /// sorted order, instead of rebuilding the list. An empty group keeps all bins.
        /// </summary>
        private static void FilterBinsOnBinGroup(string aBinGroup, IEnumerable<string> aBins, Collection<string> aFilteredBins)
        {
            if (String.IsNullOrEmpty(aBinGroup))       // No BinGroup specified
            {
                List<string> stale = new();
                foreach (var i in aFilteredBins)
                {
                    if (!aBins.Contains(i))
                    {
                        stale.Add(i);
                    }
                }
                foreach (var r in stale)
                {
                    aFilteredBins.Remove(r);
                }
                foreach (var b in aBins)
                {
                    if (!aFilteredBins.Contains(b))
                    {
                        AddElementSorted( b, aFilteredBins);
                    }
                }
            }
            else    // Check filtering condition
            {
                // Matching ignores case, and the group has to be the whole bin or the part before
                // a dot. Group "abc" keeps "ABC" and "abc.x" but not "abcd".
                string compareString = aBinGroup.ToLower();
                string compareStringWithDot = compareString + ".";
                List<string> toRemove = new();
                foreach (var i in aFilteredBins)
                {
                    string lowerCase = i.ToLower();
                    if ((lowerCase != compareString && !lowerCase.StartsWith(compareStringWithDot)) || !aBins.Contains(i))
                    {
                        toRemove.Add(i);
                    }
                }
                foreach (var r in toRemove)
                {
                    aFilteredBins.Remove(r);
                }
                foreach (var b in aBins)
                {
                    string lowerCase= b.ToLower();
                    if (lowerCase == compareString || lowerCase.StartsWith(compareStringWithDot))
                    {
                        if (!aFilteredBins.Contains(b))
                        {
                            AddElementSorted( b, aFilteredBins);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Expects aSortedBins to be sorted already. The new item is inserted before the first
        /// larger item, using culture-sensitive CompareTo, so equal items end up after the existing
        /// ones.
        /// </summary>
        private static void AddElementSorted(string aBin, Collection<string> aSortedBins)
        {
            for (int i =0; i < aSortedBins.Count; ++i)
            {
                if (aBin.CompareTo(aSortedBins[i]) < 0)
                {
                    aSortedBins.Insert(i, aBin);
                    return;
                }
            }
            aSortedBins.Add(aBin);
        }
        /// <summary>
        /// The group is the text before the first dot: "a.b.c" gives "a", and a bin without a dot
        /// is its own group. A null or empty bin is returned unchanged.
        /// </summary>
        public static string Bin2BinGroup(string aBin)
        {
            if (!string.IsNullOrEmpty(aBin))
            {
                return aBin.Split('.')[0];
            }
            return aBin;    // Or empty string
        }
    }

    /// <summary>
    /// Diese Klasse und alle von ihr Abgeleiten können über MenuItems von C/C++ Parameter-Code ausgefüllt werden.
    /// </summary>
    public class TreeNodeSetups : TreeNodeBase
    {
        public TreeNodeSetups(TreeNodeBase aParent, int aMenuItems) : base(aParent, aMenuItems)
        {
        }
    }

    /// <summary>
    /// Diese Klasse und alle von ihr Abgeleiten dienen nur zur Anzeige im TreeView und werden nicht durch den Backend gefüllt.
    /// </summary>
    public class TreeNodeTools : TreeNodeBase
    {
        public TreeNodeTools(TreeNodeBase aParent, int aMenuItems) : base(aParent, aMenuItems)
        {
        }
    }
}
