/*
 * Runs the presence module in the M365 test host against a played sign-in service and Graph,
 * checking each part through its public service. The constructor makes the played cloud serve
 * OpenID metadata and a key set built from a fresh RSA key, so tokens signed by Token validate
 * against it. Each test calls Configure and sets any Cloud answers before StartHost. TestClock
 * replaces the host's TimeProvider, so certificate renewal and trigger start times follow the time
 * the test sets. The tests cover code redemption and deauthorization, notification certificates
 * and decryption, token checks, the user lookup, the subscribe job, and presence writes driven by
 * calls and profiles.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using _BRIVOLIA.Integration.Presence;
using _BRIVOLIA.Integration.Presence.Autofac;
using Autofac;
using Backend.Tests.Part043;
using Graph.Access.Configuration;
using Integration.Microsoft365.Notifications.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Identity.Client;
using Microsoft.Identity.Web.TokenCacheProviders.Distributed;
using Microsoft.IdentityModel.Tokens;
using Quartz;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part004;

/// <summary>A clock the test moves; the host takes it as its TimeProvider.</summary>
public sealed class TestClock : TimeProvider
{
    /// <summary>
    /// Setting this public field moves the time that every user of the provider sees; it starts at
    /// the real current time.
    /// </summary>
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>
/// The presence part as the management console starts it: M365Host (043's start) with PresenceModule,
/// distributed token caches over the in-memory cache, and a clock the tests move; the sign-in
/// service with its OpenID metadata and Graph are played.
/// </summary>
public sealed class PresenceTests : M365TestBase
{
    /// <summary>
    /// One clock per test instance, registered as the host's TimeProvider singleton in StartHost.
    /// </summary>
    readonly TestClock clock = new();
    /// <summary>
    /// The private key signs the test tokens; only its public modulus and exponent are published in
    /// the played key set.
    /// </summary>
    readonly RSA signingKey = RSA.Create(2048);

    public PresenceTests()
    {
        // Passing false exports only the public parameters.
        var parameters = signingKey.ExportParameters(false);
        // Only the two metadata requests are answered, and any other request reaching this handler
        // gets 404. The issuer keeps the {tenantid} placeholder, and the key's kid equals the
        // KeyId that Token sets, so the validator can pick this key.
        Cloud.Other = (request, _) => request.RequestUri!.AbsoluteUri switch
        {
            "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration" => PlayedCloud.Json(HttpStatusCode.OK, new JsonObject
            {
                ["issuer"] = "https://login.microsoftonline.com/{tenantid}/v2.0",
                ["jwks_uri"] = "https://login.microsoftonline.com/common/discovery/v2.0/keys",
            }),
            "https://login.microsoftonline.com/common/discovery/v2.0/keys" => PlayedCloud.Json(HttpStatusCode.OK, new JsonObject
            {
                ["keys"] = new JsonArray(new JsonObject
                {
                    ["kty"] = "RSA", ["use"] = "sig", ["kid"] = "played-key",
                    ["n"] = Base64UrlEncoder.Encode(parameters.Modulus), ["e"] = Base64UrlEncoder.Encode(parameters.Exponent),
                }),
            }),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
    }

    /// <summary>Starts the host as the management console: the modules and no directory-sync services.</summary>
    async Task StartHost() => Host = await M365Host.Start(Cloud, b => b.RegisterModule<PresenceModule>(), s =>
    {
        // The distributed memory cache backs the distributed token caches, so MSAL tokens stay
        // inside the process; the test clock replaces the default TimeProvider.
        s.AddDistributedMemoryCache();
        s.AddDistributedTokenCaches();
        s.AddSingleton<TimeProvider>(clock);
    }, integrationServices: false);

    /// <summary>
    /// Serializes to JSON and encodes it as base64url, the form that JWT segments and client_info
    /// take.
    /// </summary>
    static string B64(object o) => Base64UrlEncoder.Encode(JsonSerializer.Serialize(o));

    /// <summary>
    /// A token answer that carries an account: client_info holds uid and utid, which joined as
    /// uid-1.tenant-43 become the stored PRESENCE_SYNC_PROFILE, and the id_token is unsigned (alg
    /// none, empty signature) and expires after one hour.
    /// </summary>
    HttpResponseMessage TokenWithAccount() => PlayedCloud.Json(HttpStatusCode.OK, new JsonObject
    {
        ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = "delegated-token", ["refresh_token"] = "refresh-1", ["scope"] = "Presence.Read.All",
        ["client_info"] = B64(new { uid = "uid-1", utid = "tenant-43" }),
        ["id_token"] = B64(new { alg = "none", typ = "JWT" }) + "." + B64(new
        {
            aud = "app-43", iss = "https://login.microsoftonline.com/tenant-43/v2.0", tid = "tenant-43", oid = "uid-1", sub = "sub-1",
            preferred_username = "admin@m365.example", exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }) + ".",
    });

    [Fact]
    public async Task Authorize_redeems_the_code_and_keeps_the_account_until_deauthorized()
    {
        Configure();
        // Only the authorization-code redemption gets the account answer; any other token request
        // gets null from this handler.
        Cloud.TokenAnswer = body => body.Contains("grant_type=authorization_code") ? TokenWithAccount() : null;
        await StartHost();
        var presence = Host.Get<IMicrosoft365Presence>();
        var updates = 0;
        // Counts Updated events; Authorize and Deauthorize each raise one, which gives 2 by the
        // end.
        presence.Updated += (_, _) => updates++;

        var result = await presence.Authorize("code-1", CancellationToken.None);

        // Exactly one code redemption is sent, to the tenant-specific token endpoint, carrying the
        // code and the configured redirect URI.
        var redemption = Assert.Single(Cloud.Sent, r => r.Body.Contains("grant_type=authorization_code"));
        Assert.Equal("https://login.microsoftonline.com/tenant-43/oauth2/v2.0/token", redemption.Uri.ToString());
        Assert.Contains("code=code-1", redemption.Body);
        Assert.Contains("redirect_uri=" + Uri.EscapeDataString("https://127.0.0.1:5001/oauth2presence"), redemption.Body);
        // The account key built from client_info is stored as the profile parameter.
        Assert.Equal("uid-1.tenant-43", Ps.GetParameterValue("PRESENCE_SYNC_PROFILE"));
        Assert.Equal("delegated-token", result.AccessToken);
        Assert.Equal("delegated-token", (await presence.GetTokenAsync(CancellationToken.None)).Token);
        // The Graph client from the presence service uses the delegated token to list the played
        // subscriptions.
        Cloud.Subscriptions["sub-p"] = new JsonObject { ["id"] = "sub-p", ["resource"] = "/communications/presences" };
        Assert.Contains((await presence.CreateClient().Subscriptions.GetAsync())!.Value!, s => s.Id == "sub-p");

        await presence.Deauthorize(CancellationToken.None);

        // Deauthorize clears the parameter and the account, so a later token request throws.
        Assert.Null(Ps.GetParameterValue("PRESENCE_SYNC_PROFILE"));
        Assert.Equal(2, updates);
        await Assert.ThrowsAnyAsync<Exception>(async () => await presence.GetTokenAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Authorize_refused_by_sign_in_keeps_nothing()
    {
        Configure();
        // The refused sign-in surfaces as MsalServiceException, and the profile parameter stays
        // unset.
        Cloud.RefuseSignIn = true;
        await StartHost();
        var presence = Host.Get<IMicrosoft365Presence>();

        await Assert.ThrowsAsync<MsalServiceException>(() => presence.Authorize("bad-code", CancellationToken.None));

        Assert.Contains(Cloud.Sent, r => r.Body.Contains("code=bad-code"));
        Assert.Null(Ps.GetParameterValue("PRESENCE_SYNC_PROFILE"));
    }

    [Fact]
    public async Task Encryption_certificate_is_made_once_and_renewed_a_month_before_expiry()
    {
        Configure();
        // Removing the stored certificate makes the first GetEncryptionCertificate create one.
        Ps.DeleteParameter("OFFICE365_NOTIF_CERT");
        await StartHost();
        var service = Host.Get<IRichNotificationsService>();

        var first = service.GetEncryptionCertificate();
        var again = service.GetEncryptionCertificate();
        Assert.True(first.changed);
        // The first call reports changed and stores the certificate; the second reuses it and
        // returns the same public key.
        Assert.False(again.changed);
        Assert.Equal(first.publicKey, again.publicKey);
        Assert.NotNull(Ps.GetParameterValue("OFFICE365_NOTIF_CERT"));

        var notAfter = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(first.publicKey)).NotAfter;
        // Sets the clock to one month before NotAfter plus one day, which is inside the last
        // month, so the next call makes a new certificate.
        clock.Now = new DateTimeOffset(notAfter.ToUniversalTime()).AddMonths(-1).AddDays(1);
        var renewed = service.GetEncryptionCertificate();
        Assert.True(renewed.changed);
        Assert.NotEqual(first.publicKey, renewed.publicKey);
    }

    [Fact]
    public async Task A_payload_encrypted_as_graph_does_is_decrypted_and_a_bad_signature_refused()
    {
        Configure();
        await StartHost();
        var service = Host.Get<IRichNotificationsService>();
        var publicCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(service.GetEncryptionCertificate().publicKey));

        // Builds a payload the way the test name describes: a random 32-byte key, AES-CBC with the
        // key's first 16 bytes as IV, the key wrapped with the certificate's RSA public key under
        // OAEP-SHA1, and an HMAC-SHA256 of the ciphertext under the same key as the signature.
        var key = RandomNumberGenerator.GetBytes(32);
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = key[..16];
        var data = aes.EncryptCbc(Encoding.UTF8.GetBytes("{\"availability\":\"Busy\",\"activity\":\"InACall\",\"id\":\"id-1\"}"), key[..16]);
        var content = new EncryptedContent
        {
            Data = Convert.ToBase64String(data),
            DataKey = Convert.ToBase64String(publicCert.GetRSAPublicKey()!.Encrypt(key, RSAEncryptionPadding.OaepSHA1)),
            DataSignature = Convert.ToBase64String(HMACSHA256.HashData(key, data)),
        };

        Assert.True(service.TryDecryptNotification<PresenceResourceData>(content, out var presence));
        Assert.Equal(("Busy", "InACall"), (presence.Availability, presence.Activity));

        // Same data and wrapped key, but the signature is made with another random key, so the
        // HMAC check fails and decryption is refused.
        content.DataSignature = Convert.ToBase64String(HMACSHA256.HashData(RandomNumberGenerator.GetBytes(32), data));
        Assert.False(service.TryDecryptNotification<PresenceResourceData>(content, out _));
    }

    /// <summary>
    /// Signs an RS256 JWT with the test key and kid played-key, an issuer built from the tenant, an
    /// appid claim, and a lifetime from one minute back to ten minutes ahead.
    /// </summary>
    string Token(string tenant, string appId, string audience = "app-43") => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
        issuer: $"https://sts.windows.net/{tenant}/", audience: audience, claims: [new Claim("appid", appId)],
        notBefore: DateTime.UtcNow.AddMinutes(-1), expires: DateTime.UtcNow.AddMinutes(10),
        signingCredentials: new SigningCredentials(new RsaSecurityKey(signingKey) { KeyId = "played-key" }, SecurityAlgorithms.RsaSha256)));

    [Fact]
    public async Task Notification_tokens_are_checked_against_the_played_openid_metadata()
    {
        Configure();
        await StartHost();
        var service = Host.Get<IRichNotificationsService>();
        const string graphApp = "0bf30f3b-4a52-48df-9a82-234910c4a086";

        // A token for the expected tenant, from graphApp and for app-43 passes and makes the
        // service fetch the played key set; changing the tenant, the appid or the audience each
        // gives false.
        Assert.True(await service.ValidateToken(Token("tenant-43", graphApp), "tenant-43", ["app-43"], CancellationToken.None));
        Assert.Contains(Cloud.Sent, r => r.Uri.AbsolutePath == "/common/discovery/v2.0/keys");
        Assert.False(await service.ValidateToken(Token("tenant-other", graphApp), "tenant-43", ["app-43"], CancellationToken.None));
        Assert.False(await service.ValidateToken(Token("tenant-43", "some-other-app"), "tenant-43", ["app-43"], CancellationToken.None));
        Assert.False(await service.ValidateToken(Token("tenant-43", graphApp, audience: "app-x"), "tenant-43", ["app-43"], CancellationToken.None));
    }

    [Fact]
    public async Task Lookup_follows_extension_changes()
    {
        Configure();
        await StartHost();
        var lookup = Host.Get<IPresenceUsersLookup>();
        var updated = 0;
        lookup.Updated += (_, _) => updated++;
        // An extension with only an Azure id stays out of the lookup; adding HAS_EXCHANGE_LICENSE
        // brings it in, and MS365_DISABLE_EVENTS takes it out again.
        var ext = NewExtension(e => e.SetProperty("AZURE_USER_ID", "id-look"));
        Assert.DoesNotContain("id-look", lookup.GetAzureIdList());

        ext = Reload(ext);
        ext.SetProperty("HAS_EXCHANGE_LICENSE", "1");
        ext.Save();
        // Until polls because the lookup takes in the saved change asynchronously; each change is
        // made on a freshly reloaded copy.
        await M365Host.Until(() => lookup.GetAzureIdList().Contains("id-look"), "extension in lookup");
        Assert.Equal(ext.Number, lookup.GetExtension("id-look").Number);
        Assert.True(updated > 0);

        ext = Reload(ext);
        ext.SetProperty("MS365_DISABLE_EVENTS", "1");
        ext.Save();
        await M365Host.Until(() => !lookup.GetAzureIdList().Contains("id-look"), "extension out of lookup");
        Assert.Null(lookup.GetExtension("id-look"));
    }

    [Fact]
    public async Task Subscribe_job_is_kept_scheduled_and_stops_at_the_licence_check()
    {
        // SyncEvents on, together with a licensed user, makes the host schedule the
        // Microsoft365PresenceService trigger at start.
        Configure(c => c.Public.ADUsers.SyncEvents = true);
        NewExtension(e =>
        {
            e.SetProperty("AZURE_USER_ID", "id-sub");
            e.SetProperty("HAS_EXCHANGE_LICENSE", "1");
        });
        await StartHost();
        var key = new TriggerKey("Microsoft365PresenceService");

        var trigger = (ISimpleTrigger)await Host.Scheduler.GetTrigger(key);
        Assert.Equal(TimeSpan.FromMinutes(30), trigger.RepeatInterval);
        // The first run is due three seconds after the test clock's time, within one second, and
        // then repeats every 30 minutes.
        Assert.Equal(clock.Now.AddSeconds(3), trigger.StartTimeUtc, TimeSpan.FromSeconds(1));
        await Host.WaitExecuted("DEFAULT");
        // After the run, no presence subscription has been posted and no unfiltered users list has
        // been requested.
        Assert.DoesNotContain(Cloud.Graph, r => r.Body.Contains("/communications/presences"));
        Assert.DoesNotContain(Cloud.Graph, r => r.Path.StartsWith("/v1.0/users?") && !r.Path.Contains("$filter"));

        var repository = Host.Get<IMicrosoft365ConfigurationRepository>();
        var config = repository.ReadFreshConfig();
        config.Public.ADUsers.SyncEvents = false;
        // Writing SyncEvents false removes the trigger; writing it true again after moving the
        // clock by five minutes reschedules it at the new time plus three seconds.
        repository.WriteConfig(config);
        await M365Host.Until(() => Host.Scheduler.GetTrigger(key).Result == null, "presence trigger removed");

        clock.Now = clock.Now.AddMinutes(5);
        config.Public.ADUsers.SyncEvents = true;
        repository.WriteConfig(config);
        await M365Host.Until(() => Host.Scheduler.GetTrigger(key).Result != null, "presence trigger back");
        Assert.Equal(clock.Now.AddSeconds(3), (await Host.Scheduler.GetTrigger(key)).StartTimeUtc, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Calls_set_busy_in_a_call_and_clear_it_after_the_last_one_only_for_licensed_users()
    {
        Configure(c =>
        {
            c.Public.ADUsers.SetTeamsPresence = true;
            c.Public.ADUsers.StatusSyncConfiguration.PBXToM365Busy = true;
        });
        var licensed = NewExtension(e =>
        {
            e.SetProperty("AZURE_UPN", "kim@m365.example");
            e.SetProperty("AZURE_USER_ID", "id-kim");
            e.SetProperty("HAS_EXCHANGE_LICENSE", "1");
        });
        var unlicensed = NewExtension(e =>
        {
            e.SetProperty("AZURE_UPN", "lou@m365.example");
            e.SetProperty("AZURE_USER_ID", "id-lou");
        });
        await StartHost();
        string[] presence() => Cloud.Graph.Where(r => r.Path.Contains("/presence/")).Select(r => r.Method + " " + r.Path + " " + r.Body).ToArray();

        // Two calls for the licensed extension and one for the unlicensed one, which ends at once;
        // only a single setPresence for id-kim goes out.
        var first = Call(licensed);
        var second = Call(licensed);
        Call(unlicensed).Delete();
        await M365Host.Until(() => presence().Length == 1, "busy sent");
        var busy = Assert.Single(presence());
        Assert.StartsWith("POST /v1.0/users/id-kim/presence/setPresence", busy);
        Assert.Contains("\"availability\":\"Busy\"", busy);
        Assert.Contains("\"activity\":\"InACall\"", busy);
        // The request carries app-43 as its sessionId.
        Assert.Contains("\"sessionId\":\"app-43\"", busy);

        first.Delete();
        // the last call ends in another state than it began in: its end still clears busy
        second.Status = ConnectionStatus.Connected;
        second.Save();
        // The fixed wait shows that neither the end of the first call nor the status change sends
        // anything while a call remains.
        await Task.Delay(300);
        Assert.Single(presence());
        second.Delete();
        // Ending the last call sends clearPresence, and the unlicensed user never gets a request.
        await M365Host.Until(() => presence().Length == 2, "presence cleared");
        Assert.StartsWith("POST /v1.0/users/id-kim/presence/clearPresence", presence()[1]);
        Assert.DoesNotContain(presence(), p => p.Contains("id-lou"));
    }

    /// <summary>
    /// Saves an active connection from the extension's DN to an external number, starting in
    /// StatusHandlingCall.
    /// </summary>
    static ActiveConnection Call(Extension ext)
    {
        var call = new ActiveConnection { InternalParty = PhoneSystem.Root.GetDNByNumber(ext.Number), ExternalParty = "5551234", Status = ConnectionStatus.StatusHandlingCall };
        call.Save();
        return call;
    }

    [Fact]
    public async Task Profile_changes_send_no_presence_without_the_licence_and_the_mapping_follows_the_bindings()
    {
        Configure(c =>
        {
            c.Public.ADUsers.SetTeamsPresence = true;
            // PBX Away maps to BeRightBack toward Teams, and Teams InCall maps to the PBX
            // OutOfOffice profile.
            c.Public.ADUsers.StatusSyncConfiguration.PBXToM365Bindings = [new() { From = SynchronizedPbxProfile.Away, To = SynchronizedM365Profile.BeRightBack }];
            c.Public.ADUsers.StatusSyncConfiguration.M365ToPbxBindings = [new() { From = SynchronizedM365Profile.InCall, To = SynchronizedPbxProfile.OutOfOffice }];
        });
        var ext = NewExtension(e =>
        {
            e.SetProperty("AZURE_UPN", "max@m365.example");
            e.SetProperty("AZURE_USER_ID", "id-max");
            e.SetProperty("HAS_EXCHANGE_LICENSE", "1");
        });
        await StartHost();

        ext = Reload(ext);
        ext.CurrentProfile = ext.FwdProfiles.Single(p => p.Name == "Away");
        // Switching to the Away profile sends no Graph presence request within the 300 ms wait.
        ext.Save();
        await Task.Delay(300);
        Assert.DoesNotContain(Cloud.Graph, r => r.Path.Contains("presence"));

        var config = Host.Get<IMicrosoft365ConfigurationRepository>().ReadConfig();
        // GetPresenceForTeams applies the PBX-to-Teams bindings; a profile with no binding gives
        // null.
        Assert.Equal("BeRightBack", Microsoft365PresenceUtils.GetPresenceForTeams(config, "Away"));
        Assert.Null(Microsoft365PresenceUtils.GetPresenceForTeams(config, "Available"));
        var cache = Host.Get<IMemoryCache>();
        // Busy with InACall maps through the binding to the Out of office profile, and a silence
        // key for the extension is cached.
        Microsoft365PresenceUtils.SetPresenceFromTeams(config, cache, Reload(ext), new PresenceResourceData { Availability = "Busy", Activity = "InACall" }, NullLogger.Instance);
        Assert.Equal("Out of office", Reload(ext).CurrentProfile.Name);
        Assert.True(cache.TryGetValue(Microsoft365PresenceUtils.SilenceKey(ext), out _));
        // Busy with InAConferenceCall has no binding, so the profile stays as it was.
        Microsoft365PresenceUtils.SetPresenceFromTeams(config, cache, Reload(ext), new PresenceResourceData { Availability = "Busy", Activity = "InAConferenceCall" }, NullLogger.Instance);
        Assert.Equal("Out of office", Reload(ext).CurrentProfile.Name);
    }
}
