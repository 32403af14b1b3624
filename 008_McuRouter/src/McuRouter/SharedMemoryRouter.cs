/*
 * Keeps a persisted table that maps each meeting ID to the media server (McuFqdn) hosting it, with
 * a session ID, an active flag and a timestamp for each entry. Each method takes the base list's
 * semaphore, reads or changes ItemList, and releases the lock in finally. Writers then call
 * SaveToFile, so saving never runs under the lock and still runs after a logged exception. Entries
 * are removed by session, by server or by age, and counted per server.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace McuRouter
{
    public class SharedMemoryRouter : StoredLockedList<RouterData>
    {
        public SharedMemoryRouter(string fileName) : base(fileName)
        {
        }

        public async Task PurgeInactive()
        {
            await semaphoreSlim.WaitAsync();

            try
            {
                DateTime now = DateTime.UtcNow;
                // An entry is removed only when it is both inactive and older than one minute. At
                // now 10:00:00, an inactive entry stamped 09:58:30 is removed, one stamped
                // 09:59:30 stays, and an active entry stays at any age. ToList copies the matches
                // so ItemList can be changed inside the loop.
                foreach (KeyValuePair<string, RouterData> item in ItemList.Where(m => m.Value.Ts < now.AddMinutes(-1) && !m.Value.Active).ToList())
                {
                    MyLog.Info("PurgeInactive: removed " + item.Value.MeetingId + " on " + item.Value.McuFqdn);
                    ItemList.Remove(item.Key);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("PurgeInactiveAsync: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            SaveToFile();
        }

        public async Task RemoveSession(string meetingId, string sessionId)
        {
            await semaphoreSlim.WaitAsync();

            try
            {
                // The session ID must match as well, so a different session cannot drop this
                // meeting's entry. On a mismatch or a missing entry nothing is removed and only a
                // warning is logged.
                if (ItemList.TryGetValue(meetingId, out RouterData rd) && rd.SessionId == sessionId)
                {
                    ItemList.Remove(meetingId);
                }
                else
                {
                    MyLog.Warn("SetActive: RouterData not found for meetingId=" + meetingId);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("RemoveSession: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            SaveToFile();
        }

        public async Task RemoveMcuReset(string mcuHost)
        {
            await semaphoreSlim.WaitAsync();

            try
            {
                // Drops every meeting routed to the given server, matching McuFqdn by exact string
                // equality.
                foreach (KeyValuePair<string, RouterData> item in ItemList.Where(m => m.Value.McuFqdn == mcuHost).ToList())
                {
                    MyLog.Info("RemoveMcuReset: removed " + item.Value.MeetingId + " from " + item.Value.McuFqdn);
                    ItemList.Remove(item.Key);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("RemoveMcuReset: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            SaveToFile();
        }

        public async Task SetActive(string meetingId, string sessionId)
        {
            await semaphoreSlim.WaitAsync();

            try
            {
                if (ItemList.TryGetValue(meetingId, out RouterData rd))
                {
                    // Only the first activation stores the session ID. A later call for an already
                    // active meeting keeps the original session and only warns, which is why
                    // RemoveSession then rejects the newer session ID.
                    if (rd.Active == false)
                    {
                        rd.Active = true;
                        rd.SessionId = sessionId;
                    }
                    else
                    {
                        MyLog.Warn("SetActive: RouterData already active for meetingId=" + meetingId);
                    }
                }
                else
                {
                    MyLog.Warn("SetActive: RouterData not found for meetingId=" + meetingId);
                }
            }
            catch (Exception e) 
            {
                MyLog.Error("SetActive: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            SaveToFile();
        }

        public async Task<int> GetCountByMcu(string mcuFqdn)
        {
            int count = 0;

            await semaphoreSlim.WaitAsync();

            try
            {
                // Returns 0 both when no entry matches and when the query throws, because count
                // keeps its starting value. No save follows, since nothing changed.
                count = ItemList.Where(m => m.Value.McuFqdn == mcuFqdn).Count();
            }
            catch (Exception e)
            {
                MyLog.Error("GetCountByMcu: " + e.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return count;
        }
    }
}
