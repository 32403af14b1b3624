/*
 * Gathers one packet's parse outputs into separate lists, each created empty so items can be added
 * at once without null checks.
 */
using CallHistoryReceiver.Metadata;
using System.Collections.Generic;
using System.Net.Sockets;

namespace CallHistoryReceiver;

public class PacketParserResult
{

    public List<Call> Calls { get; set; } = new List<Call>();
    public List<CDR> CDRs { get; set; } = new List<CDR>();
    /// <summary>
    /// Holds the same CDR type as finished records, so only the list they sit in marks them
    /// unfinished.
    /// </summary>
    public List<CDR> UnfinishedCDRs { get; set; } = new List<CDR>();

    public List<Recording> Recordings = new();
    public List<Recording> UnboundRecordings = new();
    public List<PartyChanged> PartyChangedList = new();
    public List<AttendedTransfer> AttendedTransferList = new();
    public List<Pickup> Pickups = new();
    public List<ICHEvent> Events { get; set; } = new List<ICHEvent>();
}
