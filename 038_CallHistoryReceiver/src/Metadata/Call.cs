/*
 * Tracks one call's timing, answer status, durations and its links to a replacing call and a root
 * call, and renders a fixed-width log summary of part of that state.
 */
using System;

namespace CallHistoryReceiver.Metadata
{
    public class Call
    {
        public string CallHistoryId { get; set; } = "";

        public bool IsFinished { get; set; }

        public DateTime? StartedDateTime { get; set; }

        public DateTime? EndedDateTime { get; set; }

        public bool? IsAnswered { get; set; }

        public TimeSpan? RingDuration { get; set; }

        public TimeSpan? QueueWaitDuration { get; set; }

        public TimeSpan? TalkDuration { get; set; }

        public string ReplacedByCallHistoryId { get; set; }

        public string? RootCallHistoryId { get; set; }

        /// <summary>
        /// Only the ID, finished flag, start, end, answered flag and replacement link are printed.
        /// A missing date becomes 26 spaces, the width of a formatted one, and "TRUE " matches
        /// "FALSE" at five characters; an unknown IsAnswered prints FALSE.
        /// </summary>
        public override string ToString()
        {
            return "CallHistID={" + CallHistoryId + "}; " +
                   "IsFinished={" + (IsFinished ? "TRUE " : "FALSE").ToString() + "}; " +
                   "StartedDT={" + (StartedDateTime.HasValue ? StartedDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26)) + "}; " +
                   "EndedDT={" + (EndedDateTime.HasValue ? EndedDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26)) + "}; " +
                   "IsAnswered={" + ((IsAnswered.HasValue && IsAnswered.Value) ? "TRUE " : "FALSE").ToString() + "}; " +
                   "ReplByCallHistID={" + (ReplacedByCallHistoryId ?? "").ToString() + "}; ";
        }
    }
}
