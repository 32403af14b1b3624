/*
 * Declares a factory delegate for delayed jobs and the contract for starting and stopping them.
 */
namespace _torreLin;

internal delegate IDelayedTask CreateDelayedTask(Func<TimeSpan> period, Func<CancellationToken, Task> doJob, string name, bool ignoreTimeShifting = true, bool enableLogging = true);

internal interface IDelayedTask
{
    void StartAsScheduled();
    void StartAfter(TimeSpan time);
    Task Stop();
    void StartNow();
}
