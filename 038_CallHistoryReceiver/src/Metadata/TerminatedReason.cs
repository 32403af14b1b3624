/*
 * Termination reasons of a segment record that the call flow builder tests by name. A segment's
 * terminated.reason.int carries the failure codes of FailCode.
 */
namespace CallHistoryReceiver.Metadata;

public static class TerminatedReason
{
    /// <summary>
    /// The dialled number belongs to no destination.
    /// </summary>
    public const ulong NOA_UnallocatedNumber = (ulong)FailCode.TargetNotFound;
}
