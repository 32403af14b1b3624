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

    /// <summary>What happens to the ringing legs of a call that is dropped.</summary>
    public enum DropRingingAction
    {
        Default,
        Passthrough,
        Reject,
        Drop,
        DropCause,
    }

    /// <summary>A request to the media service of the DN (play music or a prompt, transfer...); arguments without a value are not sent.</summary>
    public CoreCommand ServiceCall(string dn, Dictionary<string, string> parameters) =>
        InvokeCommand("service-call", new Dictionary<string, string>((parameters ?? new()).Where(p => p.Value != null)) { ["dn"] = dn ?? "" });

    /// <summary>Starts (true) or pauses (false) the recording of a call on the DN.</summary>
    public CoreCommand RecordCall(int callId, string dn, bool record) =>
        InvokeCommand("record-call", new Dictionary<string, string> { ["callid"] = callId.ToString(), ["dn"] = dn ?? "", ["record"] = record ? "1" : "0" });

    public SpecialMenu[] GetSpecialMenus() => GetAll<SpecialMenu>();

    /// <summary>A call the core places itself (for instance to record a file by phone); recorded as a "make-call" command of that kind.</summary>
    public CoreCommand MakeCall(string kind, Dictionary<string, string> parameters) =>
        InvokeCommand("make-call", new Dictionary<string, string>((parameters ?? new()).Where(p => p.Value != null)) { ["kind"] = kind ?? "" });
}
