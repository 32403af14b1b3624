/*
 * Tests the Google integration as the container wires it: AddGoogleAPISupport's services copied
 * into Autofac, the phone system registered as IPhoneSystem, then IntegrationGoogleModule. The
 * credentials manager keeps a service-account key in a phone-system parameter and hands out
 * credentials cached per user and scopes. The configuration repository keeps workspace and OAuth
 * settings as JSON parameters and raises change events when they are written, whether through the
 * repository or straight to the parameters. The constructor seeds the settings and Dispose deletes
 * all three parameters, so each test starts without stored values. Next subscribes a handler, runs
 * an action and returns the first event argument within ten seconds.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ExtensionUtils;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Integration.Google;
using Integration.Google.Autofac;
using Integration.Google.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using Xunit;
using IHttpClientFactory = Google.Apis.Http.IHttpClientFactory;

namespace Backend.Tests.Part052;

/// <summary>The part as the programs join it: AddGoogleAPISupport, then IntegrationGoogleModule over the phone system.</summary>
public sealed class IntegrationGoogleTests : IDisposable
{
    /// <summary>
    /// Names of the three parameters the tests read and write; Dispose deletes all of them.
    /// </summary>
    private const string KeyParam = "GOOGLE_SERVICEACCOUNT_KEY";
    private const string WorkspaceParam = "GOOGLE_WORKSPACE_CONFIG";
    private const string OAuthParam = "GOOGLE_CONFIG";
    private static readonly string[] Scopes = ["https://www.googleapis.com/auth/gmail.send"];

    /// <summary>
    /// The tests write parameters straight to this root to act as another writer, whose changes the
    /// repository must notice.
    /// </summary>
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    private readonly IContainer _container;

    public IntegrationGoogleTests()
    {
        // The settings exist (empty) before the repository starts, so that writes to them are updates.
        _ps.SetParameter(WorkspaceParam, "");
        _ps.SetParameter(OAuthParam, "");
        var services = new ServiceCollection();
        services.AddGoogleAPISupport();
        var builder = new ContainerBuilder();
        // Populate copies the service collection into Autofac before the module is registered, so
        // the module's registrations come later and win where they overlap.
        builder.Populate(services);
        // Resolves to the same root the tests write through.
        builder.Register<IPhoneSystem>(_ => PhoneSystem.Root);
        builder.RegisterModule<IntegrationGoogleModule>();
        _container = builder.Build();
    }

    public void Dispose()
    {
        // The container goes first, so the repository is gone before the parameters it watches are
        // deleted.
        _container.Dispose();
        foreach (var name in new[] { KeyParam, WorkspaceParam, OAuthParam })
            _ps.DeleteParameter(name);
    }

    private IGoogleCredentialsManager Credentials => _container.Resolve<IGoogleCredentialsManager>();
    private IGoogleConfigurationRepository Repository => _container.Resolve<IGoogleConfigurationRepository>();

    private static string ServiceAccountKey(string email)
    {
        // A new 2048-bit RSA key exported as PKCS#8 PEM gives a key file the credential library
        // can parse.
        using var rsa = RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "project-1",
            ["private_key_id"] = "key-1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = email,
            ["client_id"] = "1",
        });
    }

    /// <summary>
    /// Fails the test unless the credential wraps a ServiceAccountCredential, and returns that
    /// account.
    /// </summary>
    private static ServiceAccountCredential Account(GoogleCredential credential) =>
        Assert.IsType<ServiceAccountCredential>(credential.UnderlyingCredential);

    private static async Task<T> Next<T>(Action<EventHandler<T>> subscribe, Action act)
    {
        // RunContinuationsAsynchronously keeps the awaiting test off the thread that raises the
        // event; TrySetResult ignores any later raises.
        var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before act runs, so an event raised during act cannot be missed.
        subscribe((_, e) => raised.TrySetResult(e));
        act();
        return await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private Extension NewExtension(string email, bool sso)
    {
        // Every call makes an unsaved extension with number 5201; only the object is passed to
        // IsExtensionAllowed.
        var ext = _ps.GetTenant().CreateExtension("5201");
        ext.EmailAddress = email;
        ext.SetGoogleSSOEnabled(sso);
        return ext;
    }

    [Fact]
    public void Module_SharesOneCredentialsManagerAndOneRepository()
    {
        // Resolving twice gives the same instance for both services.
        Assert.IsType<GoogleConfigurationRepository>(Repository);
        Assert.Same(Repository, _container.Resolve<IGoogleConfigurationRepository>());
        Assert.Same(Credentials, _container.Resolve<IGoogleCredentialsManager>());
    }

    [Fact]
    public void CredentialsManager_StoresKey_AndHandsOutCachedImpersonatedCredentials()
    {
        // With no key parameter stored, there is no credential.
        Assert.False(Credentials.HasCredential());
        var key = ServiceAccountKey("sync@project-1.example");
        Credentials.SetKey(key);

        // SetKey stores the key text unchanged in the parameter.
        Assert.Equal(key, _ps.GetParameterValue(KeyParam));
        Assert.True(Credentials.HasCredential());
        var forUser = Credentials.GetCredential("user@example.com", Scopes);
        var account = Account(forUser);
        Assert.Equal("sync@project-1.example", account.Id);
        Assert.Equal("user@example.com", account.User);
        Assert.Equal(Scopes, account.Scopes);
        // Built with the part's Google client factory (it asks for HTTP/2); the token request itself would go to Google.
        Assert.Equal(HttpVersion.Version20, account.HttpClient.DefaultRequestVersion);
        // The same user and scopes return the cached object.
        Assert.Same(forUser, Credentials.GetCredential("user@example.com", Scopes));

        // Without a user the credential impersonates no one and is a separate cache entry.
        var own = Credentials.GetCredential(Scopes);
        Assert.NotSame(forUser, own);
        Assert.True(string.IsNullOrEmpty(Account(own).User));
    }

    [Fact]
    public void CredentialsManager_ChangedKeyRebuilds_MissingKeyOrScopesThrow()
    {
        // With no key stored, asking for a credential throws PhoneSystemException.
        Assert.Throws<SOLLAVEX.Configuration.Exceptions.PhoneSystemException>(() => Credentials.GetCredential("u@example.com", Scopes));

        Credentials.SetKey(ServiceAccountKey("first@project-1.example"));
        var first = Credentials.GetCredential("u@example.com", Scopes);
        // Another program writes a new key: the cached credential of the old key is not handed out.
        _ps.SetParameter(KeyParam, ServiceAccountKey("second@project-1.example"));
        var second = Credentials.GetCredential("u@example.com", Scopes);
        Assert.NotSame(first, second);
        // The account id follows the new key.
        Assert.Equal("second@project-1.example", Account(second).Id);

        // An empty scope list throws; Assert.Throws requires exactly Exception, not a subclass.
        Assert.Throws<Exception>(() => Credentials.GetCredential("u@example.com", []));
    }

    [Fact]
    public async Task Repository_SavesBothSettings_RaisesChangeEvents_AndAllowsSignInOfExtensions()
    {
        var config = new GoogleConfiguration { ProjectId = "project-1", CustomerId = "C01" };
        config.UserSyncConfiguration.IsEnabled = true;
        config.UserSyncConfiguration.SyncType = SyncType.SyncSelected;
        // Stored in mixed case, so the lower-case lookup below checks that matching still ignores
        // case after the JSON round trip.
        config.UserSyncConfiguration.SelectedUsers.Add("Ann@Example.com");
        // The event argument is the configuration as read back, not the object that was saved.
        var changed = await Next<GoogleConfiguration>(h => Repository.ConfigurationChanged += h, () => Repository.SaveConfiguration(config));

        Assert.Contains("project-1", _ps.GetParameterValue(WorkspaceParam));
        Assert.NotSame(config, changed);
        Assert.Equal("C01", changed.CustomerId);
        // Read back from JSON, the selection still ignores case.
        Assert.True(changed.UserSyncConfiguration.IsUserEnabledToSync("ann@example.com"));

        // Before any OAuth settings are saved, web client sign-in is off.
        Assert.False(Repository.IsWebclientSignInEnabled());
        var oauth = await Next<GoogleOAuthConfiguration>(h => Repository.OAuthConfigurationChanged += h,
            () => Repository.SaveConfiguration(new GoogleOAuthConfiguration("client-1", "secret-1", true)));
        Assert.Equal("client-1", oauth.ClientId);
        Assert.Equal("secret-1", Repository.OAuthConfiguration.ClientSecret);
        Assert.True(Repository.IsWebclientSignInEnabled());
        // An extension passes only with SSO on and a non-empty e-mail; SSO off or an empty address
        // refuses it.
        Assert.True(Repository.IsExtensionAllowed(NewExtension("ann@example.com", true)));
        Assert.False(Repository.IsExtensionAllowed(NewExtension("ann@example.com", false)));
        Assert.False(Repository.IsExtensionAllowed(NewExtension("", true)));
    }

    [Fact]
    public async Task Repository_ReloadsOnOtherWriters_FallsBackToDefaultsOnDeleteAndBadJson()
    {
        // A direct parameter write, as from another program, still raises ConfigurationChanged and
        // updates Configuration.
        var changed = await Next<GoogleConfiguration>(h => Repository.ConfigurationChanged += h,
            () => _ps.SetParameter(WorkspaceParam, """{"ProjectId":"other","CustomerId":"C02"}"""));
        Assert.Equal("other", changed.ProjectId);
        Assert.Equal("other", Repository.Configuration.ProjectId);

        changed = await Next<GoogleConfiguration>(h => Repository.ConfigurationChanged += h,
            () => _ps.SetParameter(WorkspaceParam, "{not json"));
        Assert.Null(changed.ProjectId);

        await Next<GoogleOAuthConfiguration>(h => Repository.OAuthConfigurationChanged += h,
            () => _ps.SetParameter(OAuthParam, """{"ClientId":"c","ClientSecret":"s","IsExtensionSignInEnabled":true}"""));
        Assert.True(Repository.IsWebclientSignInEnabled());
        // Deleting the parameter gives a default OAuth configuration with an empty ClientId, and
        // sign-in turns off.
        var oauth = await Next<GoogleOAuthConfiguration>(h => Repository.OAuthConfigurationChanged += h,
            () => _ps.DeleteParameter(OAuthParam));
        Assert.Equal("", oauth.ClientId);
        Assert.False(Repository.IsWebclientSignInEnabled());
    }

    [Fact]
    public void SignIn_NeedsIdSecretAndFlag_WhileExtensionsNeedOnlyTheFlag()
    {
        var ext = NewExtension("ann@example.com", true);
        // Id and secret are set but the flag is off, so both checks fail.
        Repository.SaveConfiguration(new GoogleOAuthConfiguration("client-1", "secret-1", false));
        Assert.False(Repository.IsWebclientSignInEnabled());
        Assert.False(Repository.IsExtensionAllowed(ext));

        // The flag is on but the secret is empty: web sign-in stays off while extensions are
        // allowed.
        Repository.SaveConfiguration(new GoogleOAuthConfiguration("client-1", "", true));
        Assert.False(Repository.IsWebclientSignInEnabled());
        Assert.True(Repository.IsExtensionAllowed(ext));
    }

    [Fact]
    public void DeepClone_EditsOfTheSelectedUsersStayInTheClone()
    {
        var config = new GoogleConfiguration();
        config.UserSyncConfiguration.IsEnabled = true;
        config.UserSyncConfiguration.SyncType = SyncType.SyncSelected;
        config.UserSyncConfiguration.SelectedUsers.Add("Ann@Example.com");
        Repository.SaveConfiguration(config);

        // The clone must get its own selected-user set; the edits below would otherwise show in
        // the stored configuration.
        var clone = Repository.Configuration.DeepClone();
        // Removing the lower-case name works only because the set ignores case.
        clone.UserSyncConfiguration.SelectedUsers.Remove("ann@example.com");
        clone.UserSyncConfiguration.SelectedUsers.Add("bob@example.com");

        Assert.True(Repository.Configuration.UserSyncConfiguration.IsUserEnabledToSync("ann@example.com"));
        Assert.False(Repository.Configuration.UserSyncConfiguration.IsUserEnabledToSync("bob@example.com"));
        Assert.False(clone.UserSyncConfiguration.IsUserEnabledToSync("ann@example.com"));
    }

    [Theory]
    [InlineData(SyncType.SyncAllUsers, true, true)]
    [InlineData(SyncType.SyncAllUsersExceptSelected, false, true)]
    [InlineData(SyncType.SyncSelected, true, false)]
    public void UserSync_FollowsMode_AndOnlyWhenEnabled(SyncType mode, bool selected, bool other)
    {
        // The collection initializer adds U1 to the existing SelectedUsers set rather than
        // replacing it.
        var sync = new UserSyncConfiguration { SyncType = mode, SelectedUsers = { "U1" } };
        // With sync disabled, every user is refused whatever the mode.
        Assert.False(sync.IsUserEnabledToSync("u1"));
        sync.IsEnabled = true;
        Assert.Equal(selected, sync.IsUserEnabledToSync("u1"));
        Assert.Equal(other, sync.IsUserEnabledToSync("u2"));
        // A blank name is refused in all three modes.
        Assert.False(sync.IsUserEnabledToSync(" "));
    }

    [Fact]
    public async Task HttpClientFactory_DecompressesOnlyWhenTheGoogleClientAsks()
    {
        // Binding port 0 yields a free port number, which is released at once for HttpListener to
        // use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serving = Task.Run(async () =>
        {
            // Serves exactly two requests, each answering with hello compressed by gzip and a
            // Content-Encoding of gzip.
            for (var i = 0; i < 2; i++)
            {
                var context = await server.GetContextAsync();
                using var body = new MemoryStream();
                // leaveOpen is true so body stays usable after the gzip stream is disposed, which
                // flushes the compressed bytes into it.
                using (var gzip = new GZipStream(body, CompressionMode.Compress, true))
                    gzip.Write(Encoding.UTF8.GetBytes("hello"));
                context.Response.AddHeader("Content-Encoding", "gzip");
                context.Response.ContentType = "text/plain";
                await context.Response.OutputStream.WriteAsync(body.ToArray());
                context.Response.Close();
            }
        });

        var factory = _container.Resolve<IHttpClientFactory>();
        // With GZipEnabled the client decompresses the body and returns the text.
        using var gzipClient = factory.CreateHttpClient(new CreateHttpClientArgs { GZipEnabled = true, ApplicationName = "tests" });
        Assert.Equal("hello", await gzipClient.GetStringAsync($"http://127.0.0.1:{port}/a"));
        using var plainClient = factory.CreateHttpClient(new CreateHttpClientArgs { GZipEnabled = false, ApplicationName = "tests" });
        var raw = await plainClient.GetByteArrayAsync($"http://127.0.0.1:{port}/b");
        // Without it, the raw bytes start with the gzip magic number 1f 8b.
        Assert.Equal(new byte[] { 0x1f, 0x8b }, raw[..2]);
        // Waits for the server loop to finish both responses.
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
