/*
 * Describes one recording, with its source participant id, URL, start and end times and call type,
 * plus a log line.
 */
namespace CallHistoryReceiver.Metadata
{
    public class Recording
    {
        /// <summary>
        /// DBId is not set by the constructor and stays -1 until assigned.
        /// </summary>
        public int DBId { set; get; } = -1;
        public int SourceParticipantDBId { set; get; }
        public string Url { set; get; } = "";
        public DateTime StartTime { set; get; }
        public DateTime EndTime { set; get; }
        public int CallType { set; get; }

        public Recording(int sourceParticipantDBId, string url, DateTime startTime, DateTime endTime, int callType)
        {
            SourceParticipantDBId = sourceParticipantDBId;
            Url = url;
            StartTime = startTime;
            EndTime = endTime;
            CallType = callType;
        }

        /// <summary>
        /// Both times are always printed because they are not nullable. The URL goes last without
        /// padding, so a long URL does not shift earlier columns. DBId is not printed.
        /// </summary>
        public override string ToString() =>
            "SrcPartDBId={" + SourceParticipantDBId.ToString().PadRight(6) + "}; " +
            "StartTime={" + (StartTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
            "EndTime={" + (EndTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff") ?? "".PadRight(26)) + "}; " +
            "CallType={" + CallType.ToString().PadRight(2) + "}; " +
            "Url={" + Url + "}; ";
    }
}
