using System.Threading;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Awaits the task until it ends or the token is cancelled; on cancellation the wait throws
        /// TaskCanceledException and the task itself is left running.
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    throw new TaskCanceledException(task);
                }
            }
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// The same for a task with no result.
        /// </summary>
        public static async Task WithCancellation(this Task task, CancellationToken token)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    throw new TaskCanceledException(task);
                }
            }
            await task.ConfigureAwait(false);
        }
    }
}
