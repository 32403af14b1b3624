/*
 * Collects the handles for one wait: always the exit event, plus whatever is added before Wait.
 * Wait resets the list to the exit event alone, so other handles must be added again on every
 * pass.
 */
namespace _BRIVOLIA.QueueManager;

public class Waiter
{
    public long WaitTime { get; set; } = 10000;
    private readonly List<WaitHandle> _handles = new();
    private readonly EventWaitHandle _cancelEvent = new ManualResetEvent(false);

    internal Waiter(EventWaitHandle exit)
    {
        _cancelEvent = exit;
        _handles.Add(_cancelEvent);
    }

    internal void AddWaitingHandles(params WaitHandle[] handles)
    {
        lock (_handles)
        {
            _handles.AddRange(handles);
        }
    }

    internal bool Wait()
    {
        WaitHandle[] wait_hadles;
        lock (_handles)
        {
            wait_hadles = _handles.ToArray();
            _handles.Clear();
            _handles.Add(_cancelEvent);
        }
        // Values too large for an int fall back to 10 s.
        if (WaitTime >= int.MaxValue)
        {
            WaitTime = 10000;
        }
        // True when any handle signalled, including exit; false on timeout.
        return WaitHandle.WaitAny(wait_hadles, (int)WaitTime) != WaitHandle.WaitTimeout;
    }
}
