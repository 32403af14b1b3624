/*
 * Holds meeting rows from phone-system notifications in one dictionary keyed by meeting id, with
 * four side indexes that map a link, a participant or organizer key, a friendly name or a
 * quick-meeting extension back to that id. Init rebuilds everything from a full list, and Update
 * applies removals, full updates and object-only updates in a batch under one writer lock. The
 * lookups take a reader lock and resolve an index hit through storage. After each batch the table
 * may be dumped to a JSON file, and rows changed by object-only updates are then pushed to
 * matching running meetings.
 */
using NLog;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Wm.PortalServer;
using GenericUtilsNet;
using System.Linq;
using WmClasses;
using static McuRouter.ApiHandler;
using Nito.AsyncEx;

namespace McuRouter
{
    /// <summary>
    /// All state is static and shared process-wide; every access to storage or the indexes goes
    /// through rwLock, and UpdateIndexes assumes the caller already holds the writer lock.
    /// </summary>
    public static class MeetingRowsTable
    {
        static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Async reader/writer lock: many lookups may run together, while Init and Update get
        /// exclusive access.
        /// </summary>
        private static readonly AsyncReaderWriterLock rwLock = new();
        /// <summary>
        /// Rows keyed by MeetingId, not by the schedule row Id; lookups by schedule Id therefore
        /// scan all values.
        /// </summary>
        private static readonly SortedDictionary<string, MeetingFullRow> storage = [];
        /// <summary>
        /// Maps both the organizer key and every participant key to the owning MeetingId, so one
        /// meeting has several entries here.
        /// </summary>
        private static readonly SortedDictionary<string, string> indexKey = [];
        /// <summary>
        /// Only non-empty friendly names are indexed.
        /// </summary>
        private static readonly SortedDictionary<string, string> indexFriendlyName = [];
        private static readonly SortedDictionary<string, string> indexOpenLink = [];
        /// <summary>
        /// Filled only for rows whose MeetingParams.QuickMeeting is 1, keyed by organizer
        /// extension.
        /// </summary>
        private static readonly SortedDictionary<string, string> indexExtensionQuickMeeting = [];
        
        /// <summary>
        /// Keeps the four indexes in step with storage: old null means insert, upd null means
        /// delete, both set means update; it does not touch storage itself.
        /// </summary>
        private static void UpdateIndexes(MeetingFullRow old, MeetingFullRow upd)
        {
            List<string> oldKeys = [];
            List<string> updKeys = [];

            if (upd == null && old == null )
            {
                MyLog.Warn("Invalid UpdateIndexes call");
                return;
            }
            // Delete: every entry the row added on insert is removed again, including each
            // participant key.
            if (upd == null)
            {
                //delete row
                if (!string.IsNullOrEmpty(old.Meeting.FriendlyName))
                {
                    indexFriendlyName.Remove(old.Meeting.FriendlyName);
                }
                indexOpenLink.Remove(old.Meeting.OpenLink);
                indexKey.Remove(old.Meeting.Organizer.Key);
                if (old.Meeting.MeetingParams.QuickMeeting == 1)
                {
                    indexExtensionQuickMeeting.Remove(old.Meeting.Organizer.Extension);
                }

                foreach (var p in old.Meeting.Participants)
                {
                    indexKey.Remove(p.Key);
                }
                return;
            }

            // Insert: a later row with the same name, link, key or extension overwrites the
            // earlier mapping, because the indexer assignment replaces existing entries.
            if (old == null)
            {
                //insert row
                if (!string.IsNullOrEmpty(upd.Meeting.FriendlyName))
                {
                    indexFriendlyName[upd.Meeting.FriendlyName] = upd.Meeting.MeetingId;
                }
                indexOpenLink[upd.Meeting.OpenLink] = upd.Meeting.MeetingId;
                indexKey[upd.Meeting.Organizer.Key] = upd.Meeting.MeetingId;
                if (upd.Meeting.MeetingParams.QuickMeeting == 1)
                {
                    indexExtensionQuickMeeting[upd.Meeting.Organizer.Extension] = upd.Meeting.MeetingId;
                }
                foreach (var p in upd.Meeting.Participants)
                {
                    indexKey[p.Key] = upd.Meeting.MeetingId;
                }
                return;
            }
            

            // Update: only fields whose value changed are re-indexed; a changed MeetingId
            // re-indexes the whole row.
            if (old != null && upd != null)
            {
                //update row
                if (old.Meeting.MeetingId != upd.Meeting.MeetingId)
                {
                    UpdateIndexes(old, null);
                    UpdateIndexes(null, upd);
                    return;
                }
                if (old.Meeting.FriendlyName != upd.Meeting.FriendlyName)
                {
                    if (!string.IsNullOrEmpty(old.Meeting.FriendlyName))
                    {
                        indexFriendlyName.Remove(old.Meeting.FriendlyName);
                    }
                    if (!string.IsNullOrEmpty(upd.Meeting.FriendlyName))
                    {
                        indexFriendlyName[upd.Meeting.FriendlyName] = upd.Meeting.MeetingId;
                    }
                }
                if (upd.Meeting.OpenLink != old.Meeting.OpenLink)
                {
                    indexOpenLink.Remove(old.Meeting.OpenLink);
                    indexOpenLink[upd.Meeting.OpenLink] = upd.Meeting.MeetingId;
                }
                if (upd.Meeting.MeetingParams.QuickMeeting != old.Meeting.MeetingParams.QuickMeeting || upd.Meeting.Organizer.Extension != old.Meeting.Organizer.Extension)
                {
                    if (old.Meeting.MeetingParams.QuickMeeting == 1)
                    {
                        indexExtensionQuickMeeting.Remove(old.Meeting.Organizer.Extension);
                    }
                    if (upd.Meeting.MeetingParams.QuickMeeting == 1)
                    {
                        indexExtensionQuickMeeting[upd.Meeting.Organizer.Extension] = upd.Meeting.MeetingId;
                    }
                }
                if (upd.Meeting.Organizer.Key != old.Meeting.Organizer.Key)
                {
                    indexKey.Remove(old.Meeting.Organizer.Key);
                    indexKey[upd.Meeting.Organizer.Key] = upd.Meeting.MeetingId;
                }
            }

            // Only the update branch reaches here, since the insert and delete branches return
            // early.
            if (upd != null) updKeys = [..upd.Meeting.Participants.Select(p => p.Key)];
            if (old != null) oldKeys = [..old.Meeting.Participants.Select(p => p.Key)];

            // Set difference of participant keys: old [a, b] and new [b, c] give removed [a] and
            // added [c], and b keeps its entry.
            IEnumerable<string> removedKeys = oldKeys.Except(updKeys);
            IEnumerable<string> addedKeys = updKeys.Except(oldKeys);

            foreach (var key in removedKeys)
            {
                indexKey.Remove(key);            
            }
            foreach (var key in addedKeys)
            {
                indexKey[key] = upd.Meeting.MeetingId;
            }

            return;
        }


        // Clear table and Load meetings
        public static async Task Init(List<MyPhone.Notifications.MeetingRow> meetingList)
        {
            // The writer lock blocks all readers while the maps are empty and being rebuilt.
            var releaser = await rwLock.WriterLockAsync();
            try
            {
                // All five maps are cleared together so no index keeps an id whose row is gone.
                storage.Clear();
                indexKey.Clear();
                indexFriendlyName.Clear();
                indexOpenLink.Clear();            
                indexExtensionQuickMeeting.Clear();

                foreach (MyPhone.Notifications.MeetingRow m in meetingList)
                {
                    // Rows without a meeting object are skipped and never stored or indexed.
                    if (string.IsNullOrEmpty(m.MeetingObject)) continue;

                    MeetingFullRow mr = new(m);
                    MyLog.Debug("Init row {0} with {1}", m.Id, mr.ToString());
                    storage[mr.Meeting.MeetingId] = mr;
                    UpdateIndexes(null, mr);
                }
            }
            catch (Exception ex)
            {
                // An exception stops loading the remaining rows, but rows already added stay in
                // the table.
                MyLog.Error("Init: " + ex.Message);
            }
            finally
            {
                // Released before SaveToFile, which takes its own reader lock.
                releaser.Dispose();
            }

            await SaveToFile();
        }

        public static async Task<List<MeetingFullRow>> GetAll(bool onlyQuickmeetings = false)
        {
            List<MeetingFullRow> mlist = [];

            // The reader lock is held only while the values are copied; callers get a new list and
            // enumerate it outside the lock.
            using var releaser = await rwLock.ReaderLockAsync();
            try
            {
                if (onlyQuickmeetings)
                {
                    // Quick meetings only, ordered by organizer extension as strings.
                    mlist = [.. storage.Values.Where(m=> m.Meeting.MeetingParams.QuickMeeting == 1).OrderBy(m => m.Meeting.Organizer.Extension)];
                }
                else
                {
                    mlist = [.. storage.Values];
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetAll: " + ex.Message);
            }
            finally { }
            
            return mlist;

        }

        // Update or insert a specified Meetings With Index into the store and then persist the store.
        public static async Task Update(List<MyPhone.Notifications.MeetingRow> meetingList)
        {
            // Collects rows changed by UpdateObjectOnly; only these are later pushed to running
            // meetings.
            List<MeetingFullRow> meetingsUpdated = [];
            // One writer lock covers the whole batch, so readers never see a batch half applied.
            var releaser = await rwLock.WriterLockAsync();
            try
            {
                foreach (MyPhone.Notifications.MeetingRow m in meetingList)
                {
                    switch (m.Action)
                    {
                        case ActionType.Deleted: // Delete row
                        {
                            MyLog.Debug("MeetingRowsTable Delete row {0}", m.Id);
                            // Linear scan by schedule Id; FirstOrDefault on a KeyValuePair yields
                            // a pair with a null Value when nothing matches.
                            KeyValuePair<string, MeetingFullRow> x = storage.Where(mf => mf.Value.Id == m.Id).FirstOrDefault();
                            if (x.Value == null)
                            {
                                continue;
                            }

                            // The removed row is still passed to UpdateIndexes, which reads its
                            // fields to drop its index entries.
                            storage.Remove(x.Value.Meeting.MeetingId);
                            UpdateIndexes(x.Value, null);                            
                            break;
                        }

                        case ActionType.FullUpdate:
                        {
                            // Using continue inside the switch skips to the next notification row.
                            if (string.IsNullOrEmpty(m.MeetingObject)) continue;

                            MyLog.Debug("MeetingRowsTable FullUpdate row {0}", m.Id);
                            MeetingFullRow mr = new(m);
                            MyLog.Debug(mr.ToString());
                            // Re-keys storage first if the notification carries a new MeetingId,
                            // so the assignment below lands under the current id.
                            KeyValuePair<string, MeetingFullRow> x = storage.Where(mf => mf.Value.Id == m.Id).FirstOrDefault();
                            string meetingId = x.Value != null ? CheckMeetingIdChanged(x.Value, m) : mr.Meeting.MeetingId;
                            
                            // Indexed as an update against the earlier stored row, or as an
                            // insert when there is none.
                            UpdateIndexes(x.Value, mr);
                            storage[meetingId] = mr;
                            break;
                        }
                        
                        case ActionType.Updated:
                        {
                            if (string.IsNullOrEmpty(m.MeetingObject)) continue;

                            MyLog.Debug("MeetingRowsTable Update row {0}", m.Id);

                            // The existing row is found by schedule Id, because its MeetingId may
                            // be about to change.
                            KeyValuePair<string, MeetingFullRow> x = storage.Where(mf => mf.Value.Id == m.Id).FirstOrDefault();
                            MeetingFullRow mfr = x.Value;
                            if (mfr == null)
                            {
                                MyLog.Warn("Update MeetingRow on non existent Id={0}", m.Id);
                                continue;
                            }

                            // Must run before storage[meetingId] is read below, since after a
                            // re-key the row exists only under the new id.
                            string meetingId = CheckMeetingIdChanged(mfr, m);

                            // This row is built only to compare index values against the stored
                            // one; it is not stored.
                            MeetingFullRow updatedMfr = new(m);
                            MyLog.Debug(updatedMfr.ToString());

                            UpdateIndexes(storage[meetingId], updatedMfr);

                            // The stored instance is changed in place, so references already
                            // handed out by lookups see the new values.
                            storage[meetingId].Update(m);
                            meetingsUpdated.Add(storage[meetingId]);
                            break;
                        }

                        default:
                            MyLog.Warn("Unhandled Action {0}", m.Action);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of the batch; rows already applied stay, and the
                // file save and running-meeting push below still run.
                MyLog.Error("Update: " + ex.Message);
            }
            finally
            {
                releaser.Dispose();
            }

            // Save contents to disk
            await SaveToFile();

            // Runs after the lock is released, so the awaited calls below do not hold up readers.
            if (meetingsUpdated.Count != 0)
            {
                foreach (var mfr in meetingsUpdated)
                {
                    var md = await SM.Meetings.SearchByMeetingId(mfr.Meeting.MeetingId);
                    if (md != null) // Update running Meeting
                    {
                        MyLog.Debug("Updating Running Meeting meetingid={0}", mfr.Meeting.MeetingId);
                        // The running meeting gets the new meeting object, and its router form is
                        // then queued with the meeting's session id.
                        await md.Meeting.UpdateMeetingObjectAsync(mfr.Meeting);
                        string sid = md.SessionId;
                        string mixerMeetingString = await md.Meeting.ToMeetingRouterAsync();
                        await ApiHandler.Append(new MeetingUpdate(sid, mixerMeetingString), false);
                    }
                }
            }
        }

        /// <summary>
        /// Searches only quick meetings, in extension order, so with duplicate emails the row with
        /// the lowest extension wins; returns null when none match.
        /// </summary>
        public static async Task<string> GetExtensionByEmail(string organizerEmail)
        {
            MeetingFullRow mfr =
                    (await GetAll(true)).Where(m => m.Meeting.Organizer.Email == organizerEmail).FirstOrDefault();

            if (mfr != null)
            {
                return mfr.Meeting.Organizer.Extension;
            }

            MyLog.Info("Email {0} not found in quickmeetings", organizerEmail);
            return null;
        }

        /// <summary>
        /// Deserializes the notification's meeting object and, if its MeetingId differs from the
        /// row's, moves the storage entry from the old key to the new one, e.g. from "A" to "B",
        /// leaving the indexes to the caller; returns the current id.
        /// </summary>
        private static string CheckMeetingIdChanged(MeetingFullRow mr, MyPhone.Notifications.MeetingRow m)
        {
            Wm.PortalServer.MeetingObj mobj = Wm.PortalServer.MeetingObj.Deserialize(m.MeetingObject);
            if (mobj.MeetingId != mr.Meeting.MeetingId) 
            { 
                MyLog.Info("MeetingID for item {0} has updated from {1} to {2}", m.Id, mr.Meeting.MeetingId, mobj.MeetingId);
                // Throws KeyNotFoundException when the old id is not in storage; the caller's
                // catch then logs it and ends the batch.
                storage[mobj.MeetingId] = storage[mr.Meeting.MeetingId];
                storage.Remove(mr.Meeting.MeetingId);
            }
            return mobj.MeetingId;
        }

        /// <summary>
        /// A null id returns null without taking the lock.
        /// </summary>
        public static async Task<MeetingFullRow> GetByScheduleId(int? id)
        {
            MeetingFullRow item = null;
            if (id != null)
            {
                using var releaser = await rwLock.ReaderLockAsync();
                try
                {
                    // Linear scan; with no match the default pair has a null Value and item stays
                    // null.
                    KeyValuePair<string, MeetingFullRow> x = storage.Where(x => x.Value.Id == id).FirstOrDefault();
                    if (x.Value != null)
                    { 
                        item = x.Value; 
                    }
                }
                catch (Exception ex)
                {
                    MyLog.Error("GetByScheduleId: "+ex.Message);
                }
                finally { }
            }

            return item;
        }

        /// <summary>
        /// Unlike GetQuickMeetingByExtension, a miss throws instead of returning null.
        /// </summary>
        public static async Task<MeetingFullRow> GetByMeetingId(string meetingId)
        {
            MeetingFullRow item = null;
            using var releaser = await rwLock.ReaderLockAsync();
            try
            {
                storage.TryGetValue(meetingId, out item);
            }
            catch (Exception ex)
            {
                MyLog.Error("GetByMeetingId: " + ex.Message);
            }
            finally { }

            // A lookup error inside the try is logged and also ends up here as "Meeting Not
            // Found".
            if (item == null) throw new Exception("Meeting Not Found");
            return item;
        }

        public static async Task<MeetingFullRow> GetByOpenLink(string openLink)
        {
            MeetingFullRow item = null;
            using var releaser = await rwLock.ReaderLockAsync();
            try
            {
                // The index gives a MeetingId, which is then read from storage; if storage lacks
                // that id the indexer throws, which is logged and reported as not found.
                if (indexOpenLink.TryGetValue(openLink, out string meetingId))
                {
                    item = storage[meetingId];
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetByOpenLink: " + ex.Message);
            }
            finally { }

            if (item == null) throw new Exception("Meeting Not Found");
            return item;
        }

        public static async Task<MeetingFullRow> GetByMeetingKey(string meetingKey)
        {
            MeetingFullRow item = null;
            using var releaser = await rwLock.ReaderLockAsync();
            try
            {
                // Matches either an organizer key or any participant key.
                if (indexKey.TryGetValue(meetingKey, out string meetingId))
                {
                    item = storage[meetingId];
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetByMeetingKey: " + ex.Message);
            }
            finally { }

            if (item == null) throw new Exception("Meeting Not Found");
            return item;
        }       

        public static async Task<MeetingFullRow> GetByFriendlyName(string friendlyName)
        {
            MeetingFullRow item = null;
            using var releaser = await rwLock.ReaderLockAsync();
            try
            {
                if (indexFriendlyName.TryGetValue(friendlyName, out string meetingId))
                {
                    item = storage[meetingId];
                }
            }
            catch (Exception ex)
            {
                MyLog.Error("GetByFriendlyName: " + ex.Message);
            }
            finally { }

            if (item == null) throw new Exception("Meeting Not Found");
            return item;
        }

        /// <summary>
        /// Returns null when no quick meeting uses this extension, rather than throwing.
        /// </summary>
        public static async Task<MeetingFullRow> GetQuickMeetingByExtension(string pbxExtension)
        {
            MeetingFullRow item = null;
            using var releaser = await rwLock.ReaderLockAsync();
            try
            {
                if (indexExtensionQuickMeeting.TryGetValue(pbxExtension, out string meetingId))
                {
                    item = storage[meetingId];
                }

            }
            catch (Exception ex)
            {
                MyLog.Error("GetQuickMeetingByExtension: " + ex.Message);
            }
            finally { }
            return item;
        }

        private static async Task SaveToFile()
        {
            // Writes the dump only when the configured log level is above 3; otherwise it does
            // nothing.
            if (Config.LogLevel > 3)
            {
                JObject jo = [];
                // A reader lock is enough, because the dump only reads the maps; the file write
                // also happens under it.
                using var releaser = await rwLock.ReaderLockAsync();
                try
                {
                    foreach (var m in storage)
                    {
                        // The prefixes let storage and all four indexes share one flat JSON object
                        // without their keys colliding.
                        jo["row-" + m.Key] = AsJson(m.Value);
                    }

                    foreach (var r in indexKey)
                    {
                        jo["idx-key-" + r.Key] = r.Value;
                    }

                    foreach (var r in indexOpenLink)
                    {
                        jo["idx-open-" + r.Key] = r.Value;
                    }

                    foreach (var r in indexFriendlyName)
                    {
                        jo["idx-friend-" + r.Key] = r.Value;
                    }

                    foreach (var r in indexExtensionQuickMeeting)
                    {
                        jo["idx-ext-" + r.Key] = r.Value;
                    }

                    // Overwrites the same file on every call, so it shows only the latest state.
                    File.WriteAllText(Config.LogDirectory + Path.DirectorySeparatorChar + "meetingRowsTable.json", jo.ToString());
                }
                catch (Exception ex)
                {
                    MyLog.Error("SaveToFile: " + ex.Message);
                }
                finally { }
            }
        }

        private static JObject AsJson(MeetingFullRow m)
        {
            // The meeting is serialized and parsed back so it nests as a JSON object rather than
            // as an escaped string.
            return new()
            {
                ["action"] = m.Action.ToString(),
                ["description"] = m.Description,
                ["endat"] = m.EndAt != null ? (JToken)(System.DateTime)m.EndAt : null,
                ["id"] = m.Id,
                ["meeting"] = JObject.Parse(MeetingObj.Serialize(m.Meeting)),
                ["meetingtype"] = m.MeetingType,
                ["name"] = m.Name,
                ["pin"] = m.Pin,
                ["startat"] = m.StartAt != null ? (JToken)(System.DateTime)m.StartAt : null,
                ["target"] = m.Target,
                ["uniquename"] = m.UniqueName
            };
        }
    }
}
