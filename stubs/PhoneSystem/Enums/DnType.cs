// Stand-in for the configuration object model: the kind of DN that owns a leg of a live call.
namespace SOLLAVEX.Configuration;

public enum DnType
{
    Unknown,
    Extension,
    RingGroup,
    VoicemailAccess,
}
