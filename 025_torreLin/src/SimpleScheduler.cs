/*
 * Runs a callback for each entity (an extension, a voicemail record, a meeting) at the time the
 * entity's nextTime callback names. One background loop sleeps until the earliest due time or until
 * the set changes; a due entity is triggered and then asked for its next time again (none: it drops
 * out until UpdateOrInsert brings it back). allEntities gives the set at Start and RescheduleAll.
 */
namespace _torreLin;

internal class SimpleScheduler
{
    private readonly ILogger _logger;
    private readonly Func<string, DateTime, DateTime?> _nextTime;
    private readonly Func<IEnumerable<string>> _allEntities;
    private readonly Action<string> _trigger;
    private readonly Dictionary<string, DateTime> _due = new();
    private readonly SemaphoreSlim _changed = new(0);
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public SimpleScheduler(ILogger logger, Func<string, DateTime, DateTime?> nextTime, Func<IEnumerable<string>> allEntities, Action<string> trigger)
    {
        _logger = logger;
        _nextTime = nextTime;
        _allEntities = allEntities;
        _trigger = trigger;
    }

    public void Start()
    {
        if (_loop != null)
            return;
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        _loop = Task.Run(async () =>
        {
            RescheduleAll();
            await Run(token);
        });
    }

    public void Stop()
    {
        if (_loop == null)
            return;
        _stop!.Cancel();
        try { _loop.Wait(TimeSpan.FromSeconds(30)); } catch (AggregateException) { }
        _loop = null;
    }

    /// <summary>Asks every entity of allEntities for its next time; the others are dropped.</summary>
    public void RescheduleAll()
    {
        var entities = _allEntities().ToList();
        lock (_due)
            _due.Clear();
        foreach (var entity in entities)
            Schedule(entity);
        _changed.Release();
    }

    public void UpdateOrInsert(string entity)
    {
        Schedule(entity);
        _changed.Release();
    }

    public void RemoveEntity(string entity)
    {
        lock (_due)
            _due.Remove(entity);
        _changed.Release();
    }

    private void Schedule(string entity)
    {
        DateTime? next;
        try
        {
            next = _nextTime(entity, DateTime.UtcNow);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "SimpleScheduler: next time of {Entity} failed", entity);
            next = null;
        }
        lock (_due)
        {
            if (next.HasValue)
                _due[entity] = next.Value.ToUniversalTime();
            else
                _due.Remove(entity);
        }
    }

    private async Task Run(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            string? entity = null;
            var wait = Timeout.InfiniteTimeSpan;
            lock (_due)
            {
                if (_due.Count > 0)
                {
                    var first = _due.MinBy(d => d.Value);
                    var left = first.Value - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        entity = first.Key;
                        _due.Remove(entity);
                    }
                    else
                        wait = left < TimeSpan.FromHours(1) ? left : TimeSpan.FromHours(1);
                }
            }
            if (entity != null)
            {
                try
                {
                    _trigger(entity);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "SimpleScheduler: trigger of {Entity} failed", entity);
                }
                Schedule(entity);
                continue;
            }
            try
            {
                await _changed.WaitAsync(wait, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
