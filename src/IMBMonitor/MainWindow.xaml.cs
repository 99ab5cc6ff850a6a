using System;
using System.Windows;
using System.Windows.Controls;
using monitor;
using SELLEVEX;

namespace IMBMonitor
{
    /// <summary>
    /// Watches the hub the command line names (CommandLineCache, default localhost:4005): its
    /// TMonHub tree, with a context menu that closes a client connection, adds an event to the
    /// monitor's connection and sends events on a selected event.
    /// </summary>
    public partial class MainWindow : Window
    {
        private TMonHub? fHub;

        public MainWindow()
        {
            InitializeComponent();
            string lURI = CommandLineCache.CommandLineArgument != "" ? CommandLineCache.CommandLineArgument : "tcp://localhost:" + TConnection.DEFAULT_PORT.ToString();
            TConnection? lConnection = UserControlConnection.ConnectToIMBOnURI(lURI, "IMBMonitor", V.VERSION, "world");
            if (lConnection != null && lConnection.Connect())
            {
                fHub = new TMonHub(this, lConnection, true);
                treeViewHubs.Items.Add(fHub.tviHubRoot);
            }
            else
            {
                MessageBoxes.ShowMessageBoxError("Could not connect to hub " + lURI, "IMB monitor", this);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            fHub?.Connection.Disconnect();
            base.OnClosed(e);
        }

        /// <summary>
        /// The entry (TMonConnection, TMonEvent, ..) of the selected tree item, null when none.
        /// </summary>
        private object? SelectedEntry()
        {
            return (treeViewHubs.SelectedItem as TreeViewItem)?.Tag;
        }

        /// <summary>
        /// Asks the hub to close the selected client connection.
        /// </summary>
        private void MenuItemCloseConnection_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEntry() is TMonConnection lConnection)
            {
                lConnection.Hub.SignalConnectionClose(lConnection.UniqueClientID);
            }
        }

        /// <summary>
        /// Adds the event the dialog names to the monitor's connection, published and/or
        /// subscribed, and asks the hub's state again so that it shows.
        /// </summary>
        private void MenuItemAddEvent_Click(object sender, RoutedEventArgs e)
        {
            if (fHub != null)
            {
                AddEventWindow lDialog = new AddEventWindow() { Owner = this };
                if (lDialog.ShowDialog() == true && !string.IsNullOrEmpty(lDialog.Eventname))
                {
                    TEventEntry lEventEntry = fHub.Connection.EventEntry(lDialog.Eventname, lDialog.Publish);
                    if (lDialog.Subscribe)
                    {
                        lEventEntry.Subscribe();
                    }
                    fHub.SignalRequestInitialState();
                }
            }
        }

        /// <summary>
        /// Opens a window that sends events on the selected event.
        /// </summary>
        private void MenuItemSendEvents_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEntry() is TMonEvent lEvent)
            {
                TEventEntry lEventEntry = lEvent.Hub.Connection.RegisterRemoteEventEntry(lEvent.Name, lEvent.ID, true);
                new SendEventsWindow(lEventEntry) { Owner = this }.Show();
            }
        }
    }
}
