/*
 * Keeps a WPF tree view of one hub's monitor data in step with a stream of monitor packets. The
 * constructor builds the root node, subscribes to the hub's monitor event and a private event, and
 * asks for the initial state. Both subscriptions feed HandleMonitorEvent, which decodes a sequence
 * of coded fields on fOwner's dispatcher into the Listeners, Connections, EventEntries and
 * SerialPorts dictionaries and their child objects, raising OnMon for each change. Disconnect,
 * recovery and the Enabled setter recolour or rebuild the tree and redo the subscription, also
 * marshalled to the dispatcher where they come from the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SELLEVEX;

namespace monitor;

/// <summary>
/// Extends TMonBaseWithLoad; UpdateLoad feeds its AddLoad with a level derived from the change in
/// the hub's event counter.
/// </summary>
internal class TMonHub : TMonBaseWithLoad
{

  /// <summary>
  /// UI element whose dispatcher runs all packet handling and whose resources supply the tree item
  /// styles; CreateNode builds no node when it is null.
  /// </summary>
  public FrameworkElement         fOwner;
  /// <summary>
  /// Root tree node for the hub; its Tag and DataContext are this hub.
  /// </summary>
  public TreeViewItem             tviHubRoot;
  /// <summary>
  /// Group nodes under the root; child objects such as TMonListener add their nodes here and skip
  /// that step while these are null, which ShowHubDisabled arranges.
  /// </summary>
  public TreeViewItem             tviListeners;
  public TreeViewItem             tviPorts;
  public TreeViewItem             tviConnections;
  public TreeViewItem             tviEvents;

  /// <summary>
  /// Order matters: CreateNode needs fEnabled and fOwner already set, and SignalRequestInitialState
  /// sends nothing unless Subscribe has attached to the monitor event, which happens only when the
  /// connection reports Connected. The heartbeat starts only for an enabled hub.
  /// </summary>
  public TMonHub (FrameworkElement aOwner, TConnection aConnection, bool aEnabled)
  {
    Connection = aConnection;
    fEnabled = aEnabled;
    EventNameFilter = "";
    Listeners = new Dictionary<Guid, TMonListener>();
    SerialPorts = new Dictionary<string, TMonSerialPort>();
    Connections = new Dictionary<Guid, TMonConnection>();
    EventEntries = new Dictionary<uint, TMonEvent>();
    Time = 0;
    Bytes = 0;
    PrevEvents = 0;
    Events = 0;
    fOwner = aOwner;
    CreateNode();
    Subscribe();
    SignalRequestInitialState();
    Connection.OnDisconnect += Connection_onDisconnect;
    Connection.OnRecover += Connection_OnRecover;
    if (aEnabled)
    {
      Connection.StartHeartbeat();
    }
  }

  /// <summary>
  /// Detaches from both events and empties the dictionaries when the object is collected;
  /// UnSubscribe does nothing once the connection is no longer Connected.
  /// </summary>
  ~TMonHub()
  {
    UnSubscribe();
    Listeners.Clear();
    SerialPorts.Clear();
    Connections.Clear();
    EventEntries.Clear();
  }

  /// <summary>
  /// Runs on the connection's callback; the tree update is posted to the UI dispatcher and only
  /// turns the root red, leaving all collected state in place.
  /// </summary>
  private bool Connection_onDisconnect(TConnection aConnection)
  {
    fOwner.Dispatcher.BeginInvoke(() => { ShowHubDisconnected(); });
    return true;
  }


  /// <summary>
  /// A quick recovery only restores the root colour. Otherwise all dictionaries and child nodes are
  /// cleared, the subscriptions are redone and the full initial state is requested again, so the
  /// tree is rebuilt from the data that then arrives.
  /// </summary>
  private bool Connection_OnRecover(TConnection aConnection, bool aQuick)
  {
    fOwner.Dispatcher.BeginInvoke(() => 
    {
      ShowHubReconnected();
      if (!aQuick)
      {
        Listeners.Clear();
        SerialPorts.Clear();
        Connections.Clear();
        EventEntries.Clear();
        tviListeners.Items.Clear();
        // tviPorts is never created by ShowHubEnabled, hence the null-conditional clear.
        tviPorts?.Items.Clear();
        tviConnections.Items.Clear();
        tviEvents.Items.Clear();
        Subscribe();
        SignalRequestInitialState();
      }
    });
    return true;
  }


  /// <summary>
  /// Does nothing unless the connection is Connected. Calling UnSubscribe first means repeated
  /// calls, as on recovery or re-enabling, do not attach HandleMonitorEvent twice. Both the monitor
  /// event and the private event deliver to HandleMonitorEvent.
  /// </summary>
  public void Subscribe()
  {
    if (Connection != null && Connection.Connected)
    {
      UnSubscribe();
      fMonitorEvent = Connection.EventEntry(Connection.MonitorEventName, false, true).Subscribe();
      fMonitorEvent.OnEvent += HandleMonitorEvent;
      fPrivateEvent = Connection.EventEntry(Connection.PrivateEventName, false, true).Subscribe();
      fPrivateEvent.OnEvent += HandleMonitorEvent;
    }
  }

  /// <summary>
  /// Only acts while the connection is Connected, so a caller that drops the connection, like
  /// SetEnabled, has to call this first. The fields are nulled so SignalRequestInitialState and
  /// SignalConnectionClose become no-ops.
  /// </summary>
  public void UnSubscribe()
  {
    if (Connection != null && Connection.Connected)
    {
      if (fMonitorEvent != null)
      {
        fMonitorEvent.OnEvent -= HandleMonitorEvent;
        fMonitorEvent.UnSubscribe();
        fMonitorEvent = null;
      }
      if (fPrivateEvent != null)
      {
        fPrivateEvent.OnEvent -= HandleMonitorEvent;
        fPrivateEvent.UnSubscribe();
        fPrivateEvent = null;
      }
    }
  }


  /// <summary>
  /// Sends a request-initial-state packet on the monitor event carrying the private event's name;
  /// the private event is routed to HandleMonitorEvent as well. Sends nothing before Subscribe has
  /// set fMonitorEvent, and relies on fPrivateEvent being set along with it.
  /// </summary>
  public void SignalRequestInitialState()
  {
    if (fMonitorEvent != null)
    {
      Connection.WritePacket(IMB5Protocol.EventPacket(fMonitorEvent.EventID, IMB5ProtocolMonitor.RequestInitialState(fPrivateEvent.EventName)));
    }
  }

  /// <summary>
  /// Sends a close request for the given client ID over the monitor event; a no-op while
  /// unsubscribed.
  /// </summary>
  public void SignalConnectionClose(Guid aUniqueClientID)
  {
    if (fMonitorEvent != null)
    {
      Connection.WritePacket(IMB5Protocol.EventPacket(fMonitorEvent.EventID, IMB5ProtocolMonitor.CloseConnection(aUniqueClientID)));
    }
  }


  /// <summary>
  /// Builds the Listeners, Connections and Events group nodes under the root and expands them;
  /// tviEvents carries tvtEventsRoot as its Tag to mark it. Has to run before child objects are
  /// created, since they attach their nodes to these groups.
  /// </summary>
  private void ShowHubEnabled()
  {
    tviHubRoot.FontWeight = FontWeights.SemiBold;
    tviHubRoot.Foreground = new SolidColorBrush(Colors.Black);
    tviListeners = new TreeViewItem() { Header = "Listeners", ToolTip = "all listeners active on hub", FontWeight = FontWeights.Normal, FontStyle = FontStyles.Italic };
    tviHubRoot.Items.Add(tviListeners);
    tviConnections = new TreeViewItem() { Header = "Connections", ToolTip = "all connections active in hub", FontWeight = FontWeights.Normal, FontStyle = FontStyles.Italic };
    tviHubRoot.Items.Add(tviConnections);
    tviEvents = new TreeViewItem() { Header = "Events", ToolTip = "all events active on hub", FontWeight = FontWeights.Normal, FontStyle = FontStyles.Italic, Tag = tvtEventsRoot };
    tviHubRoot.Items.Add(tviEvents);
    tviHubRoot.IsExpanded = true;
    tviConnections.IsExpanded = true;
    tviEvents.IsExpanded = true;
  }

  /// <summary>
  /// Forgets all collected objects and nulls the group node references before clearing the root's
  /// items, so later child constructors find no parent node and create none; the root itself stays,
  /// drawn grey.
  /// </summary>
  private void ShowHubDisabled()
  {
    Listeners.Clear();
    SerialPorts.Clear();
    Connections.Clear();
    EventEntries.Clear();
    tviListeners = null;
    tviPorts = null;
    tviConnections = null;
    tviEvents = null;
    tviHubRoot.Items.Clear();
    tviHubRoot.FontWeight = FontWeights.Normal;
    tviHubRoot.Foreground = new SolidColorBrush(Colors.Gray);
  }


  /// <summary>
  /// Red marks a lost connection; ShowHubReconnected restores black without touching the collected
  /// data.
  /// </summary>
  private void ShowHubDisconnected()
  {
    tviHubRoot.Foreground = new SolidColorBrush(Colors.Red);
  }


  private void ShowHubReconnected()
  {
    tviHubRoot.Foreground = new SolidColorBrush(Colors.Black);
  }


  /// <summary>
  /// Creates the root node labelled with the connection's remote URI; DataContext is the hub, so
  /// bindings in the TreeViewItemWithLoad style resolve against its properties.
  /// </summary>
  private void CreateNode()
  {
    if (fOwner != null)
    {
      tviHubRoot = new TreeViewItem() { Header = Connection.RemoteURI(), Tag = this, Style = fOwner.FindResource("TreeViewItemWithLoad") as Style, DataContext = this };
      if (fEnabled)
      {
        ShowHubEnabled();
      }
      else
      {
        ShowHubDisabled();
      }
    }
  }

  /// <summary>
  /// Switching on resets the connection and marks it Connected before Subscribe, which acts only on
  /// a connected connection, then requests the initial state. Switching off unsubscribes before
  /// clearing Connected for the same reason. Setting the current value again does nothing.
  /// </summary>
  private void SetEnabled(bool aEnabled)
  {
    if (aEnabled != fEnabled)
    {
      
      if (aEnabled)
      {
        Connection.Reset();
        Connection.Connected = true;
        Connection.StartHeartbeat();
        ShowHubEnabled();
        Subscribe();
        SignalRequestInitialState();
      }
      else
      {
        UnSubscribe();
        Connection.StopHeartbeat();
        Connection.Connected = false;
        ShowHubDisabled();
      }
      fEnabled = aEnabled;
    }
  }


  /// <summary>
  /// The setter goes through SetEnabled, so toggling also changes the connection, heartbeat and
  /// tree.
  /// </summary>
  public bool Enabled 
  {
    get { return fEnabled; }
    set { SetEnabled(value); }
  }

  public TConnection Connection { get; set; }
  /// <summary>
  /// Starts empty and is replaced by code 8242 in HandleMonitorEvent.
  /// </summary>
  public string EventNameFilter { get; set; }
  /// <summary>
  /// Keyed by listener ID, connection client ID, serial port name and event ID respectively;
  /// HandleMonitorEvent looks entries up here to pick the object that the following fields apply
  /// to.
  /// </summary>
  public Dictionary<Guid, TMonListener> Listeners { get; set; }
  public Dictionary<string,TMonSerialPort> SerialPorts { get; set; }
  public Dictionary<Guid, TMonConnection> Connections { get; set; }
  public Dictionary<uint, TMonEvent> EventEntries { get; set; }
  /// <summary>
  /// The setter raises the change notification itself.
  /// </summary>
  public long                     Time { get { return fTime; } set { fTime = value; OnPropertyChanged("Time"); } }
  /// <summary>
  /// Tag value marking the Events group node.
  /// </summary>
  public const int                tvtEventsRoot = 1;
  public int                      Bytes { get; set; }
  /// <summary>
  /// Holds the Events reading before the latest one; UpdateLoad uses the difference, and code 8024
  /// keeps it equal to Events on the first report.
  /// </summary>
  public int                      PrevEvents { get; set; }
  public int                      Events { get; set; }
  
  /// <summary>
  /// aAction is 0 when an object is announced (new or already known), 1 just before it is removed,
  /// and 2 when a field changes; aField is the code that caused it, and aUniqueClientID is set only
  /// for subscriber, publisher, responder and registrant changes, otherwise Guid.Empty.
  /// </summary>
  public delegate void TOnMon(TMonHub aHub, int aAction, Object? aObject, uint aField, Guid aUniqueClientID);
  public event TOnMon? OnMon;
  /// <summary>
  /// HandleMonitorEvent is the only caller, so OnMon is raised on the UI dispatcher.
  /// </summary>
  private void HandleOnMon(int aAction, Object? aObject, uint aField, Guid aUniqueClientID) { OnMon?.Invoke(this, aAction, aObject, aField, aUniqueClientID); }

  /// <summary>
  /// Set together by Subscribe and cleared together by UnSubscribe.
  /// </summary>
  private TEventEntry fMonitorEvent;
  private TEventEntry fPrivateEvent;
  /// <summary>
  /// Backing field for Enabled; assigning it directly bypasses SetEnabled's connection and tree
  /// changes.
  /// </summary>
  public bool       fEnabled;
  private long      fTime;

  /// <summary>
  /// May be called off the UI thread; parsing happens in a dispatcher callback that receives
  /// aPayload.Copy() as its argument. The buffer is a run of fields, each a uint32 code followed by
  /// a value whose type depends on the code. Some codes select a current event, connection, serial
  /// port or listener, and later codes in the same buffer update that object; the selection does
  /// not carry over to the next buffer.
  /// </summary>
  public void HandleMonitorEvent(TEventEntry aEvent, TByteBuffer aPayload)
  {
    fOwner.Dispatcher.BeginInvoke((TByteBuffer aBuffer) =>
    {
      uint lEventID;
      TMonEvent? lEvent = null;
      Guid lUniqueClientID = Guid.Empty;
      TMonConnection? lConnection = null;
      string lSerialPort = "";
      TMonSerialPort? lSerialPortEntry = null;
      Guid lListener;
      TMonListener? lListenerEntry = null;
      // A set of delegates: delegates for the same method and target compare equal, so an object
      // whose counters change several times in one buffer has its load updated once, after all
      // fields are read.
      HashSet<Action> lUpdateLoads = new();
      uint lCode;

      try
      {
        // Each known code reads its value even when no current object matches, keeping the read
        // position on the next code.
        while (aBuffer.Remaining > 0)
        {
          lCode = aBuffer.BB_read_uint32();
          switch (lCode)
          {
            case 8242:
              EventNameFilter = aBuffer.BB_read_string();
              OnPropertyChanged("EventNameFilter");
              HandleOnMon(2, this, lCode, Guid.Empty);
              break;

            case 8008:
              Time = aBuffer.BB_read_int64();
              OnPropertyChanged("Time");
              HandleOnMon(2, this, lCode, Guid.Empty);
              break;

            case 8016: 
              Bytes = aBuffer.BB_read_int32();
              OnPropertyChanged("Bytes");
              HandleOnMon(2, this, lCode, Guid.Empty);
              break;

            // PrevEvents gets the old Events before the new one is read; on the first report
            // PrevEvents is 0 and is set equal to Events so no spike shows. Reports of 500 then
            // 620 give differences 0 then 120. Event and connection counters below use the same
            // rule.
            case 8024:
              PrevEvents = Events;
              Events = aBuffer.BB_read_int32();
              if (PrevEvents == 0)
              {
                PrevEvents = Events;
              }
              OnPropertyChanged("Events");
              lUpdateLoads.Add(UpdateLoad);
              HandleOnMon(2, this, lCode, Guid.Empty);
              break;

            // Selects the current event for the counter codes that follow; an unknown ID leaves it
            // null so those codes only consume their values.
            case 8032:
              lEventID = aBuffer.BB_read_uint32();
              if (!EventEntries.TryGetValue(lEventID, out lEvent))
              {
                lEvent = null;
              }
              break;

            case 8040:
              if (lEvent != null)
              {
                lEvent.PrevEventsIn   = lEvent.EventsIn;
                lEvent.EventsIn       = aBuffer.BB_read_int32();
                if (lEvent.PrevEventsIn == 0)
                {
                  lEvent.PrevEventsIn = lEvent.EventsIn;
                }
                lUpdateLoads.Add(lEvent.UpdateLoad);
                lEvent.OnPropertyChanged("EventsIn");
                HandleOnMon(2, lEvent, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            case 8048:
              if (lEvent != null)
              {
                lEvent.PrevEventsOut  = lEvent.EventsOut;
                lEvent.EventsOut      = aBuffer.BB_read_int32();
                if (lEvent.PrevEventsOut == 0)
                {
                  lEvent.PrevEventsOut = lEvent.EventsOut;
                }
                lUpdateLoads.Add(lEvent.UpdateLoad);
                lEvent.OnPropertyChanged("EventsOut");
                HandleOnMon(2, lEvent, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            case 8160:
              if (lEvent != null)
              {
                lEvent.PrevRequestsIn   = lEvent.RequestsIn;
                lEvent.RequestsIn       = aBuffer.BB_read_int32();
                if (lEvent.PrevRequestsIn == 0)
                {
                  lEvent.PrevRequestsIn = lEvent.RequestsIn;
                }
                lUpdateLoads.Add(lEvent.UpdateLoad);
                lEvent.OnPropertyChanged("RequestsIn");
                HandleOnMon(2, lEvent, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            // Selects the current connection by client ID for the codes that follow; an unknown ID
            // selects nothing.
            case 8058:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (!Connections.TryGetValue(lUniqueClientID, out lConnection))
              {
                lConnection = null;
              }
              break;

            case 8064:
              if (lConnection != null)
              {
                lConnection.PrevEventsIn = lConnection.EventsIn;
                lConnection.EventsIn = aBuffer.BB_read_int32();
                if(lConnection.PrevEventsIn == 0)
                {
                  lConnection.PrevEventsIn = lConnection.EventsIn;
                }
                lConnection.OnPropertyChanged("EventsIn");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            case 8152:
              if (lConnection != null)
              {
                lConnection.PrevEventsOut = lConnection.EventsOut;
                lConnection.EventsOut = aBuffer.BB_read_int32();
                if (lConnection.PrevEventsOut == 0)
                {
                  lConnection.PrevEventsOut = lConnection.EventsOut;
                }
                lConnection.OnPropertyChanged("EventsOut");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            // Packets dropped, packets and heartbeats all notify under the single AllEvents
            // property name.
            case 8072:
              if (lConnection != null)
              {
                lConnection.PacketsDropped = aBuffer.BB_read_int32();
                lConnection.OnPropertyChanged("AllEvents");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            case 8080:
              if (lConnection != null)
              {
                lConnection.Packets = aBuffer.BB_read_int32();
                lConnection.OnPropertyChanged("AllEvents");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            case 8088:
              if (lConnection != null)
              {
                lConnection.Heartbeats = aBuffer.BB_read_int32();
                lConnection.OnPropertyChanged("AllEvents");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            // Besides notifying, the blocking count also refreshes the connection's display
            // through UpdateConnection.
            case 8200:
              if (lConnection != null)
              {
                lConnection.Blocking = aBuffer.BB_read_int32();
                lConnection.OnPropertyChanged("AllEvents");
                lConnection.UpdateConnection();
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            // Byte totals are uint64 and use the same previous-value rule as the counters, then
            // queue the connection's load update.
            case 8096:
              if (lConnection != null)
              {
                lConnection.BytesReadPrev = lConnection.BytesRead;
                lConnection.BytesRead = aBuffer.BB_read_uint64();
                if (lConnection.BytesReadPrev == 0)
                {
                  lConnection.BytesReadPrev = lConnection.BytesRead;
                }
                lConnection.OnPropertyChanged("Bytes");
                lUpdateLoads.Add(lConnection.UpdateLoad);
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_uint64(); }
              break;

            case 8104:
              if (lConnection != null)
              {
                lConnection.BytesWrittenPrev = lConnection.BytesWritten;
                lConnection.BytesWritten = aBuffer.BB_read_uint64();
                if (lConnection.BytesWrittenPrev == 0)
                {
                  lConnection.BytesWrittenPrev = lConnection.BytesWritten;
                }
                lConnection.OnPropertyChanged("Bytes");
                lUpdateLoads.Add(lConnection.UpdateLoad);
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_uint64(); }
              break;

            // A connection announcement creates the entry if the ID is new, otherwise marks the
            // existing one connected again; either way it becomes the current connection and OnMon
            // reports action 0. Code 8354 is handled the same way.
            case IMB5ProtocolMonitor.keyNewConnection:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (!Connections.TryGetValue(lUniqueClientID, out lConnection))
              {
                lConnection = new TMonConnection(this, lUniqueClientID);
              }
              else
              {
                lConnection.Connected = true;
                lConnection.UpdateConnection();
              }
              HandleOnMon(0, lConnection, lCode, Guid.Empty);
              break;

            case 8354:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (!Connections.TryGetValue(lUniqueClientID, out lConnection))
              {
                lConnection = new TMonConnection(this, lUniqueClientID);
              }
              else
              {
                lConnection.Connected = true;
                lConnection.UpdateConnection();
              }
              HandleOnMon(0, lConnection, lCode, Guid.Empty);
              break;

            // Selects an existing connection without creating one.
            case 8258:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (!Connections.TryGetValue(lUniqueClientID, out lConnection))
              {
                lConnection = null;
              }
              break;

            // Marks a connection as disconnected but keeps it, creating an entry first if the ID
            // is unknown.
            case 8266:
              lUniqueClientID = aBuffer.BB_read_guid();
              if(!Connections.TryGetValue(lUniqueClientID, out lConnection))
              {
                lConnection = new TMonConnection(this, lUniqueClientID);
              }
              lConnection.Connected = false;
              lConnection.UpdateConnection();
              HandleOnMon(2, lConnection, lCode, Guid.Empty);
              break;

            // OnMon sees the connection before its node and dictionary entry go; the current
            // connection is then cleared so fields that follow are discarded.
            case IMB5ProtocolMonitor.keyRemovedConnection:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (Connections.TryGetValue(lUniqueClientID, out lConnection))
              {
                HandleOnMon(1, lConnection, lCode, Guid.Empty);
                lConnection.RemoveNode();
                Connections.Remove(lUniqueClientID);
              }
              lConnection = null;
              break;

            case IMB5ProtocolMonitor.keyConnectionModelName:
              if (lConnection != null)
              {
                lConnection.ModelName = aBuffer.BB_read_string();
                lConnection.UpdateConnection();
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            case IMB5ProtocolMonitor.keyConnectionModelVersion:
              if (lConnection != null)
              {
                lConnection.ModelVersion = aBuffer.BB_read_string();
                lConnection.UpdateConnection();
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            // The flag fields here, the state and codes 8312 and 8320 all notify under the shared
            // Flags name.
            case 8288:
              if (lConnection != null)
              {
                lConnection.Reconnectable = aBuffer.BB_read_bool();
                lConnection.OnPropertyChanged("Flags");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_bool(); }
              break;

            case IMB5ProtocolMonitor.keyConnectionRemoteAddr:
              if (lConnection != null)
              {
                lConnection.RemoteAddr = aBuffer.BB_read_string();
                lConnection.UpdateConnection();
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            case IMB5ProtocolMonitor.keyConnectionState:
              if (lConnection != null)
              {
                lConnection.State = aBuffer.BB_read_uint32();
                lConnection.OnPropertyChanged("Flags");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_uint32(); }
              break;

            case 8312:
              if (lConnection != null)
              {
                lConnection.NoDelay = aBuffer.BB_read_bool();
                lConnection.OnPropertyChanged("Flags");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_bool(); }
              break;

            case 8320:
              if (lConnection != null)
              {
                lConnection.Buffering = aBuffer.BB_read_bool();
                lConnection.OnPropertyChanged("Flags");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_bool(); }
              break;

            case 8330:
              if (lConnection != null)
              {
                lConnection.EventNameFilter = aBuffer.BB_read_string();
                lConnection.OnPropertyChanged("EventNameFilter");
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            case IMB5ProtocolMonitor.keyConnectionListener:
              if (lConnection != null)
              {
                lConnection.Listener = aBuffer.BB_read_guid();
                HandleOnMon(2, lConnection, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_guid(); }
              break;

            // Creates the event entry if new; its name arrives in a later keyEventName field,
            // which builds the node.
            case IMB5ProtocolMonitor.keyNewEvent:
              lEventID = aBuffer.BB_read_uint32();
              if (!EventEntries.TryGetValue(lEventID, out lEvent))
              {
                lEvent = new TMonEvent(this, lEventID);
              }
              HandleOnMon(0, lEvent, lCode, Guid.Empty);
              break;

            // Selects an existing event for the fields that follow.
            case IMB5ProtocolMonitor.keyChangedEvent:
              lEventID = aBuffer.BB_read_uint32();
              if (!EventEntries.TryGetValue(lEventID, out lEvent))
              {
                lEvent = null;
              }
              break;

            // Same removal order as for connections: notify, remove the node, drop the entry,
            // clear the selection.
            case 8424:
              lEventID = aBuffer.BB_read_uint32();
              if (EventEntries.TryGetValue(lEventID, out lEvent))
              {
                HandleOnMon(1, lEvent, lCode, Guid.Empty);
                lEvent.RemoveNode();
                EventEntries.Remove(lEventID);
              }
              lEvent = null;
              break;

            // The event's node is built only once its name is known, through CreateNode.
            case IMB5ProtocolMonitor.keyEventName:
              if (lEvent != null)
              {
                lEvent.Name = aBuffer.BB_read_string();
                lEvent.CreateNode();
                HandleOnMon(2, lEvent, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            // Subscriber, publisher, responder and registrant changes read a client ID and pass it
            // to OnMon; the ID is consumed even when no event is selected.
            case IMB5ProtocolMonitor.keyEventSubscriber:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Subscribers.Add(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            case IMB5ProtocolMonitor.keyEventRemovedSubscriber:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Subscribers.Remove(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            case IMB5ProtocolMonitor.keyEventPublisher:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Publishers.Add(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            case IMB5ProtocolMonitor.keyEventRemovedPublisher:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Publishers.Remove(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            // Sets the current event's parent event ID.
            case 8472:
              if (lEvent != null)
              {
                lEvent.Parent = aBuffer.BB_read_uint32();
                HandleOnMon(2, lEvent, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_uint32(); }
              break;

            // The bool value is read and discarded; OnMon fires while Parent still holds its old
            // value, then Parent becomes uint.MaxValue.
            case 8480:
              aBuffer.BB_read_bool();
              if (lEvent != null)
              {
                HandleOnMon(2, lEvent, lCode, Guid.Empty);
                lEvent.Parent = uint.MaxValue;
              }
              break;

            case IMB5ProtocolMonitor.keyEventResponder:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Responders.Add(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            case IMB5ProtocolMonitor.keyEventRemovedResponder:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Responders.Remove(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            case 8506:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Registrants.Add(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            case 8514:
              lUniqueClientID = aBuffer.BB_read_guid();
              if (lEvent != null)
              {
                lEvent.Registrants.Remove(lUniqueClientID);
                lEvent.OnPropertyChanged("SubPubReq");
                HandleOnMon(2, lEvent, lCode, lUniqueClientID);
              }
              break;

            // Announces a serial port by name, creating an entry if new. lSerialPort, set here and
            // by 8578 and cleared by 8586, names the port that 8594 updates.
            case 8570:
              lSerialPort = aBuffer.BB_read_string();
              if (!SerialPorts.TryGetValue(lSerialPort, out lSerialPortEntry))
              {
                lSerialPortEntry = new TMonSerialPort(this, lSerialPort, ""); 
              }
              HandleOnMon(0, lSerialPortEntry, lCode, Guid.Empty);
              break;

            case 8578:
              lSerialPort = aBuffer.BB_read_string();
              break;

            case 8586:
              lSerialPort = aBuffer.BB_read_string();
              if (SerialPorts.TryGetValue(lSerialPort, out lSerialPortEntry))
              {
                HandleOnMon(1, lSerialPortEntry, lCode, Guid.Empty);
                lSerialPortEntry.RemoveNode();
                SerialPorts.Remove(lSerialPort);
              }
              lSerialPort = "";
              break;

            // Looks the port up by the current name each time; with no matching port the name
            // value is consumed.
            case 8594:
              if (SerialPorts.TryGetValue(lSerialPort, out lSerialPortEntry))
              {
                lSerialPortEntry.FriendlyName = aBuffer.BB_read_string();
                lSerialPortEntry.OnPropertyChanged("FriendlyName");
                HandleOnMon(2, lSerialPortEntry, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            // Listener announcement: the TMonListener constructor registers itself in Listeners
            // and builds its node.
            case IMB5ProtocolMonitor.keyNewListener:
              lListener = aBuffer.BB_read_guid();
              if (!Listeners.TryGetValue(lListener, out lListenerEntry))
              {
                lListenerEntry = new TMonListener(this, lListener);
              }
              HandleOnMon(0, lListenerEntry, lCode, Guid.Empty);
              break;

            // Selects an existing listener for the name, state and connects fields.
            case 8130:
              lListener = aBuffer.BB_read_guid();
              if (!Listeners.TryGetValue(lListener, out lListenerEntry))
              {
                lListenerEntry = null;
              }
              break;

            // Same removal order as for connections and events.
            case 8658:
              lListener = aBuffer.BB_read_guid();
              if (Listeners.TryGetValue(lListener, out lListenerEntry))
              {
                HandleOnMon(1, lListenerEntry, lCode, Guid.Empty);
                lListenerEntry.RemoveNode();
                Listeners.Remove(lListener);
              }
              lListenerEntry = null;
              break;

            case IMB5ProtocolMonitor.keyListenerName:
              if (lListenerEntry != null)
              {
                lListenerEntry.Name = aBuffer.BB_read_string();
                lListenerEntry.OnPropertyChanged("Name");
                HandleOnMon(2, lListenerEntry, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            case IMB5ProtocolMonitor.keyListenerState:
              if (lListenerEntry != null)
              {
                lListenerEntry.State = aBuffer.BB_read_string();
                lListenerEntry.OnPropertyChanged("State");
                HandleOnMon(2, lListenerEntry, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_string(); }
              break;

            case IMB5ProtocolMonitor.keyListenerConnects:
              if (lListenerEntry != null)
              {
                lListenerEntry.Connects = aBuffer.BB_read_int32();
                lListenerEntry.OnPropertyChanged("Connects");
                HandleOnMon(2, lListenerEntry, lCode, Guid.Empty);
              }
              else
              { aBuffer.BB_read_int32(); }
              break;

            // Unknown codes go to BB_read_skip so parsing can continue with the next field.
            default: 
              aBuffer.BB_read_skip(lCode);
              break;
          }
        }
        // Load updates run once per affected object after the whole buffer is parsed.
        foreach (Action lUpdateLoad in lUpdateLoads)
        {
          lUpdateLoad();
        }
      }
      catch (Exception) 
      {
      }
    }, [aPayload.Copy()]);
  }


  /// <summary>
  /// The level is twice log10 of the change in Events plus 3, truncated and clamped to 0..15: a
  /// change of 0 gives 0.95, so 0; 120 gives about 4.18, so 4; 15 needs a change of about 31.6
  /// million. Resetting DataContext to null and back makes the root node's bindings re-read the
  /// hub's properties.
  /// </summary>
  public void UpdateLoad()
  {
    AddLoad((int)Math.Min(Math.Max(Math.Log10(Math.Abs(Events - PrevEvents) + 3) * 2, 0), 15), Colors.Red, 0, Colors.Green);
    tviHubRoot.DataContext = null;
    tviHubRoot.DataContext = this;
  }
}
