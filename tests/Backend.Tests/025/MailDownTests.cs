using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// The maintenance program run with its SMTP settings naming a port on which nothing listens, in a time zone whose day
/// ends a minute and a half after the start.
/// </summary>
public sealed class TorreLinRunMailDown() : TorreLinRun(mailDown: true);

/// <summary>An error path of the mailing jobs: the mail listener is down.</summary>
public sealed class MailDownTests(TorreLinRunMailDown run) : IClassFixture<TorreLinRunMailDown>
{
    [Fact]
    public async Task HdCapacityChecker_MailRefused_LogsTheFailureAndTheProgramGoesOn()
    {
        var ps = PhoneSystem.Root;
        await run.Until(() => ps.GetParameterValue("HD_STOP_RECORDINGS") == "1" && ps.GetParameterValue("HD_STOP_VM") == "1");
        await run.Until(() => Failure(run.Log).Contains("HdCapacityChecker.Execute"));
        Assert.Contains("SendEmailException: SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_REFUSED", Failure(run.Log));
        // The jobs after it still run (the block list at 13 s) and the program keeps running.
        await run.Until(() => ps.GetBlackListEntries().All(e => e.ID != run.Expired.ID));
        Assert.False(run.HasExited);
    }

    [Fact]
    public async Task DailyCallsService_AtTheEndOfADayWithoutCalls_CountsOneMoreDayOfInactivity()
    {
        var ps = PhoneSystem.Root;
        await run.Until(() => ps.GetParameterValue("ERPSTATS_DAYS_INACTIVITY") == "4", 150);
    }

    /// <summary>The log from the job's mail to the admin on.</summary>
    private string Failure(string log)
    {
        var at = log.IndexOf("Email will be sent to admin-" + run.Tag, StringComparison.Ordinal);
        return at < 0 ? "" : log[at..];
    }
}
