/*
 * Loads the licence from the phone system into static properties and falls back to a free product
 * with zero limits when loading fails. It raises Changed on the thread pool when the product, call
 * limit, facility id, expiry date or meeting limit differs from the previous load. Each change of
 * the expiry date re-arms a one-shot timer. Its callback logs the remaining maintenance time,
 * reports an event at most once a day when 30 or 15 rounded days remain, also messages managers at
 * 15, and always re-arms itself. The timer starts only once Load sees a non-null expiry date.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MyPhone.Notifications;
using System.Threading;
using _BRIVOLIA.Mail;
using System.ComponentModel.Design;
using System.Collections.Concurrent;
using System.Runtime.Intrinsics;
using System.Security.AccessControl;
using _BRIVOLIA.Recordings;
using LoggerNet;


namespace MyPhoneServer.Common
{
    internal static class License
    {
        static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.License");

        /// <summary>
        /// Defaults to FREE, the same value Load uses when no licence is available, so an
        /// unlicensed first Load leaves Product unchanged.
        /// </summary>
        internal static string Product { get; private set; } = "FREE";

        /// <summary>
        /// Created disarmed. Only ChargeTimer arms it, and because its period is infinite each
        /// arming runs CheckFunction exactly once.
        /// </summary>
        static readonly Timer _timer = new(CheckFunction, null, Timeout.Infinite, Timeout.Infinite);
        /// <summary>
        /// MinValue lets the first due report go out. After that, a report is skipped until more
        /// than one day has passed since this instant.
        /// </summary>
        static DateTimeOffset _lastSent = DateTimeOffset.MinValue;
        internal static event EventHandler Changed;

        internal static bool IsPROF { get; private set; }
        internal static bool IsEnterprise { get; private set; }
        internal static bool AllFeaturesEnabled => IsPROF;
        internal static DateTimeOffset? ExpiryDate { get; private set; }
        internal static string FacilityId { get; private set; }
        internal static string LicenseKey { get; private set; }
        internal static int MaxWebMeetingParticipants { get; private set; }
        internal static bool BrandingAllowed { get; private set; }
        internal static int MaxSimCalls { get; private set; }

        internal static void Load(SOLLAVEX.Configuration.IPhoneSystem root)
        {
            QuareZa.License tlicense = null;
            // A thrown exception or a false LoadLicense leaves tlicense null. Every value below
            // then falls back: Product FREE, limits 0, FacilityId, LicenseKey and ExpiryDate null,
            // BrandingAllowed false.
            try
            {
                tlicense = new QuareZa.License(root);
                if (!tlicense.LoadLicense())
                {
                    tlicense.Dispose();
                    tlicense = null;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "LoadLicense");
                tlicense = null;
            }
            // A using block on a null reference is allowed and simply disposes nothing.
            using (tlicense)
            {
                bool hasChanged = false;

                var kkey = tlicense?.Response.ProductCode ?? "FREE";
                if (Product != kkey)
                {
                    // IsEnterprise can be true only when IsPROF is, because its longer prefix is
                    // tested only after the shorter one matched.
                    IsPROF = kkey.StartsWith("3CXPSPROF", StringComparison.OrdinalIgnoreCase);
                    IsEnterprise = IsPROF && kkey.StartsWith("3CXPSPROFENT", StringComparison.OrdinalIgnoreCase);

                    Product = kkey;
                    // The limit is taken together with a product change, so the else branch only
                    // has to catch a new limit under the same product.
                    MaxSimCalls = tlicense?.Response.MaxSimCalls ?? default;

                    hasChanged = true;
                }
                else
                {
                    var nextLimit = tlicense?.Response.MaxSimCalls ?? default;
                    if (nextLimit != MaxSimCalls)
                    {
                        MaxSimCalls = nextLimit;
                        hasChanged = true;
                    }
                }
                var fkey = tlicense?.Response.FacilityId;
                if (fkey != FacilityId)
                {
                    FacilityId = fkey;
                    hasChanged = true;
                }
                // Stored in local time, and AddTime keeps that offset when it builds the 10:00
                // check point.
                var edt = tlicense?.Response.ExpirationDate?.ToLocalTime();
                if (ExpiryDate != edt)
                {
                    ExpiryDate = edt;
                    hasChanged = true;

                    // The schedule is re-armed only on a change. A change to null still re-arms
                    // it, and ChargeTimer then falls back to two days.
                    ChargeTimer();
                }

                // True only when the module exists and reports not expired; a missing module or
                // licence gives false. Neither this nor LicenseKey counts towards hasChanged.
                BrandingAllowed = tlicense?.GetModuleInfo(QuareZa.ModuleId.SOLLAVEX_SP_BASIC_BRANDING_FIX)?.Expired == false;
                LicenseKey = tlicense?.LicenseKey;

                var tempMax = tlicense?.Response.MaxWebMeetingParticipants ?? default;
                if (MaxWebMeetingParticipants != tempMax)
                {
                    MaxWebMeetingParticipants = tempMax;
                    hasChanged = true;
                }

                if(hasChanged && Changed != null)
                {
                    // Subscribers run on the thread pool, so Load does not wait for them and their
                    // exceptions do not reach it.
                    _=Task.Run(()=>Changed(null, EventArgs.Empty));
                }
                
            }
        }
        /// <summary>
        /// Keeps the date and offset but sets the time to 10:00:00, so all remaining-time figures
        /// are measured to 10:00 on the expiry day.
        /// </summary>
        static DateTimeOffset AddTime(DateTimeOffset dt)
        {
            return new DateTimeOffset(dt.Year, dt.Month, dt.Day, 10, 0, 0, dt.Offset);
        }
        /// <summary>
        /// Aims the next check at 30 days before the expiry point when it is further out than 30
        /// days, otherwise at 15 days before when further than 15, otherwise nowhere. It then caps
        /// the delay at two days. Example: expiry 40 days ahead gives 10 days, capped to 2; expiry
        /// 10 days ahead leaves the delay infinite, which becomes 2. CheckFunction therefore runs
        /// again within two days, and the hops land on the 30 and 15 day marks.
        /// </summary>
        static void ChargeTimer()
        {
            // stop timer before starting it again
            _timer.Change(Timeout.Infinite, Timeout.Infinite);

            TimeSpan tmSpan = Timeout.InfiniteTimeSpan;
            try
            {
                if (ExpiryDate is not null)
                {
                    DateTimeOffset sDat = AddTime(ExpiryDate.Value);
                    TimeSpan ts1 = sDat - DateTimeOffset.Now;
                    if (ts1.TotalDays > 30)
                    {
                        // wait until 30 days before expiration and check again
                        tmSpan = sDat.AddDays(-30) - DateTimeOffset.Now;
                    }
                    else if (ts1.TotalDays > 15)
                    {
                        tmSpan = sDat.AddDays(-15) - DateTimeOffset.Now;
                    }

                    Log.LogInformation("Maintenance expiration: {ExpiresAt}. Next event after: {Duration} ", sDat, tmSpan);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }

            // check again after 48 hours
            if (tmSpan == Timeout.InfiniteTimeSpan || tmSpan.TotalDays > 2)
            {
                tmSpan = TimeSpan.FromDays(2);
            }
            Log.LogInformation("Next License Maintenance check will be triggered at: {StartsAt}", DateTimeOffset.Now + tmSpan);
            // One-shot arming, so checking continues only because CheckFunction calls back here
            // after every run.
            _timer.Change(tmSpan, Timeout.InfiniteTimeSpan);
        }

        
        /// <summary>
        /// Rounds the remaining time to whole days, so small drift around the marks still matches:
        /// 14.6 and 15.4 days both count as 15.
        /// </summary>
        static void CheckFunction(object state)
        {
            try
            {
                if (ExpiryDate is not null)
                {
                    DateTimeOffset exactDateTime = AddTime(ExpiryDate.Value);
                    TimeSpan ts1 = exactDateTime - DateTimeOffset.Now;
                    int days = (int)Math.Round(ts1.TotalDays);
                    Log.LogInformation("Right now is {Value} before maintenance is expired ({Days} days)", ts1, days);
                    if (days == 15 || days == 30)
                    {
                        // Limits the report to one per day. A second firing near the same mark
                        // only logs.
                        if ((DateTimeOffset.Now - _lastSent).TotalDays > 1)
                        {
                            Log.LogInformation("Reporting event 30026");
                            // The event carries the expiry date, formatted as a short date in the
                            // culture MailTemplateFuncs returns, and the licence key.
                            SOLLAVEX.Configuration.PhoneSystem.Root.ReportLogEvent(SOLLAVEX.Configuration.PhoneSystem.LogEventEntryType.Information,
                                "System Manager", 30026, [exactDateTime.ToString("d", MailTemplateFuncs.GetMyCulture(null)), LicenseKey], false);

                            _lastSent = DateTimeOffset.Now;

                            // 15 days before expiration we instruct also managers to renew their maintenance
                            if (days == 15)
                            {
                                // Sent without awaiting, so the timer callback is not held up by
                                // messaging the managers.
                                _ = Task.Run(async () => await ClientManager.SendChatToManagers(exactDateTime));
                            }
                        }
                        else
                        {
                            Log.LogInformation("Event was triggered today already");
                        }
                    }
                }
                else
                {
                    Log.LogInformation("MaintenanceDate is null");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex);
            }
            // Runs after the catch as well, so a failed check still keeps the schedule alive.
            ChargeTimer();
        }
    }
}
