/*
 * Lets the user pick the local IPv4 address from the machine's interfaces or switch to typing one.
 * The option list is built once in the constructor: the first IPv4 address is coded auto and a
 * manual entry comes last. CheckBeforeRequest queries the addresses again to refuse IPv6-only
 * hosts and, for backup installs, takes the auto option without asking.
 */
using System.Net;
using IpUpdater;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class LocalIpRequest : RequestBase
    {
        private readonly IIpService ipService;
        private readonly OptionSelector<IPAddress> optionSelector;

        public LocalIpRequest(IDataProviderFactory dataProviderFactory, IIpService ipService) : base("LocalIP")
        {
            optionSelector = dataProviderFactory.CreateOptionSelector<IPAddress>(Strings.Get("LOCLA_I_P_REQUEST"), 1);
            optionSelector.Options = GetOptions(ipService);
            this.ipService = ipService;
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            var ipAddressResult = ipService.GetIpAddresses();

            // Refused only when IPv6 addresses exist and no IPv4 one does; a host that reports no
            // addresses at all still reaches the prompt.
            if (ipAddressResult.IpAddresses.Where(ip => !ip.IsIpv6).ToArray().Length == 0 &&
                ipAddressResult.HaveIPv6Addresses)
            {
                console.WriteLine(Strings.Get("CAN_NOT_RUN_PBX_IN_IPv6_ONLY"));
                return StdRequestResults.Back;
            }

            var autoOption = optionSelector.Options.FirstOrDefault(x => x.Code == "auto");
            if (settings.InstallFromBackup && autoOption != null)
            {
                // An option coded auto exists only if the constructor found at least one IPv4
                // address; without it the prompt is shown instead.
                SetOption(settings, autoOption);
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string defaultValue)
        {
            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<IPAddress> option)
        {
            // The manual option carries a null value, so choosing it leaves LocalIp unchanged.
            if (option.SelectedValue != null)
            {
                settings.NetworkSettings.LocalIp = option.SelectedValue;
            }
        }

        private static Option<IPAddress>[] GetOptions(IIpService ipService)
        {
            var options = new List<Option<IPAddress>>();
            var ipAddressResult = ipService.GetIpAddresses();

            var ipAddresses = ipAddressResult.IpAddresses.Where(ip => !ip.IsIpv6).ToArray();

            // For IPv4 addresses A then B, the options read "description A" coded auto and
            // "description B" with no code.
            options.AddRange(ipAddresses.Select((ip, id) => new Option<IPAddress>()
            {
                SelectedValue = ip.IpAddress, Text = ip.Description + " " + ip.IpAddress, Code = id == 0 ? "auto" : null
            }));

            options.Add(new Option<IPAddress>()
            {
                SelectedValue = null,
                Text = Strings.Get("ENTER_LOCAL_IP_ADDRESS_MANUALLY"),
                Transition = IpSelectType.Manually,
                Code = "manual"
            });

            return options.ToArray();
        }
    }
}
