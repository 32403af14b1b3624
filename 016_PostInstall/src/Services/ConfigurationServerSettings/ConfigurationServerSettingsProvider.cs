/*
 * Reads the configuration server's host, port, user and password from the ini file under the app
 * data bin path. Any failure, such as a missing file, a missing key or a bad port, is logged and
 * then rethrown. Nothing is cached, so each Load call reads the file again.
 */
using System;
using System.IO;

using GenericUtilsNet;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PostInstall.Services.ConfigurationServerSettings;

internal sealed class ConfigurationServerSettingsProvider(ILogger<ConfigurationServerSettingsProvider> logger)
    : IConfigurationServerSettingsProvider
{
    public Settings Load()
    {
        try
        {
            var pathToIni = Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini");

            logger.LogInformation("path to ini-file = `{Path}`", pathToIni);

            var iniFileSource = new ConfigurationBuilder();
            iniFileSource.AddIniFile(pathToIni);

            var config = iniFileSource.Build();

            var host = GetConfigurationValue(config, "ConfService:confNIC");

            // int.Parse throws on a port that is not numeric or is out of range, and the catch
            // below rethrows that error.
            var port = int.Parse(GetConfigurationValue(config, "ConfService:ConfPort"));

            var user = GetConfigurationValue(config, "ConfService:confUser");

            var pass = GetConfigurationValue(config, "ConfService:confPass");

            return new Settings(host, port, user, pass);
        }
        catch (Exception e)
        {
            logger.LogInformation(e, "general error");
            throw;
        }
    }

    internal static string GetConfigurationValue(IConfigurationRoot config, string parameterName)
    {
        // A missing key gives null, which becomes an InvalidOperationException instead of an empty
        // value.
        return config[parameterName]
            ?? throw new InvalidOperationException("invalid ini-file");
    }
}
