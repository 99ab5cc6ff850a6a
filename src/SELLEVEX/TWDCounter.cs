/*
 * Relays counter notifications for an event entry named aDomain.aName.* to the OnStart, OnStop and
 * OnError callbacks, and sends increment, decrement and reset commands for that entry. The
 * constructor subscribes, attaches handlers and asks for the entry's status. Remove undoes this
 * and sets fEventEntry to null, so calling it again, including from the finalizer, does nothing.
 * The Signal methods read fEventEntry, so they must not be called after Remove.
 */
using System;
using static System.Collections.Specialized.BitVector32;

namespace SELLEVEX {

  public class TWDCounter {
    /// <summary>
    /// Command keys. Each is paired with the entry's EventID by BB_key_uint32 and sent as a command
    /// packet.
    /// </summary>
    private const uint keySendStatus = 488;
    private const uint keyEventUnsubscribe = 496;
    private const uint keyEventCounterReset = 504;
    private const uint keyEventCounterInc = 544;
    private const uint keyEventCounterDec = 552;

    public Action<TWDCounter> OnStart;
    public Action<TWDCounter> OnStop;
    public Action<TWDCounter, int> OnError;
    protected TEventEntry fEventEntry = null;

    public TWDCounter(string aDomain, string aName, TConnection aConnection) {
      fEventEntry = aConnection.EventEntry(aDomain + "." + aName + ".*", true, true).Subscribe();
      fEventEntry.OnEvent += FEventEntry_OnEvent;
      // Asks for the entry's status with a command packet built from keySendStatus and the
      // EventID.
      fEventEntry.Connection.WritePacket(IMB5Protocol.CommandPacket(TByteBuffer.BB_key_uint32(keySendStatus, fEventEntry.EventID)));
      fEventEntry.OnCounterStart += HandleCounterStart;
      fEventEntry.OnCounterStop += HandleCounterStop;
      fEventEntry.OnCounterError += HandleCounterError;
    }

    /// <summary>
    /// Runs Remove for counters that were never removed explicitly; after an explicit Remove the
    /// null check makes this a no-op.
    /// </summary>
    ~TWDCounter() {
      Remove();
    }

    public void Remove() {
      if (fEventEntry != null) {
        fEventEntry.OnCounterStart -= HandleCounterStart;
        fEventEntry.OnCounterStop -= HandleCounterStop;
        fEventEntry.OnCounterError -= HandleCounterError;
        // The unsubscribe command is written before UnSubscribe and before the field is cleared,
        // while the EventID can still be read from the entry.
        fEventEntry.Connection.WritePacket(IMB5Protocol.CommandPacket(TByteBuffer.BB_key_uint32(keyEventUnsubscribe, fEventEntry.EventID)));
        fEventEntry.UnSubscribe();
        fEventEntry.OnEvent -= FEventEntry_OnEvent;
        fEventEntry = null;
      }
    }

    public void SignalCounterInc() {
      fEventEntry.Connection.WritePacket(IMB5Protocol.CommandPacket(TByteBuffer.BB_key_uint32(keyEventCounterInc, fEventEntry.EventID)));
    }

    public void SignalCounterDec() {
      fEventEntry.Connection.WritePacket(IMB5Protocol.CommandPacket(TByteBuffer.BB_key_uint32(keyEventCounterDec, fEventEntry.EventID)));
    }

    public void SignalCounterZero() {
      fEventEntry.Connection.WritePacket(IMB5Protocol.CommandPacket(TByteBuffer.BB_key_uint32(keyEventCounterReset, fEventEntry.EventID)));

    }

    private void HandleCounterStart(TEventEntry a) {
      OnStart?.Invoke(this);
    }

    private void HandleCounterStop(TEventEntry a) {
      OnStop?.Invoke(this);
    }

    /// <summary>
    /// aCount comes from the entry's error notification and is passed on unchanged.
    /// </summary>
    private void HandleCounterError(TEventEntry a, int aCount) {
      OnError?.Invoke(this, aCount);
    }

    /// <summary>
    /// Attached in the constructor and detached in Remove; the buffer is not read here.
    /// </summary>
    private void FEventEntry_OnEvent(TEventEntry aEventEntry, TByteBuffer aBuffer) {
    }

  }

}
