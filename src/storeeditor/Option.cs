/*
 * Models one node of a tri-state selection tree, holding a nullable check state, a title and a
 * brush, with links to its parent and children. Bulk check and invert helpers recurse down the
 * tree, and FixParentsCheckedStates recomputes states upward to the root.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using SELLEVEX;

namespace storeeditor
{
	public class Option : NotifyPropertyChangedBase
	{
		public static readonly Brush ColorBlack = Brushes.Black;
		public static readonly Brush ColorRed = Brushes.Red;
		public static readonly Brush ColorBlue = Brushes.Blue;

		public Option Parent { get; set; }
		public ObservableCollection<Option> Children { get; set; } = new();

		private bool? fIsSelected = false;
		public bool? IsSelected { get => fIsSelected; set { fIsSelected = value; NotifyPropertyChanged(); } }

		private string fTitle = "";
		public string Title { get => fTitle; set { fTitle = value; NotifyPropertyChanged(); } }

		private Brush fColor = ColorBlack;
		public Brush Color { get => fColor; set { fColor = value; NotifyPropertyChanged(); } }

		private bool fIsExpanded;
		/// <summary>
		/// Any assignment, even false, clears FirstTimeExpanded, so the first expand or collapse
		/// fires OnFirstExpand once, unless that flag is set back to true.
		/// </summary>
		public bool IsExpanded { get => fIsExpanded; set { fIsExpanded = value; NotifyPropertyChanged(); FirstTimeExpanded = false; } }
		public Action<Option> OnFirstExpand;

		private bool fFirstTimeExpanded = true;
		public bool FirstTimeExpanded
		{
			get => fFirstTimeExpanded;
			set
			{
				if (fFirstTimeExpanded != value)
				{
					fFirstTimeExpanded = value;
					if (!fFirstTimeExpanded) { OnFirstExpand?.Invoke(this); }
				}
			}
		}

		/// <summary>
		/// Only descendants change; this node and its ancestors keep their state.
		/// </summary>
		public void CheckAllChildren(bool aIsChecked)
		{
			foreach (var child in Children)
			{
				child.IsSelected = aIsChecked;
				child.CheckAllChildren(aIsChecked);
			}
		}

		public void InvertAllChildren()
		{
			foreach (Option child in Children)
			{
				// Indeterminate (null) children stay null, but the recursion still inverts their
				// descendants.
				if (child.IsSelected.HasValue) { child.IsSelected = !child.IsSelected; }
				child.InvertAllChildren();
			}
		}

		public void FixParentsCheckedStates()
		{
			bool allTrue = true, allFalse = true, someNull = false;

			foreach (Option item in Children)
			{
				if (item.IsSelected == null) { someNull = true; }
				else
				{
					if (item.IsSelected.Value) { allFalse = false; }
					else { allTrue = false; }
				}
			}

			// The XOR is true only when the children are uniformly checked or uniformly unchecked;
			// for example, one true and one false child clears both flags, giving null.
			if (!(allTrue ^ allFalse) || someNull) { IsSelected = null; }
			else { IsSelected = allTrue; }

			Parent?.FixParentsCheckedStates();
		}
	}
}
