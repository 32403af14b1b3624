using System;
using System.Threading;
using System.Threading.Tasks;

namespace MyPhoneClientChannelNet.Implementation
{
    /// <summary>
    /// https://stackoverflow.com/questions/25165579/sending-tcp-packet-using-httpclient
    /// in our case the server always replies in CLR HTTPClient CancellationToken will always be thrown
    /// however there could be very rare cases of when we don't need it anymore and we just drop it
    /// </summary>
    static class TaskCancellationExtension
    {
        public static async Task WithCancellationAndTimeout(
            this Task task, TimeSpan delay, CancellationToken cancellationToken)
        {
            var waitTask = Task.Delay(delay, cancellationToken);
            var first = await Task.WhenAny(task, waitTask).ConfigureAwait(false);
            if (first != task)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            await task;
        }

        public static async Task<T> WithCancellationAndTimeout<T>(
            this Task<T> task, TimeSpan delay, CancellationToken cancellationToken)
        {
            var waitTask = Task.Delay(delay, cancellationToken);
            var first = await Task.WhenAny(task, waitTask).ConfigureAwait(false);
            if (first != task)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            return await task.ConfigureAwait(false);
        }
    }
}
