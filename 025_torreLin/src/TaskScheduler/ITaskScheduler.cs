/*
 * Adds or updates, and removes, TimerTask entries; each call returns a success flag.
 */
namespace _torreLin.TaskScheduler;

public interface ITaskScheduler
{
    bool AddUpdateTask(TimerTask newTask);
    bool Remove(TimerTask timerTask);
}
