/*
 * Decides whether the phone system sits behind NAT, either automatically from the known public and
 * local addresses or through a two-option menu. CheckBeforeRequest compares the two addresses and
 * settles the question itself when both are present. Otherwise RequestData shows the menu, and
 * SetOption writes the choice into the network settings.
 */
using Microsoft.Extensions.Logging;
using PostInstall.DataProviders;

namespace PostInstall;

internal sealed class NatRequest : RequestBase
{
    private readonly OptionSelector<bool> optionSelector;

    public NatRequest(IDataProviderFactory dataProviderFactory) : base("NAT")
    {
        optionSelector = dataProviderFactory.CreateOptionSelector<bool>(string.Empty, 1);
        // The Transition of each option equals its SelectedValue, so the chosen bool both sets
        // UseNat and serves as the transition. The codes "nonat" and "nat" are the values matched
        // in answers.
        optionSelector.Options = new Option<bool>[] {
            new() { Text = Strings.Get("NO_NAT"), Transition = false, SelectedValue = false, Code = "nonat" },
            new() { Text = Strings.Get("NAT"), Transition = true, SelectedValue = true, Code = "nat" }
        };
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        if (settings.NetworkSettings.PublicIp is not null && settings.NetworkSettings.LocalIp is not null)
        {
            var useNat = !settings.NetworkSettings.PublicIp.Equals(settings.NetworkSettings.LocalIp);
            settings.NetworkSettings.UseNat = useNat;
            console.WriteLine(string.Format(useNat ? Strings.Get("PUBLIC_IP_IS_NOT_LOCAL_IP") : Strings.Get("PUBLIC_IP_IS_LOCAL"), settings.NetworkSettings.PublicIp, settings.NetworkSettings.LocalIp));
            return useNat;
        }
        return StdRequestResults.NotSkipRequest;
    }

    public override dynamic RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string? defaultValue)
        => optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));

    private static void SetOption(SetupSettings settings, Option<bool> option)
    {
        settings.NetworkSettings.UseNat = option.SelectedValue;
        // NAT selects the public hostname for the FQDN, and no NAT selects the plain hostname.
        // This runs only for a choice made through the option selector.
        settings.NetworkSettings.FqdnType = settings.NetworkSettings.UseNat ? FqdnType.UsePublicHostname : FqdnType.UseHostname;
    }
}
