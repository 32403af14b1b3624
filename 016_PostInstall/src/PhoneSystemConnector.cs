/*
 * Opens and closes the connection to the phone system that the post-install steps use.
 * ConnectToPhoneSystem waits up to 30 seconds for a session and returns it or null.
 * DisconnectFromPhoneSystem shuts down through a static call rather than through the returned
 * object, so callers pair the two around their work.
 */
using _BRIVOLIA.ServiceManager;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PostInstall.Services.ConfigurationServerSettings;
using System;
using System.Diagnostics;
using SOLLAVEX.Configuration;

namespace PostInstall;

public class PhoneSystemConnector
{

    readonly ILogger<PhoneSystemConnector> logger;

    public PhoneSystemConnector(
        ILogger<PhoneSystemConnector> logger
        )
    {
        this.logger = logger;
    }

    internal PhoneSystem ConnectToPhoneSystem(Settings cfgServerSettings)
    {
        logger.LogInformation("Connecting to PhoneSystem ...");
        PhoneSystem ps = null;
        try
        {
            var timer = new Stopwatch();
            timer.Start();

            ps = PhoneSystem.Reset("PbxConfigTool", cfgServerSettings.Host, cfgServerSettings.Port, cfgServerSettings.User, cfgServerSettings.Password);
            // On timeout the unconnected session is disconnected and null is returned. If
            // WaitForConnect throws, the catch logs it, disconnects the object from Reset and
            // null is returned; the second log line then shows whether it is connected.
            bool connected = ps.WaitForConnect(TimeSpan.FromSeconds(30));

            timer.Stop();
            logger.LogInformation("PhoneSystemConnected = {Value} (waittime={Elapsed})", connected, timer.Elapsed);

            if (!connected)
            {
                ps.Disconnect();
                return null;
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Can't connect to phone system, exception");
            try
            {
                ps?.Disconnect();
            }
            catch (Exception disconnectEx)
            {
                logger.LogInformation(disconnectEx, "Error disconnecting from PhoneSystem");
            }
            ps = null;
        }
        logger.LogInformation("PhoneSystemConnected(2) = `{Value}`", ps?.Connected == true);
        return ps;
    }

    public void DisconnectFromPhoneSystem()
    {
        try
        {
            logger.LogInformation("Disconnecting from PhoneSystem");
            // The static shutdown takes no instance, so it does not depend on the object
            // ConnectToPhoneSystem returned; errors are logged, not thrown.
            PhoneSystem.Shutdown();
            logger.LogInformation("Phone System disconnected");
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Error disconnecting from PhoneSystem");
        }
    }
}
