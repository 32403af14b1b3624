// Stand-in for the configuration object model: how a group handles its calls, as flags that
// combine (no flag set is the plain handling).
namespace SOLLAVEX.Configuration;

[Flags]
public enum CallHandlingFlags
{
    None = 0,
}
