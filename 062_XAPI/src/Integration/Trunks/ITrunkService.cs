/*
 * Sets up a trunk at a provider and the phone system's line for it; registered keyed by the
 * provider's TrunkType.
 */
namespace _BRIVOLIA.Integration.Trunks;

public interface ITrunkService
{
    Task<CreatedTrunk> CreateTrunk(string trunkNumber, CancellationToken cancellationToken);
}
