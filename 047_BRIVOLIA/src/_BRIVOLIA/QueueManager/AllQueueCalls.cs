/*
 * Holds the queue calls in progress keyed by their string id, locking the dictionary for every
 * access so that threads can share it.
 */
using System.Data;

namespace _BRIVOLIA.QueueManager;

public class AllQueueCalls
{
    private readonly Dictionary<string, QCall> _all_qcalls = new();

    internal IEnumerable<QCall> FindByCallId(uint callId)
    {
        lock (_all_qcalls)
        {
            // Matches are copied into a list inside the lock, so callers enumerate a snapshot;
            // several entries may share one PBX call id.
            return _all_qcalls.Where(x => x.Value.InCallPBXCallId == callId).Select(x => x.Value).ToList();
        }
    }

    internal QCall? FindByQCID(string qcid)
    {
        lock (_all_qcalls)
        {
            return _all_qcalls.TryGetValue(qcid, out var s) ? s : null;
        }
    }

    public void Add(string guid, QCall call)
    {
        lock (_all_qcalls) { _all_qcalls.Add(guid, call); }
    }
    public void Remove(string guid)
    {
        lock (_all_qcalls) { _all_qcalls.Remove(guid); }
    }
}
