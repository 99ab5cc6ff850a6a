/*
 * Watches a connection for remote schema registrations and passes each registered field to
 * OnRegistration. StartListening attaches to the connection's subscribe/publish notifications and
 * subscribes to a wildcard schema event collection. When a notification with command 72 arrives,
 * the named remote event is registered and subscribed, then kept in fListeningEvents.
 * StopListening later unsubscribes and detaches every kept event. Payloads of these events are
 * parsed in RegistrationListener as tagged fields.
 */
using System;
using System.Collections.Generic;


using SELLEVEX;

namespace SELLEVEX
{
  public class DataModelMonitor
  {
    protected bool fIsListening;

    protected TConnection fConnection;

    /// <summary>
    /// Accessed under a lock on itself, because the notification handler adds entries while
    /// StopListening may be clearing them.
    /// </summary>
    protected List<TEventEntry> fListeningEvents;

    public Action<string, string, string, string> OnRegistration;

    public DataModelMonitor(TConnection aConnection)
    {
      fConnection = aConnection;
      fListeningEvents = new List<TEventEntry>();
    }

    public bool IsListening 
    { 
      get { return fIsListening; } 
    }

    public void StartListening()
    {
      fConnection.OnSubAndPub += SubAndPubListener;
      fConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection("schema", "*"), true, true).Subscribe();
      fIsListening = true;
    }

    public void StopListening()
    {
      lock (fListeningEvents)
      {
        foreach (TEventEntry entry in fListeningEvents)
        {
          entry.UnSubscribe();
          entry.OnEvent -= RegistrationListener;
        }
        fListeningEvents.Clear();
      }

      // The wildcard subscription is dropped only after the per-event subscriptions, and the
      // notification handler is detached last.
      fConnection.EventEntry(IMB5ProtocolWorld.EventNameCollection("schema", "*"), true, true).UnSubscribe();
      fConnection.OnSubAndPub -= SubAndPubListener;
      fIsListening = false;
    }

    private void SubAndPubListener(TConnection aConnection, string aEventName, uint aRemoteEventID, uint aCommand)
    {
      if (aCommand == 72)
      {
        string lEventName = aEventName;
        string lPrefix = aConnection.Prefix + "." + IMB5ProtocolWorld.EventNameCollection("schema", "");
        if (lEventName.StartsWith(lPrefix, StringComparison.OrdinalIgnoreCase))
        {
          lEventName = lEventName.Substring(lPrefix.Length, lEventName.Length - lPrefix.Length);
        }

        TEventEntry lEvent = aConnection.RegisterRemoteEventEntry(aEventName, aRemoteEventID, false);
        lEvent.Subscribe().OnEvent += RegistrationListener;

        lock (fListeningEvents)
        {
          // Kept so StopListening can unsubscribe the event and remove the handler.
          fListeningEvents.Add(lEvent);
        }
      }
    }

    private void RegistrationListener(TEventEntry aEventEntry, TByteBuffer aBuffer)
    {
      string[] lParts = aEventEntry.EventName.Split('.');
      // The schema name is the last dot-separated segment of the event name, so "a.b.Roads" yields
      // "Roads".
      string lSchemaName = lParts[lParts.Length - 1];
      string lFieldName;
      string lFieldType = "";
      string lModel = "";
      // Each field name triggers OnRegistration with the model and type read so far. Those values
      // must therefore appear earlier in the buffer, and they carry over to any later names in the
      // same buffer.
      while (aBuffer.Remaining > 0)
      {
        uint lKey = aBuffer.BB_read_uint32();
        switch (lKey)
        {
          // Each key packs a field number shifted left three bits together with the wire type.
          // Keys for other fields are skipped by key so that parsing can continue.
          case ((1 << 3) | TByteBuffer.wtLengthDelimited):
            {
              lModel = aBuffer.BB_read_string();
              break;
            }
          case ((16 << 3) | TByteBuffer.wtLengthDelimited):
            {
              lFieldType = aBuffer.BB_read_string();
              break;
            }
          case ((12 << 3) | TByteBuffer.wtLengthDelimited):
            {
              lFieldName = aBuffer.BB_read_string();
              OnRegistration?.Invoke(lSchemaName, lFieldName, lFieldType, lModel);
              break;
            }
          default:
            {
              aBuffer.BB_read_skip(lKey);
              break;
            }
        }
      }
    }
  }
}
