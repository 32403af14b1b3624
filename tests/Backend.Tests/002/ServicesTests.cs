/*
 * Exercises three services resolved from the started container. The first is a hosted service that
 * keeps the HOTELGROUPS parameter in step with group renames and deletes. The second is the phone
 * blacklist, stored as numbered tenant properties. The third finds extensions by e-mail address.
 * Each test changes data through the model and reads the effect back from Ps. The blacklist test
 * restores the previous entries and unsubscribes from Ps.Updated, even if an assertion fails.
 */
using Autofac;
using ConfigurationManagementModel;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part002;

/// <summary>The services the module registers: hotel groups sync, caller-ID blacklist, e-mail uniqueness.</summary>
public sealed class ServicesTests : ConfigurationModelTestBase
{
    [Fact]
    public async Task Hotel_groups_setting_follows_the_rename_and_delete_of_groups()
    {
        SetParameter("HOTELGROUPS", null);
        // The sync is picked out of all registered hosted services and must be started, because
        // renames and deletes reach the parameter only between StartAsync and StopAsync.
        var sync = Start().Resolve<IEnumerable<IHostedService>>().OfType<HotelExtensionsGroupsSync>().Single();
        await sync.StartAsync(default);
        var tenant = Ps.GetTenant();
        var a = Save(tenant.CreateGroup(Tag + "A", []));
        var b = Save(tenant.CreateGroup(Tag + "B", []));
        // Front names no tagged group, so it survives every rewrite; only the entries naming a
        // changed group are replaced or removed.
        SetParameter("HOTELGROUPS", $"Front,{Tag}A,{Tag}B");

        a.Name = Tag + "C";
        a.Save();
        Assert.Equal($"Front,{Tag}C,{Tag}B", Ps.GetParameterValue("HOTELGROUPS"));

        b.Delete();
        Assert.Equal($"Front,{Tag}C", Ps.GetParameterValue("HOTELGROUPS"));

        await sync.StopAsync(default);
        // After StopAsync this rename is no longer written back, so the parameter still shows the
        // earlier name.
        a.Name = Tag + "D";
        a.Save();
        Assert.Equal($"Front,{Tag}C", Ps.GetParameterValue("HOTELGROUPS"));
    }

    [Fact]
    public void Blocked_caller_numbers_are_kept_in_order_and_a_shorter_list_drops_the_rest()
    {
        var blackList = Start().Resolve<IPhoneBlackList>();
        var before = blackList.GetPhoneBlackListEntries();
        var changes = 0;
        Ps.Updated += Counted;
        try
        {
            // Each entry becomes a numbered tenant property, with the second caller ID in
            // BLACKLIST_0002. One set call raises one PHONEBLACKLIST update, however many entries
            // it writes.
            blackList.SetPhoneBlackListEntries([new() { CallerID = "+15550001", Description = Tag }, new() { CallerID = "+15550002", Description = "second" }]);
            Assert.Equal(["+15550001", "+15550002"], blackList.GetPhoneBlackListEntries().Select(e => e.CallerID));
            Assert.Equal("+15550002", Ps.GetTenant().Properties.Single(p => p.Name == "BLACKLIST_0002").Value);
            Assert.Equal(1, changes);

            // With one entry left, the second slot's property is removed, and this call counts as
            // the second update.
            blackList.SetPhoneBlackListEntries([new() { CallerID = "+15550002", Description = "second" }]);
            Assert.Equal([("+15550002", "second")], blackList.GetPhoneBlackListEntries().Select(e => (e.CallerID, e.Description)));
            Assert.DoesNotContain(Ps.GetTenant().Properties, p => p.Name == "BLACKLIST_0002");

            // Setting the same list again raises no update, so changes stays at 2.
            blackList.SetPhoneBlackListEntries([new() { CallerID = "+15550002", Description = "second" }]);
            Assert.Equal(2, changes);
        }
        finally
        {
            Ps.Updated -= Counted;
            blackList.SetPhoneBlackListEntries(before);
        }

        void Counted(object sender, NotificationEventArgs e) => changes += e.EntityName == "PHONEBLACKLIST" ? 1 : 0;
    }

    [Fact]
    public void Email_addresses_shared_by_extensions_are_found_until_one_of_them_changes()
    {
        var email = Tag + "@mail.example";
        var first = NewExtension(Number(1), email);
        // The upper-case copy of the address still counts as the same address, so both extension
        // numbers are found.
        var second = NewExtension(Number(2), email.ToUpperInvariant());
        var unique = Start().Resolve<IExtensionEmailUniqueService>();

        Assert.Equal([first.Number, second.Number], unique.GetNumbersByEmail(email).Order());
        Assert.Equal(2, unique.GetEmailDuplicated(email).Count());
        // Has with a number is true here while another extension shares the address. Once second
        // moves away it turns false, while Has without a number still finds first.
        Assert.True(unique.Has(email, first.Number));
        Assert.Empty(unique.GetNumbersByEmail("not an address"));

        second.EmailAddress = "other" + email;
        second.Save();
        Assert.False(unique.Has(email, first.Number));
        Assert.True(unique.Has(email));
        Assert.Empty(unique.GetEmailDuplicated(email));
    }
}
