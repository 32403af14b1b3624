/*
 * Holds the identity, numbering, billing and CRM details of one party, with a fixed-width log
 * line. String identity fields start empty rather than null, DBId starts at -1 until assigned, and
 * billing values stay null until set.
 */
using System.Globalization;

namespace CallHistoryReceiver.Metadata
{
    public class ParticipantInfo
    {
        public int DBId { get; set; } = -1;
        public string Dn { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string FirstLastName { get; set; } = "";
        public string CallerNumber { get; set; } = "";
        public int DnClass { get; set; }
        public int DnType { get; set; }
        public string? DIDNumber { get; set; }
        public string? BillingCode { get; set; }
        public string? BillingRateName { get; set; }
        public double? BillingRate { get; set; }
        public double? BillingCost { get; set; }
        public TimeSpan? BillingDuration { get; set; }
        public string? BillingGroup { get; set; }
        public string? RecordingUrl { get; set; }
        public string CRMContact { get; set; } = "";

        public ParticipantInfo() { }

        public override string ToString()
        {
            // Every field is wrapped in braces and right-padded. PadRight only widens, so a Dn
            // longer than 5 characters widens its column. BillingCost uses two decimals with the
            // invariant culture, turning 2 into 2.00. BillingDuration and DBId are left out of the
            // line.
            return 
                "DN={" + (Dn ?? "").PadRight(5) + "}; " +
                "DispName={" + (DisplayName ?? "").PadRight(20) + "}; " +
                "FirstLastName={" + (FirstLastName ?? "").PadRight(20) + "}; " +
                "CallerNumber={" + (CallerNumber ?? "").PadRight(10) + "}; " +
                "DnClass={" + DnClass.ToString().PadRight(2) + "}; " +
                "DnType={" + DnType.ToString().PadRight(2) + "}; " +
                "DIDNo={" + (DIDNumber ?? "").PadRight(20) + "}; " +
                "BillingCode={" + (BillingCode ?? "").PadRight(10) + "}; " +
                "BillingRateName={" + (BillingRateName ?? "").PadRight(10) + "}; " +
                "BillingRate={" + (BillingRate?.ToString() ?? "").PadRight(10) + "}; " +
                "BillingCost={" + (BillingCost?.ToString("0.00", CultureInfo.InvariantCulture) ?? "").PadRight(10) + "}; " +
                "BillingGroup={" + (BillingGroup ?? "").PadRight(10) + "}; " +
                "RecordingUrl={" + (RecordingUrl ?? "").PadRight(20) + "}; " +
                "CRMContact={" + (CRMContact ?? "").PadRight(20) + "}; ";

        }
    }
}
