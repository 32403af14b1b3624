/*
 * Sends usage statistics once a week at a stored second within the week. The constructor builds
 * one delayed task whose wait comes from NextSend and whose job calls ErpStatistics.SendErpStats
 * with the task's cancellation token. StartAsync starts that task on its schedule, and StopAsync
 * waits for it to stop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _torreLin.ERP;

internal class ErpStatisticsService(IPhoneSystem phoneSystem, CreateDelayedTask createDelayedTask, ErpStatistics erpStatistics, ILogger<ErpStatisticsService> logger) : IHostedService
{
    private const int SecondsPerDay = 86400, SecondsPerWeek = SecondsPerDay * 7;

    private IDelayedTask _sendToErpTask => field ??= createDelayedTask(
        () => NextSend,
        (c) => erpStatistics.SendErpStats(c),
        "send ERP stats",
        true);

    private TimeSpan NextSend
    {
        get
        {
            // A missing, unparsable or out-of-range stored value is replaced by a random second
            // within the week and saved, so restarts keep the same slot.
            if (!int.TryParse(phoneSystem.GetParameterValue("TIME_ERP_SEND"), out int seconds) || seconds is < 0 or >= SecondsPerWeek)
            {
                seconds = Random.Shared.Next(SecondsPerWeek);
                phoneSystem.SetParameter("TIME_ERP_SEND", seconds.ToString());
            }

            DateTimeOffset now = DateTimeOffset.Now;
            // Position counts from Sunday midnight local time because DayOfWeek is 0 for Sunday;
            // for example, Monday 01:00 gives 86400 + 3600 = 90000.
            int nowTimeSeconds = (int)now.TimeOfDay.TotalSeconds + ((int)now.DayOfWeek * SecondsPerDay);

            int diffSeconds = seconds - nowTimeSeconds;

            // A slot that has already passed this week, or is exactly now, moves to next week: a
            // stored 3600 at 90000 gives -86400, plus 604800 = 518400.
            if (diffSeconds <= 0)
            {
                diffSeconds += SecondsPerWeek;
            }

            return TimeSpan.FromSeconds(diffSeconds);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _sendToErpTask.StartAsScheduled();

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken) => await _sendToErpTask.Stop();
}
