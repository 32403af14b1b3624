/*
 * Describes one participant leg of a call, built from a CDR, with a fixed-width log line. The full
 * constructor takes database ids and status codes from its caller. It copies times, role, billing
 * figures and the recording link out of the CDR, choosing the destination or source side by
 * whether the leg is inbound. The parameterless constructor leaves the ids at -1 and everything
 * else at defaults.
 */
using System.Globalization;

namespace CallHistoryReceiver.Metadata
{
    public class Participant
    {
        /// <summary>
        /// The three ids stay -1 until assigned; the full constructor sets CallDBId and
        /// ParticipantInfoDBId but never DBId.
        /// </summary>
        public int CallDBId { get; set; } = -1;
        public int ParticipantInfoDBId { get; set; } = -1;
        public int DBId { get; set; } = -1;
        public int Role { get; set; }
        public bool IsInbound { get; set; }
        public int EndStatus { get; set; }
        public int ForwardReason { get; set; }
        public int FailureReason { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? AnswerTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string? BillingCode { get; set; }
        public string? BillingRateName { get; set; }
        public double? BillingRate { get; set; }
        public double? BillingCost { get; set; }
        public TimeSpan? BillingDuration { get; set; }
        public string? BillingGroup { get; set; }
        public string? RecordingUrl { get; set; }

        public Participant() { }

        public Participant(int callDBId, int partInfoDBId, bool isInbound, int endStatus, int forwardReason, int failureReason, CDR cdr)
        {
            CallDBId = callDBId;
            ParticipantInfoDBId = partInfoDBId;
            IsInbound = isInbound;
            EndStatus = endStatus;
            ForwardReason = forwardReason;
            FailureReason = failureReason;

            // Inbound legs take their role from the CDR's SourcePartyType, and a missing value
            // becomes the enum default cast to int; all other legs get role 1.
            Role = isInbound ? (int)cdr.SourcePartyType.GetValueOrDefault() : 1;
            StartTime = cdr.StartedDateTime;
            AnswerTime = cdr.AnsweredDateTime;
            // The end time prefers BillEndDateTime and falls back to TerminatedDateTime when that
            // is null.
            EndTime = cdr.BillEndDateTime ?? cdr.TerminatedDateTime;

            // Billing code, rate name, rate, cost and duration are read from the Dest fields for
            // inbound legs and from the Source fields otherwise.
            BillingCode = isInbound ? cdr.DestBillingCode : cdr.SourceBillingCode;
            BillingRateName = isInbound ? cdr.DestBillingRateName : cdr.SourceBillingRateName;
            BillingRate = isInbound ? cdr.DestBillingRate : cdr.SourceBillingRate;
            BillingCost = isInbound ? cdr.DestBillingCost : cdr.SourceBillingCost;
            BillingDuration = isInbound ? cdr.DestBillingDuration : cdr.SourceBillingDuration;
            BillingGroup = !isInbound ? cdr.DestBillingGroup : cdr.SourceBillingGroup;

            RecordingUrl = cdr.RecordingUrl;
        }

        public override string ToString()
        {
            // BillingCost always prints with two decimals and a dot, so 1.5 shows as 1.50 under
            // any culture, while BillingRate uses the current culture's default format. A null
            // BillingDuration prints as 00:00:00 through the nullable overload.
            return "CallDBId={" + CallDBId.ToString().PadRight(6) + "}; " +
                   "PartyInfoDBId={" + ParticipantInfoDBId.ToString().PadRight(6) + "}; " +
                   "Role={" + Role.ToString().PadRight(3) + "}; " +
                   "IsInbound={" + (IsInbound ? "TRUE " : "FALSE").ToString() + "}; " +
                   "EndStatus={" + EndStatus.ToString().PadRight(3) + "}; " +
                   "FwdRsn={" + ForwardReason.ToString().PadRight(3) + "}; " +
                   "FailRsn={" + FailureReason.ToString().PadRight(3) + "}; " +
                   "StartTime={" + (StartTime?.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
                   "AnswrTime={" + (AnswerTime?.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
                   "EndTime={" + (EndTime?.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
                   "BillingCode={" + (BillingCode ?? "").PadRight(10) + "}; " +
                   "BillingRateName={" + (BillingRateName ?? "").PadRight(10) + "}; " +
                   "BillingRate={" + (BillingRate?.ToString() ?? "").PadRight(10) + "}; " +
                   "BillingCost={" + (BillingCost?.ToString("0.00", CultureInfo.InvariantCulture) ?? "").PadRight(10) + "}; " +
                   "BillingDur={" + BillingDuration.ToFullHoursMinutesSecondsString().PadRight(20) + "}; " +
                   "BillingGroup={" + (BillingGroup ?? "").PadRight(10) + "}; " +
                   "RecordingUrl={" + (RecordingUrl ?? "").PadRight(20) + "}; ";
        }
    }
}
