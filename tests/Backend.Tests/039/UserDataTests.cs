/*
 * Drives the user-data services against a real extension saved for each fact: password changes,
 * hotel check-in, name-only updates, check-out, wake-up calls and the clean-up after an extension
 * is deleted. Each fact seeds state through the UserDataHost helpers and calls one service. It
 * then reads back the extension, token rows, audit rows, statistics records and files. Other, the
 * number with "1" appended, acts as a neighbour whose data must survive. DisposeAsync cleans up
 * both numbers.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Push;
using _BRIVOLIA.UserData;
using _BRIVOLIA.UserData.TokenStorage;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part039.UserDataHost;

namespace Backend.Tests.Part039;

/// <summary>Passwords, hotel check-in/out, wake-up calls and the clean-up of a deleted extension.</summary>
public sealed class UserDataTests : IAsyncLifetime
{
    /// <summary>
    /// Runs for each fact because xUnit creates one instance per fact, so every fact starts with a
    /// new saved extension.
    /// </summary>
    readonly Extension ext = NewExtension();
    /// <summary>
    /// Shares the extension's number as a prefix, so the facts show that clean-up by number does
    /// not spill onto longer numbers.
    /// </summary>
    string Other => ext.Number + "1";

    IHotelService Hotel => Services.GetRequiredService<IHotelService>();

    /// <summary>
    /// Issues a one-hour token owned by the extension's number, so services that revoke by user
    /// reach it.
    /// </summary>
    Task AddToken() => InScope<IRefreshTokenService>(s => s.AddRefreshToken(new(ext.Number, "Ann Guest", "10.0.0.1", "tests"), TimeSpan.FromHours(1)));

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await Cleanup(ext.Number);
        await Cleanup(Other);
    }

    [Fact]
    public async Task Password_change_and_invalidation_revoke_the_users_tokens()
    {
        await AddToken();
        // The returned value is compared with the stored last-updated property after the change.
        var before = ext.ResetUserLastUpdated();
        await InScope<IChangePasswordService>(s => s.SetPassword(ext, "N3w-Secret!", "10.0.0.1", default));
        // Saved before reloading, so the checks run on the stored extension.
        ext.Save();
        var saved = Reload(ext);
        Assert.True(saved.ValidateUserPassword(Ps, "N3w-Secret!"));
        Assert.NotEqual(before, saved.GetPropertyValue(PasswordExtensions.LastUpdatedPropertyName));
        Assert.Equal([(true, (int)RevokeReason.SetPassword)], await Tokens(ext.Number));

        await AddToken();
        saved.SetProperty("SERVICES_ACCESS_HASH", "hash");
        // Clears SERVICES_ACCESS_HASH on the object passed in and revokes the second token with
        // InvalidatePassword; the first token keeps its earlier reason.
        await InScope<IChangePasswordService>(s => s.InvalidateUserPassword(saved, "10.0.0.1", default));
        Assert.Null(saved.GetPropertyValue("SERVICES_ACCESS_HASH"));
        Assert.Equal([(true, (int)RevokeReason.SetPassword), (true, (int)RevokeReason.InvalidatePassword)], await Tokens(ext.Number));
    }

    [Fact]
    public async Task Check_in_clears_the_last_guest_then_stores_the_new_one_reprovisions_and_audits()
    {
        await AddToken();
        // A wake-up call is scheduled so the fact can show that check-in removes it.
        Hotel.SetWakeupCall(ext.Number, DateTime.UtcNow.AddHours(8), true);

        await Hotel.AssignAsync(ext.Number, new AssignInfo { FirstName = "Bob", LastName = "Stay", Email = "bob@example.com", MobileNumber = "+15550100" }, false, "admin", "10.0.0.1");

        var saved = Reload(ext);
        Assert.Equal(("Bob", "Stay", "bob@example.com", "+15550100"), (saved.FirstName, saved.LastName, saved.EmailAddress, saved.GetMobileNumber()));
        Assert.False(saved.Internal);
        Assert.True(DateTime.TryParse(saved.GetPropertyValue("STARTTIME"), out _));
        // Check-in revokes the earlier token with the InvalidatePassword reason.
        Assert.Equal([(true, (int)RevokeReason.InvalidatePassword)], await Tokens(ext.Number));
        string status = null;
        Assert.Null(Hotel.GetWakeupCall(ext.Number, ref status));
        // The extension is the first recorded argument and is matched by number.
        Assert.Contains(Templates.Calls, c => c.Method == "Reprovision" && ((Extension)c.Args[0]).Number == ext.Number);
        // AuditRows returns on the first row it sees, so Single shows that only one row existed at
        // that moment.
        var audit = Assert.Single(await AuditRows(ext.Number));
        Assert.Equal((int)AuditActionType.CheckinGuest, audit.Action);
        Assert.Contains("Ann", audit.Old);
        Assert.Contains("Bob", audit.New);
    }

    [Fact]
    public async Task Name_only_change_keeps_the_guests_data_and_audits_changed_names_only()
    {
        await AddToken();
        // Assigning the names the extension already has is expected to write no audit row; this
        // check waits for the full polling period of AuditRows.
        Hotel.Assign(ext.Number, "Ann", "Guest", true, "admin", "10.0.0.1");
        Assert.Empty(await AuditRows(ext.Number));

        Hotel.Assign(ext.Number, "Ann", "Other", true, "admin", "10.0.0.1");
        Assert.Equal("Other", Reload(ext).LastName);
        // A change of name only leaves the token active.
        Assert.Equal([(false, null)], await Tokens(ext.Number));
        var audit = Assert.Single(await AuditRows(ext.Number));
        Assert.Equal((int)AuditActionType.UpdateConfiguration, audit.Action);
        // The audit data holds only the changed fields, so the unchanged first name is absent.
        Assert.DoesNotContain("Ann", audit.New);
    }

    [Fact]
    public async Task Check_out_clears_the_guests_data_recordings_chats_and_call_history_and_audits()
    {
        var recording = await AddRecording(ext.Number);
        // The same history is seeded for Other, so the fact can show that check-out removes only
        // the guest's own rows.
        var (call, othersCall) = (await AddHistory(ext.Number), await AddHistory(Other));
        var contact = ext.CreatePhoneBookEntry();
        contact.FirstName = "Friend";
        contact.Save();
        ext.VMPIN = "pin";
        ext.Internal = false;
        ext.Save();

        await Hotel.ClearAsync(ext.Number, "admin", "10.0.0.1");

        var saved = Reload(ext);
        Assert.Equal(("", "", ""), (saved.FirstName, saved.LastName, saved.EmailAddress));
        Assert.True(saved.Internal);
        // Check-out replaces the voicemail PIN with four digits instead of keeping or emptying it.
        Assert.Matches("^[0-9]{4}$", saved.VMPIN);
        Assert.Empty(saved.GetPhoneBookEntries());
        Assert.False(await RecordingExists(recording.Id));
        Assert.False(File.Exists(recording.File));
        Assert.Equal((0, 0, 0), await History(ext.Number, call));
        Assert.Equal((3, 3, 1), await History(Other, othersCall));
        Assert.Equal((int)AuditActionType.CheckoutGuest, Assert.Single(await AuditRows(ext.Number)).Action);
    }

    [Fact]
    public void Wake_up_call_is_kept_in_S_WAKEUPCALLS_as_Unix_seconds()
    {
        // Stored as whole Unix seconds, so the 15 seconds survive while any sub-second part would
        // be lost.
        var at = new DateTime(2030, 1, 2, 6, 30, 15, DateTimeKind.Utc);
        Assert.True(Hotel.SetWakeupCall(ext.Number, at, true));
        var record = Ps.CreateStatistics("S_WAKEUPCALLS", ext.Number);
        Assert.Equal((new DateTimeOffset(at).ToUnixTimeSeconds().ToString(), "pms_wakeup"), (record["schedule"], record["type"]));
        string status = null;
        Assert.Equal(at, Hotel.GetWakeupCall(ext.Number, ref status));
        Assert.Equal("scheduled", status);

        Hotel.DeleteWakeupCall(ext.Number);
        Assert.Null(Hotel.GetWakeupCall(ext.Number, ref status));
        // An unknown number makes SetWakeupCall return false.
        Assert.False(Hotel.SetWakeupCall("no-such-number", at, false));
    }

    [Fact]
    public async Task Deleting_an_extension_removes_its_tokens_wake_up_files_statistics_favourites_call_history_and_reports()
    {
        var n = ext.Number;
        await AddToken();
        var (call, othersCall) = (await AddHistory(n), await AddHistory(Other));
        Hotel.SetWakeupCall(n, DateTime.UtcNow.AddHours(8), false);
        var image = Path.Combine(PathUtils.GetUserImagesPath(), n + ".png");
        var voicemail = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Ivr", "Voicemail", "Extensions", n);
        var greetings = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Ivr", "Voicemail", "Data", n);
        foreach (var file in new[] { image, Path.Combine(voicemail, "msg.wav"), Path.Combine(greetings, "greeting.wav") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "x");
        }
        ext.ContactImage = n + ".png";
        ext.Save();
        Stat("S_VOICEMAIL", ("callee", n));
        // Only the exact callee is expected to be removed, so this record for the number plus "0"
        // must survive.
        var othersVoicemail = Stat("S_VOICEMAIL", ("callee", n + "0"));
        Stat("S_MISSEDCALLSSTAT", ("EXTID", ext.ID.ToString()));
        Stat("S_PUSH", ("extension", n), ("delivery_type", PushExtensions.AllPushes[0]));
        Ps.GetTenant().CreateGroup("___FAVORITES___" + n, []).Save();

        // TasksOnExtensionDelete returns several tasks, and WhenAll waits for every one of them
        // before the checks.
        await Task.WhenAll(Services.GetRequiredService<IUserDataService>().TasksOnExtensionDelete(ext));

        Assert.Empty(await Tokens(n));
        string status = null;
        Assert.Null(Hotel.GetWakeupCall(n, ref status));
        Assert.False(File.Exists(image));
        // The voicemail folder stays in place but is emptied, while the greetings folder is
        // removed entirely.
        Assert.Empty(Directory.GetFiles(voicemail));
        Assert.False(Directory.Exists(greetings));
        Assert.Equal([othersVoicemail.ID], Ps.InitializeStatistics("S_VOICEMAIL").Where(s => s["callee"]?.StartsWith(n) == true).Select(s => s.ID));
        // Removed by hand, because Cleanup only deletes wake-up statistics.
        othersVoicemail.Delete();
        Assert.DoesNotContain(Ps.InitializeStatistics("S_MISSEDCALLSSTAT"), s => s["EXTID"] == ext.ID.ToString());
        Assert.DoesNotContain(Ps.InitializeStatistics("S_PUSH"), s => s["extension"] == n);
        Assert.Null(Ps.GetGroupByName("___FAVORITES___" + n));
        Assert.Equal((3, 0, 0), await History(n, call)); // chats are cleared on check-out only
        Assert.Equal((3, 3, 1), await History(Other, othersCall));
    }

    /// <summary>
    /// Creates a statistics record in the given table, sets each named field and writes it with
    /// update().
    /// </summary>
    static Statistics Stat(string table, params (string Name, string Value)[] values)
    {
        var stat = Ps.CreateStatistics(table);
        foreach (var (name, value) in values)
            stat[name] = value;
        stat.update();
        return stat;
    }
}
