// Stand-in for the configuration object model: presence status of a user extension.
namespace SOLLAVEX.Configuration;

public enum UserStatusType
{
    Available,
    Busy,
    DND = Busy,
    Do_not_disturb = Busy,
}
