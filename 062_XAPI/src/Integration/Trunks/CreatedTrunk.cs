/*
 * A trunk a provider service set up: the phone system's external line, not yet saved, released
 * with this object.
 */
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Integration.Trunks;

public sealed class CreatedTrunk(ExternalLine trunk) : IDisposable
{
    public ExternalLine Trunk { get; } = trunk;

    public void Dispose() => Trunk.Dispose();
}
