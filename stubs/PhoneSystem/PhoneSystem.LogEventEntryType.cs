// Stand-in for the configuration object model: severity of an event log entry, and the ids of the
// system's own event templates.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public enum LogEventEntryType
    {
        Information,
        Warning,
        Error,
        Client,
        // kinds other parts report (025)
        SuccessAudit,
        SecurityAudit,
        CRMError,
        Success = Information,
    }

    /// <summary>Event ids of the system's own events (025's disk check).</summary>
    public enum LogEventTemplate
    {
        TooLittleDiskSpace = 10004,
    }
}
