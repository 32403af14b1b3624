/*
 * Two-way presence mapping between phone-system profiles and cloud-suite presence states, plus a
 * flag for pushing busy state to the cloud suite, compared by value.
 */
using System.Linq;

namespace Graph.Access.Configuration;

public class StatusSyncConfiguration
{
    public PbxToM365Binding[] PBXToM365Bindings { get; set; } = Array.Empty<PbxToM365Binding>();
    public M365ToPbxBinding[] M365ToPbxBindings { get; set; } = Array.Empty<M365ToPbxBinding>();
    public bool PBXToM365Busy { get; set; }

    public override bool Equals(object? obj)
    {
        return obj is StatusSyncConfiguration p && Equals(p);
    }

    public bool Equals(StatusSyncConfiguration p)
    {
        // SequenceEqual is order-sensitive and the bindings are records, so the same bindings
        // listed in another order compare unequal.
        return PBXToM365Bindings.SequenceEqual(p.PBXToM365Bindings) && M365ToPbxBindings.SequenceEqual(p.M365ToPbxBindings) && PBXToM365Busy == p.PBXToM365Busy;
    }

    public override int GetHashCode() => base.GetHashCode();
}

public enum SynchronizedPbxProfile
{
    /// <summary>
    /// Numbering starts at 1, so an unset enum value of 0 names no member.
    /// </summary>
    Available = 1,
    OutOfOffice,
    Away,
}

public enum SynchronizedM365Profile
{
    Available = 1,
    Busy,
    Away,
    AvailableIdle,
    BusyIdle,
    DoNotDisturb,
    BeRightBack,
    InMeeting,
    InCall,
}

public record PbxToM365Binding
{
    public SynchronizedPbxProfile From { get; set; }
    public SynchronizedM365Profile To { get; set; }
}

public record M365ToPbxBinding
{
    public SynchronizedM365Profile From { get; set; }
    public SynchronizedPbxProfile To { get; set; }
}
