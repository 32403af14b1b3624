// Stand-in for the configuration object model: the kind of digital receptionist as stored in its
// IVRTYPE property by older versions.
namespace SOLLAVEX.Configuration;

public enum LegacyIVRType
{
    Default,
    CodeBased,
    ScriptBased,
    Biometrics,
}
