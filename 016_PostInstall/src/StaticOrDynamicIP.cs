/*
 * Asks whether the server uses a static or dynamic IP and writes the choice to
 * NetworkSettings.IpType. CheckBeforeRequest runs first: for an install from backup it forces
 * Static and returns it without asking. Otherwise it returns NotSkipRequest, and RequestData lets
 * the option selector prompt, storing the picked option through SetOption.
 */
using System.Linq;

namespace PostInstall;

using PostInstall.DataProviders;

internal sealed class StaticOrDynamicIP : RequestBase
{
    private readonly OptionSelector<IpType> optionSelector;

    public StaticOrDynamicIP(IDataProviderFactory dataProviderFactory) : base("StaticOrDynamicIP")
    {
        optionSelector = dataProviderFactory.CreateOptionSelector<IpType>(Strings.Get("STATIC_OR_DYNAMIC_IP_REQUEST"), 1);
        optionSelector.Options = new[]
        {
            new Option<IpType> { SelectedValue = IpType.Static, Text = Strings.Get("STATIC_IP"), Code = "static" },
            new Option<IpType> { SelectedValue = IpType.Dynamic, Text = Strings.Get("DYNAMIC_IP"), Code = "dynamic" },
        };
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        if (settings.InstallFromBackup)
        {
            // First cannot throw here, because the constructor always defines a Static option.
            SetOption(settings, optionSelector.Options.First(x => x.SelectedValue == IpType.Static));
            return IpType.Static;
        }

        return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string defaultValue)
        => optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));

    private static void SetOption(SetupSettings settings, Option<IpType> option)
    {
        settings.NetworkSettings.IpType = option.SelectedValue;
    }
}
