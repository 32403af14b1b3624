/*
 * The process-wide locks that keep creations of one kind apart: one for new DNs (a number is
 * allocated, then the DN saved) and one for new outbound rules (a priority is taken, then the rule
 * saved).
 */
namespace XAPI.Filters;

public sealed class CreateLockService
{
    /// <summary>Held while a DN is numbered and saved.</summary>
    public SemaphoreSlim DNCreate { get; } = new(1, 1);

    /// <summary>Held while an outbound rule is placed and saved.</summary>
    public SemaphoreSlim OutboundRuleCreate { get; } = new(1, 1);
}
