/*
 * Separates a unit of work from the way it is run: an invoker takes a runnable, calls Run on a
 * thread of its choosing and returns the runnable's own EventWaitHandle, which is set once Run has
 * returned, so callers wait the same way whatever invoker is used. ErrorEventHandler carries the
 * exception a task reports through BaseTask.Error.
 */
namespace _BRIVOLIA.Tasks
{
    public delegate void ErrorEventHandler(object sender, Exception exception);

    /// <summary>
    /// Describes an entity that can be invoked by an entity implementing I3cxInvoker interface
    /// </summary>
    /// <remarks>
    /// This interface abstracts the war we are running a sub-task. In case we are running in ThreadPool we will implement 
    /// accordingly, in case we are running in a single thread, the method will just run a method can call back without invokation
    /// </remarks>
    public interface I3cxRunnable
    {
        /// <summary>
        /// The functional method which performs the actual task
        /// </summary>
        void Run();

        /// <summary>
        /// An event indicating that the Run function has completed
        /// </summary>
        EventWaitHandle EventWaitHandle { get; }
    }


    /// <summary>
    /// An entity that is able to run a I3cxRunnable method
    /// </summary>
    public interface I3cxInvoker : IDisposable
    {
        /// <summary>
        /// The method invoke a I3cxRunnable method in its own way:
        /// call an actual ThreadPool task
        /// run a regular method and call back after finishing with the task
        /// </summary>
        /// <param name="a">Object that implements the I3cxRunnable pattern</param>
        /// <returns>Returns the WaitHandle which will be set once the task is finished</returns>
        WaitHandle Invoke(I3cxRunnable a);
    }
}
