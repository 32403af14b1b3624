using Backend.Tests.Part046;
using CallFlow.CFD;
using Xunit;

namespace Backend.Tests.Part019;

/// <summary>The call-flow program's host (046), whose container holds the call-flow module (CfdAutofacModule).</summary>
public sealed class CfdHostFixture : IAsyncLifetime
{
    internal VeldeRiaHost Host { get; private set; }

    public CfdModule Module => Host.Resolve<CfdModule>();

    public async Task InitializeAsync() => Host = await VeldeRiaHost.StartAsync();

    public async Task DisposeAsync() => await Host.StopAsync();
}
