/*
 * Checks the authorization services over a shared test base. The facts cover role claims, which
 * depend on group membership, the caller's address and the client string. They also cover the IP
 * allow-list and how it picks up setting changes, and the password-reset mail received by a local
 * SMTP sink under a request cap. The last facts cover one-time provisioning secrets and short
 * provisioning ids. Each fact sets phone-system parameters and resolves services from a scope,
 * then asserts on claims, result codes, the received mail or the user that was found.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Models;
using Backend.Tests.Part021;
using ExtensionUtils;
using GenericUtilsNet;
using MimeKit;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part040;

/// <summary>Role claims, the IP allow-list, the password-reset mail and the provisioning links.</summary>
public sealed class AccessTests : AuthorizationTestBase
{
    /// <summary>
    /// Creates a group that carries the given role and the users role, then a new extension that is
    /// a member holding the given role.
    /// </summary>
    Extension Member(string role)
    {
        var group = Save(Ps.GetTenant().CreateGroup(Tag + role, [
            new RoleDescription { Name = role, RightsData = $"<role name=\"{role}\"/>" },
            new RoleDescription { Name = "users", RightsData = "<role name=\"users\"/>" }]));
        return NewExtension(more: e => e.GroupMembership = [group.CreateGroupMember(e, $"<role name=\"{role}\"/>")]);
    }

    /// <summary>
    /// Sorted so the results compare against fixed, ordered arrays.
    /// </summary>
    static string[] Roles(Claim[] claims) => claims.Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).Order().ToArray();

    /// <summary>
    /// Single throws unless there is exactly one MaxRole claim.
    /// </summary>
    static string MaxRole(Claim[] claims) => claims.Single(c => c.Type == "MaxRole").Value;

    /// <summary>
    /// Stores the entries comma-joined and switches the restriction on.
    /// </summary>
    void Restrict(params string[] whitelist)
    {
        SetParameter(ParameterDefinitions.IpWhiteList.Name, string.Join(",", whitelist));
        SetParameter(ParameterDefinitions.IpWhiteListRestricted.Name, "1");
    }

    [Fact]
    public void Claims_follow_the_role_capped_off_the_allow_list_and_for_desktop_apps_with_no_paid_roles_unlicensed()
    {
        SetParameter("MULTICOMPANYMODE", "0");
        SetParameter("HOSTED_BRIVOLIA", "0");
        Restrict("203.0.113.0/24");
        var owner = Member("system_owners");
        using var scope = Scope();
        var claims = Resolve<IClaimsService>(scope);

        // From inside the list the owner keeps its full role; Reports is filtered out first, so
        // its presence does not affect the comparison.
        var inside = claims.GetClaims(owner, new TokenRequestContext("203.0.113.9", "Webclient"));
        Assert.Equal("system_owners", MaxRole(inside));
        Assert.Equal(["Admin", "Apps.Read", "GlobalAdmin", "Groups.Create", "MachineAdmin", "MyUser", "PhoneSystemAdmin", "SingleCompany", "Trunks", "Users"],
            Roles(inside).Where(r => r != "Reports"));

        // From outside the list the role is capped at users, leaving only MyUser and
        // SingleCompany.
        var outside = claims.GetClaims(owner, new TokenRequestContext("198.51.100.7", "Webclient"));
        Assert.Equal("users", MaxRole(outside));
        Assert.Equal(["MyUser", "SingleCompany"], Roles(outside));

        // A desktop-app client string caps the role at users even from inside the list and also
        // drops SingleCompany; the mobile context caps it at users as well.
        var desktop = claims.GetClaims(owner, new TokenRequestContext("203.0.113.9", ClientType.DesktopApp + " 20.0"));
        Assert.Equal("users", MaxRole(desktop));
        Assert.Equal(["MyUser"], Roles(desktop));
        var mobile = claims.GetClaims(owner, new TokenRequestContext("203.0.113.9", "app", "mobile"));
        Assert.Equal("users", MaxRole(mobile));

        // a receptionist keeps the role off the list; in multi-company mode group owners do too
        var receptionist = Member("receptionists");
        Assert.Equal("receptionists", MaxRole(claims.GetClaims(receptionist, new TokenRequestContext("198.51.100.7", "Webclient"))));
        var groupOwner = Member("group_owners");
        Assert.Equal("users", MaxRole(claims.GetClaims(groupOwner, new TokenRequestContext("198.51.100.7", "Webclient"))));
        // In multi-company mode a group owner keeps its role off the list, gaining MyGroup and
        // losing SingleCompany, while the system owner stays capped.
        SetParameter("MULTICOMPANYMODE", "1");
        var multi = claims.GetClaims(groupOwner, new TokenRequestContext("198.51.100.7", "Webclient"));
        Assert.Equal("group_owners", MaxRole(multi));
        Assert.Contains("MyGroup", Roles(multi));
        Assert.DoesNotContain("SingleCompany", Roles(multi));
        Assert.Equal("users", MaxRole(claims.GetClaims(owner, new TokenRequestContext("198.51.100.7", "Webclient"))));
    }

    [Fact]
    public void Allow_list_is_read_from_the_setting_and_follows_its_changes()
    {
        using var scope = Scope();
        var whitelist = Resolve<IWhitelistService>(scope);
        // With the restriction off, every address counts as whitelisted but is still reported as
        // external.
        SetParameter(ParameterDefinitions.IpWhiteListRestricted.Name, "0");
        Assert.True(whitelist.IsWhitelisted(IPAddress.Parse("198.51.100.7")));
        Assert.True(whitelist.IsExternal(IPAddress.Parse("198.51.100.7")));

        // The entry that is not an address or network does not stop the valid IPv4 and IPv6
        // networks from applying.
        Restrict("203.0.113.0/24", "2001:db8::/32", "not-an-address");
        Assert.True(whitelist.IsWhitelisted(IPAddress.Parse("203.0.113.200")));
        Assert.False(whitelist.IsExternal(IPAddress.Parse("203.0.113.200")));
        Assert.False(whitelist.IsWhitelisted(IPAddress.Parse("203.0.114.1")));
        Assert.True(whitelist.IsExternal(IPAddress.Parse("203.0.114.1")));
        Assert.True(whitelist.IsWhitelisted(IPAddress.Parse("2001:db8:1::5")));
        Assert.False(whitelist.IsWhitelisted(IPAddress.Parse("2001:db9::5")));
        // private, loopback and link-local addresses are inside
        foreach (var inside in new[] { "10.1.2.3", "172.16.0.1", "192.168.5.5", "127.0.0.1", "fe80::1" })
        {
            Assert.True(whitelist.IsWhitelisted(IPAddress.Parse(inside)), inside);
            Assert.False(whitelist.IsExternal(IPAddress.Parse(inside)), inside);
        }
        // This address lies just outside the private 172.16/12 block, so it is neither private nor
        // listed.
        Assert.False(whitelist.IsWhitelisted(IPAddress.Parse("172.32.0.1")));

        SetParameter(ParameterDefinitions.IpWhiteList.Name, "198.51.100.7");
        // A changed setting takes effect after a delay, hence the polling before the next
        // assertion.
        WaitFor(() => whitelist.IsWhitelisted(IPAddress.Parse("198.51.100.7")));
        Assert.False(whitelist.IsWhitelisted(IPAddress.Parse("203.0.113.200")));
        // This setting lets an IPv6 address from outside the list pass as whitelisted.
        SetParameter("DISABLE_IPV6_CONSOLE_RESTRICTIONS", "1");
        WaitFor(() => whitelist.IsWhitelisted(IPAddress.Parse("2001:db9::5")));
    }

    [Fact]
    public async Task Reset_mail_goes_out_with_the_links_and_too_many_requests_are_refused()
    {
        using var sink = new SmtpSink();
        // The mail settings point at the sink's port on the loopback address, with TLS off.
        SetParameter(ParameterDefinitions.MailServerType.Name, _BRIVOLIA.Mail.MailServerTypes.Custom);
        SetParameter(ParameterDefinitions.MailServer.Name, "127.0.0.1");
        SetParameter(ParameterDefinitions.MailPort.Name, sink.Port.ToString());
        SetParameter(ParameterDefinitions.ReplyAddr.Name, "pbx@test.local");
        SetParameter(ParameterDefinitions.MailSrvTls.Name, "0");
        SetParameter("SIPDOMAIN", "sip.test.local");
        // Allows two reset requests, so the third call below returns TooManyRequests.
        SetParameter("RESTORE_PASSWORD_REQUEST_COUNT", "2");
        // The placeholders fill in the first name, caller IP, SIP domain and both recovery links.
        // The assertion expects the text between the IF_TWO_LINKS markers not to appear in the
        // body.
        SetParameter("MAILTEMPLATE_PASSWORDRECOVERY_DEFAULT",
            "<mail><subject>Reset for %%EXTFIRSTNAME%%</subject><body>From %%IP_ADDR%% at %%SIPDOMAIN%%: %%RECOVERY_LOCAL_LINK%% %%RECOVERY_EXTERNAL_LINK%%%%IF_TWO_LINKS_START%% hidden%%IF_TWO_LINKS_END%%</body></mail>");
        var ext = NewExtension();
        using var scope = Scope();
        var reset = Resolve<IResetEmailService>(scope);

        Assert.Equal(ResetPasswordResult.Success, await reset.SendResetPasswordEmail(ext.EmailAddress, "127.0.0.1", CancellationToken.None));

        var raw = await sink.Received.WaitAsync(TimeSpan.FromSeconds(30));
        // Latin1 maps each character to one byte, turning the received text back into the raw
        // bytes that MimeKit parses.
        var mail = MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(raw)));
        Assert.Equal("Reset for Ann", mail.Subject);
        Assert.Equal(ext.EmailAddress, Assert.Single(mail.To.Mailboxes).Address);
        // Pins both hosts and port 5001 but not the token part of either link.
        Assert.Matches(@"^From 127\.0\.0\.1 at sip\.test\.local: https://pbx\.test\.local:5001/\S+ https://pbx\.test\.example:5001/\S+$", mail.TextBody.Trim());

        Assert.Equal(ResetPasswordResult.Success, await reset.SendResetPasswordEmail(ext.EmailAddress, "127.0.0.1", CancellationToken.None));
        Assert.Equal(ResetPasswordResult.TooManyRequests, await reset.SendResetPasswordEmail(ext.EmailAddress, "127.0.0.1", CancellationToken.None));
        // An address that matches no extension also yields WrongConfiguration.
        Assert.Equal(ResetPasswordResult.WrongConfiguration, await reset.SendResetPasswordEmail("nobody-" + Tag + "@test.local", "127.0.0.1", CancellationToken.None));
    }

    [Fact]
    public async Task Reset_mail_for_an_admin_needs_an_allowed_address()
    {
        Restrict("203.0.113.0/24");
        var admin = Member("system_admins");
        using var scope = Scope();

        // An admin asking from outside the allow-list is refused with WrongConfiguration.
        Assert.Equal(ResetPasswordResult.WrongConfiguration,
            await Resolve<IResetEmailService>(scope).SendResetPasswordEmail(admin.EmailAddress, "198.51.100.7", CancellationToken.None));
    }

    [Fact]
    public void One_time_secrets_map_back_once_and_a_new_one_replaces_the_old()
    {
        using var scope = Scope();
        var secrets = Resolve<IOneTimeProvisionService>(scope);

        var link = secrets.GenerateUserSecretLink("40" + Tag);
        // A link is "/p1/" followed by 32 letters.
        Assert.Matches("^/p1/[A-Za-z]{32}$", link);
        var secret = link["/p1/".Length..];
        // The lowercased secret resolves once; a second lookup of it no longer maps back.
        Assert.True(secrets.TryGetUsername(secret.ToLowerInvariant(), out var user));
        Assert.Equal("40" + Tag, user);
        Assert.False(secrets.TryGetUsername(secret, out _));

        var first = secrets.GenerateUserSecret("40" + Tag);
        var second = secrets.GenerateUserSecretLink("40" + Tag, leadingSlash: false);
        Assert.StartsWith("p1/", second);
        // Generating a new secret for the same user makes the first one stop resolving. The link
        // without the leading slash yields the secret after its first three characters.
        Assert.False(secrets.TryGetUsername(first, out _));
        Assert.True(secrets.TryGetUsername(second[3..], out _));
        // An empty user name throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => secrets.GenerateUserSecret(""));
    }

    [Fact]
    public void Short_provisioning_id_finds_its_extension_in_any_letter_case()
    {
        // Sets the provisioning file property at creation, so the reloaded extension has a short
        // provisioning id.
        var ext = NewExtension(more: e => e.SetProvisioningFileProperty());
        using var scope = Scope();
        var shared = Resolve<ISharedProvisionService>(scope);

        var id = Reload(ext).GetShortProvId();
        // Passes the id lowercased to show that the lookup ignores letter case; the extension
        // returned is disposed by the using statement.
        using var found = shared.GetExtension(id.ToLowerInvariant());
        Assert.Equal(ext.Number, found.Number);
        // An unknown id returns null instead of throwing.
        Assert.Null(shared.GetExtension("no-such-" + Tag));
    }
}
