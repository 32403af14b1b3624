/*
 * Runs an action once after a delay, 5000 ms by default, from a System.Threading.Timer callback;
 * Cancel stops the timer and disposes it.
 */
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager;

internal class TimedoutAction
{
    private readonly Action _action;
    private readonly Timer _timer;
    private readonly ILogger<TimedoutAction> logger;
    private readonly string _name;

    public TimedoutAction(ILogger<TimedoutAction> logger, string name, Action act, uint msDealy = 5000U)
    {
        this.logger = logger;
        _name = name;
        _action = act;
        // A period of -1 disables repeats, so the callback fires at most once.
        _timer = new Timer(TimerCallback, null, msDealy, -1);
    }

    private void TimerCallback(object? o)
    {
        logger.LogTrace("TimedAction has been triggered for {Value}!", _name);
        _action.Invoke();
    }

    public void Cancel()
    {
        _timer.Change(-1, -1);
        _timer.Dispose();
    }
}
