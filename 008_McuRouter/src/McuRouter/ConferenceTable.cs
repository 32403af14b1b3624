/*
 * Keeps an in-memory table of audio conferences, keyed by conference id, and turns each conference
 * and participant change pushed to it into join, quit and mute messages for the meeting's MCU.
 * Init replaces the whole table and Update applies a batch of full, partial or delete actions;
 * both hold a single async lock for the entire batch, lookups take the same lock, and SaveToFile
 * runs after the lock is released. For each notification, the schedule id is resolved through a
 * meeting row, the meeting data and the MCU record, and the message is sent only when the meeting
 * session still exists. StopAudioConference goes the other way: it finds the conference for a
 * meeting and asks the phone connector to delete it by pin.
 */
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using ProtoBuf;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace McuRouter
{
    public static class ConferenceTable
    {
        /// <summary>
        /// Async mutex with one slot that guards every read and write of storage. It is not
        /// reentrant, so nothing that runs while it is held (Update's notification helpers, for
        /// example) may call GetByPin, GetByScheduleID, Init or Update, or the call would wait
        /// forever.
        /// </summary>
        static readonly System.Threading.SemaphoreSlim semaphoreSlim = new System.Threading.SemaphoreSlim(1, 1);
        private static readonly NLog.Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keyed by the conference's Id value; the Update helpers replace, merge into or remove
        /// entries here.
        /// </summary>
        static Dictionary<int, ConferenceStateEx> storage = new Dictionary<int, ConferenceStateEx>();

        /// <summary>
        /// Rebuilds the table from a complete list: the old entries are cleared first, so
        /// conferences missing from confList are gone afterwards. No participant notifications are
        /// sent from here.
        /// </summary>
        public static async Task Init(List<ConferenceState> confList)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                // Clearing inside the lock means no lookup can see a mix of old and new entries.
                storage.Clear();
                // A repeated Id keeps the last entry in the list, because the indexer overwrites.
                // An exception ends the loop, is logged, and leaves the entries built before it.
                foreach (ConferenceState c in confList)
                {
                    if (!c.Id.HasValue)
                    {
                        MyLog.Warn("Null Id, skipping {0}", c);
                        continue;
                    }
                    storage[c.Id.Value] = await ConferenceStateEx.Create(c);
                }
            }
            catch (Exception exc) { MyLog.Error("Init: " + exc.Message); }
            finally
            {
                semaphoreSlim.Release();
            }
            
            // Called after the lock is released, so saving does not hold up lookups or updates.
            await SaveToFile();
        }

        /// <summary>
        /// Get the MeetingFullState of the conference from the scheduleID
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <returns></returns>
        static async Task<MeetingFullState> GetMeetingFullState(int scheduleId)
        {
            // Returns a result only when all three lookups succeed: the meeting row for the
            // schedule id, the meeting data for that row's meeting id, and the MCU record for the
            // meeting's MCU host name. A null at any step, or an exception (logged at Info level),
            // gives null, and the callers then send nothing.
            try
            {
                var mfr = new MeetingFullState
                {
                    MeetingFullRow = await MeetingRowsTable.GetByScheduleId(scheduleId),
                };
                if (mfr.MeetingFullRow != null)
                {
                    mfr.MeetingData = await SM.Meetings.SearchByMeetingId(mfr.MeetingFullRow.Meeting.MeetingId);
                    if (mfr.MeetingData != null)
                    {
                        mfr.McuData = await SM.Mcus.Get(mfr.MeetingData.McuFqdn);
                        if (mfr.McuData != null)
                        {
                            return mfr;
                        }
                    }
                }
            }
            catch (Exception exc) { MyLog.Info(exc.Message); }
            return null;
        }

        /// <summary>
        /// Get conference from conferecnce pin code
        /// </summary>
        /// <param name="conferencePin"></param>
        /// <returns></returns>
        public static async Task<ConferenceStateEx> GetByPin(string conferencePin)
        {
            ConferenceStateEx conf = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                // When no conference has this pin, FirstOrDefault yields a default KeyValuePair
                // whose Value is null, so null is returned. If several share the pin, the first in
                // dictionary enumeration order wins.
                conf = storage.Where(c => c.Value.PinCode == conferencePin).FirstOrDefault().Value;
            }
            catch (Exception exc) { MyLog.Error("GetByPin: " + exc.Message); }
            finally
            {
                semaphoreSlim.Release();
            }
            return conf;
        }

        /// <summary>
        /// Get conference from scheduleId
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static async Task<ConferenceStateEx> GetByScheduleID(int? id)
        {
            ConferenceStateEx conf = null;
            await semaphoreSlim.WaitAsync();
            try
            {
                // Same default-pair rule as GetByPin. A null id never equals a schedule id, so
                // null always returns null.
                conf = storage.Where(c => c.Value.ScheduleID == id).FirstOrDefault().Value;
            }
            catch (Exception exc) { MyLog.Error("GetByScheduleID: " + exc.Message); }
            finally
            {
                semaphoreSlim.Release();
            }
            return conf;
        }

        /// <summary>
        /// Notify the MCU that a participant was muted or unmuted
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <param name="id"></param>
        /// <param name="muted"></param>
        /// <returns></returns>
        static async Task SendMcuMutedNotification(int scheduleId, int id, bool muted)
        {
            // Sends a mute or unmute indication for one participant, and does nothing when the
            // meeting chain cannot be resolved.
            var mfr = await GetMeetingFullState(scheduleId);
            if (mfr != null)
            {
                MyLog.Debug("Mute={0} for participant={1} audioConf={2}", muted, id, scheduleId);
                // Check that conference is effectively active
                var session = await SM.Meetings.Get(mfr.MeetingData.SessionId);
                // A missing session means the meeting is no longer running, so no indication is
                // sent.
                if (session != null)
                {
                    var uploader = mfr.McuData.Mcu;
                    var json = await RemoteServiceRequest.CreateMutedConferenceIndication(id,
                                                                             mfr.MeetingData.SessionId,
                                                                             mfr.MeetingData.Meeting.MeetingId,
                                                                             mfr.MeetingFullRow.Meeting.OpenLink,
                                                                             muted
                                                                            );
                    // The result of the send is not checked; the table update goes on whether or
                    // not it succeeded.
                    await uploader.TrySendAsync(json);
                }
            }
        }



        /// <summary>
        /// Notify webmeeting about someone joining or quiting...
        /// </summary>
        /// <param name="scheduleId"></param>
        /// <param name="oldStatus"></param>
        /// <param name="newStatus"></param>
        /// <param name="id"></param>
        /// <param name="number"></param>
        /// <param name="displayName"></param>
        /// <param name="muted"></param>
        /// <returns></returns>
        static async Task SendMcuJoinQuitNotification(int scheduleId, ConferenceParticipantStatus? oldStatus, ConferenceParticipantStatus? newStatus, int id, string number, string displayName, bool muted)
        {
            // oldStatus is null when the participant was not known before, which is logged as
            // UNKNOWN.
            MyLog.Debug("Status changed from {0} to {1} for participant '{2}'", !oldStatus.HasValue ? "UNKNOWN" : oldStatus, newStatus, displayName);
            // Retrieve conference info
            if (newStatus == ConferenceParticipantStatus.CONNECTED || newStatus == ConferenceParticipantStatus.DISCONNECTED || newStatus == ConferenceParticipantStatus.MUTED)
            {
                var mfr = await GetMeetingFullState(scheduleId);
                if (mfr != null)
                {
                    // Check that conference is effectively active
                    var session = await SM.Meetings.Get(mfr.MeetingData.SessionId);
                    if (session == null)
                        MyLog.Info("SessionId {0} not found, ignoring join/quit call events", mfr.MeetingData.SessionId);
                    else if (newStatus.HasValue)
                        switch (newStatus.Value)
                        {
                            // From CONNECTED (unmuted) to MUTED state => notify the join as muted.
                            case ConferenceParticipantStatus.MUTED:
                                if(oldStatus == ConferenceParticipantStatus.CONNECTED)
                                {
                                    var uploader = mfr.McuData.Mcu;
                                    var json = await RemoteServiceRequest.CreateJoinAudioConferenceIndication(id,     //ConferenceParticipant.Id
                                                                                                number,                     //ConferenceParticipant.Number
                                                                                                displayName,                //ConferenceParticipant.DisplayName
                                                                                                mfr.MeetingData.SessionId,  //conference SessionId, same for webmeeting/jitsi,janus ...
                                                                                                mfr.MeetingData.Meeting.MeetingId,
                                                                                                mfr.MeetingFullRow.Meeting.OpenLink,
                                                                                                true);
                                    await uploader.TrySendAsync(json);

                                }
                                break;
                            case ConferenceParticipantStatus.CONNECTED:
                                // A move from MUTED to CONNECTED is an unmute, which Update
                                // reports through SendMcuMutedNotification, so no second join goes
                                // out. From null, which is a first sighting, or from any other
                                // status, a join is sent carrying the current muted flag.
                                if (oldStatus != ConferenceParticipantStatus.MUTED)
                                {
                                    var uploader = mfr.McuData.Mcu;
                                    var json = await RemoteServiceRequest.CreateJoinAudioConferenceIndication(id,     //ConferenceParticipant.Id
                                                                                                number,                     //ConferenceParticipant.Number
                                                                                                displayName,        //ConferenceParticipant.DisplayName
                                                                                                mfr.MeetingData.SessionId,  //conference SessionId, same for webmeeting/jitsi,janus ...
                                                                                                mfr.MeetingData.Meeting.MeetingId,
                                                                                                mfr.MeetingFullRow.Meeting.OpenLink,
                                                                                                muted);
                                    await uploader.TrySendAsync(json);
                                }
                                break;
                            // Quit audio conference
                            case ConferenceParticipantStatus.DISCONNECTED:
                                {
                                    // Leaving is reported whatever the previous status was,
                                    // including null.
                                    var uploader = mfr.McuData.Mcu;
                                    var json = await RemoteServiceRequest.CreateQuitAudioConferenceIndication(id,   //ConferenceParticipant.Id
                                                                                                    number,     //ConferenceParticipant.Number
                                                                                                    mfr.MeetingData.SessionId,
                                                                                                    mfr.MeetingData.Meeting.MeetingId,
                                                                                                    mfr.MeetingFullRow.Meeting.OpenLink);
                                    await uploader.TrySendAsync(json);
                                    break;
                                }
                        }
                }
            }
        }

        /// <summary>
        /// Applies a batch of changes under the lock and saves once the whole batch is done.
        /// Notifications are awaited one at a time while the lock is held, so lookups wait until
        /// every message in the batch has gone out. An exception anywhere is logged and ends the
        /// batch, and the items after it are not applied.
        /// </summary>
        public static async Task Update(List<ConferenceState> confList)
        {
            await semaphoreSlim.WaitAsync();
            try
            {
                foreach (ConferenceState c in confList)
                {
                    // The Id is the storage key, so an item without one cannot be placed.
                    if (!c.Id.HasValue)
                    {
                        MyLog.Warn("Null Id, skipping {0}", c);
                        continue;
                    }
                    MyLog.Debug(AsJson(c));
                    if (c.Action.HasValue)
                        switch (c.Action.Value)
                        {
                            case ActionType.Deleted:
                                {
                                    MyLog.Debug("ConferenceTable Delete row {0}", c.Id);
                                    // Removing an id that is not stored does nothing.
                                    storage.Remove(c.Id.Value);
                                    break;
                                }
                            case ActionType.FullUpdate:
                                {
                                    MyLog.Debug("ConferenceTable FullUpdate row {0}", c.Id);
                                    // A full row replaces the stored one outright and sends no
                                    // participant notifications, even when the participants
                                    // differ.
                                    storage[c.Id.Value] = await ConferenceStateEx.Create(c);
                                    MyLog.Trace(AsJson(storage[c.Id.Value]));
                                    break;
                                }
                            case ActionType.Updated:
                                {
                                    MyLog.Debug("ConferenceTable Update row {0}", c.Id);
                                    MyLog.Trace(AsJson(c));
                                    // A partial row is merged: each field is copied only when it
                                    // is non-null, so a null in the update means unchanged, not
                                    // cleared.
                                    if (storage.TryGetValue(c.Id.Value, out var res))
                                    {
                                        if (c.Description != null)
                                            res.Description = c.Description;
                                        if (c.DisableUserInteractions != null)
                                            res.DisableUserInteractions = c.DisableUserInteractions.Value;
                                        if (c.EndAt != null)
                                            res.EndAt = c.EndAt;
                                        if (c.IsScheduled != null)
                                            res.IsScheduled = c.IsScheduled.Value;
                                        if (c.Name != null)
                                            res.Name = c.Name;
                                        if (c.PinCode != null)
                                            res.PinCode = c.PinCode;
                                        if (c.ScheduleID != null)
                                            res.ScheduleID = c.ScheduleID.Value;
                                        if (c.StartAt != null)
                                            res.StartAt = c.StartAt;
                                        if (c.Type != null)
                                            res.Type = c.Type.Value;
                                        // Conference activated/deactivated
                                        if (c.IsActive != null && c.IsActive != res.IsActive)
                                        {
                                            bool newActive = c.IsActive.Value;
                                            MyLog.Info("Active changed from {0} to {1} for conference '{2}'", res.IsActive, newActive, res.Name);
                                            res.IsActive = newActive;
                                        }
                                        // Participant joined/exited audio conference...
                                        if (c.Participants  ?.Action != null)
                                            switch (c.Participants.Action.Value)
                                            {
                                                // N/A
                                                case ActionType.Deleted:
                                                // Participant deletes are ignored, so the stored
                                                // list is left unchanged.
                                                default:
                                                    break;
                                                case ActionType.FullUpdate:
                                                    {
                                                        // A full participant list replaces the stored one.
                                                        // Notifications are sent only for participants that
                                                        // are new or whose status changed, each with the old
                                                        // status so the join and quit rules can compare the
                                                        // two.
                                                        var newParticipants = new ConferenceParticipantsEx();
                                                        MyLog.Debug("ConferenceParticipants FullUpdate {0}", c.Id);
                                                        for (int i = 0; i < c.Participants.Items.Count; i++)
                                                        {
                                                            var part = new ConferenceParticipantEx(c.Participants.Items[i]);
                                                            newParticipants.Items[part.Id] = part;
                                                            // The lookup runs against the old list, before
                                                            // res.Participants is swapped at the end, so the old
                                                            // status is still there to compare.
                                                            if (res.Participants.Items.TryGetValue(part.Id, out var oldPart))
                                                            {
                                                                // notify new join / notify quit
                                                                if (c.Participants.Items[i].Status != null && oldPart.Status != c.Participants.Items[i].Status)
                                                                {
                                                                    if (oldPart.Status == ConferenceParticipantStatus.CONNECTED && part.Status == ConferenceParticipantStatus.MUTED)
                                                                        await SendMcuMutedNotification(res.ScheduleID, part.Id, true);
                                                                    else if (oldPart.Status == ConferenceParticipantStatus.MUTED && part.Status == ConferenceParticipantStatus.CONNECTED)
                                                                        await SendMcuMutedNotification(res.ScheduleID, part.Id, false);
                                                                    await SendMcuJoinQuitNotification(res.ScheduleID, oldPart.Status, part.Status, part.Id, part.Number, part.DisplayName, part.Muted);
                                                                }
                                                            }
                                                            else
                                                                await SendMcuJoinQuitNotification(res.ScheduleID, null, part.Status, part.Id, part.Number, part.DisplayName, part.Muted);
                                                        }
                                                        // The new list is stored only after every
                                                        // notification has been awaited.
                                                        res.Participants = newParticipants;
                                                        break;
                                                    }
                                                case ActionType.Updated:
                                                    MyLog.Debug("ConferenceParticipants Update {0}", c.Id);
                                                    foreach (ConferenceParticipant part in c.Participants.Items)
                                                    {
                                                        // Partial participant update: DisplayName and Number
                                                        // are merged when they are non-null, and the status
                                                        // change drives the notifications.
                                                        if (part.Id.HasValue && res.Participants.Items.TryGetValue(part.Id.Value, out var oldPart))
                                                        {
                                                            var oldStatus = oldPart.Status;
                                                            if (part.DisplayName != null)
                                                                oldPart.DisplayName = part.DisplayName;
                                                            if (part.Number != null)
                                                                oldPart.Number = part.Number;
                                                            // notify mute/unmute
                                                            if (part.Status != null)
                                                            {
                                                                // Example: the stored participant is CONNECTED with
                                                                // Muted false and the update says MUTED. The mute
                                                                // indication (true) is sent and Muted is set; the
                                                                // join/quit call below then sees CONNECTED to MUTED
                                                                // and sends nothing.
                                                                if (oldStatus == ConferenceParticipantStatus.CONNECTED)
                                                                {
                                                                    if (part.Status == ConferenceParticipantStatus.MUTED && oldPart.Muted == false)
                                                                    {
                                                                        await SendMcuMutedNotification(res.ScheduleID, oldPart.Id, true);
                                                                        oldPart.Muted = true;
                                                                    }
                                                                }
                                                                // Example: the stored participant is MUTED with
                                                                // Muted true and the update says CONNECTED. The
                                                                // unmute indication (false) is sent and Muted is
                                                                // cleared; the join/quit call below then sees MUTED
                                                                // to CONNECTED and sends nothing.
                                                                if (oldStatus == ConferenceParticipantStatus.MUTED)
                                                                {
                                                                    if (part.Status == ConferenceParticipantStatus.CONNECTED && oldPart.Muted == true)
                                                                    {
                                                                        await SendMcuMutedNotification(res.ScheduleID, oldPart.Id, false);
                                                                        oldPart.Muted = false;
                                                                    }
                                                                }
                                                                // The status is stored before the join/quit call,
                                                                // which gets oldStatus from before this update and
                                                                // the stored status as the new one.
                                                                oldPart.Status = part.Status.Value;
                                                                // notify status changed
                                                                await SendMcuJoinQuitNotification(res.ScheduleID, oldStatus, oldPart.Status, oldPart.Id, oldPart.Number, oldPart.DisplayName, oldPart.Muted);
                                                            }
                                                        }
                                                        // not in list :o
                                                        else
                                                        {
                                                            MyLog.Warn("ConferenceTable: Update on non existent participant {0}", part.Id);
                                                            if (!part.Id.HasValue)
                                                                continue;
                                                            // An update for an unknown participant is added as a
                                                            // new participant and reported like a first
                                                            // sighting, with a null old status.
                                                            var newConf = new ConferenceParticipantEx(part);
                                                            res.Participants.Items[part.Id.Value] = newConf;
                                                            await SendMcuJoinQuitNotification(res.ScheduleID, null, newConf.Status, newConf.Id, newConf.Number, newConf.DisplayName, newConf.Muted);
                                                        }
                                                    }
                                                    break;
                                            }
                                        // The break inside the if skips the fallback below, which
                                        // runs only when the row was not found.
                                        MyLog.Trace(AsJson(storage[c.Id.Value]));
                                        break;
                                    }
                                    // Row not found...
                                    MyLog.Warn("ConferenceTable: Update on non existent row {0}", c.Id);
                                    // An update for an unknown conference is stored as if it were
                                    // a full row, built only from the fields this update carries.
                                    storage[c.Id.Value] = await ConferenceStateEx.Create(c);
                                    MyLog.Trace(AsJson(storage[c.Id.Value]));
                                    break;
                                }
                            default:
                                {
                                    MyLog.Warn("Unhandled Action {0}", c.Action);
                                    break;
                                }
                        }
                    else
                        MyLog.Warn("Unhandled Action {0}", c.Action);
                }
            }
            catch (Exception exc) { MyLog.Error("Update: " + exc.Message); }
            finally
            {
                semaphoreSlim.Release();
            }
            await SaveToFile();
        }
        /// <summary>
        /// Builds the log view of a stored conference; participant status and conference type are
        /// written as enum names.
        /// </summary>
        static JObject AsJson(ConferenceStateEx c)
        {
            JArray ja = new JArray();
            if (c.Participants != null)
                foreach (var p in c.Participants.Items)
                    ja.Add(new JObject()
                    {
                        { "displayname", p.Value.DisplayName },
                        { "id", p.Value.Id },
                        { "number", p.Value.Number },
                        { "muted", p.Value.Muted },
                        { "status", p.Value.Status.ToString() },
                    }
                );
            // Trace-level view of the merged state, used after full and partial updates.
            return new JObject() {
                    { "cancelled", c.Cancelled },
                    { "description", c.Description},
                    { "disableuserinteractions",  c.DisableUserInteractions},
                    { "endat", c.EndAt},
                    { "id", c.Id},
                    { "isactive", c.IsActive},
                    { "isscheduled", c.IsScheduled},
                    { "name", c.Name},
                    { "participants", ja},
                    { "pincode", c.PinCode},
                    { "scheduleid", c.ScheduleID},
                    { "startat", c.StartAt},
                    { "type", c.Type.ToString()},
            };
        }
        /// <summary>
        /// Builds the log view of an incoming change. The web meeting participants' action and
        /// status and the conference type are written as integers, with null for a type that is
        /// missing.
        /// </summary>
        static JObject AsJson(ConferenceState c)
        {
            JArray ja = new JArray();
            if (c.Participants != null)
                foreach (var p in c.Participants.Items)
                    ja.Add(new JObject()
                    {
                        { "action", p.Action.ToString() },
                        { "displayname", p.DisplayName },
                        { "id", p.Id },
                        { "number", p.Number },
                        { "status", p.Status.ToString() },
                    }
                );
            JArray jb = new JArray();
            if (c.webMeetingParticipants != null)
                foreach (var s in c.webMeetingParticipants.Items)
                    jb.Add(new JObject()
                    {
                        { "action", s.Action.HasValue ? (int)s.Action.Value : (int?)null },
                        { "displayname", s.DisplayName },
                        { "id", s.Id },
                        { "number", s.Number },
                        { "status", s.Status.HasValue ? (int)s.Status.Value : (int?)null },
                    }
                );
            return new JObject() {
                    { "action", c.Action.ToString() },
                    { "cancelled", c.Cancelled},
                    { "description", c.Description},
                    { "disableuserinteractions",  c.DisableUserInteractions},
                    { "endat", c.EndAt},
                    { "id", c.Id},
                    { "isactive", c.IsActive},
                    { "isscheduled", c.IsScheduled},
                    { "name", c.Name},
                    { "participants", ja},
                    { "pincode", c.PinCode},
                    { "scheduleid", c.ScheduleID},
                    { "startat", c.StartAt},
                    { "type", c.Type.HasValue? (int)c.Type.Value:null},
                    { "webmeetingparticipants", jb },
            };
        }
        /// <summary>
        /// Finds the conference by way of the meeting row: the row's Id is used as the schedule id.
        /// Only an active conference is closed, by sending a delete request that carries its pin.
        /// </summary>
        public static async Task StopAudioConference(string meetingId)
        {
            try
            {
                // Retrieve conf on ScheduleId not always reliable...
                var mdRow = await MeetingRowsTable.GetByMeetingId(meetingId);
                // Takes the table lock, so this method must not be called while Update or Init
                // holds it.
                var row = await GetByScheduleID(mdRow.Id);
                if (row != null)
                {
                    if (row.IsActive)
                    {
                        MyLog.Info("Close AudioConference {0} pin {1}", row.Id, row.PinCode);

                        var r = new RequestChangeConference
                        {
                            method = "delete",
                            pin = row.PinCode
                        };
                        // The reply is only logged; the table itself is changed later by whatever
                        // Update the phone system pushes.
                        IExtensible resp = await Config.MyPhoneConnector.Send(r);
                        MyLog.Info("RequestChangeConference reply={0}", resp);

                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Called after every Init and Update, once the lock has been released.
        /// </summary>
        public static Task SaveToFile()
        {
            return Task.CompletedTask;
        }
    }
}
