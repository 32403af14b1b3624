// Stand-in for the phone system's agent library: one event-log entry, handed to ReportLogEvents.
namespace SOLLAVEX.PBXAgent;

public class SOLLAVEXLogEvent
{
    public SOLLAVEXLogEvent(string source, bool notify)
    {
        this.source = source;
        this.notify = notify;
    }

    public string source;
    public bool notify;
    public SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType entrytype;
    public int eventid;
    public string groupnumber;
    public string[] prms;
}
