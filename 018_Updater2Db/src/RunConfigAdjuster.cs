/*
 * Fetches the phone system root with retries, runs the configuration adjuster on it, and
 * disconnects the root afterwards even when adjusting throws.
 */
using System.Threading.Tasks;
using _BRIVOLIA.Adjuster;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Microsoft.Extensions.Logging;

namespace Updater2Db;

public static class RunConfigAdjuster
{
    private const int MaxAttempts = 10;
    private const int AtttemptDelay = 3000;

    public static async Task Run(ApplicationConfiguration appConfig, IDbOperationAsync db, ILogger logger)
    {
        logger.LogInformation("Adjusting configuration...");
        IPhoneSystem? root = null;
        var i = 0;
        // Each failed read counts as one attempt. Failures 1 to 9 log a warning, wait 3000 ms and
        // retry, and the tenth rethrows, so about 27 seconds are spent waiting at most.
        while (root == null)
        {
            try
            {
                root = appConfig.PhoneSystemRoot;
            }
            catch
            {
                if (++i >= MaxAttempts)
                {
                    logger.LogWarning("Can't connect to ConfigServer, exit");
                    throw;
                }

                logger.LogWarning("Can't connect to ConfigServer, retry");
                await Task.Delay(AtttemptDelay);
            }
        }

        try
        {
            var configAdmin = new ConfigAdjuster(root, db, logger);
            await configAdmin.AdjustAll();
        }
        finally
        {
            root.Disconnect();
        }

        logger.LogInformation("Configuration has been adjusted.");
    }
}
