/*
 * Carries the ids involved in a recorded party change: the call history ids and the original and
 * replacing party ids, plus a log line.
 */
namespace CallHistoryReceiver.Metadata
{
    public class PartyChanged
    {
        public string CallHistoryId { get; set; } = "";
        /// <summary>
        /// RootCallHistoryId is not a constructor argument and stays empty unless assigned
        /// afterwards.
        /// </summary>
        public string RootCallHistoryId { get; set; } = "";
        public string ReplacedByCallHistoryId { get; set; } = "";
        public string OriginalPartyId { get; set; } = "";
        public string ReplacedByPartyId { get; set; } = "";

        public PartyChanged(string callHistoryId, string replacedByCallHistoryId, string originalPartyId, string replacedByPartyId)
        {
            CallHistoryId = callHistoryId;
            ReplacedByCallHistoryId = replacedByCallHistoryId;
            OriginalPartyId = originalPartyId;
            ReplacedByPartyId = replacedByPartyId;
        }

        /// <summary>
        /// Call history ids print unpadded. A party id prints as 12 spaces only when it is null,
        /// and otherwise at its own length.
        /// </summary>
        public override string ToString() =>
            "RoolCallHistID={" + (RootCallHistoryId ?? "").ToString() + "}; " +
            "CallHistID={" + (CallHistoryId ?? "").ToString() + "}; " +
            "ReplByCallHistID={" + (ReplacedByCallHistoryId ?? "").ToString() + "}; " +
            "OrigPrtID={" + (OriginalPartyId ?? "".PadRight(12)) + "}; " +
            "RepByPrtID={" + (ReplacedByPartyId ?? "".PadRight(12)) + "}; ";
    }
}
