/*
 * Holds one attended-transfer event: the call and party it was recorded on, plus the original and
 * joining call and party it links, and formats them as a single log line. The constructor fills
 * every field except RootCallHistoryId, which stays empty until assigned afterwards.
 */
using System;

namespace CallHistoryReceiver.Metadata
{
    public class AttendedTransfer
    {
        public string CallHistoryId { get; set; } = "";

        public string RootCallHistoryId { get; set; } = "";

        public DateTime EventDateTime { get; set; }

        public string PartyId { get; set; } = "";

        public string OriginalCallHistoryId { get; set; } = "";

        public string OriginalPartyId { get; set; } = "";

        public string JoiningCallHistoryId { get; set; } = "";

        public string JoiningPartyId { get; set; } = "";

        public AttendedTransfer(string callHistoryId, DateTime eventDateTime, string partyId,
            string originalCallHistoryId, string originalPartyId, string joiningCallHistoryId, string joiningPartyId)
        {
            this.CallHistoryId = callHistoryId;
            this.EventDateTime = eventDateTime;
            this.PartyId = partyId;

            this.OriginalCallHistoryId = originalCallHistoryId;
            this.OriginalPartyId = originalPartyId;

            this.JoiningCallHistoryId = joiningCallHistoryId;
            this.JoiningPartyId = joiningPartyId;
        }

        /// <summary>
        /// A null ID prints as empty braces; a null party ID prints as twelve spaces, but a
        /// non-null one is written unpadded, because PadRight binds only to the fallback literal.
        /// The format yyyy-MM-dd HH:mm:ss.ffffff always yields 26 characters, so the pad on the
        /// timestamp never changes the text.
        /// </summary>
        public override string ToString()
        {
            return "RoolCallHistID={" + (RootCallHistoryId ?? "").ToString() + "}; " +
                   "CallHistID={" + (CallHistoryId ?? "").ToString() + "}; " +
                   "EvtDT={" + EventDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff").PadRight(26) + "}; " +
                   "PrtID={" + (PartyId ?? "".PadRight(12)) + "}; " +
                   "OrigCallHistID={" + (OriginalCallHistoryId ?? "").ToString() + "}; " +
                   "OrigPrtID={" + (OriginalPartyId ?? "".PadRight(12)) + "}; " +
                   "JoinCallHistID={" + (JoiningCallHistoryId ?? "").ToString() + "}; " +
                   "JoinPrtID={" + (JoiningPartyId ?? "".PadRight(12)) + "}; ";
        }
    }
}
