/*
 * Keeps one work queue per media-server session so that each session's events are handled one at a
 * time, in the order they arrived, while different sessions run in parallel. MeetingEventQueue
 * maps a session id to a MeetingEventQueueItem. Each item runs its own background loop that takes
 * events from a BufferBlock and passes them to the matching handler. One shared semaphore guards
 * the map in Add, End, Remove, Stop and GetStatus. A session goes through Add calls, then End,
 * which queues a terminating event, then Remove, which stops the loop and drops the entry.
 */
using NLog;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System;
using McuRouter.Receivers;

namespace McuRouter
{
    public static class MeetingEventQueue
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by session id; an entry is created on the first event for a session and is removed
        /// only by Remove or Stop.
        /// </summary>
        private static readonly SortedDictionary<string, MeetingEventQueueItem> QueueList = new SortedDictionary<string, MeetingEventQueueItem>();

        /// <summary>
        /// Single-slot async lock that every public method holds for its whole body, so creating,
        /// finding and removing queue items never interleave.
        /// </summary>
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        public static async Task Add(string method, JObject jo, Mcu mcu)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                // A missing details object or sessionid makes this line or the lookup below throw;
                // the catch only logs it, so that event is dropped.
                string sessionId = (string)jo["details"]["sessionid"];
                if (!QueueList.TryGetValue(sessionId, out MeetingEventQueueItem value))
                {
                    value = new MeetingEventQueueItem(mcu, sessionId);
                    QueueList[sessionId] = value;
                }
                MyLog.Debug("Adding new event for sessionId {0} method {1} json {2}", sessionId, method, jo.ToString(Newtonsoft.Json.Formatting.None));
                // Awaited while the lock is held; the BufferBlock uses default unbounded options,
                // so SendAsync accepts the event at once and does not hold up other sessions.
                await value.AddToQueue(method, jo);
            }
            catch (Exception ex)
            {
                MyLog.Error("MeetingEventQueue: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }


        public static async Task End(string sessionId)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                if (!QueueList.TryGetValue(sessionId, out MeetingEventQueueItem value))
                {
                    MyLog.Warn("End: SessionId {0} not found in QueueList", sessionId);
                }
                else
                {
                    MyLog.Debug("Adding END event for sessionId {0}", sessionId);
                    // The end marker makes the session's loop cancel itself only after every event
                    // queued before it has been processed; events added afterwards are discarded
                    // by AddToQueue.
                    await value.AddToQueue("end", new JObject());
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("MeetingEventQueue: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }


        public static async Task Remove(string sessionId)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                if (!QueueList.TryGetValue(sessionId, out MeetingEventQueueItem value))
                {
                    MyLog.Debug("Remove: SessionId {0} not found in QueueList", sessionId);
                }
                else
                {
                    MyLog.Debug("Removing queue for sessionId {0}", sessionId);
                    // Stop blocks until the loop has exited and clears Queue, so the following
                    // Dispose sees Queue as null and does not stop the item a second time.
                    value.Stop();
                    value.Dispose();
                    QueueList.Remove(sessionId);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("MeetingEventQueue: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }


        public static async Task Stop()
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingEventQueueItem> queue in QueueList)
                {
                    queue.Value.Stop();
                }
                QueueList.Clear();
            }
            catch (Exception)
            {
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }


        public static async Task GetStatus()
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                if (QueueList.Count > 0)
                {
                    MyLog.Info("MeetingEventQueues active: {0} list: {1}", QueueList.Count, string.Join(",", QueueList.Keys.ToArray()));
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetStatus: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }
    }

    /// <summary>
    /// Owns one session's buffer, cancellation source and consumer task; the task starts in the
    /// constructor, so an item processes events as soon as it exists.
    /// </summary>
    public class MeetingEventQueueItem : IDisposable
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public BufferBlock<MeetingEventItem> Queue;
        public Task QueueTask;
        private readonly CancellationTokenSource QueueCts;
        private readonly Mcu Mcu;
        private readonly string SessionId;

        public MeetingEventQueueItem(Mcu mcu, string sessionId)
        {
            Mcu = mcu;
            SessionId = sessionId;
            Queue = new BufferBlock<MeetingEventItem>();
            QueueCts = new CancellationTokenSource();
            // QueueLoopAsync runs on the thread pool and is the only reader of Queue, which is
            // what keeps this session's events sequential.
            QueueTask = Task.Run(() => QueueLoopAsync());
        }

        public void Dispose()
        {
            MyLog.Info("MeetingEventQueueItem dispose SessionId {0}", SessionId);
            if (Queue != null && QueueTask != null)
            {
                Stop();
            }
        }

        public void Stop()
        {
            MyLog.Info("MeetingEventQueueItem Stopping SessionId {0}", SessionId);
            try
            {
                // Completing the block makes a pending ReceiveAsync fail with
                // InvalidOperationException once the buffer is empty; the Cancel that follows ends
                // a pending receive at once.
                Queue.Complete();
            }
            catch
            {
            }
            QueueCts.Cancel();
            // Blocks the calling thread until the loop has exited, which it does at its next
            // receive or loop check after the cancellation.
            QueueTask.Wait();
            QueueTask = null;
            QueueCts.Dispose();
            Queue = null;
            MyLog.Info("MeetingEventQueueItem Stopped SessionId {0}", SessionId);
        }

        private async Task QueueLoopAsync()
        {
            do
            {
                try
                {
                    // Waits for the next event; cancellation surfaces as TaskCanceledException and
                    // a completed, empty buffer as InvalidOperationException, and both are caught
                    // below to leave the loop.
                    MeetingEventItem item = await Queue.ReceiveAsync(QueueCts.Token);

                    MyLog.Debug("Processing queue Id={0} sessionId={1} method={2} mcu={3} json={4}",
                        GetHashCode(), SessionId, item.Method, Mcu.Host, item.Json.ToString(Newtonsoft.Json.Formatting.None));

                    // An event received after cancellation was requested is dropped without being
                    // dispatched.
                    if (QueueCts.IsCancellationRequested)
                    {
                        break;
                    }

                    // Each handler is awaited before the next receive, so one event finishes
                    // before the next one starts; method names not listed here are ignored.
                    switch (item.Method)
                    {
                        case "join":
                            await ReceiveJoinRequest.Create(item.Json, Mcu);
                            break;
                        case "quit":
                            await ReceiveQuitIndication.Create(item.Json, Mcu);
                            break;
                        case "sessionbegin":
                            await ReceiveSessionBeginIndication.Create(item.Json, Mcu);
                            break;
                        case "sessionend":
                            await ReceiveSessionEndIndication.Create(item.Json, Mcu);
                            break;
                        case "startcall":
                            await ReceiveStartCallRequest.Create(item.Json, Mcu);
                            break;
                        case "stopcall":
                            await ReceiveStopCallIndication.CreateAsync(item.Json, Mcu);
                            break;
                        case "end":
                            // Cancelling here makes the while condition false, so the loop ends
                            // right after the end marker.
                            QueueCts.Cancel();
                            break;
                    }
                }
                catch (TaskCanceledException) when (QueueCts.IsCancellationRequested)
                {
                    // expected
                    break;
                }
                catch (InvalidOperationException) when (QueueCts.IsCancellationRequested || Queue.Completion.IsCompleted)
                {
                    // completed
                    break;
                }
                catch (Exception e)
                {
                    // Any other handler failure is logged and the loop moves on to the next event,
                    // so one bad event does not stop the session's queue.
                    MyLog.Info(e.Message);
                }
            }
            while (!QueueCts.IsCancellationRequested);
            MyLog.Info("TaskQueue finished SessionId {0}", SessionId);
        }

        public async Task AddToQueue(string method, JObject jo)
        {
            // Once cancellation has been requested or the item has been stopped, new events are
            // silently discarded.
            if (!QueueCts.IsCancellationRequested && Queue != null)
            {
                await Queue.SendAsync(new MeetingEventItem(method, jo));
            }
        }
    }

    public class MeetingEventItem
    {
        public JObject Json { get; private set; }
        public string Method { get; private set; }

        public MeetingEventItem(string method, JObject jo)
        {
            Method = method;
            Json = jo;
        }
    }
}
