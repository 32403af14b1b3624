/*
 * Runs at most one pending timeout per call and measures time since the call started. Adding a
 * timer replaces the previous one, and the callback cancels the timer before raising OnTimeout, so
 * even a periodic timer fires once; exceptions from handlers are swallowed.
 */
namespace CallFlow.CFD;

public class TimerManager {
    private System.Threading.Timer? timer;
    public event TimerCallback? OnTimeout;

    private void OnTimerCallback(object? state) { 
        try { //wrap it inside a try..catch to avoid consecutive calls if => OnTimeout?.Invoke(state); generates an exception 
            CancelTimer();
            OnTimeout?.Invoke(state);
        } catch { 
            //just ignore it so it does not continuing firing Timeout event constantly
            //unless you call AddTimer again in the OnTimeout event handler
        } 
    }

    private readonly System.Diagnostics.Stopwatch callTimeStopWatch = new();
    public TimerManager() {}

    public void CallStarted() {
        callTimeStopWatch.Start();
    }

    /// <summary>
    /// Stays zero until CallStarted is called.
    /// </summary>
    public int MillisecondsSinceCallStart { get => (int)callTimeStopWatch.ElapsedMilliseconds; }

    public void AddTimer(object? state, int dueTime, int period = -1) {
        CancelTimer();
        timer = new Timer(OnTimerCallback, state, dueTime, period);
    }

    public void CancelTimer() {
        if (timer != null) {
            timer.Dispose();
            timer = null;
        }
    }
}
