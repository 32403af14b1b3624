/*
 * Settings for the reseller lookup: a fixed endpoint, the number of retries allowed after the
 * first attempt, and the wait between attempts.
 */
using System;

namespace PostInstall.Services.ResellerName;

internal sealed class Options
{
    public Uri ResellerInfoUri { get; } = InstallConfig.Online("https://activate.example/api/key/ResellerInfo");

    public int RetryCount { get; set; } = 5;

    public TimeSpan RetryTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
