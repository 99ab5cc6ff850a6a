/*
 * Modal picker listing elements and destination bins in two grouped, checkable collections.
 * Buttons check, uncheck or toggle either every row or only the highlighted rows of one list. OK
 * closes the window with DialogResult true, and the checked items and RemoveBeforeCopy stay
 * readable on the public properties afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Runtime.CompilerServices;
using SELLEVEX;

namespace storeeditor.ViewerEditor
{
	public partial class CopyMultipleElementsToMultipleBins : Window, INotifyPropertyChanged
	{
		public ObservableCollection<MEMBSelectableElement> Elements { get; } = new();
		public ObservableCollection<MEMBSelectableBin> Bins { get; } = new();

		private string fSubTitle = "Select elements and destination bins to process";
		public string SubTitle { get => fSubTitle; set { fSubTitle = value; NotifyPropertyChanged(); } }

		private bool fRemoveBeforeCopy = true;
		public bool RemoveBeforeCopy { get => fRemoveBeforeCopy; set { fRemoveBeforeCopy = value; NotifyPropertyChanged(); } }

		public CopyMultipleElementsToMultipleBins()
		{
			InitializeComponent();
			// Bindings in the XAML resolve against the window itself, so they reach Elements,
			// Bins, SubTitle and RemoveBeforeCopy directly.
			DataContext = this;

			// Grouping is set on the default view, which a list bound straight to the collection
			// displays, so items added later are grouped by their Group value without further
			// work.
			CollectionView cvElements = (CollectionView)CollectionViewSource.GetDefaultView(Elements);
			PropertyGroupDescription groupDescriptionElements = new("Group");
			cvElements.GroupDescriptions.Add(groupDescriptionElements);

			CollectionView cvBins = (CollectionView)CollectionViewSource.GetDefaultView(Bins);
			PropertyGroupDescription groupDescriptionBins = new("Group");
			cvBins.GroupDescriptions.Add(groupDescriptionBins);
		}


		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName supplies the calling property's name, so setters call this with no
		/// argument.
		/// </summary>
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		/// <summary>
		/// An aAction of -1 inverts each row, 0 unchecks, and any other value checks. For example,
		/// CheckElements(1) with nothing highlighted checks all of Elements, but with two rows
		/// highlighted it checks only those two.
		/// </summary>
		private void CheckElements(int aAction)  //	-1 - toggle, 0 - false, 1 - true
		{
			if (ListElements.SelectedItems.Count == 0)
			{
				foreach (MEMBSelectableElement item in Elements)
					item.IsChecked = (aAction == -1 ? !item.IsChecked : aAction != 0);
			}
			else
			{
				foreach (object item in ListElements.SelectedItems)
				{
					// Selected objects of any other type are skipped rather than cast.
					if (item is MEMBSelectableElement element)
						element.IsChecked = (aAction == -1 ? !element.IsChecked : aAction != 0);
				}
			}
		}

		/// <summary>
		/// Same rules as CheckElements, applied to ListBins and Bins.
		/// </summary>
		private void CheckBins(int aAction)  //	-1 - toggle, 0 - false, 1 - true
		{
			if (ListBins.SelectedItems.Count == 0)
			{
				foreach (MEMBSelectableBin item in Bins)
					item.IsChecked = (aAction == -1 ? !item.IsChecked : aAction != 0);
			}
			else
			{
				foreach (object item in ListBins.SelectedItems)
				{
					if (item is MEMBSelectableBin bin)
						bin.IsChecked = (aAction == -1 ? !bin.IsChecked : aAction != 0);
				}
			}
		}


		private void Button_Check_Elements_Click(object sender, RoutedEventArgs e) { CheckElements(1); }
		private void Button_UnCheck_Elements_Click(object sender, RoutedEventArgs e) { CheckElements(0); }
		private void Button_Toggle_Elements_Click(object sender, RoutedEventArgs e) { CheckElements(-1); }
		private void Button_Check_Bins_Click(object sender, RoutedEventArgs e) { CheckBins(1); }
		private void Button_UnCheck_Bins_Click(object sender, RoutedEventArgs e) { CheckBins(0); }
		private void Button_Toggle_Bins_Click(object sender, RoutedEventArgs e) { CheckBins(-1); }
		private void Button_OK_click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
	}




	/// <summary>
	/// Row model for an element: Text is shown, IsChecked is bound to the checkbox, Group is the
	/// grouping key, and the plain Node field links back to the tree without raising notifications.
	/// </summary>
	public class MEMBSelectableElement : NotifyPropertyChangedBase
	{
		private string fText;
		private bool fIsChecked;
		private string fGroup;
		public string Text { get => fText; set { fText = value; NotifyPropertyChanged(); } }
		public bool IsChecked { get => fIsChecked; set { fIsChecked = value; NotifyPropertyChanged(); } }
		public TreeNodeBase Node;
		public string Group { get => fGroup; set { fGroup = value; NotifyPropertyChanged(); } }
	}




	/// <summary>
	/// Bin row model, shaped like MEMBSelectableElement but with Node typed as TreeNodeBin.
	/// </summary>
	public class MEMBSelectableBin : NotifyPropertyChangedBase
	{
		private string fText;
		private bool fIsChecked;
		private string fGroup;
		public string Text { get => fText; set { fText = value; NotifyPropertyChanged(); } }
		public bool IsChecked { get => fIsChecked; set { fIsChecked = value; NotifyPropertyChanged(); } }
		public TreeNodeBin Node;
		public string Group { get => fGroup; set { fGroup = value; NotifyPropertyChanged(); } }
	}

}
