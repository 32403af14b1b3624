// Stand-in for the configuration object model: severity of an event log entry.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public enum LogEventEntryType
    {
        Information,
        Warning,
        Error,
        Client,
        SuccessAudit,
        CRMError,
    }
}
