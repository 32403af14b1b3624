// Stand-in for the configuration object model: an entry of the phone system's event log
// (ReportLogEvent).
namespace SOLLAVEX.Configuration;

public class EventLogEntry : OMObject
{
    public override string EntityName => "EVENTLOG";

    public DateTime Time { get => Get<DateTime>(); set => Set(value); }

    public PhoneSystem.LogEventEntryType Type { get => Get<PhoneSystem.LogEventEntryType>(); set => Set(value); }

    public string Source { get => Get<string>(); set => Set(value); }

    public int EventId { get => Get<int>(); set => Set(value); }

    public string GroupNumber { get => Get<string>(); set => Set(value); }

    public string[] Args { get => Get<string[]>(); set => Set(value); }

    /// <summary>The event is to be sent to the administrators.</summary>
    public bool Notify { get => Get<bool>(); set => Set(value); }
}
