// Stand-in for the configuration object model: commands to the phone system's core. No core is
// reached: each command is kept as a CoreCommand record (and so notified like any change).
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public CoreCommand InvokeCommand(string command, Dictionary<string, string> args)
    {
        var request = New<CoreCommand>();
        request.Time = DateTime.UtcNow;
        request.Name = command;
        request.Args = args ?? new();
        request.Save();
        return request;
    }

    public SpecialMenu[] GetSpecialMenus() => GetAll<SpecialMenu>();
}
