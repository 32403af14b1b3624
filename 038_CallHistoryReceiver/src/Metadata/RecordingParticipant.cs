/*
 * Describes one party attached to a recording, linked by RecordingDBId and carrying the IsFrom
 * flag, and builds a padded log line.
 */
namespace CallHistoryReceiver.Metadata
{
    public class RecordingParticipant
    {
        /// <summary>
        /// DBId starts at -1 and is not set by the constructor.
        /// </summary>
        public int DBId { get; set; } = -1;
        public int RecordingDBId { get; set; }
        public int DnType { get; set; }
        public string Dn { get; set; } = "";
        public string CallerNumber { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string DIDNumber { get; set; } = "";
        public bool IsFrom { get; set; }
        public string? CRMContact { get; set; }

        public RecordingParticipant(int recordingDBId, int dnType, string dn, string callerNumber, string displayName, string didNumber, bool isFrom, string crmContact)
        {
            RecordingDBId = recordingDBId;
            DnType = dnType;
            Dn = dn;
            CallerNumber = callerNumber;
            DisplayName = displayName;
            DIDNumber = didNumber;
            IsFrom = isFrom;
            CRMContact = crmContact;
        }

        /// <summary>
        /// Dn and DisplayName must be non-null here because they are padded without a null
        /// fallback. CallerNumber, DIDNumber and CRMContact print as padding when null. IsFrom
        /// prints as TRUE or FALSE, both five characters wide.
        /// </summary>
        public override string ToString() =>
            "RecDBId={" + RecordingDBId.ToString().PadRight(6) + "}; " +
            "DNType={" + DnType.ToString().PadRight(6) + "}; " +
            "DN={" + Dn.PadRight(5) + "}; " +
            "CallerNum={" + (CallerNumber ?? "").PadRight(10) + "}; " +
            "DispName={" + DisplayName.PadRight(20) + "}; " +
            "DIDNo={" + (DIDNumber ?? "").PadRight(20) + "}; " +
            "IsFrom={" + (IsFrom ? "TRUE " : "FALSE").ToString() + "}; " +
            "CRMContact={" + (CRMContact ?? "").PadRight(20) + "}; ";
    }
}
