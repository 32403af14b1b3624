/*
 * A hosted service that, once a day just before midnight local time, records whether the phone
 * system had any calls and keeps a running count of days without calls in system parameters. The
 * constructor builds a delayed task with NextCallsCount as its scheduler and CountDailyCalls as
 * its work. StartAsync starts that task as scheduled, and StopAsync awaits its stop.
 */
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static ExtensionUtils.ObjectModelUtilities;


namespace _torreLin.ERP;

/// <summary>
/// Service that counts the daily calls
/// </summary>
internal class DailyCallsService : IHostedService
{
    private readonly IDelayedTask _taskCountCalls;
    private readonly SOLLAVEX.Configuration.IPhoneSystem _phoneSystem;
    private readonly ILogger<DailyCallsService> logger;

    public DailyCallsService(SOLLAVEX.Configuration.IPhoneSystem phoneSystem, CreateDelayedTask createDelayedTask, ILogger<DailyCallsService> logger)
    {
        this._phoneSystem = phoneSystem;
        this.logger = logger;
        _taskCountCalls = createDelayedTask(NextCallsCount, CountDailyCalls, "Count daily calls", enableLogging: false);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        this._taskCountCalls.StartAsScheduled();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _taskCountCalls.Stop();
    }

    /// <summary>
    /// Calculate the next interval for counting the calls
    /// </summary>
    private static TimeSpan NextCallsCount()
    {
        var dtNow = DateTime.Now;
        var dtTarget = new DateTime(dtNow.Year, dtNow.Month, dtNow.Day, 23, 59, 59); // 23:59:59 today

        // At or after 23:59:59 the target moves to tomorrow: at 10:00:00 the delay is 13:59:59,
        // and at 23:59:59.5 it is just under 24 hours.
        if (dtTarget <= dtNow)
        {
            dtTarget = dtTarget.AddDays(1);
        }

        return dtTarget - DateTime.Now;
    }

    /// <summary>
    /// Count the current calls for that day.
    /// If ERPSTATS_CALLS_PER_DAY is still 0, this means there were no calls that day
    /// </summary>
    private Task CountDailyCalls(CancellationToken cancellationToken)
    {
        // In passive mode nothing is read or reset, so both counters are left untouched.
        if (ObjectModelUtilities.IsInPassiveMode())
        {
            logger.LogInformation("Ignoring counting of calls in passive mode");
            return Task.CompletedTask;
        }

        var callsForDay = _phoneSystem.GetParameterValue("ERPSTATS_CALLS_PER_DAY") ?? "0";
        // Any value other than exactly "0", such as "5", counts as a day with calls.
        if (callsForDay != "0")
        {
            _phoneSystem.SetParameter("ERPSTATS_DAYS_INACTIVITY", "0");
        }
        else // No calls during the day
        {
            if (!int.TryParse(_phoneSystem.GetParameterValue("ERPSTATS_DAYS_INACTIVITY"), out int daysOfInactivity))
            {
                // A missing or unparsable count starts over from 0, so "3" becomes "4" but a
                // missing value becomes "1".
                daysOfInactivity = 0;
            }

            _phoneSystem.SetParameter("ERPSTATS_DAYS_INACTIVITY", (++daysOfInactivity).ToString());
        }

        // Reset in both branches, so the next day starts counting from 0.
        _phoneSystem.SetParameter("ERPSTATS_CALLS_PER_DAY", "0");

        return Task.CompletedTask;
    }
}
