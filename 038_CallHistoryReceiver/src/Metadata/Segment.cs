/*
 * Describes one segment of a call between a source and a destination participant, identified by
 * database ids. It holds order and group numbers, times, type, an action id and an optional
 * ActionParticipantDBId. The constructor sets everything except DBId, which stays -1, and ToString
 * produces a padded log line.
 */
namespace CallHistoryReceiver.Metadata
{
    public class Segment
    {
        public int DBId { get; set; } = -1;
        public int CallDBId { get; set; }
        /// <summary>
        /// SeqOrder and SeqGroup are stored as given; nothing here checks their range or
        /// uniqueness.
        /// </summary>
        public int SeqOrder { get; set; }
        public int SeqGroup { get; set; }
        public int SourceParticipantDBId { get; set; }
        public int DestParticipantDBId { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int Type { get; set; }
        public int ActionId { get; set; }
        public int? ActionParticipantDBId { get; set; }

        public Segment(int callDBId, int seqOrder, int seqGroup, int sourceParticipantDBId, int destParticipantDBId, DateTime? startTime,
            DateTime? endTime, int type, int actionId, int? actionParticipantDBId)

        {
            CallDBId = callDBId;
            SeqOrder = seqOrder;
            SeqGroup = seqGroup;
            SourceParticipantDBId = sourceParticipantDBId;
            DestParticipantDBId = destParticipantDBId;
            StartTime = startTime;
            EndTime = endTime;
            Type = type;
            ActionId = actionId;
            ActionParticipantDBId = actionParticipantDBId;
        }


        /// <summary>
        /// Null times print as 26 spaces to keep the timestamp column width. A null
        /// ActionParticipantDBId prints as NULL padded to six characters, that is NULL followed by
        /// two spaces.
        /// </summary>
        public override string ToString() =>
            "CallDBId={" + CallDBId.ToString().PadRight(6) + "}; " +
            "SeqOrder={" + SeqOrder.ToString().PadRight(6) + "}; " +
            "SeqGroup={" + SeqGroup.ToString().PadRight(6) + "}; " +
            "SrcPartDBId={" + SourceParticipantDBId.ToString().PadRight(6) + "}; " +
            "DstPartDBId={" + DestParticipantDBId.ToString().PadRight(6) + "}; " +
            "StartTime={" + (StartTime?.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
            "EndTime={" + (EndTime?.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
            "Type={" + Type.ToString().PadRight(2) + "}; " +
            "ActionId={" + ActionId.ToString().PadRight(6) + "}; " +
            "ActionPartDBId={" + (ActionParticipantDBId?.ToString() ?? "NULL").PadRight(6) + "}; ";
    }
}
