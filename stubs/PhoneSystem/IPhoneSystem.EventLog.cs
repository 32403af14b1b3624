// Stand-in for the configuration object model: IPhoneSystem members of area EventLog (see PhoneSystem.EventLog.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    void ReportLogEvent(PhoneSystem.LogEventEntryType type, string source, int eventId, string groupNumber, string[] args, bool notify = true);

    void ReportLogEvent(PhoneSystem.LogEventEntryType type, string source, int eventId, string[] args, bool notify = true);

    void ReportLogEvent(PhoneSystem.LogEventEntryType type, string source, int eventId, params string[] args);

    void ReportLogEvent(PhoneSystem.LogEventEntryType type, string source, int eventId, string groupNumber, string arg);

    void ReportLogEvents(SOLLAVEX.PBXAgent.SOLLAVEXLogEvent[] events);
}
