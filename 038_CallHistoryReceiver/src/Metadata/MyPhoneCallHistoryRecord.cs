/*
 * Holds one party's view of a call for the call history: the owner and party, optional via
 * details, times, end status and call type, plus a fixed-width log line. The constructor sets
 * every property from its arguments, and ToString pads each value so that lines for different
 * records line up.
 */
using _BRIVOLIA.CallHistory;

namespace CallHistoryReceiver.Metadata
{
    public class MyPhoneCallHistoryRecord
    {
        public int CallDBId { get; set; } = -1;

        public string? DnOwner { get; set; }
        public string PartyDn { get; set; }
        public DNType PartyDnType { get; set; }
        public string PartyName { get; set; }
        public string PartyCallerId { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EstablishedTime { get; set; }
        public DateTime? EndTime { get; set; }
        public int EndStatus { get; set; }
        public int EndStatusHint { get; set; }
        public string PartyCRMContact { get; set; }

        /// <summary>
        /// ViaRole and ViaDNType are nullable, so a record can carry no via data.
        /// </summary>
        public int? ViaRole { get; set; }
        public string ViaDN { get; set; }
        public DNType? ViaDNType { get; set; }
        public string ViaDNName { get; set; }
        public string ViaCallerId { get; set; }
        public int CallType { get; set; } = -1;

        public MyPhoneCallHistoryRecord(int callDBId, int callType, string dnOwner, string partyDn, DNType partyDntype, string partyName, string partyCallerId, DateTime? startTime, DateTime? establishedTime, DateTime? endTime, int endStatus, int endStatusHint,
            string partyCRMContact, int? viaRole, string viaDN, DNType? viaDNType, string viaDNName, string viaCallerId)
        {
            CallDBId = callDBId;
            CallType = callType;
            DnOwner = dnOwner;
            PartyDn = partyDn;
            PartyDnType = partyDntype;
            PartyName = partyName;
            PartyCallerId = partyCallerId;
            StartTime = startTime;
            EstablishedTime = establishedTime;
            EndTime = endTime;
            EndStatus = endStatus;
            EndStatusHint = endStatusHint;
            PartyCRMContact = partyCRMContact;
            ViaRole = viaRole;
            ViaDN = viaDN;
            ViaDNType = viaDNType;
            ViaDNName = viaDNName;
            ViaCallerId = viaCallerId;
        }

        /// <summary>
        /// Each value is wrapped in braces and padded to a minimum width. PadRight never cuts, so a
        /// PartyDn of 1000 becomes "1000 " while 123456 widens its column. A missing time becomes
        /// 26 spaces, the length of the yyyy-MM-dd HH:mm:ss.ffffff form, and a null string prints
        /// as padding only. CallType and the Via fields are not part of the line.
        /// </summary>
        public override string ToString() =>
            "CallDBId={" + CallDBId.ToString().PadRight(6) + "}; " +
            "DnOwner={" + (DnOwner ?? "").PadRight(5) + "}; " +
            "PartyDn={" + (PartyDn ?? "").PadRight(5) + "}; " +
            "PartyDnType={" + PartyDnType.ToString().PadRight(12) + "}; " +
            "PartyName={" + (PartyName ?? "").PadRight(20) + "}; " +
            "PartyCallerId={" + (PartyCallerId ?? "").PadRight(20) + "}; " +
            "StartTime={" + (StartTime.HasValue ? StartTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26)) + "}; " +
            "EstablishedTime={" + (EstablishedTime.HasValue ? EstablishedTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26)) + "}; " +
            "EndTime={" + (EndTime.HasValue ? EndTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26)) + "}; " +
            "EndStatus={" + EndStatus.ToString().PadRight(5) + "}; " +
            "EndStatusHint={" + EndStatusHint.ToString().PadRight(5) + "}; " +
            "PartyCRMContact={" + (PartyCRMContact ?? "").PadRight(20) + "}; ";
    }
}
