/*
 * Keeps a lock-guarded map from attempt GUID to live PollingCall, so attempts can be looked up
 * while ringing. Attempts are added when dialing starts and removed on termination.
 */
namespace _BRIVOLIA.QueueManager;

public class PollingCallList
{
	public void CreatedPCall(PollingCall pc)
	{
		// Dictionary.Add throws ArgumentException if the same PCallUID is registered twice.
		lock (_all_pcalls)
			_all_pcalls.Add(pc.PCallUID, pc);
	}

	public void TerminatedPCall(string call_uid)
	{
		lock (_all_pcalls)
			_all_pcalls.Remove(call_uid);
	}

	internal PollingCall FindPCall(string call_uid)
	{
		lock (_all_pcalls)
		{
			if (_all_pcalls.TryGetValue(call_uid, out var pCall))
				return pCall;
		}
		return null;
	}

	private readonly Dictionary<string, PollingCall>    _all_pcalls = new Dictionary<string, PollingCall>();
}
