/*
 * Holds the CRM contact found for a caller number on one call-history id. The constructor sets all
 * three values, and the properties otherwise default to empty strings.
 */
namespace CallHistoryReceiver.Metadata
{
    public class CRMInfo
    {
        public string CallHistoryId { get; set; } = "";
        public string CallerNumber { get; set; } = "";
        public string CRMContact { get; set; } = "";

        public CRMInfo(string callHistoryId, string callerNumber, string crmContact)
        {
            CallHistoryId = callHistoryId;
            CallerNumber = callerNumber;
            CRMContact = crmContact;
        }
    }
}
