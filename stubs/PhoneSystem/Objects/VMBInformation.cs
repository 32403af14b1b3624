// Stand-in for the configuration object model: the voicemail box counters of a DN (all and new
// messages).
namespace SOLLAVEX.Configuration;

public readonly record struct VMBInformation(int Total, int New);
