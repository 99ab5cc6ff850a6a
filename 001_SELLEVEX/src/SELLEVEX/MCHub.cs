/*
 * Keeps one subscription per connection to the connection's "Clients" event entry. It turns each
 * received buffer into calls on four static callbacks: node added, node removed, connect and
 * disconnect. Link subscribes and keeps the entry in a dictionary keyed by connection. UnLink uses
 * that dictionary to drop the entry, unsubscribe it and clear its handlers. The callbacks are
 * plain static properties, and the handler reads them at the moment each event is parsed.
 */
using System;
using System.Collections.Generic;

namespace SELLEVEX
{
    public static class MCHub
    {

        public static Action<Guid> OnAdded { get; set; } = null;
        public static Action<Guid> OnRemoved { get; set; } = null;

        public static Action<Guid> OnConnect { get; set; } = null;
        public static Action<Guid> OnDisconnect { get; set; } = null;

        //Key aConnection
        static readonly Dictionary<TConnection, TEventEntry> fEventHandlers = new();

        /// <summary>
        /// Returns false without subscribing when the connection is already linked, so a connection
        /// never gets a second parsing handler.
        /// </summary>
        public static bool Link(TConnection aConnection)
        {
            if (!fEventHandlers.ContainsKey(aConnection))
            {
                var eek = aConnection.EventEntry("Clients", false, true).Subscribe();
                fEventHandlers[aConnection] = eek;

                eek.OnEvent += (aEventEntry, aBuffer) =>
                {
                    // Reset for each event. A token 40 reports the guid read by the latest 90 or
                    // 98 token earlier in the same buffer, or Guid.Empty when none came before it.
                    Guid nodeGuid = Guid.Empty;

                    while (aBuffer.Remaining > 0)
                    {

                        // Every field in the buffer starts with a uint32 token, and the loop reads
                        // fields until the buffer is used up.
                        var token = aBuffer.BB_read_uint32();
                        switch (token)
                        {
                            case 40:
                                // A status other than 0 or 1 is read and dropped without any
                                // callback.
                                switch (aBuffer.BB_read_int32())
                                {
                                    case 0: OnConnect?.Invoke(nodeGuid); break;
                                    case 1: OnDisconnect?.Invoke(nodeGuid); break;
                                }
                                break;

                            case 90:
                                nodeGuid = aBuffer.BB_read_guid();
                                OnRemoved?.Invoke(nodeGuid);
                                break;

                            case 98:
                                nodeGuid = aBuffer.BB_read_guid();
                                OnAdded?.Invoke(nodeGuid);
                                break;

                            default:
                                // Unhandled tokens are passed to BB_read_skip, so parsing can
                                // continue past fields it does not know.
                                aBuffer.BB_read_skip(token);
                                break;
                        }

                    }
                };
                return true;
            }
            else
                return false;
        }



        /// <summary>
        /// Returns false when the connection was never linked. Otherwise the dictionary entry is
        /// removed before the entry is unsubscribed and its handlers cleared, so a later Link can
        /// subscribe again.
        /// </summary>
        public static bool UnLink(TConnection aConnection)
        {
            TEventEntry eek;

            if (fEventHandlers.TryGetValue(aConnection, out eek))
            {
                fEventHandlers.Remove(aConnection);
                eek.UnSubscribe();
                eek.ClearAllEventHandlers();
                return true;
            }
            else
                return false;
        }



    }
}
