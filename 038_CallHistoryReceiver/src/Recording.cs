/*
 * Carries one recording file reference for an event, segment and party, and formats it as a
 * fixed-width log line.
 */
namespace CallHistoryReceiver;

public class Recording
{
    public DateTime? EventDateTime { get; set; }
    public ulong EventId { get; set; }
    public ulong? SegmentId { get; set; }
    public ulong Ison { get; set; }
    public string PartyId { get; set; }
    public string PartyDN { get; set; }
    public string FileName { get; set; }

    public override string ToString()
    {
        // A missing timestamp is padded to 26 spaces, the width of the formatted date, so columns
        // stay aligned; a null SegmentId prints as empty braces.
        return
            $"EvtDT={{{(EventDateTime.HasValue ? EventDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
            $"EvtID={{{EventId}}}; " +
            $"SegID={{{SegmentId.ToString()}}}; " +
            $"Ison={{{Ison}}}; " +
            $"PrtID={{{(PartyId ?? "").PadRight(12)}}}; " +
            $"File={{{(FileName ?? "").PadRight(100)}}}; ";
    }
}
