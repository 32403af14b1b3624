/*
 * Keeps a set of remote service objects, keyed by Host, in step with a configuration source and
 * restarts their connections when they end. Start creates the dictionaries and runs UpdateAsync.
 * UpdateAsync reads the full list through DataProviderOverride, compares it by Host with
 * ActiveList, and starts, stops or updates the affected services while awaiting the item
 * callbacks. ReconnectLoopAsync then watches every active service's RunnerTask and hands any that
 * completes to RestartItemAsync, which rebuilds that service from its own JSON. Apart from Start,
 * which creates them, the shared dictionaries are read and written only under one SemaphoreSlim,
 * and the public getters return copies taken under that lock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace McuRouter
{
    /// <summary>
    /// Items are created with Activator.CreateInstance&lt;T&gt;(), so T needs a public
    /// parameterless constructor even though the constraint does not demand one; without it,
    /// creation fails at run time and UpdateAsync only logs the error.
    /// </summary>
    public class RemoteServiceManager<T> : IRemoteServiceManager where T : IRemoteService, IDisposable
    {
        
        private readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// For static service (for example PBX) just provide a static url
        /// </summary>
        private readonly string DefaultUrl;
        /// <summary>
        /// If present will be used to determine the url for a service
        /// </summary>
        private readonly Func<T, string> _getUrl;

        /// <summary>
        /// Returns the per-service path from _getUrl when one was supplied, otherwise the fixed
        /// DefaultUrl; RemoteServiceSession appends the result to the wss host and port. The cast
        /// throws InvalidCastException if service is not a T.
        /// </summary>
        public string GetUrl(IRemoteService service)
        {
            if (_getUrl == null)
            { 
                return DefaultUrl;
            }
            return _getUrl((T)service);
        }

        /// <summary>
        /// Current active services. key=Host, value=Object
        /// </summary>
        private SortedDictionary<string, IRemoteService> ActiveList = null;
        /// <summary>
        /// Added, Removed and Modified hold only the difference found by one UpdateAsync run. Each
        /// run clears them first, and like ActiveList they are keyed by Host.
        /// </summary>
        private SortedDictionary<string, IRemoteService> Added = null;
        private SortedDictionary<string, IRemoteService> Removed = null;
        private SortedDictionary<string, IRemoteService> Modified = null;

        /// <summary>
        /// Holds the freshly built item for every configured Host, whereas ActiveList may keep an
        /// older instance that was updated in place. It is rebuilt from scratch on each
        /// UpdateAsync.
        /// </summary>
        protected SortedDictionary<string, IRemoteService> ConfiguredList = null;

        /// <summary>
        /// All the services available in the pbx are read with this query
        /// </summary>
        public string QuerySelectAll { get; internal set; }

        /// <summary>
        /// Defines a function to retrieve the parameters 
        /// of the remote service (ex MCU,SBC,Portal,SM,WEBSOCKET,REFERALS).
        /// </summary>
        public Func<string, Task<JObject>> DataProviderOverride { get; set; }

        /// <summary>
        /// These callbacks are awaited inside UpdateAsync while semaphoreSlim is held. A callback
        /// that calls a locked member of this manager, such as GetActiveList or CountAsync,
        /// therefore waits forever.
        /// </summary>
        public Func<T, Task> OnItemAdded { get; internal set; }
        public Func<T, Task> OnItemRemoved { get; internal set; }
        public Func<T, Task> OnItemModified { get; internal set; }

        /// <summary>
        /// Service status
        /// </summary>
        public bool Started { get; private set; }

        /// <summary>
        /// Single-entry lock. SemaphoreSlim is not reentrant, so no locked method may call another
        /// locked method of this class.
        /// </summary>
        protected SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        public RemoteServiceManager(string querySelectAll, string defaultUrl, Func<T, string> getUrl = null)
        {
            QuerySelectAll = querySelectAll;
            DefaultUrl = defaultUrl;
            _getUrl = getUrl;
        }

        /// <summary>
        /// Must run before UpdateAsync or any other member that touches Added, Removed, Modified or
        /// ConfiguredList, because those stay null until here. Started is set even when the update
        /// failed, since UpdateAsync logs its errors and does not rethrow them.
        /// </summary>
        public async Task Start()
        {
            //
            // init disctionaries
            //
            Added = new();
            Removed = new();
            Modified = new();
            ActiveList = new();
            ConfiguredList = new();

            //
            // Read configuration from the data provider
            //
            await UpdateAsync();

            Started = true;
        }

        public async Task Stop()
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                // Before Start, ActiveList is null, so Stop only clears Started.
                if (ActiveList != null)
                {
                    //
                    // stop all active tasks
                    //
                    foreach (var c in ActiveList)
                    {
                        // Services are stopped and dropped from ActiveList but not disposed.
                        // ReconnectLoopAsync then finds no tasks and only idles, and a later
                        // UpdateAsync treats every configured host as new and starts it again.
                        c.Value.Stop();
                    }

                    //
                    // clear active list, do not dispose list values
                    //
                    ActiveList.Clear();
                }
                
                Started = false;
            }
            catch (Exception e)
            {
                MyLog.Error("ClientManager.Stop: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns a copy of ConfiguredList taken under the lock, so callers can enumerate it while
        /// UpdateAsync rebuilds the original. The service objects themselves are shared references.
        /// Before Start the result is empty.
        /// </summary>
        public async Task<Dictionary<string, IRemoteService>> GetConfiguredDictionary()
        {
            Dictionary<string, IRemoteService> res = new();
            
            await semaphoreSlim.WaitAsync();

            try
            {
                if (ConfiguredList != null)
                {
                    res = ConfiguredList.ToDictionary(p => p.Key, p => p.Value);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("GetConfiguredDictionary: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return res;
        }

        /// <summary>
        /// Same snapshot approach for ActiveList. FindClosestRandomAsync uses it when no dictionary
        /// is passed.
        /// </summary>
        public async Task<Dictionary<string, IRemoteService>> GetActiveDictionary()
        {
            Dictionary<string, IRemoteService> res = new();
            
            await semaphoreSlim.WaitAsync();

            try
            {
                if (ActiveList != null)
                {
                    res = ActiveList.ToDictionary(p => p.Key, p => p.Value);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("GetActiveDictionary: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return res;
        }

        /// <summary>
        /// Values only, in ActiveList's sorted Host order.
        /// </summary>
        public async Task<List<IRemoteService>> GetActiveList()
        {
            List<IRemoteService> res = new();
            
            await semaphoreSlim.WaitAsync();

            try
            {
                if (ActiveList != null)
                {
                    res = ActiveList.Values.ToList();
                }
            }
            catch (Exception e)
            {
                MyLog.Error("GetActiveList: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return res;
        }

        /// <summary>
        /// Read api and update active tasks
        /// </summary>
        public async Task UpdateAsync()
        {
            // The lock is held for the whole comparison, including the awaited callbacks, so
            // concurrent readers see either the old or the new ActiveList.
            await semaphoreSlim.WaitAsync();
            try
            {
                MyLog.Debug("UpdateAsync started");

                // Becomes the next ActiveList. Every Host from the provider ends up in it,
                // pointing either at a new item or at the kept old instance.
                var newList = new SortedDictionary<string, IRemoteService>();

                //
                // clear added, removed , modified before update
                //
                Modified.Clear();
                Removed.Clear();
                Added.Clear();
                // ConfiguredList is emptied before the provider is called, so a failed read leaves
                // it empty while ActiveList stays as it was.
                ConfiguredList.Clear();


                //
                // Get all services from provider
                //
                JObject extlist = new();

                // Without DataProviderOverride the method throws, and the catch below logs it;
                // nothing is started or stopped in that case.
                if (DataProviderOverride != null)
                {
                    extlist = await DataProviderOverride(QuerySelectAll);
                    MyLog.Debug("Current Configured {0} Services : {1}", this.GetType(), extlist.ToString(Formatting.None));
                }
                else
                {
                    throw new Exception("Missing DataProvider");
                }

                // Each top-level property of the provider's object is one service description,
                // keyed afterwards by the Host that Init reads from it. A value that is not an
                // object makes the cast throw and ends the whole update. When two entries share a
                // Host, the later one wins in every dictionary.
                foreach (var e in extlist)
                {
                    JObject jo = (JObject)extlist[e.Key];

                    T item = Activator.CreateInstance<T>();
                    item.Init(jo, this, null);
                    item.UpdateGeolocation(jo);

                    //
                    // also save the complete list
                    //
                    ConfiguredList[item.Host] = item;

                    // Each configured Host falls into one of four cases. If it is not active, the
                    // item is added and started later. If it is active and IsDifferent with a new
                    // Port or Secret, the old instance is stopped now and the new item is started
                    // later, because RunAsync builds the URL and auth header from those values. If
                    // it is active and different in other ways, the old instance is updated in
                    // place and kept. If it is unchanged, the old instance is kept.
                    if (ActiveList.TryGetValue(item.Host, out var o))
                    {
                        if (item.IsDifferent(o))
                        {
                            if (item.Port != o.Port || item.Secret != o.Secret)
                            {
                                MyLog.Debug("Service Host/Port/Secret Change, stopping and restarting {0}", item.Host);
                                o.Stop();
                                ActiveList.Remove(item.Host);
                                Added[item.Host] = item;
                                newList[item.Host] = item;
                            }
                            else
                            {
                                MyLog.Debug("Service Change, updating {0}", item.Host);
                                o.UpdatePropertiesFrom(item);
                                // The kept instance o stays in ActiveList, while Modified stores
                                // the freshly built item; OnItemModified receives that new item.
                                newList[item.Host] = o;
                                Modified[item.Host] = item;
                            }
                        }
                        else
                        {
                            newList[item.Host] = o;
                        }
                    }
                    else
                    {
                        Added[item.Host] = item;
                        newList[item.Host] = item;
                        MyLog.Info("New Service added: " + item.Host);
                    }
                }

                //
                // Find removed services
                //
                foreach (var m in ActiveList)
                {
                    // Hosts that were active but are absent from the new read go to Removed. Hosts
                    // restarted for a Port or Secret change were already taken out of ActiveList
                    // above, so they are not counted here.
                    if (!newList.ContainsKey(m.Key))
                    {
                        Removed[m.Key] = m.Value;
                        MyLog.Info("Service removed: " + m.Value.Host);
                    }
                }

                //
                // Replace with new
                //
                ActiveList = newList;

                // Added
                if (Added.Count > 0)
                {
                    // OnItemAdded is awaited before Start, so the callback sees the item before it
                    // begins connecting.
                    foreach (var m in Added)
                    {
                        if (OnItemAdded != null)
                        {
                            await OnItemAdded((T)m.Value);
                        }
                        MyLog.Debug("Starting Service {0}", m.Value.Host);
                        m.Value.Start();
                    }
                }

                // Remove
                if (Removed.Count > 0)
                {
                    foreach (var m in Removed)
                    {
                        MyLog.Debug("Stopping Service {0}", m.Value.Host);
                        // Removed services are stopped before OnItemRemoved runs.
                        m.Value.Stop();

                        if (OnItemRemoved != null)
                        {
                            await OnItemRemoved((T)m.Value);
                        }
                    }
                }

                // Modified
                if (Modified.Count > 0)
                {
                    foreach (var m in Modified)
                    {
                        MyLog.Info("Service " + m.Value.Host + " is modified");

                        if (OnItemModified != null)
                        {
                            await OnItemModified((T)m.Value);
                        }

                        // A start is issued only when the Host's ActiveList entry reports
                        // Disconnected, and it is issued on that tracked instance. A connected
                        // service keeps its existing session after the in-place update.
                        if (ActiveList.TryGetValue(m.Value.Host, out var o) && o.Status == RemoteServiceStatus.Disconnected)
                        {
                            MyLog.Debug("Restarting Service {0}", m.Value.Host);
                            o.Start();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so callers such as Start cannot tell that
                // the update ended part way. Steps already taken, such as stopping a service,
                // remain in effect.
                MyLog.Error("UpdateAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            MyLog.Debug("UpdateAsync finished");
        }

        /// <summary>
        /// closestList starts empty, so the branch below always picks one uniformly random entry of
        /// itemDict; ipAddress only appears in log lines. With an empty dictionary, Next(0) returns
        /// 0 and ElementAt throws, which surfaces as the generic configuration error below.
        /// </summary>
        public async Task<IRemoteService> FindClosestRandomAsync(string ipAddress, Dictionary<string, IRemoteService> itemDict = null)
        {
            try
            {
                List<IRemoteService> closestList = new();

                IRemoteService randomFromClosest = null;

                if (itemDict == null)
                {
                    itemDict = await GetActiveDictionary();
                }
                
                if (closestList.Count == 0)
                {
                    MyLog.Warn("No closest item found for ip=" + ipAddress + " using random one");

                    closestList.Add(itemDict.ElementAt(System.Random.Shared.Next(itemDict.Count)).Value);
                }

                // With a single candidate, Next(1) always returns 0.
                randomFromClosest = closestList[System.Random.Shared.Next(closestList.Count)];

                MyLog.Info("Closest item to " + ipAddress + " is " + randomFromClosest.Host);

                return randomFromClosest;

            }
            catch (Exception e)
            {
                MyLog.Error(e.Message);
                // The underlying message is only logged; callers get a fixed message instead.
                throw new Exception("Server configuration error. Please contact support.");
            }
        }

        /// <summary>
        /// Rebuilds the service from its own ToJson snapshot rather than reusing m, so the new
        /// instance starts with fresh state and bypasses the IsDifferent check in UpdateAsync. If
        /// m is no longer the active instance for its Host, nothing is done.
        /// </summary>
        public async Task RestartItemAsync(T m)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                //
                // Lock service configuration
                //
                var json = m.ToJson();

                //
                // Stop current server
                //
                if (!ActiveList.TryGetValue(m.Host, out var current) || !ReferenceEquals(current, m))
                {
                    return;
                }

                if (ActiveList.ContainsKey(m.Host))
                {
                    m.Stop();

                    //
                    // Remove from global list
                    //
                    ActiveList.Remove(m.Host);
                }

                //
                // Initialize a new service from previous
                // this is necessary to avoid the smart system
                // to block a restart because no changes were found
                //
                T service = Activator.CreateInstance<T>();
                service.Init(json, this, null);

                //
                // Add to global list
                //
                ActiveList.Add(service.Host, service);
                service.Start();
            }
            catch (Exception e)
            {
                MyLog.Error("RestartAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Only waits for the lock, releases it and returns true.
        /// </summary>
        public async Task<bool> InitFromPBXAsync()
        {
            var res = false;
            await semaphoreSlim.WaitAsync();
            try
            {
                res = true;
            }
            catch (Exception e)
            {
                MyLog.Error("InitFromPBXAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return res;
        }

        /// <summary>
        /// ReconnectLoopAsync uses this count to decide between idling and watching tasks.
        /// </summary>
        public async Task<int> CountAsync()
        {
            int count = 0;
            await semaphoreSlim.WaitAsync();
            try
            {
                if (ActiveList != null)
                {
                    count = ActiveList.Count;
                }
            }
            catch (Exception e)
            {
                MyLog.Error("CountAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return count;
        }

        /// <summary>
        /// Returns a snapshot of each active service's RunnerTask in ActiveList order. ActiveList
        /// can change once the lock is released, which is why the loop looks the service up again
        /// by task. If an exception occurs, the array stays empty.
        /// </summary>
        public async Task<Task[]> GetTaskListArray()
        {
            await semaphoreSlim.WaitAsync();

            Task[] arr = Array.Empty<Task>();

            //
            // Create a list of all tasks
            //
            try
            {
                arr = ActiveList.Select(mt => mt.Value.RunnerTask).ToArray();                              
            }
            catch (Exception e)
            {
                MyLog.Error("GetTaskListArray: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return arr;

        }

        /// <summary>
        /// Matches the task by Task.Id against the current ActiveList. It returns default when the
        /// completed task belongs to a service that UpdateAsync or RestartItemAsync has since
        /// replaced or removed.
        /// </summary>
        public async Task<T> GetItemFromTaskAsync(Task t)
        {
            T item = default;

            await semaphoreSlim.WaitAsync();

            try
            {
                foreach (var s in ActiveList)
                {
                    if (s.Value.RunnerTask.Id == t.Id)
                    {
                        item = (T)s.Value;
                        break;
                    }
                }

                if (item == null)
                {
                    MyLog.Debug("Item task not found, item already deleted");
                }
            }
            catch (Exception e)
            {
                MyLog.Error("GetFromTaskAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return item;
        }

        /// <summary>
        /// Runs until tokenSource is cancelled. With no services it sleeps 5000 ms; otherwise it
        /// blocks the calling thread in Task.WaitAny for up to 2000 ms. Example: with three active
        /// services, if the second RunnerTask completes, WaitAny returns 1 and that item is looked
        /// up and restarted; on timeout it returns -1 and the loop polls again. Cancellation makes
        /// Task.Delay or WaitAny throw OperationCanceledException, which leaves this method.
        /// </summary>
        public async Task ReconnectLoopAsync(CancellationTokenSource tokenSource)
        {
            while (!tokenSource.IsCancellationRequested)
            {
                //
                // If there are no services, just wait
                //
                if (await CountAsync() == 0)
                {
                    await Task.Delay(5000, tokenSource.Token);
                }
                // 
                // Restart services if there is a Runner Task returned
                // WaitAny(arr, 2000) will return on timeout or on task completion,
                // which will happend only on exceptions

                else
                {
                    var arr = await GetTaskListArray(); 

                    int idx = Task.WaitAny(arr, 2000, tokenSource.Token);

                    //
                    // Something to restart, but only if not exit
                    //
                    if (idx >= 0 && !tokenSource.IsCancellationRequested)
                    {
                        //
                        // Restart server. Find item
                        //
                        T m = await GetItemFromTaskAsync(arr[idx]);

                        // Null means the task's service is no longer active, so nothing is
                        // restarted and the next pass fetches a fresh task list.
                        if (m != null)
                        {
                            MyLog.Warn(typeof(T).Name + " " + m.Host + " status=" + m.Status + ", restarting");

                            await RestartItemAsync(m);
                        }
                    }
                }
            }
        }

    }
}
