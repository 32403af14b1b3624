/*
 * Looks up cached meetings in the inherited locked list. Each search waits on the inherited
 * semaphore, scans ItemList from start to end, and returns the first match or null; on an error it
 * logs and returns null.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace McuRouter
{
    public class MeetingMemoryList : StoredLockedList<Meeting>
    {
        private static NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Callers get instances through this factory because the constructor is protected.
        /// </summary>
        public static MeetingMemoryList CreateMeetingList()
        {
            return new MeetingMemoryList();
        }

        protected MeetingMemoryList() : base("")
        {
        }

        /// <summary>
        /// For each meeting in turn, the organizer key is checked first and then the participants'
        /// keys; the first meeting with any match is returned.
        /// </summary>
        public async Task<Meeting> SearchByMeetingKey(string meetingKey)
        {
            Meeting result = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (KeyValuePair<string, Meeting> meet in ItemList)
                {
                    if (meet.Value.Organizer.Key == meetingKey)
                    {
                        result = meet.Value;
                        break;
                    }
                    if (meet.Value.Participants != null && meet.Value.Participants.Count > 0)
                    {
                        if (meet.Value.Participants.Where(p => p.Value.Key == meetingKey).Any())
                        {
                            result = meet.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("SearchByMeetingKey: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return result;
        }


        public async Task<Meeting> SearchByMeetingId(string meetingId)
        {
            // The id is sanitized before the lock is taken, and the sanitized value is what is
            // compared with MeetingId.
            meetingId = Security.SanitizeParanoidString(meetingId, 0);
            await semaphoreSlim.WaitAsync();
            Meeting foundItem = null;
            try
            {
                var firstNonNull = ItemList.Where(meet => meet.Value.MeetingId == meetingId).FirstOrDefault();
                // FirstOrDefault on the key-value pairs yields a default pair with a null Value
                // when nothing matches, and that is how a miss is detected.
                if (firstNonNull.Value != null)
                {
                    foundItem = firstNonNull.Value;
                }
                else
                {
                    MyLog.Debug("MeetingId not found: " + meetingId);
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetMeetingIdAsync: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return foundItem;
        }



        public async Task<Meeting> SearchByOpenlink(string key)
        {
            // Only the first 40 characters of the sanitized key are compared with each meeting's
            // OpenLink, so a longer input matches on that prefix alone.
            var openlink = Security.SanitizeParanoidString(key, 0);
            openlink = openlink.Substring(0, Math.Min(40, openlink.Length));
            await semaphoreSlim.WaitAsync();
            Meeting foundItem = null;
            try
            {
                var firstNonNull = ItemList.Where(meet => meet.Value.OpenLink == openlink).FirstOrDefault();
                if (firstNonNull.Value != null)
                {
                    foundItem = firstNonNull.Value;
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetOpenLinkAsync: " + ex.Message);
            }
            finally
            {
                semaphoreSlim.Release();
            }
            return foundItem;
        }
        
    }
}
