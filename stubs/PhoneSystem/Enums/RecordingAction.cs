// Stand-in for the configuration object model: recording state of a call leg.
namespace SOLLAVEX.Configuration;

public enum RecordingAction
{
    None,
    Active,
    Stop,
}
