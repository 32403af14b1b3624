/*
 * Holds the map from service name to the temporary file that Run wrote for it.
 */
namespace XAPI.Services.Metrics;

public sealed class TemporaryDumpPaths
{
    public required IReadOnlyDictionary<string, string> PathByServiceName { get; init; }
}
