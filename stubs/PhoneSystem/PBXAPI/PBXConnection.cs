// Stand-in for the phone system's call-control interface (SOLLAVEX.PBXAPI): the connection to the
// core, here only its barge-in modes.
namespace SOLLAVEX.PBXAPI;

public static class PBXConnection
{
    public enum BargeInMode
    {
        Listen,
        Whisper,
        BargeIn,
    }
}
