using Backend.Tests.Part046;
using CallFlow.CFD;
using Xunit;

namespace Backend.Tests.Part019;

/// <summary>The call-flow program's host (046), whose container holds the call-flow module (CfdAutofacModule).</summary>
public sealed class CfdHostFixture : IAsyncLifetime
{
    internal VeldeRiaHost Host { get; private set; }

    public CfdModule Module => Host.Resolve<CfdModule>();

    /// <summary>The prompt folder of the run (IVRPROMPTPATH): the flows' audio, temporary and cached files go under its Callflows folder.</summary>
    public static string PromptPath => SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("IVRPROMPTPATH");

    public async Task InitializeAsync()
    {
        Host = await VeldeRiaHost.StartAsync();
        if (string.IsNullOrEmpty(PromptPath))
            SOLLAVEX.Configuration.PhoneSystem.Root.SetParameter("IVRPROMPTPATH", Path.Combine(TestEnvironment.AppData, "Prompts"));
    }

    public async Task DisposeAsync() => await Host.StopAsync();
}
