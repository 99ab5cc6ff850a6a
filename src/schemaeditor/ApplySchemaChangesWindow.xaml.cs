/*
 * Progress window for applying schema changes, showing counts of new, changed and removed schemas
 * and entries, a log list, and Start and Cancel buttons. The window decides nothing itself: the
 * caller assigns OnStart and OnCancel, writes through Log, and sets the count properties and
 * CancelButtonText. Each of those setters raises PropertyChanged so that bound controls refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace schemaeditor
{
    /// <summary>
    /// Interaction logic for ApplySchemaChangesWindow.xaml
    /// </summary>
    public partial class ApplySchemaChangesWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for CancelButtonText, which starts as Cancel; the caller can relabel the
        /// button through the property.
        /// </summary>
        string fCancelButtonText = "Cancel";
        int fNewSchemas;
        int fNewSchemaEntries;
        int fChangedSchemaEntries;
        int fChangedSchemaEntriesKeys;
        int fChangedSchemaEntriesTypes;
        int fChangedSchemaEntriesOptions;
        int fRemoveSchemas;
        int fRemoveSchemaEntries;

        public ApplySchemaChangesWindow()
        {
            InitializeComponent();
            DataContext = this;
            // Created after InitializeComponent because LogListBox is null until the XAML has
            // loaded.
            Log = new SELLEVEX.LogGUIHelper(LogListBox, 200);
        }

        public int NewSchemas
        {
            get
            {
                return fNewSchemas;
            }
            set
            {
                fNewSchemas = value;
                // The name is passed explicitly, so the CallerMemberName default is unused; it
                // must match the property name exactly or bindings miss the update.
                NotifyPropertyChanged("NewSchemas");
            }
        }

        public int NewSchemaEntries
        {
            get
            {
                return fNewSchemaEntries;
            }
            set
            {
                fNewSchemaEntries = value;
                NotifyPropertyChanged("NewSchemaEntries");
            }
        }

        public int ChangedSchemaEntries
        {
            get
            {
                return fChangedSchemaEntries;
            }
            set
            {
                fChangedSchemaEntries = value;
                NotifyPropertyChanged("ChangedSchemaEntries");
            }
        }

        public int ChangedSchemaEntriesKeys
        {
            get
            {
                return fChangedSchemaEntriesKeys;
            }
            set
            {
                fChangedSchemaEntriesKeys = value;
                NotifyPropertyChanged("ChangedSchemaEntriesKeys");
            }
        }

        public int ChangedSchemaEntriesTypes
        {
            get
            {
                return fChangedSchemaEntriesTypes;
            }
            set
            {
                fChangedSchemaEntriesTypes = value;
                NotifyPropertyChanged("ChangedSchemaEntriesTypes");
            }
        }

        public int ChangedSchemaEntriesOptions
        {
            get
            {
                return fChangedSchemaEntriesOptions;
            }
            set
            {
                fChangedSchemaEntriesOptions = value;
                NotifyPropertyChanged("ChangedSchemaEntriesOptions");
            }
        }

        public int RemoveSchemas
        {
            get
            {
                return fRemoveSchemas;
            }
            set
            {
                fRemoveSchemas = value;
                NotifyPropertyChanged("RemoveSchemas");
            }
        }

        public int RemoveSchemaEntries
        {
            get
            {
                return fRemoveSchemaEntries;
            }
            set
            {
                fRemoveSchemaEntries = value;
                NotifyPropertyChanged("RemoveSchemaEntries");
            }
        }

        /// <summary>
        /// Public field, set once in the constructor; the caller reaches the window's log list
        /// through it.
        /// </summary>
        public SELLEVEX.LogGUIHelper Log;
        /// <summary>
        /// Callbacks supplied by the caller. The buttons only forward to them, so if either is null
        /// the matching click does nothing.
        /// </summary>
        public Action OnStart;
        public Action OnCancel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName when a setter calls this without an argument; every
        /// setter here passes the name instead.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Null when no handler is subscribed; invoking a null delegate would throw
            // NullReferenceException.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string CancelButtonText
        {
            get
            {
                return fCancelButtonText;
            }
            set
            {
                fCancelButtonText = value;
                NotifyPropertyChanged("CancelButtonText");
            }
        }
        /// <summary>
        /// Plain field without change notification, so setting it updates no binding; nothing in
        /// this window sets it.
        /// </summary>
        public bool Cancelled;

        private void Start_Button_Click(object sender, RoutedEventArgs e)
        {
            // A click before OnStart is assigned is silently ignored.
            OnStart?.Invoke();
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only forwards to OnCancel; it neither closes the window nor sets Cancelled
            // here.
            OnCancel?.Invoke();
        }
    }
}
