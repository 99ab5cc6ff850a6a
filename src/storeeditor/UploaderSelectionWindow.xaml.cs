/*
 * A dialog that lists server hubs as tree nodes and ends with DialogResult true for Upload or
 * false for Cancel. AddHub puts an unconnected hub node into Data.Tree and wires its context-menu
 * and double-click handlers. Opening a hub connects to the URI stored in its Header, builds a
 * TWDData on "data" and fills the node's children from it. Closing a hub releases the data,
 * disconnects and clears the children. After each change the node's colour and checkmark are
 * refreshed from the connection state.
 */
using System;
using System.Windows;
using SELLEVEX;

namespace storeeditor
{
	public partial class UploaderSelectionWindow : Window
	{
		public const string UploaderModelName = "StoreEditor-Uploader";

		public UploaderSelectionWindow()
		{
			InitializeComponent();
		}

		private void Button_Upload_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// aUri becomes the node Header, which MIHubOpen later parses with new Uri, so it must be
		/// an absolute URI.
		/// </summary>
		public DataSelectHubWithConnection AddHub(string aUri)
		{
			DataSelectHubWithConnection hub = new DataSelectHubWithConnection(false, aUri)
			{
				Connection = null,
				OnContextMenuOpening = HandleHubContextMenu,
				OnDoubleClick = HandleHubDoubleClick,
				CheckMarkEnabled = false
			};
			hub.UpdateColorOnConnectionState();
			Data.Tree.Add(hub);
			return hub;
		}

		internal void HandleHubContextMenu(DataSelect aDataSelect, System.Windows.Controls.ContextMenu aContextMenu, System.Windows.Controls.TreeViewItem aTreeViewItem, DataSelectBase aDataSelectBase)
		{
			if (aDataSelectBase is DataSelectHubWithConnection selectedHub)
			{
				// The menu item is chosen on whether Connection is null, not on whether it is
				// connected, so a hub whose connect attempt failed offers "Close hub".
				if (selectedHub.Connection == null)
				{
					var items = aContextMenu.Items;
					int itemCounter = 0;
					var menuItem = new System.Windows.Controls.MenuItem { Header = "Open hub" };
					menuItem.Command = new CommandHandler(() => MIHubOpen(selectedHub));
					// Index 0 places the item at the top of the menu, ahead of any items already
					// present.
					items.Insert(itemCounter, menuItem);
					aTreeViewItem.IsExpanded = true;
				}
				else
				{
					var items = aContextMenu.Items;
					int itemCounter = 0;
					var menuItem = new System.Windows.Controls.MenuItem { Header = "Close hub" };
					menuItem.Command = new CommandHandler(() => MIHubClose(selectedHub));
					items.Insert(itemCounter, menuItem);
				}
			}
		}

		internal void HandleHubDoubleClick(System.Windows.Controls.TreeViewItem aTreeViewItem, DataSelectBase aDataSelectBase)
		{
			if (aDataSelectBase is DataSelectHubWithConnection hub)
			{
				// Unlike the context menu, this test also treats a failed connection as closed, so
				// a double-click retries the open.
				if ((hub.Connection == null) || (!hub.Connection.Connected))
				{
					MIHubOpen(hub);
					aTreeViewItem.IsExpanded = true;
				}
				else
				{
					MIHubClose(hub);
				}
			}
		}

		public static void MIHubOpen(DataSelectHubWithConnection aHub)
		{
			// Closing first releases any previous data and connection and clears the children, so
			// a repeated open does not add duplicate children.
			MIHubClose(aHub);
			// Connection is kept even when Connect fails, so the node shows red instead of gray.
			aHub.Connection = MCService.ConnectToIMBOnURI(new Uri(aHub.Header), UploaderModelName, V.VERSION, "world", "", false);
			if (aHub.Connection.Connect(true))
			{
				aHub.WDData = new TWDData(aHub.Connection, "data");
				DataSelectFiller.FillDataHubContents(aHub.WDData, aHub);
			}
			aHub.UpdateColorOnConnectionState();
		}

		private static void MIHubClose(DataSelectHubWithConnection aHub)
		{
			// Data is cleaned up before its connection is disconnected, because the TWDData was
			// built on that connection.
			aHub.WDData?.Cleanup();
			aHub.WDData = null;
			aHub.Connection?.Disconnect();
			aHub.Connection = null;
			aHub.Children.Clear();
			aHub.UpdateColorOnConnectionState();
		}
	}


	public class DataSelectHubWithConnection : DataSelectHub
	{
		private TConnection fConnection;

		public TWDData WDData;

		public DataSelectHubWithConnection(bool? aChecked, string aHeader, DataSelectBase aParent = null) : base(aChecked, aHeader, aParent)
		{
		}

		/// <summary>
		/// Unlinking a node also releases its data and connection, but leaves the fields set.
		/// </summary>
		public override void UnLink()
		{
			base.UnLink();
			WDData?.Cleanup();
			Connection?.Disconnect();
		}

		public TConnection Connection
		{
			get => fConnection; 
			set
			{
				fConnection = value; 
				NotifyPropertyChanged(); 
			}
		}

		public void UpdateColorOnConnectionState()
		{
			// No connection gives gray, a connection that is not connected gives red, and a live
			// connection gives black. Only the black state enables the checkmark.
			FontColor = (Connection != null) ? (Connection.Connected ? TreeNodeBase.BrushBlack : TreeNodeBase.BrushRed) : TreeNodeBase.BrushGray;
			CheckMarkEnabled = Connection?.Connected ?? false;
		}
	}
}
