// Stand-in for the configuration object model: a command to the phone system's core (reboot a
// phone...), as InvokeCommand would send it; nothing is executed.
namespace SOLLAVEX.Configuration;

public class CoreCommand : OMObject
{
    public override string EntityName => "COMMAND";

    public DateTime Time { get => Get<DateTime>(); set => Set(value); }

    public string Name { get => Get<string>(); set => Set(value); }

    public Dictionary<string, string> Args { get => Get<Dictionary<string, string>>(); set => Set(value); }
}
