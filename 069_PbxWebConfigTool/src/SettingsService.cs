/*
 * Makes the settings a web wizard session starts from: those of the command line the tool was
 * started with, for the web version.
 */
using System.Reflection;
using PostInstall;

namespace PbxWebConfigTool;

public sealed class SettingsService(SettingsConstructor settingsConstructor)
{
    public SetupSettings GetDefaultSettings(CommandLineArguments commandLineArguments) =>
        settingsConstructor.GetSetupSettings(typeof(SettingsService).GetTypeInfo().Assembly.Location, commandLineArguments, true);
}
