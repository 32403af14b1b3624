/*
 * Pairs an original party id with the id given as ByPartyId and prints both for the log; a null id
 * shows as 12 spaces.
 */
namespace CallHistoryReceiver.Metadata
{
    public class Pickup
    {
        public string OriginalPartyId { get; set; } = "";
        public string ByPartyId { get; set; } = "";

        public Pickup(string originalPartyId, string byPartyId)
        {
            OriginalPartyId = originalPartyId;
            ByPartyId = byPartyId;
        }

        public override string ToString() =>
            "OrigPrtID={" + (OriginalPartyId ?? "".PadRight(12)) + "}; " +
            "ByPrtID={" + (ByPartyId ?? "".PadRight(12)) + "}; ";
    }
}
