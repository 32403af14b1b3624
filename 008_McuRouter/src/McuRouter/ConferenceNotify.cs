/*
 * Turns phone-system conference notifications into plain objects with non-nullable fields, then
 * looks up the meeting identifier for the conference's schedule. Create copies each field and
 * substitutes false, 0 or Regular where the notification left a value unset. It wraps the
 * participants into a dictionary keyed by participant Id, and as its last step it awaits
 * MeetingRowsTable.GetByScheduleId.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MyPhone.Notifications;

namespace McuRouter {
    public class ConferenceParticipantEx {
        public string DisplayName { get; set; }
        public int Id { get; set; }
        public string Number { get; set; }
        public ConferenceParticipantStatus Status { get; set; }
        public bool Muted { get; set; }

        public ConferenceParticipantEx(ConferenceParticipant part) {
            DisplayName = part.DisplayName;
            // Id and Status must be present, because reading Value of an empty nullable throws
            // InvalidOperationException. Muted is not taken from the notification and always
            // starts false.
            Id = part.Id!.Value;
            Number = part.Number;
            Status = part.Status!.Value;
            Muted = false;
        }
    }

    public class ConferenceParticipantsEx {
        public Dictionary<int, ConferenceParticipantEx> Items { get; private set; }
            = new Dictionary<int, ConferenceParticipantEx>();

        public ConferenceParticipantsEx(ConferenceParticipants participants) {
            foreach (ConferenceParticipant participant in participants.Items) {
                // Keyed by participant Id; if two entries share an Id, the later one replaces the
                // earlier.
                Items[participant.Id!.Value] = new ConferenceParticipantEx(participant);
            }
        }

        public ConferenceParticipantsEx() { }
    }

    public class ConferenceStateEx {
        public bool Cancelled { get; set; }
        public string Description { get; set; }
        public bool DisableUserInteractions { get; set; }
        public string EndAt { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsScheduled { get; set; }
        public string MeetingId { get; set; }
        public string Name { get; set; }
        public ConferenceParticipantsEx Participants { get; set; }
        public string PinCode { get; set; }
        public int ScheduleID { get; set; }
        public string StartAt { get; set; }
        public MeetingType Type { get; set; }

        public ConferenceStateEx() { }

        public static async Task<ConferenceStateEx> Create(ConferenceState c) {
            ConferenceStateEx cx = new ConferenceStateEx();
            // An unset flag counts as false; a Cancelled with no value gives false instead of an
            // error.
            cx.Cancelled = (c.Cancelled!.HasValue && c.Cancelled.Value);
            cx.Description = c.Description!;
            cx.DisableUserInteractions = (c.DisableUserInteractions!.HasValue && c.DisableUserInteractions.Value);
            cx.EndAt = c.EndAt!;
            // A missing Id or ScheduleID becomes 0, so a conference without a schedule is still
            // looked up below with 0.
            cx.Id = c.Id!.HasValue ? c.Id.Value : 0;
            cx.IsActive = (c.IsActive!.HasValue && c.IsActive.Value);
            cx.IsScheduled = (c.IsScheduled!.HasValue && c.IsScheduled.Value);
            cx.Name = c.Name!;
            cx.Participants = new ConferenceParticipantsEx(c.Participants);
            cx.PinCode = c.PinCode!;
            cx.ScheduleID = c.ScheduleID!.HasValue ? c.ScheduleID.Value : 0;
            cx.StartAt = c.StartAt!;
            cx.Type = c.Type!.HasValue ? c.Type!.Value : MeetingType.AudioConference;
            // Stays null unless a meeting row exists for the schedule id.
            cx.MeetingId = null;

            // The only asynchronous step; it uses the ScheduleID copied above, so it must come
            // after the field copying.
            var data = await MeetingRowsTable.GetByScheduleId(cx.ScheduleID);
            if (data != null) {
                cx.MeetingId = data.Meeting!.MeetingId;
            }
            return cx;
        }
    }
}
