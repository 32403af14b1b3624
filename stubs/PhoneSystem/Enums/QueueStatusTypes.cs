// Stand-in for the configuration object model: the values of a profile's ForceQueueStatus
// (FwdProfile.QueueStatusCodeType) under the names the user-client server compares them by.
namespace SOLLAVEX.Configuration;

public static class QueueStatusTypes
{
    public const int Logged_off = (int)FwdProfile.QueueStatusCodeType.qscLogout;
    public const int Logged_in = (int)FwdProfile.QueueStatusCodeType.qscLogin;
}

public static class ForceQueue
{
    public const int ForceOff = (int)FwdProfile.QueueStatusCodeType.qscLogout;
}
