// Stand-in for the configuration object model: the phone system's event log. An event is kept
// as an EventLogEntry record (and so notified like any change).
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public void ReportLogEvent(LogEventEntryType type, string source, int eventId, string groupNumber, string[] args, bool notify = true)
    {
        var entry = New<EventLogEntry>();
        entry.Time = DateTime.UtcNow;
        entry.Type = type;
        entry.Source = source;
        entry.EventId = eventId;
        entry.GroupNumber = groupNumber;
        entry.Args = args ?? [];
        entry.Notify = notify;
        entry.Save();
    }

    /// <summary>An event not bound to a group.</summary>
    public void ReportLogEvent(LogEventEntryType type, string source, int eventId, string[] args, bool notify = true) =>
        ReportLogEvent(type, source, eventId, null, args, notify);

    /// <summary>An event not bound to a group, its arguments listed.</summary>
    public void ReportLogEvent(LogEventEntryType type, string source, int eventId, params string[] args) =>
        ReportLogEvent(type, source, eventId, null, args, true);

    /// <summary>An event of the group (null: none) with its one argument.</summary>
    public void ReportLogEvent(LogEventEntryType type, string source, int eventId, string groupNumber, string arg) =>
        ReportLogEvent(type, source, eventId, groupNumber, [arg], true);

    /// <summary>Several events, each as ReportLogEvent keeps one.</summary>
    public void ReportLogEvents(SOLLAVEX.PBXAgent.SOLLAVEXLogEvent[] events)
    {
        foreach (var e in events)
            ReportLogEvent(e.entrytype, e.source, e.eventid, e.groupnumber, e.prms, e.notify);
    }
}
