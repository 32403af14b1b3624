// Stand-in for the configuration object model: whether the voicemail menu reads out a message's
// date and time, and on which clock.
namespace SOLLAVEX.Configuration;

public enum VMPlayMsgDateTimeType
{
    None,
    Hours12,
    Hours24,
}
