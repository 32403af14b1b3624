/*
 * Gives clients a read-only view of a task, its name, progress and state, plus Cancel and three
 * events; TaskState lists the lifecycle, starting at Waiting.
 */
namespace _BRIVOLIA.Tasks
{
    public interface I3cxTask
    {
        string Name { get; }

        string Description { get; }

        bool HasProgress { get; }

        bool MaxProgressFixed { get; }

        long MaxProgressValue { get; }

        long CurrentProgressValue { get; }

        double ProgressPercentage { get; }

        TaskState State { get; }

        void Cancel();


        event EventHandler StateChanged;
        event EventHandler ProgressChanged;
        event ErrorEventHandler Error;
    }
    public enum TaskState
    {
        Waiting,
        Starting,
        Running,
        Progress = Running,
        /// <summary>
        /// Never taken by a task; it orders right after the live states, so State &lt; Working
        /// holds while a task is Waiting, Starting or Running.
        /// </summary>
        Working,
        Finishing,
        Finished,
        /// <summary>
        /// Marks a started task asked to stop; it becomes Cancelled when Run or CanContinue next
        /// checks.
        /// </summary>
        Cancelling,
        Cancelled,
        Skipped,
        /// <summary>
        /// Names callers test for that a task here never takes: an exception from the action goes
        /// to the Error event and the task still ends Finished.
        /// </summary>
        Enabled,
        Error,
        Faulted = Error,
        FinishedWithWarning,
    }

}
