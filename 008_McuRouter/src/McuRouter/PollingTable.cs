/*
 * Keeps one poll-data record per phone extension in memory and keeps it in step with the phone
 * server. Init and Update take server records and read the JSON text from each record's
 * "pv_polling_data" field, and the lookup methods return that text for an extension, falling back
 * to an empty JSON object. UpdateByExtension sends new poll data to the server as a create or
 * update request and leaves the local table as it is. One semaphore serializes every access to the
 * table.
 */
using Newtonsoft.Json.Linq;
using MyPhone.Notifications;
using NLog;

namespace McuRouter
{
    /// <summary>
    /// Pairs a server poll record with the text of its pv_polling_data field, so lookups do not
    /// need to search the field list.
    /// </summary>
    public class PollingRow
    {
        /// <summary>
        /// Raw JSON text; Update keeps it equal to the pv_polling_data value inside WmPolling.
        /// </summary>
        public string Content { get; set; }

        public WmPolling WmPolling { get; set; }
        public PollingRow(WmPolling poll, string content)
        {
            WmPolling = poll;
            Content = content;
        }
    }
    public static class PollingTable
    {
        private static readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        //must be key = Extension
        static Dictionary<string, PollingRow> storage = new Dictionary<string, PollingRow>();

        /// <summary>
        /// Replaces the table with one row per owner; a record whose owner repeats overwrites the
        /// earlier one. An exception ends the load and is only logged, keeping the rows added so
        /// far.
        /// </summary>
        public static async Task Init(List<WmPolling> pollingList)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                storage.Clear();
                foreach (var poll in pollingList)
                {
                    var item = poll.Fields.Where(p => p.Name == "pv_polling_data").FirstOrDefault();
                    var w = new PollingRow(poll, item.Value);

                    storage[poll.Owner] = w;
                }
            }
            catch (Exception e)
            {
                MyLog.Error("Init: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }
        /// <summary>
        /// Applies server notices under the lock; an exception on one poll ends the batch, and
        /// later polls are not applied.
        /// </summary>
        public static async Task Update(List<WmPolling> pollingList)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (WmPolling poll in pollingList)
                {
                    if (poll.Id == null)
                    {
                        continue;
                    }

                    //Search  by id
                    var itemByIdPair = storage.Where(p => p.Value.WmPolling.Id == poll.Id).FirstOrDefault();

                    if (poll.Action != null)
                    {
                        switch (poll.Action.Value)
                        {
                            case ActionType.Deleted:
                                {
                                    MyLog.Debug("PollingTable Delete row {0}", poll.Id);

                                    if (itemByIdPair.Value != null)
                                    {
                                        storage.Remove(itemByIdPair.Key);
                                    }
                                }
                                break;

                            case ActionType.FullUpdate:
                                {
                                    MyLog.Debug("PollingTable FullUpdate row {0}", poll.Id);

                                    // continue moves on to the next poll in the list, not just out
                                    // of the switch.
                                    if (poll.Fields == null) continue;

                                    var item = poll.Fields.Where(p => p.Name == "pv_polling_data").FirstOrDefault();
                                    var w = new PollingRow(poll, item.Value);

                                    // Stored under the owner, replacing any row already held for
                                    // that extension.
                                    if (itemByIdPair.Value != null) storage.Remove(itemByIdPair.Key);
                                    storage[poll.Owner] = w;
                                }
                                break;

                            case ActionType.Updated:
                                {
                                    MyLog.Debug("PollingTable Update row {0}", poll.Id);
                                    if (itemByIdPair.Value == null) continue;

                                    // Only non-null fields are applied; poll data is written to
                                    // both Content and the stored record so the two stay equal.
                                    if (poll.Fields is not null)//search polling value
                                    {
                                        var item = poll.Fields.Where(p => p.Name == "pv_polling_data").FirstOrDefault();
                                        if (item != null)
                                        {
                                            itemByIdPair.Value.Content = item.Value;
                                            itemByIdPair.Value.WmPolling.Fields.Where(p => p.Name == "pv_polling_data").FirstOrDefault().Value = item.Value;
                                        }
                                    }

                                    if (poll.Owner != null)//change owner
                                    {
                                        itemByIdPair.Value.WmPolling.Owner = poll.Owner;
                                        storage.Remove(itemByIdPair.Key);
                                        storage[poll.Owner] = itemByIdPair.Value;
                                    }
                                    
                                    if (poll.Name != null)//change name
                                    {
                                        itemByIdPair.Value.WmPolling.Name = poll.Name;
                                    }
                                }
                                break;

                            default:
                                MyLog.Warn("Unhandled Action {0}", poll.Action);
                                break;
                        }
                    }
                    else
                    {
                        // A notice without an Action is logged and ignored.
                        MyLog.Warn("Unhandled Action {0}", poll.Action);
                    }
                }
            }
            catch (Exception e)
            {
                MyLog.Error("Update: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Copies the row reference under the lock and checks its text outside it. Content is
        /// returned only when it parses as a JSON object; a missing row or other text gives "{}".
        /// For example, Content "[1,2]" fails JObject.Parse and yields "{}".
        /// </summary>
        async static private Task<string> GetByExtension(string extension)
        {
            MyLog.Debug("PollingTable.GetByExtension ext {0}", extension);

            var result = "{}";
            PollingRow pr = null;

            await semaphoreSlim.WaitAsync();
            try
            {
                storage.TryGetValue(extension, out pr);
            }
            catch (Exception e)
            {
                MyLog.Error("GetByExtension: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            if (pr != null)
            {
                try
                {
                    JToken jToken = JObject.Parse(pr.Content);
                    result = pr.Content;
                }
                catch
                {
                    MyLog.Warn("Non parseable JSON data in WmPolling Object Id={0}", pr.WmPolling.Id);
                }
            }

            MyLog.Debug("PollingTable.GetByExtension returns {0}", result);
            return result;
        }

        /// <summary>
        /// Returns a new JObject parsed from the text that GetByExtension returns.
        /// </summary>
        async static public Task<JObject> GetByExtensionAsJson(string extension)
        {
            var str = await GetByExtension(extension);
            return JObject.Parse(str);
        }

        async static public Task<string> GetByExtensionAsString(string extension)
        {
            return await GetByExtension(extension);
        }

        /// <summary>
        /// Builds one request for the phone server; local storage is not changed here, since only
        /// Init and Update write it.
        /// </summary>
        async static public Task UpdateByExtension(string extension, JObject pollObj)
        {
            // Serialized without indentation so the stored field holds compact JSON.
            var content = pollObj.ToString(Newtonsoft.Json.Formatting.None);
            MyLog.Debug("PollingTable.UpdateByExtension ext {0} pollObj {1}", extension, content);

            PollingRow pr = null;
            WmPolling pollRequest = new();

            await semaphoreSlim.WaitAsync();
            try
            {
                storage.TryGetValue(extension, out pr);
            }
            catch (Exception e)
            {
                MyLog.Error("UpdateByExtension: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            var wmPollings = new WmPollings();
            // Without a local row a FullUpdate with Id 0 is sent; with one, an Update of that
            // row's server Id.
            if (pr == null)
            {
                pollRequest.Id = 0;
                pollRequest.Action = ActionType.FullUpdate;
            }
            else
            {
                pollRequest.Id = pr.WmPolling.Id;
                pollRequest.Action = ActionType.Updated;
            }
            pollRequest.Owner = extension;
            // For extension "101" the record name becomes "101-poll".
            pollRequest.Name = extension + "-poll";
            pollRequest.Fields.Add(new Param { Name = "pv_polling_data", Value = content });
            wmPollings.Pollings.Add(pollRequest);
            wmPollings.Action = ActionType.Updated;

            // The response is only logged.
            var resp = await Config.MyPhoneConnector.Send(wmPollings);
            MyLog.Debug("PollingTable.UpdateByExtension result {0}", resp);

        }
    }
}
