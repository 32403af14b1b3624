/*
 * Rebuilds the Begin/End asynchronous pattern for socket receive and listener accept on top of the
 * task-based methods. Each Begin call creates a TaskCompletionSource that carries the caller's
 * state and copies the outcome of the underlying task into it. It then invokes the callback with
 * that task. The matching End call casts the IAsyncResult back to the task and reads its result.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CallHistoryReceiver;

internal static class SocketExtensions
{
    internal static IAsyncResult BeginReceive(this Socket sock, byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
    {
        var tcs = new TaskCompletionSource<int>(state);
        sock.ReceiveAsync(new ArraySegment<byte>(buffer, offset, size), socketFlags)
            .ContinueWith(t =>
            {
                // Passes InnerException so the completion source holds the original exception
                // rather than the AggregateException wrapper.
                if (t.IsFaulted)
                    tcs.TrySetException(t.Exception.InnerException);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.TrySetResult(t.Result);

                // The callback runs only after the outcome is set, so calling EndReceive inside it
                // returns at once.
                if (callback != null)
                    callback(tcs.Task);
            }, System.Threading.Tasks.TaskScheduler.Default);

        return tcs.Task;
    }

    internal static int EndReceive(this Socket sock, IAsyncResult result)
    {
        // GetResult blocks until completion and rethrows a failure as the original exception.
        var task = (Task<int>)result;
        return task.GetAwaiter().GetResult();
    }

    internal static IAsyncResult BeginAcceptSocket(this TcpListener sock, AsyncCallback callback, object state)
    {
        var tcs = new TaskCompletionSource<Socket>(state);
        sock.AcceptSocketAsync()
            .ContinueWith(t =>
            {
                if (t.IsFaulted)
                    tcs.TrySetException(t.Exception.InnerException);
                else if (t.IsCanceled)
                    tcs.TrySetCanceled();
                else
                    tcs.TrySetResult(t.Result);

                if (callback != null)
                    callback(tcs.Task);
            }, TaskScheduler.Default);

        return tcs.Task;
    }
    
    internal static Socket EndAcceptSocket(this TcpListener sock, IAsyncResult asyncResult)
    {
        var task = (Task<Socket>)asyncResult;
        return task.GetAwaiter().GetResult();
    }
}
