/*
 * Batches object IDs for one named collection of a bin and sends them as a single payload on that
 * collection's event. RemoveObject appends each ID, tagged with field key 90, to the shared buffer
 * set. CheckCommit then flushes once the pending total exceeds 81920. Commit joins, signals and
 * clears the buffers under a lock. After the last RemoveObject, call Commit to send any remainder,
 * then call Cleanup to unpublish the event.
 */
namespace storeeditor;

using SELLEVEX;

public class RemoveObjects
{
    public string Collectionname;
    public TEventEntry CollectionEventData;
    readonly TByteBuffers fBuffers = new TByteBuffers();
    public RemoveObjects(TWDBin aBin, string aCollectionName)
    {
        Collectionname = aCollectionName;
        // The event name combines the "data.bins." prefix with the bin name and the collection
        // name, so each collection gets its own event.
        CollectionEventData = aBin.Connection.EventEntry(IMB5ProtocolWorld.EventNameCollection("data.bins." + aBin.Name, aCollectionName), true, true);
    }

    /// <summary>
    /// Sign guid
    /// </summary>
    public void RemoveObject(Guid aID)
    {
        fBuffers.Add(TByteBuffer.BB_key_guid(90, aID));
        CheckCommit();
    }

    /// <summary>
    /// Conditionally commit
    /// </summary>
    public bool CheckCommit()
    {
        if (fBuffers.TotalRemaining > 81920)
        {
            Commit();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Commit whatever is beig tracked
    /// </summary>
    public void Commit()
    {
        lock (this)
        {
            // If nothing is pending, Commit does nothing, so calling it repeatedly sends no empty
            // payloads.
            if (fBuffers.TotalRemaining > 0)
            {
                CollectionEventData.SignalEventOrStream(fBuffers.Join(), 409600);
                // The buffers are cleared only after the signal call returns, so the next batch
                // starts empty.
                fBuffers.Clear();
            }
        }
    }
    public void Cleanup()
    {
        CollectionEventData.UnPublish();
        CollectionEventData = null!;
    }

}
