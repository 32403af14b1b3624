/*
 * Holds two file-backed, lock-guarded collections: live meetings with lookup indexes, and
 * per-participant usage records for each session. Every public method takes the inherited
 * semaphore, reads or changes ItemList, and most changing methods then call SaveToFile so the file
 * follows memory. Closing a meeting moves across both: ForceCloseMeeting closes usage records and
 * writes stats through MeetingUsage, tells the router, event queue and audio conference table,
 * drops the meeting here, and then sends a DELETE state notification. Remove takes the same lock,
 * so callers must not hold it when they start a close.
 */
using Google.Apis.Storage.v1.Data;
using MyPhone.Notifications;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DateTime = System.DateTime;

namespace McuRouter
{
    /// <summary>
    /// Meetings live in ItemList under a caller-chosen key; ForceCloseMeeting removes by SessionId,
    /// so entries are expected to be keyed by session id, with the three indexes pointing back to
    /// that key.
    /// </summary>
    public class SharedMemoryMeeting : StoredLockedList<MeetingData>
    {
        /// <summary>
        /// Maps a meeting id to its ItemList key so SearchByMeetingId is a dictionary lookup rather
        /// than a scan.
        /// </summary>
        private readonly SortedDictionary<string, string> indexMeetingId = new();
        /// <summary>
        /// Maps both the organizer key and every participant key to the same ItemList key. A key
        /// shared by two meetings points to whichever meeting was Set last.
        /// </summary>
        private readonly SortedDictionary<string, string> indexKey = new();
        /// <summary>
        /// Maps a meeting's open link to its ItemList key, used by SearchByOpenlink.
        /// </summary>
        private readonly SortedDictionary<string, string> indexOpenLink = new();

        public SharedMemoryMeeting(string fileName) : base(fileName)
        {
        }

        #region Update Functions        
      
        /// <summary>
        /// Stores or replaces the item, then points every index at its key and saves. Replacing an
        /// item does not clear index entries left from the old item's id, link or participant keys.
        /// Errors are logged, not thrown, and the lock is always released.
        /// </summary>
        public async Task Set(string key, MeetingData item)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                ItemList[key] = item;
                indexMeetingId[item.Meeting.MeetingId] = key;
                indexOpenLink[item.Meeting.OpenLink] = key;
                indexKey[item.Meeting.Organizer.Key] = key;
                // Participant keys go into the same index as the organizer key, so one key search
                // finds a meeting from either role.
                foreach (KeyValuePair<string, Participant> p in item.Meeting.Participants)
                    indexKey[p.Key] = key;
                SaveToFile();
            }
            catch (Exception ex)
            {
                MyLog.Error($"Add: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns the removed meeting, or null when the key is absent or an error occurs. It
        /// removes the same index entries that Set added, based on the stored item's current
        /// participants.
        /// </summary>
        public async Task<MeetingData> Remove(string key)
        {
            MeetingData res = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                if (ItemList.TryGetValue(key, out res))
                {
                    MyLog.Debug($"Remove: key={key}");
                    ItemList.Remove(key);
                    indexMeetingId.Remove(res.Meeting.MeetingId);
                    indexOpenLink.Remove(res.Meeting.OpenLink);
                    if (indexKey.TryGetValue(res.Meeting.Organizer.Key, out string orgKey) && orgKey == key)
                        indexKey.Remove(res.Meeting.Organizer.Key);
                    // Only participants still in the meeting at removal time are unindexed; a key
                    // indexed earlier and later dropped from Participants stays in indexKey.
                    foreach (KeyValuePair<string, Participant> p in res.Meeting.Participants)
                        if (indexKey.TryGetValue(p.Key, out string partKey) && partKey == key)
                            indexKey.Remove(p.Key);
                    SaveToFile();
                }
                else
                    res = null;
            }
            catch (Exception ex)
            {
                MyLog.Error($"Remove: {ex.Message}");

            }
            finally
            {
                semaphoreSlim.Release();
            }
            return res;
        }

        /// <summary>
        /// Empties the items and all three indexes together and saves, so the file is written with
        /// no meetings.
        /// </summary>
        public async Task Clear()
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                ItemList.Clear();
                indexMeetingId.Clear();
                indexKey.Clear();
                indexOpenLink.Clear();
                SaveToFile();
            }
            catch (Exception ex)
            {
                MyLog.Error($"Clear: {ex.Message}");

            }
            finally
            {
                semaphoreSlim.Release();
            }
        }
        #endregion

        #region Individual search Functions

        /// <summary>
        /// Collects the meetings on one media server while holding the lock, then releases it
        /// before closing them. Each ForceCloseMeeting calls Remove, which waits on the same
        /// semaphore, so closing inside the lock would wait forever. Stored recording files are
        /// deleted after each close.
        /// </summary>
        public async Task RemoveMcuAsync(string mcuFqdn)
        {
            List<MeetingData> delList = new();

            await semaphoreSlim.WaitAsync();
            try
            {
                delList = ItemList.
                  Where<KeyValuePair<string, MeetingData>>(m => m.Value.McuFqdn == mcuFqdn).Select(m => m.Value).ToList();
            }
            catch (Exception ex)
            {
                MyLog.Error($"RemoveMcuAsync: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            SaveToFile();

            // One MeetingUsage instance is shared by all closes in this batch instead of creating
            // one per meeting.
            MeetingUsage mu = new();
            foreach (MeetingData md in delList)
            {
                await ForceCloseMeeting(md, mu);
                MeetingUsage.StorageDeleteFiles(Portal.PbxFqdn, md.Meeting.MeetingId, md.SessionId);
            }
        }

        /// <summary>
        /// The order matters: usage records are closed before stats are built from them, and the
        /// recording conversion is queued with the session and profile before the meeting leaves
        /// this registry. The client notification comes last and only when a meeting row still
        /// exists for the id. An unset ts means the records close at the current UTC time.
        /// </summary>
        public async Task ForceCloseMeeting(MeetingData md, MeetingUsage mu = null, DateTime ts = default)
        {
            mu ??= new MeetingUsage();
            await mu.SetMeetingUsageRecordsClosed(md.SessionId, ts == default ? DateTime.UtcNow : ts);
            await mu.CreateMeetingStatsAsync(md, md.SessionId, md.MeetingStartTime);
            if (md.Recorded)
            {
                await ApiHandler.Append(new ApiRequestConversion(md.Meeting.MeetingId, md.SessionId, md.Profile), false);
            }
            MyLog.Debug("Delete {0} from Router Table", md.Meeting.MeetingId);
            // The router, event queue and audio conference are cleared before the meeting leaves
            // this registry.
            await SM.Router.RemoveSession(md.Meeting.MeetingId, md.SessionId);
            await MeetingEventQueue.Remove(md.SessionId);
            await ConferenceTable.StopAudioConference(md.Meeting.MeetingId);
            await Remove(md.SessionId);

            MeetingFullRow row = await MeetingRowsTable.GetByMeetingId(md.Meeting.MeetingId);
            if (row != null)
            {
                MeetingStateNotifications ntfs = new();
                // State 0 with Action DELETE tells the client side that the row with this Id is
                // gone; the connector reply is only logged.
                MeetingStateNotification ntf = new()
                {
                    Action = ActionType.Deleted,
                    Id = row.Id,
                    State = 0
                };
                ntfs.States.Add(ntf);
                IExtensible res = await Config.MyPhoneConnector.Send(ntfs);
                MyLog.Info(res);
            }
        }


        #endregion

        #region Search Functions

        /// <summary>
        /// The key may be an organizer key or any participant key, because Set indexes both; null
        /// is returned when neither matches.
        /// </summary>
        public async Task<MeetingData> SearchByMeetingKey(string meetingKey)
        {
            MeetingData md = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                if (indexKey.TryGetValue(meetingKey, out string key))
                {
                    md = ItemList[key];
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"SearchMeetingKey: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return md;
        }

        /// <summary>
        /// The id is sanitized before lookup, so the index must hold ids in their sanitized form
        /// for a match.
        /// </summary>
        public async Task<MeetingData> SearchByMeetingId(string meetingId)
        {
            meetingId = Security.SanitizeParanoidString(meetingId);
            await semaphoreSlim.WaitAsync();
            MeetingData md = null;
            try
            {
                if (indexMeetingId.TryGetValue(meetingId, out string key))
                {
                    md = ItemList[key];
                }
                if (md != null)
                {
                    MyLog.Debug("SearchByMeetingId Found mid={0}", meetingId);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"GetMeetingIdAsync: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return md;
        }

        /// <summary>
        /// Linear scan over all meetings counting those whose McuFqdn equals mcuFqdn exactly
        /// (case-sensitive); returns 0 on error.
        /// </summary>
        public async Task<int> GetCountByMcu(string mcuFqdn)
        {
            int count = 0;

            await semaphoreSlim.WaitAsync();
            try
            {
                count = ItemList.
                  Where<KeyValuePair<string, MeetingData>>(m => m.Value.McuFqdn == mcuFqdn).Count();

            }
            catch (Exception ex)
            {
                MyLog.Error($"GetCountByMcu: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return count;
        }

        /// <summary>
        /// The lookup uses the key exactly as passed; the sanitized value is discarded.
        /// </summary>
        public async Task<MeetingData> SearchByOpenlink(string key)
        {
            _ = string.Concat(Security.SanitizeParanoidString(key).Take(40));
            await semaphoreSlim.WaitAsync();
            MeetingData md = null;
            try
            {
                if (indexOpenLink.TryGetValue(key, out string key2))
                {
                    md = ItemList[key2];
                }
                if (md != null)
                {
                    MyLog.Debug("SearchByOpenlink Found key={0} mid={1}", key, md.Meeting.MeetingId);

                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"GetOpenLinkAsync: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return md;
        }

        /// <summary>
        /// Counts the same way as GetCountByMcu: a full scan with exact string equality on McuFqdn.
        /// </summary>
        public async Task<int> CountByMcu(string fqdn)
        {
            int count = 0;
            await semaphoreSlim.WaitAsync();
            try
            {
                count =
                  ItemList.Where(m => m.Value.McuFqdn == fqdn).Count();
            }
            catch (Exception ex)
            {
                MyLog.Error($"CountByMcu: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return count;
        }

        /// <summary>
        /// Full scan, returning the first meeting whose FriendlyName equals the sanitized name. The
        /// portal test compares the argument with Portal.PbxFqdn, not with a field of each meeting,
        /// so it admits or rules out every meeting alike.
        /// </summary>
        public async Task<MeetingData> SearchByFriendlyName(string friendlyName, string portalFqdn)
        {
            friendlyName = Security.SanitizeParanoidString(friendlyName);
            await semaphoreSlim.WaitAsync();
            MeetingData md = null;
            try
            {
                KeyValuePair<string, MeetingData> res =
                   ItemList.Where(m => m.Value.Meeting.FriendlyName == friendlyName && Portal.PbxFqdn== portalFqdn).
                   FirstOrDefault();
                // FirstOrDefault on key/value pairs returns a default pair with a null Value when
                // nothing matches, which is what this tests.
                if (res.Value != null)
                {
                    md = res.Value;
                    MyLog.Debug("SearchByFriendlyName Found key={0} mid={1}", friendlyName, md.Meeting.MeetingId);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"SearchByFriendlyName: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return md;
        }

        /// <summary>
        /// Full scan on the sanitized token; the first meeting in ItemList order wins when several
        /// share a token.
        /// </summary>
        public async Task<MeetingData> SearchByToken(string token)
        {
            token = Security.SanitizeParanoidString(token);
            await semaphoreSlim.WaitAsync();
            MeetingData md = null;
            try
            {
                KeyValuePair<string, MeetingData> res =
                   ItemList.Where(m => m.Value.Meeting.MeetingToken == token).FirstOrDefault();
                if (res.Value != null)
                {
                    md = res.Value;
                    MyLog.Debug("SearchByToken Found mid={0}", md.Meeting.MeetingId);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"SearchByToken: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return md;
        }

        /// <summary>
        /// An empty mcuHost returns every meeting; any other value keeps only meetings on that
        /// server. The result is a new list, so callers can enumerate it after the lock is
        /// released, though the MeetingData objects are shared.
        /// </summary>
        public async Task<List<MeetingData>> GetAllAsync(string mcuHost = "")
        {
            List<MeetingData> res = new();
            await semaphoreSlim.WaitAsync();
            try
            {
                if (mcuHost != "")
                {
                    res = ItemList.
                      Where(m => m.Value.McuFqdn == mcuHost).
                      Select(v => v.Value).ToList();
                }
                else
                {
                    res = ItemList.Select(v => v.Value).ToList();
                }

            }
            catch (Exception ex)
            {
                MyLog.Error($"GetAllAsync: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }

            return res;
        }

        /// <summary>
        /// Scans meetings in ItemList order and awaits each ConnectedParticipants lookup while
        /// holding the registry lock, returning the first meeting that has the key connected, or
        /// null.
        /// </summary>
        public async Task<MeetingData> SearchConnectedParticipant(string participantKey)
        {
            MeetingData md = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingData> el in ItemList)
                {
                    if (await el.Value.ConnectedParticipants.ContainsKey(participantKey))
                    {
                        md = el.Value;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"SearchConnectedParticipant: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return md;
        }

        /// <summary>
        /// Sums the connected participant counts of all meetings; for example, meetings with 3 and
        /// 5 connected give 8. An error partway through returns the partial sum.
        /// </summary>
        public async Task<int> GetParticipantsPerPortalAsync()
        {
            int part = 0;
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingData> el in ItemList)
                {
                    part += await el.Value.ConnectedParticipants.Count();
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"GetParticipantsPerPortalAsync: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return part;
        }

        /// <summary>
        /// Returns every meeting when the portal has expired, otherwise an empty list. The early
        /// return still passes through finally, so the lock is released.
        /// </summary>
        public async Task<List<MeetingData>> CheckExpiredPortalsAsync()
        {
            List<MeetingData> res = new();
            await semaphoreSlim.WaitAsync();
            try
            {
                if (Portal.ExpirationDate < DateTime.UtcNow)
                {
                    return ItemList.Values.ToList();
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"CheckExpiredPortalsAsync: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return res;
        }


        #endregion
    }

    /// <summary>
    /// Usage records are keyed individually, several per session (one per participant), and are
    /// found by SessionId, MeetingKey and Processed. The update methods change records in place and
    /// save after releasing the lock.
    /// </summary>
    public class SharedMemoryMeetingUsage : StoredLockedList<MeetingUsageData>
    {
        public SharedMemoryMeetingUsage(string fileName) : base(fileName)
        {
        }

        #region Update Functions

        /// <summary>
        /// Closes every open record of the session: Duration becomes the whole seconds from the
        /// record's Ts to ts, and Processed is set so the record is not closed again. For example,
        /// Ts 10:00:00 and ts 10:05:30 give 330. Convert.ToInt32 rounds the fractional seconds to
        /// the nearest integer.
        /// </summary>
        public async Task SetProcessed(string sessionId, DateTime ts)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingUsageData> el in ItemList.Where(m => m.Value.SessionId == sessionId && m.Value.Processed == false))
                {
                    el.Value.Duration = Convert.ToInt32((ts - el.Value.Ts).TotalSeconds);
                    el.Value.Processed = true;
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"SetProcessed: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            SaveToFile();
        }

        /// <summary>
        /// Marks every record of the session as recorded with the given profile, whether processed
        /// or not.
        /// </summary>
        public async Task SetRecorded(string sessionId, string profile)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingUsageData> el in ItemList.Where(m => m.Value.SessionId == sessionId))
                {
                    el.Value.Recorded = true;
                    el.Value.Profile = profile;
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"SetRecorded: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            SaveToFile();
        }

        /// <summary>
        /// Overwrites the server, recorded flag and traffic counters on every record of the
        /// session; kbtx goes to KbTx and kbrx to KbRx.
        /// </summary>
        public async Task UpdateBySessionId(string sessionId, string mcuFqdn, bool recorded, int kbtx, int kbrx)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingUsageData> el in ItemList.Where(m => m.Value.SessionId == sessionId))
                {
                    el.Value.Recorded = recorded;
                    el.Value.KbRx = kbrx;
                    el.Value.KbTx = kbtx;
                    el.Value.Mcu = mcuFqdn;
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"UpdateBySessionId: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            SaveToFile();
        }

        #endregion

        #region Search Functions

        /// <summary>
        /// Returns how many of the session's records are still open; 0 means SetProcessed has
        /// closed them all or none exist.
        /// </summary>
        public async Task<int> CountUnprocessed(string sessionid)
        {
            int count = 0;
            await semaphoreSlim.WaitAsync();
            try
            {
                count = ItemList.
                  Where<KeyValuePair<string, MeetingUsageData>>(m => m.Value.SessionId == sessionid && m.Value.Processed == false).Count();
            }
            catch (Exception ex)
            {
                MyLog.Error($"CountUnprocessed: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return count;
        }

        /// <summary>
        /// The second sort is stable, so the result is ordered by Organizer descending, and records
        /// with equal Organizer keep their Ts order. If Organizer is a bool, the organizer comes
        /// first, then the others oldest first.
        /// </summary>
        public async Task<List<MeetingUsageData>> GetParticipants(string sessionId)
        {
            List<MeetingUsageData> parts = new();
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingUsageData> p in ItemList.Where(m => m.Value.SessionId == sessionId).
                  OrderBy(m => m.Value.Ts).OrderByDescending(m => m.Value.Organizer))
                {
                    parts.Add(p.Value);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"GetParticipants: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return parts;
        }

        #endregion

        #region Delete Functions

        /// <summary>
        /// The matches are copied with ToList before removal, because removing from the dictionary
        /// while enumerating its live query would throw.
        /// </summary>
        public async Task DeleteBySessionId(string sessionId)
        {
                await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, MeetingUsageData> p
               in ItemList.Where(m => m.Value.SessionId == sessionId).ToList())
                {
                    ItemList.Remove(p.Key);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"DeleteBySessionId: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
                SaveToFile();
        }

        #endregion

        #region Search meetio key for MP Analytics 
        /// <summary>
        /// Returns the first open record whose MeetingKey matches, or null when none does, because
        /// the default pair's Value is null.
        /// </summary>
        public async Task<MeetingUsageData> SearchUnprocessedKey(string meetingKey)
        {
            await semaphoreSlim.WaitAsync();
            MeetingUsageData md = null;
            try
            {
                md = ItemList.Where(m => m.Value.MeetingKey == meetingKey && m.Value.Processed == false).FirstOrDefault().Value;
            }
            catch (Exception ex)
            {
                MyLog.Error($"SearchKey: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return md;
        }
        #endregion
        /// <summary>
        /// Returns the distinct session ids that have at least one open record older than maxHours,
        /// ordered by their oldest such record. With maxHours 2, a record 3 hours old is included
        /// and one exactly 2 hours old is not. The list check keeps each session once.
        /// </summary>
        internal async Task<List<string>> GetUnprocessed(int maxHours)
        {            
            List<string> sids = new();
            await semaphoreSlim.WaitAsync();
            try
            {
                DateTime now = DateTime.UtcNow;
                foreach (KeyValuePair<string, MeetingUsageData> m in ItemList.Where(m => m.Value.Processed == false && now.Subtract(m.Value.Ts).TotalHours > maxHours).
                  OrderBy(m => m.Value.Ts))
                {
                    if (!sids.Contains(m.Value.SessionId))
                        sids.Add(m.Value.SessionId);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error($"GetUnprocessed: {ex.Message}");
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return sids;
        }
    }
}
