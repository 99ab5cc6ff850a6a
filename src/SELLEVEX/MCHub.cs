/*
 * Turns "Clients" events from one or more connections into four static callbacks. Link subscribes
 * once per connection and keeps the subscription in a dictionary, and UnLink looks it up there to
 * unsubscribe and drop its handlers. The handler reads each event buffer as a sequence of keyed
 * fields and raises the matching callback.
 */
using App;

namespace SELLEVEX
{
	public static class MCHub
	{
		//-------------------------------------------------------------------------------------------------------------
		// Callbacks (outgoing):

		public static Action<Guid>? OnAdded { get; set; } = null;
		public static Action<Guid>? OnRemoved { get; set; } = null;
		public static Action<Guid>? OnConnect { get; set; } = null;
		public static Action<Guid>? OnDisconnect { get; set; } = null;

		//-------------------------------------------------------------------------------------------------------------
		// Link

		private static readonly Dictionary<TConnection, TEventEntry> fEventHandlers = new();

		public static bool Link(TConnection aConnection)
		{
			if (!fEventHandlers.ContainsKey(aConnection))
			{
				TEventEntry entry = aConnection.EventEntry("Clients").Subscribe();
				fEventHandlers[aConnection] = entry;
				entry.OnEvent += (aEventEntry, aBuffer) =>
				{
					// objectID is reset for every buffer and set only by a delete or set-context
					// field, so an event field that comes before either of them reports
					// Guid.Empty.
					Guid objectID = Guid.Empty;
					while (aBuffer.Remaining > 0)
					{
						uint key = aBuffer.BB_read_uint32();
						switch (key)
						{
							case 40: // event
								int eventID = aBuffer.BB_read_int32();
								// Event IDs other than 0 and 1 are read and then ignored.
								switch (eventID)
								{
									case 0: // network connect
										OnConnect?.Invoke(objectID);
										break;
									case 1: // network disconnect
										OnDisconnect?.Invoke(objectID);
										break;
								}
								break;
							case 90: // delete
								objectID = aBuffer.BB_read_guid();
								OnRemoved?.Invoke(objectID);
								break;
							case 98: // set context
								objectID = aBuffer.BB_read_guid();
								OnAdded?.Invoke(objectID);
								break;
							default:
								aBuffer.BB_read_skip(key); // skip content of unknown variables
								break;
						}
					}
				};
				return true;
			}
			return false;
		}

		//-------------------------------------------------------------------------------------------------------------
		// UnLink

		public static bool UnLink(TConnection aConnection)
		{
			if (fEventHandlers.TryGetValue(aConnection, out TEventEntry? entry))
			{
				// The entry is removed before unsubscribing, so a second UnLink for the same
				// connection returns false and a later Link subscribes afresh.
				fEventHandlers.Remove(aConnection);
				entry.UnSubscribe();
				entry.ClearAllEventHandlers();
				return true;
			}
			return false;
		}
	}
}
