/*
 * A dialog that groups timestamps, given as OLE Automation dates, by the day they fall on and lets
 * the user mark groups. Callers feed timestamps through AddTimestamp before showing the window.
 * Each distinct whole-number part gets one TimestampGroupEntry, whose sorted timestamps drive its
 * list of time-of-day headers. The Check, Uncheck and Toggle buttons change the Selected flag of
 * the rows highlighted in the list. OK sets DialogResult to true and closes, and callers then read
 * Selected from Groups.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace storeeditor
{
    /// <summary>
    /// Interaction logic for SelectTimestampGroupsToRemoveWindow.xaml
    /// </summary>
    public partial class SelectTimestampGroupsToRemoveWindow : Window
    {
        public ObservableCollection<TimestampGroupEntry> Groups { get; } = new ObservableCollection<TimestampGroupEntry>();
        public SelectTimestampGroupsToRemoveWindow()
        {   InitializeComponent();
            DataContext=this;
        }

        /// <summary>
        /// The integer part of an OLE Automation date is its day, so truncating with (int) groups
        /// by day. For example, 45000.75 joins group 45000, whose name is that date as yyyy-MM-dd
        /// followed by "(45000)". A new entry is made only when no existing group matches, which
        /// keeps one entry per day.
        /// </summary>
        public void AddTimestamp(double aTimestamp)
        {   var group=(int)aTimestamp;
            var found=false;
            foreach(var e in Groups)
            {   if(e.Group==group)
                {   e.AddTimestamp(aTimestamp);
                    found=true;
                }
            }
            if(!found)
            {   var entry=new TimestampGroupEntry() {Group=group,Name=$"{DateTime.FromOADate((double)aTimestamp):yyyy-MM-dd} ({group})" };
                entry.AddTimestamp(aTimestamp);
                Groups.Add(entry);
            }
        }

        void Button_OK_click(object sender, RoutedEventArgs e)
        {   DialogResult=true;
            Close();
        }

        /// <summary>
        /// Acts on rows highlighted in ListViewGroups (its SelectedItems), not on the Selected flag
        /// of each entry. Highlighted items that are not TimestampGroupEntry are skipped.
        /// </summary>
        void Button_Check_Click(object sender, RoutedEventArgs e)
        {   foreach(var selectedItem in ListViewGroups.SelectedItems)
            {   if(selectedItem is TimestampGroupEntry group)
                {   group.Selected=true;
                }
            }
        }

        void Button_UnCheck_Click(object sender, RoutedEventArgs e)
        {    foreach(var selectedItem in ListViewGroups.SelectedItems)
            {   if(selectedItem is TimestampGroupEntry group)
                {   group.Selected=false;
                }
            }
        }

        void Button_Toggle_Click(object sender, RoutedEventArgs e)
        {   foreach(var selectedItem in ListViewGroups.SelectedItems)
            {   if(selectedItem is TimestampGroupEntry group)
                {   group.Selected=!group.Selected;
                }
            }
        }
    }

    public class TimestampGroupEntry:SELLEVEX.NotifyPropertyChangedBase
    {   public string Name
        {   get{return fName;}
            set{fName=value;NotifyPropertyChanged("Name");}
        }
        public bool Selected
        {   get {return fSelected;}
            set {fSelected=value;NotifyPropertyChanged("Selected");}
        }
        /// <summary>
        /// SortedSet.Add returns false for a value already present, so a duplicate timestamp leaves
        /// the headers alone. Otherwise all headers are rebuilt in ascending order, keeping them
        /// aligned with Timestamps. Headers show only HH:mm:ss, so two timestamps less than a
        /// second apart get identical headers.
        /// </summary>
        public void AddTimestamp(double aTimestamp)
        {   if(Timestamps.Add(aTimestamp))
            {   TimestampHeaders.Clear();
                foreach(var ts in Timestamps)
                {   TimestampHeaders.Add($"{DateTime.FromOADate((double)ts):HH:mm:ss}");
                }
            }
        }
        public ObservableCollection<string> TimestampHeaders { get; } = new ObservableCollection<string>();
        public SortedSet<double> Timestamps { get; } = new SortedSet<double>();
        private string fName;
        private bool fSelected;
        /// <summary>
        /// A plain field with no change notification, set once by the creator in AddTimestamp and
        /// then used only as the match key.
        /// </summary>
        public int Group;

    }
}
