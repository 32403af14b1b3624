// Stand-in for the configuration object model: an agent's log-in state in its queues.
namespace SOLLAVEX.Configuration;

public enum QueueStatusType
{
    qsLoggedOut,
    qsLoggedIn,
    LoggedIn = qsLoggedIn,
    Logged_In = qsLoggedIn,
    Login = qsLoggedIn,
    QM_EnabledOn = qsLoggedIn,
    Logout = qsLoggedOut,
    Available = qsLoggedIn,
    StaticallyLoggedOff = qsLoggedOut,
    LoggedOut = qsLoggedOut,
}
