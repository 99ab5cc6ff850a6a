/*
 * Dialog showing an archive's content tree with tri-state checkboxes. A checkbox click pushes its
 * state down the subtree through Check, and each parent then recomputes its own state through
 * UpdateSelected. Restore and Cancel close the dialog with DialogResult true or false. The
 * subclasses add no members and differ only in runtime type.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SELLEVEX;

namespace storeeditor.ViewerEditor
{
	public partial class LocalArchiveContentsWindow : Window
	{
		public ObservableCollection<LocalArchiveContentsElement> Tree { get; } = new();

		public LocalArchiveContentsWindow()
		{
			InitializeComponent();
			DataContext = this;
		}

		private void Button_Restore_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
		private void Button_Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

		private void CheckBox_Tree_Check(object sender, RoutedEventArgs e)
		{
			// Events from other senders or data contexts are ignored.
			if (sender is CheckBox cb && cb.DataContext is LocalArchiveContentsElement element)
				element.Check(cb.IsChecked);
		}
	}


	public class LocalArchiveContentsBin : LocalArchiveContentsElement
	{
	}


	public class LocalArchiveContentsSet : LocalArchiveContentsElement
	{
	}


	public class LocalArchiveContentsCollection : LocalArchiveContentsDataElement
	{
	}


	public class LocalArchiveContentsKeyValueSet : LocalArchiveContentsDataElement
	{
	}


	public class LocalArchiveContentsMatrix : LocalArchiveContentsDataElement
	{
	}


	public class LocalArchiveContentsDataElement : LocalArchiveContentsElement
	{
	}


	public class LocalArchiveContentsElement : NotifyPropertyChangedBase
	{
		public LocalArchiveContentsElement Parent;
		public ObservableCollection<LocalArchiveContentsElement> Children { get; } = new();
		private string fName;
		public string Name { get => fName; set { fName = value; NotifyPropertyChanged(); } }

		private string fFolder;
		/// <summary>
		/// Falls back to Name when no folder was set; the setter raises no change notification.
		/// </summary>
		public string Folder { get => fFolder ?? fName; set { fFolder = value; } }

		private bool? fIsChecked = true;
		public bool? IsChecked { get => fIsChecked; set { fIsChecked = value; NotifyPropertyChanged(); } }  //	false - none, null - unknown, true - all

		private bool? fIsExpanded = false;
		public bool? IsExpanded { get => fIsExpanded; set { fIsExpanded = value; NotifyPropertyChanged(); } }

		/// <summary>
		/// Built recursively from the root down; for example, a root with Folder "A" and a child
		/// named "B" gives A and B joined with the platform separator.
		/// </summary>
		public string Path => (Parent == null ? Folder : System.IO.Path.Combine(Parent.Path, Folder));


		public void UpdateSelected()
		{
			int checkedChildren = 0;
			int uncheckedChildren = 0;
			int unknownChildren = 0;

			foreach (var child in Children)
			{
				if (child.IsChecked == true) checkedChildren++;
				else if (child.IsChecked == false) uncheckedChildren++;
				else unknownChildren++;
			}

			// Any unknown child or any mix of states gives null; otherwise the result is true if
			// any child is checked, so a node with no children yields false.
			bool? newSelected = unknownChildren > 0 ? null :
				(checkedChildren > 0 && uncheckedChildren > 0 ? null : checkedChildren > 0);

			// The update moves upward only when this node actually changes, which stops the walk
			// early.
			if (IsChecked != newSelected)
			{
				IsChecked = newSelected;
				Parent?.UpdateSelected();
			}
		}

		public void Check(bool? aChecked)
		{
			// Null is treated as false, so an indeterminate click unchecks the whole subtree.
			IsChecked = aChecked == true;
			foreach (var child in Children)
				child.Check(aChecked);
			// Each child's Check has already refreshed this node; this call updates this node's
			// own parent.
			Parent?.UpdateSelected();
		}

		private string fSize = "";
		public string Size { get => fSize; set { fSize = value; NotifyPropertyChanged(); } }
	}
}
