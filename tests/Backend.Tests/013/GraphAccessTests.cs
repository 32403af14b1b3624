/*
 * Joins GraphAccessModule as the programs do, on Autofac with the shared phone system
 * configuration and an HTTP client factory. Every request from that factory ends in a handler that
 * records it and refuses it. The configuration repository keeps its JSON in OFFICE365_CONFIG and
 * raises Updated after a write, after NotifyConfig, or after a direct change of the parameter.
 * Tests wait on that event, with a ten-second limit, before reading. The sign-in tests can check
 * which token endpoint is asked, and with what, because each request is logged before the refusal.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Autofac;
using ExtensionUtils;
using Graph.Access;
using Graph.Access.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part013;

/// <summary>The part as the programs join it: GraphAccessModule over the phone system and an HTTP client factory.</summary>
public sealed class GraphAccessTests : IDisposable
{
    /// <summary>
    /// Every configuration parameter the repository or the certificate helpers write; Dispose
    /// clears each of them so the next test starts unconfigured.
    /// </summary>
    private static readonly string[] Parameters =
        ["OFFICE365_CONFIG", "OFFICE365_CERT", "OFFICE365_CERT_PASSWORD", "OFFICE365_NOTIF_CERT", "OFFICE365_NOTIF_CERT_PASSWORD"];

    /// <summary>
    /// One handler per test instance records all traffic from clients the factory makes.
    /// </summary>
    private readonly SignInServiceStop _http = new();
    private readonly ServiceProvider _services;
    private readonly IContainer _container;
    private readonly IPhoneSystem _ps = PhoneSystem.Root;

    public GraphAccessTests()
    {
        var services = new ServiceCollection();
        // Every outgoing request ends here: the sign-in service is an outside server.
        services.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => _http);
        _services = services.BuildServiceProvider();
        var builder = new ContainerBuilder();
        builder.RegisterInstance(_services.GetRequiredService<IHttpClientFactory>());
        // The open generic registration gives every ILogger<T> a NullLogger<T>.
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.Register<IPhoneSystem>(_ => PhoneSystem.Root);
        builder.RegisterModule<GraphAccessModule>();
        // The container is built after the module is registered, so the module's components
        // resolve from it alongside the instances above.
        _container = builder.Build();
    }

    public void Dispose()
    {
        // The container goes first, then the service provider that owns the HTTP client factory
        // the container holds, and only then are the parameters cleared.
        _container.Dispose();
        _services.Dispose();
        foreach (var name in Parameters)
            _ps.DeleteParameter(name, null);
    }

    /// <summary>
    /// Resolved on each use; the event handlers the tests attach go onto whatever instance this
    /// returns.
    /// </summary>
    private IMicrosoft365ConfigurationRepository Repository => _container.Resolve<IMicrosoft365ConfigurationRepository>();

    private static Task<Microsoft365Configuration> Wait(TaskCompletionSource<Microsoft365Configuration> updated)
        => updated.Task.WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Subscribes before the change that should trigger the event, so a fast raise is not missed.
    /// TrySetResult lets later raises pass without throwing.
    /// </summary>
    private TaskCompletionSource<Microsoft365Configuration> OnUpdated()
    {
        var updated = new TaskCompletionSource<Microsoft365Configuration>();
        Repository.Updated += (_, e) => updated.TrySetResult(e.Configuration);
        return updated;
    }

    /// <summary>
    /// Sets tenant and application id and waits until the repository has taken the write. It then
    /// stores a new self-signed access certificate, which the token tests need for the client
    /// assertion.
    /// </summary>
    private async Task Configure(string tenantId, string applicationId)
    {
        var updated = OnUpdated();
        // ReadFreshConfig gives an object to edit and write back.
        var config = Repository.ReadFreshConfig();
        config.TenantId = tenantId;
        config.Public.ApplicationId = applicationId;
        Repository.WriteConfig(config);
        await Wait(updated);
        var (cert, key) = Microsoft365AuthorizationToolkit.GenerateSelfSignedX509Certificate();
        Microsoft365AuthorizationToolkit.SaveAccessCertificate(_ps, cert, key);
    }

    [Fact]
    public async Task WriteConfig_StoresParameter_RaisesUpdated_AndReadConfigFollows()
    {
        var updated = OnUpdated();
        var config = Repository.ReadFreshConfig();
        config.TenantId = "tenant-1";
        config.Public.ApplicationId = "app-1";
        config.Public.ADUsers.IsEnabled = true;
        config.Public.ADUsers.EnableSSO = true;
        config.Public.ADUsers.SyncType = SyncType.SyncSelected;
        config.Public.ADUsers.SelectedUsers.Add("a@example.com");
        config.Public.ADUsers.StatusSyncConfiguration.PBXToM365Bindings =
            [new PbxToM365Binding { From = SynchronizedPbxProfile.Away, To = SynchronizedM365Profile.BeRightBack }];

        // WriteConfig returns the parameter text from before and after the write.
        var (old, written) = Repository.WriteConfig(config);

        // There is no earlier configuration, so the old text is empty.
        Assert.True(string.IsNullOrEmpty(old));
        Assert.Equal(written, _ps.GetParameterValue("OFFICE365_CONFIG"));
        // The event carries a configuration equal by value to the one written.
        Assert.Equal(config, await Wait(updated));
        var read = Repository.ReadConfig();
        Assert.Equal(config, read);
        // The principal name is matched without regard to case: "A@" against the selected "a@".
        Assert.True(read.Public.ADUsers.IsUserPrincipalNameEnabled("A@example.com"));
        // With tenant, application and SSO set, web-client sign-in is on outside multicompany
        // mode.
        Assert.True(Repository.IsWebclientSignInEnabled(isMulticompany: false));
        // Writing the read configuration back reports the previous write's text as old.
        Assert.Equal(written, Repository.WriteConfig(read).old);
    }

    [Fact]
    public async Task NotifyConfig_RaisesUpdated_NotifyCache_RaisesResetCacheOnly()
    {
        var updated = OnUpdated();
        var reset = new TaskCompletionSource();
        var updates = 0;
        Repository.Updated += (_, _) => Interlocked.Increment(ref updates);
        Repository.ResetCache += (_, _) => reset.TrySetResult();

        // NotifyCache raises ResetCache and not Updated, so the counter is still 0 once the reset
        // has arrived.
        Repository.NotifyCache();
        await reset.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0, updates);

        // NotifyConfig raises Updated.
        Repository.NotifyConfig();
        Assert.NotNull(await Wait(updated));
    }

    [Fact]
    public async Task MalformedParameter_ReloadsAsDefaultConfiguration()
    {
        await Configure("tenant-1", "app-1");
        var updated = OnUpdated();

        // Written straight into the parameter, bypassing WriteConfig; the repository still notices
        // the change and reloads.
        _ps.SetParameter("OFFICE365_CONFIG", "{ not json");

        // Unparseable JSON reloads as the default configuration rather than keeping the last good
        // one.
        Assert.Equal(new Microsoft365Configuration(), await Wait(updated));
        // The default tenant is the empty string, not null.
        Assert.Equal(string.Empty, Repository.ReadConfig().TenantId);
    }

    [Fact]
    public void Equality_SeesEveryPublicSetting()
    {
        // Equality compares values, so two defaults are equal.
        Assert.Equal(new Microsoft365Configuration(), new Microsoft365Configuration());
        Microsoft365Configuration[] changed =
        [
            new() { TenantId = "t" },
            new() { Public = { ApplicationId = "a" } },
            new() { Public = { ADUsers = { EnableSSO = true } } },
            new() { Public = { ADUsers = { SyncEvents = true } } },
            new() { Public = { ADUsers = { SyncGuestUsers = true } } },
            new() { Public = { ADUsers = { SyncPersonalContacts = true } } },
            new() { Public = { ADUsers = { SetTeamsPresence = true } } },
            new() { Public = { ADUsers = { StatusSyncConfiguration = { PBXToM365Busy = true } } } },
            new() { Public = { ADUsers = { SelectedUsers = { "u@example.com" } } } },
            new() { Public = { SharedMailboxesSync = { IsEnabled = true } } },
        ];
        // Each entry differs from the default in one public setting, so each must compare unequal.
        foreach (var config in changed)
            Assert.NotEqual(new Microsoft365Configuration(), config);
    }

    [Fact]
    public async Task SignIn_NeedsApplication_AndOutsideMulticompanyTenantAndSso()
    {
        var config = new Microsoft365Configuration { Public = { ApplicationId = "app-1" } };
        // In multicompany mode the application id alone is enough. Outside it the tenant is needed
        // too, and without an application id neither mode counts as configured.
        Assert.True(config.IsSignInConfigured(isMulticompany: true));
        Assert.False(config.IsSignInConfigured(isMulticompany: false));
        config.TenantId = "tenant-1";
        Assert.True(config.IsSignInConfigured(isMulticompany: false));
        config.Public.ApplicationId = "";
        Assert.False(config.IsSignInConfigured(isMulticompany: true));

        await Configure("tenant-1", "app-1");
        // Configure leaves SSO off, so web-client sign-in stays off outside multicompany mode,
        // while multicompany mode allows it.
        Assert.False(Repository.IsWebclientSignInEnabled(isMulticompany: false));
        Assert.True(Repository.IsWebclientSignInEnabled(isMulticompany: true));
    }

    [Fact]
    public void UserSelection_ModesAndDisabled()
    {
        var users = new ADUsersSyncConfiguration { IsEnabled = true, SelectedUsers = { "a@example.com" } };
        // With the default sync type every user passes, selected or not.
        Assert.True(users.IsUserPrincipalNameEnabled("b@example.com"));
        users.SyncType = SyncType.SyncAllUsersExceptSelected;
        // Selection entries are matched without regard to case.
        Assert.False(users.IsUserPrincipalNameEnabled("A@example.com"));
        Assert.True(users.IsUserPrincipalNameEnabled("b@example.com"));
        users.SyncType = SyncType.SyncSelected;
        Assert.True(users.IsUserPrincipalNameEnabled("a@example.com"));
        Assert.False(users.IsUserPrincipalNameEnabled("b@example.com"));
        users.IsEnabled = false;
        // Disabling the sync turns every user off whatever the mode.
        Assert.False(users.IsUserPrincipalNameEnabled("a@example.com"));
    }

    [Fact]
    public void NotificationCertificate_SavedAndLoadedWithItsPrivateKey()
    {
        // Nothing is saved yet, so reading the notification certificate throws.
        Assert.ThrowsAny<Exception>(() => Microsoft365AuthorizationToolkit.GetNotificationCertValue(_ps));
        var (cert, key) = Microsoft365AuthorizationToolkit.GenerateSelfSignedX509Certificate();

        Microsoft365AuthorizationToolkit.SaveNotifCertificate(_ps, cert, key);
        var loaded = Microsoft365AuthorizationToolkit.GetNotificationCertValue(_ps);

        // GetSerialNumber returns the serial least significant byte first. Reversing it and
        // dropping leading zero bytes gives the unsigned big-endian form that ToByteArrayUnsigned
        // produces.
        Assert.Equal(cert.SerialNumber.ToByteArrayUnsigned(), loaded.GetSerialNumber().Reverse().SkipWhile(b => b == 0).ToArray());
        // The generated certificate stays valid for at least a month.
        Assert.True(loaded.NotAfter > DateTime.Now.AddMonths(1));
        var secret = RandomNumberGenerator.GetBytes(32);
        var encrypted = loaded.GetRSAPublicKey()!.Encrypt(secret, RSAEncryptionPadding.OaepSHA1);
        // Encrypting with the public key and decrypting with the loaded private key shows that the
        // key saved with the certificate belongs to it.
        Assert.Equal(secret, loaded.GetRSAPrivateKey()!.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA1));
        // Saving the notification certificate leaves the access certificate unset.
        Assert.ThrowsAny<Exception>(() => Microsoft365AuthorizationToolkit.GetAccessCertValue(_ps));
    }

    [Fact]
    public async Task TokenManager_AsksTenantTokenEndpoint_WithApplicationAndCertificate()
    {
        await Configure("tenant-1", "app-1");
        var manager = _container.Resolve<IMicrosoft365AccessTokenManager>();

        // The handler's 400 invalid_client reply reaches the caller as an MsalServiceException.
        await Assert.ThrowsAsync<MsalServiceException>(() => manager.GetAsync());

        // Assert.Single requires exactly one request to a token endpoint, so a retry would fail
        // the test.
        var request = Assert.Single(_http.Requests, r => r.Uri.AbsolutePath.EndsWith("/oauth2/v2.0/token"));
        // The endpoint path carries the configured tenant.
        Assert.Equal("https://login.microsoftonline.com/tenant-1/oauth2/v2.0/token", request.Uri.ToString());
        Assert.Contains("client_id=app-1", request.Body);
        // The request carries the application id as client_id and a client_assertion, the
        // certificate-based credential of the OAuth client flow.
        Assert.Contains("client_assertion=", request.Body);
    }

    [Fact]
    public async Task GraphClients_GetTokenFirst_ForConfiguredOrGivenTenant()
    {
        var client = _container.Resolve<GraphServiceClient>();
        // With no configuration the client fails before any HTTP call, naming the missing
        // Application ID.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Users.GetAsync());
        Assert.Contains("Application ID", error.Message);
        Assert.Empty(_http.Requests);

        await Configure("tenant-1", "app-1");
        // A factory client made for another tenant asks that tenant's token endpoint, not the
        // configured one.
        var other = _container.Resolve<IGraphServiceClientFactory>().CreateClient("tenant-2");
        await Assert.ThrowsAsync<MsalServiceException>(() => other.Users.GetAsync());

        // The failed token request stops the call before anything reaches the Graph host.
        Assert.DoesNotContain(_http.Requests, r => r.Uri.Host == "graph.microsoft.com");
        Assert.Contains(_http.Requests, r => r.Uri.ToString() == "https://login.microsoftonline.com/tenant-2/oauth2/v2.0/token");
    }

    /// <summary>Records each request and refuses it, as the sign-in service refuses an unknown application.</summary>
    private sealed class SignInServiceStop : HttpMessageHandler
    {
        /// <summary>
        /// Filled from whichever thread sends a request, hence the lock in SendAsync.
        /// </summary>
        public List<(Uri Uri, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before recording so the token form fields can be searched
            // afterwards.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            lock (Requests)
                Requests.Add((request.RequestUri!, body));
            // Every request gets the same refusal, whatever its address.
            return new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent("{\"error\":\"invalid_client\",\"error_description\":\"unknown application\"}",
                    System.Text.Encoding.UTF8, "application/json")
            };
        }
    }
}
