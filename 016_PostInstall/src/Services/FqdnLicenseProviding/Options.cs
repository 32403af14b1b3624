/*
 * Settings for the license lookup: a fixed endpoint and the total number of request attempts.
 */
using System;

namespace PostInstall.Services.FqdnLicenseProviding
{
    internal sealed class Options
    {
        public Uri LicenseInfoUrl { get; } = InstallConfig.Online("https://activate.example/api/key/activate?readonly=true");

        public int RetryCount { get; set; } = 5;
    }
}
