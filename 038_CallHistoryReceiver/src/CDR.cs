/*
 * Holds one call detail record as a flat set of nullable fields covering both parties, the start,
 * answer and end of the leg, the end reason, durations, billing and recordings. Nothing here fills
 * or checks the fields; ToString renders most of them as one fixed-width line for logs, printing
 * blanks for unset values so the columns stay aligned.
 */
using System;
using _BRIVOLIA.CallHistory;

namespace CallHistoryReceiver;
public class CDR
{
    public string CallId { get; set; }
    
    public DateTime? EventDateTime { get; set; }
    
    /// <summary>
    /// Not nullable, so an unset record holds 0 and ToString labels it UPD; only exactly 201 gives
    /// NEW.
    /// </summary>
    public ulong EventId { get; set; }
    
    public ulong? SegmentId { get; set; }
    
    public string SourcePartyId { get; set; }
    
    public string SourceCallerNumber { get; set; }
    
    public string SourceDN { get; set; }
    
    public EndpointType? SourceDNType { get; set; }
    
    public string SourceDisplayName { get; set; }
    
    public ePartyType? SourcePartyType { get; set; }
    
    public string DestPartyId { get; set; }
    
    public string DestCallerNumber { get; set; }
    
    public string DestDN { get; set; }

    public EndpointType? DestDNType { get; set; }
    
    public string DestDialing { get; set; }
    
    public string DestDIDNumber { get; set; }
    
    /// <summary>
    /// Each stage has an integer and a DateTime form, both nullable and set independently; nothing
    /// here keeps them in step.
    /// </summary>
    public ulong? StartedInt { get; set; }
    
    public DateTime? StartedDateTime { get; set; }
    
    public ulong? AnsweredInt { get; set; }
    
    public DateTime? AnsweredDateTime { get; set; }
    
    public ulong? TerminatedInt { get; set; }
    
    public DateTime? TerminatedDateTime { get; set; }
    
    public string TerminatedReason { get; set; }
    
    public ulong? TerminatedReasonId { get; set; }
    
    public string TerminatedPartyId { get; set; }
    
    /// <summary>
    /// Set separately from AnsweredDateTime; the class does not derive one from the other.
    /// </summary>
    public bool? IsAnswered { get; set; }
    
    /// <summary>
    /// Durations are stored as given; no field here is computed from the start, answer or end
    /// times.
    /// </summary>
    public TimeSpan? RingDuration { get; set; }
    
    public TimeSpan? TalkDuration { get; set; }
    
    public TimeSpan? QueueWaitDuration { get; set; }
    
    public string BillingCode { get; set; }
    
    public string BillingRateName { get; set; }
    
    public double? BillingRate { get; set; }
    
    public double? BillingCost { get; set; }
    
    public TimeSpan? BillingDuration { get; set; }
    
    public string BillingGroup { get; set; }
    
    public string RecordingUrl { get; set; }
    
    /// <summary>
    /// Plain int, so it defaults to 0; ToString does not print it, nor the durations, billing or
    /// recording fields.
    /// </summary>
    public int SeqOrder { get; set; }
    

    /// <summary>
    /// For Debug purposes only
    /// </summary>
    public override string ToString()
    {
        // The tripled braces wrap each value in literal braces, e.g. CallID={abc}; party ids are
        // padded to twelve characters like the other text fields, and a null DN type falls back
        // to the enum value 15.
        return $"CallID={{{(CallId ?? "")}}}; " +
               $"EvtDT={{{(EventDateTime.HasValue ? EventDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
               $"EvtID={{{EventId}}}; " +
               $"SegType={{{(EventId == 201 ? "NEW" : "UPD")}}}; " +
               $"SegID={{{(SegmentId.HasValue ? SegmentId.Value.ToString() : "").PadRight(6)}}}; " +
               $"SrcPrtID={{{(SourcePartyId ?? "").PadRight(12)}}}; " +
               $"SrcCallerNum={{{(SourceCallerNumber ?? "").PadRight(10)}}}; " +
               $"SrcDN={{{(SourceDN ?? "").PadRight(5)}}}; " +
               $"SrcDNType ={{{(SourceDNType ?? (EndpointType)15).ToString().PadRight(11)}}}; " +
               $"SrcDispName={{{(SourceDisplayName ?? "").PadRight(20)}}}; " +
               $"SrcPrtType={{{(SourcePartyType ?? 0).ToString().PadRight(11)}}}; " +
               $"DstPrtID={{{(DestPartyId ?? "").PadRight(12)}}}; " +
               $"DstCallerNum={{{(DestCallerNumber ?? "").PadRight(10)}}}; " +
               $"DstDN={{{(DestDN ?? "").PadRight(5)}}}; " +
               $"DstDNType={{{(DestDNType ?? (EndpointType)15).ToString().PadRight(11)}}}; " +
               $"DestDialing={{{(DestDialing ?? "").PadRight(20)}}}; " +
               $"DestDIDNo={{{(DestDIDNumber ?? "").PadRight(20)}}}; " +
               $"StartedInt={{{(StartedInt.HasValue ? StartedInt.Value.ToString() : "".PadLeft(18))}}}; " +
               $"StartedDT={{{(StartedDateTime.HasValue ? StartedDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
               $"AnsweredInt={{{(AnsweredInt.HasValue ? AnsweredInt.Value.ToString() : "".PadLeft(18))}}}; " +
               $"AnsweredDT={{{(AnsweredDateTime.HasValue ? AnsweredDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
               $"TerminatedInt={{{(TerminatedInt.HasValue ? TerminatedInt.Value.ToString() : "".PadRight(18))}}}; " +
               $"TerminatedDT={{{(TerminatedDateTime.HasValue ? TerminatedDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff") : "".PadRight(26))}}}; " +
               $"TerminatedPrtID={{{(TerminatedPartyId ?? "").PadRight(12)}}}; " +
               $"TerminatedRsn={{{(TerminatedReason ?? "").PadRight(20)}}}; " +
               $"TerminatedRsnID={{{(TerminatedReasonId.HasValue ? TerminatedReasonId.Value.ToString() : "").PadRight(2)}}}; ";
    }
    
    
    
    /// <summary>
    /// Starts as an empty list for each record and has no public setter, so callers add to it
    /// rather than replace it; ToString does not include it.
    /// </summary>
    public System.Collections.Generic.List<Recording> Recordings { get; private set; } = new();
}
