// Stand-in for the configuration object model: what an IVR does with a call on timeout or a key.
// Stand-in for the configuration object model: what a digit pressed in a digital receptionist
// (IVR) does: go to a DN, hang up, play a custom prompt, fall back, or keep listening.
namespace SOLLAVEX.Configuration;

public enum IVRForwardType
{
    None,
    /// <summary>Nothing happens (the call stays in the IVR).</summary>
    DoNothings,
    ForwardType_DN,
    ForwardType_Disconnect,
    ForwardType_IVR_Custom,
    ForwardType_IVR_Fallback,
    ForwardType_Keep_Listening,
}
