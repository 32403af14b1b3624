// Stand-in for the configuration object model: a digital receptionist (IVR).
namespace SOLLAVEX.Configuration;

public class IVR : DN
{
    public string Name { get => Get<string>(); set => Set(value); }

    /// <summary>Where a call goes when the caller presses nothing.</summary>
    public DN TimeoutForwardDN { get => GetRef<DN>(); set => SetRef(value); }

    /// <summary>The key options (kept in the IVR).</summary>
    public IVRForward[] Forwards { get => GetChildren<IVRForward>(); set => SetChildren(value); }

    /// <summary>Seconds to wait for the caller's input.</summary>
    public ushort Timeout { get => Get<ushort>(); set => Set(value); }

    /// <summary>The menu prompt.</summary>
    public string PromptFilename { get => Get<string>(); set => Set(value); }

    /// <summary>What happens when the caller presses nothing.</summary>
    public IVRForwardType TimeoutForwardType { get => Get<IVRForwardType>(); set => Set(value); }

    /// <summary>The IVR looks callers up in the mail server's directory.</summary>
    public bool UseMSExchange { get => Get<bool>(); set => Set(value); }

    /// <summary>A new menu entry: what pressing <paramref name="input"/> does; kept in the IVR at its Save.</summary>
    public IVRForward CreateIVRForward(string input, IVRForwardType type, DN forwardDN, string customData)
    {
        Forwards = [.. Forwards, new IVRForward { Input = input, ForwardType = type, ForwardDN = forwardDN, CustomData = customData }];
        return Forwards[^1];
    }
}
