/*
 * Declares listing configured phone models and clearing unused firmware references.
 */
namespace _BRIVOLIA.Firmwares;

public interface IPhoneConfiguration
{
    System.Collections.Immutable.ImmutableHashSet<string> GetConfiguredPhoneModels();

    void CleanupFirmwares(string[] unusedFiles);
}
