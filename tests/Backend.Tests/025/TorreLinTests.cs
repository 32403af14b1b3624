using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// The first jobs of the maintenance program, from its real start (Quartz start offsets of 5 to 17 seconds,
/// hosted workers at start), seen through the shared configuration store, the downloads listener and the mail
/// listener.
/// </summary>
public sealed class TorreLinTests(TorreLinRun run) : IClassFixture<TorreLinRun>
{
    private static IPhoneSystem Ps => PhoneSystem.Root;

    [Fact]
    public async Task HdCapacityChecker_BelowMinimumFreeSpace_StopsRecordingAndVoicemailAndMailsTheAdmin()
    {
        await run.Until(() => Ps.GetParameterValue("HD_STOP_RECORDINGS") == "1" && Ps.GetParameterValue("HD_STOP_VM") == "1");
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Low disk " + run.Tag)));
        Assert.Contains("admin-" + run.Tag + "@test.local", run.Inbox.Messages.First(m => m.Data.Contains("Low disk " + run.Tag)).To);
        Assert.Equal("0", Ps.GetParameterValue("SYSTEMLOGGINGLEVEL"));
    }

    [Fact]
    public async Task UpdateUserAgents_TakesTheBlockedUserAgentsFromTheDownloadsServer()
    {
        await run.Until(() => Ps.GetParameterValue("SEC_IGNORE_USER_AGENT") == run.UserAgents);
    }

    [Fact]
    public async Task RemoveOldBlacklistJob_DeletesOnlyExpiredEntries()
    {
        await run.Until(() => Ps.GetBlackListEntries().All(e => e.ID != run.Expired.ID));
        Assert.Contains(Ps.GetBlackListEntries(), e => e.ID == run.Valid.ID);
    }

    [Fact]
    public async Task RemoveOldPnpsJob_DeletesDevicesDetectedMoreThanADayAgo()
    {
        await run.Until(() => Ps.GetDetectedDevices().All(d => d.ID != run.OldDevice.ID));
        Assert.Contains(Ps.GetDetectedDevices(), d => d.ID == run.NewDevice.ID);
    }

    [Fact]
    public async Task WelcomeEmailSender_MailsTheExtensionOnceAndClearsTheRequest()
    {
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Welcome Ann " + run.Tag)));
        var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Welcome Ann " + run.Tag));
        Assert.Equal(run.Welcomed.EmailAddress, mail.To);
        Assert.Contains("Your extension is " + run.Welcomed.Number, mail.Data);
        await run.Until(() => ((Extension)Ps.GetDNByNumber(run.Welcomed.Number)).GetPropertyValue("REQUEST_WELCOME_EMAIL") == null);
    }
}
