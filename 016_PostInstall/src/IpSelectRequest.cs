/*
 * Lets the user pick the public IP: either the address detected by the service, when it could be
 * fetched, or manual entry. The options are rebuilt on every check, so each pass reads the
 * service's current external IP. On failure it reports the error on the console and through the
 * optional notifier, then starts a new lookup. A backup install takes the detected option without
 * asking, or the manual one when no address was detected. Only the detected option writes PublicIp.
 */
using PostInstall.DataProviders;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Version = System.Version;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting the type of selection of IP address.
    /// </summary>
    internal sealed class IpSelectRequest : RequestBase
    {
        private readonly OptionSelector<IPAddress?> optionSelector;        
        private readonly IErpService erpService;
        /// <summary>
        /// Optional; when null, errors are written only to the console.
        /// </summary>
        private readonly Action<string>? errorNotifier;

        public IpSelectRequest(IDataProviderFactory dataProviderFactory, IErpService erpService, Action<string>? errorNotifier) : base("PublicIP")
        {
            this.erpService = erpService;
            this.errorNotifier = errorNotifier;
            optionSelector = dataProviderFactory.CreateOptionSelector<IPAddress?>(string.Empty, 1);
        }
        
        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            optionSelector.Options = GetOptions(console);
            if (settings.InstallFromBackup)
            {
                // Picks the option whose Transition is Autodetected, or Manually when no address was
                // detected, and returns that type in place of an answer.
                var autodetected = optionSelector.Options.Any(x => x.Transition is IpSelectType type && type == IpSelectType.Autodetected);
                var selectType = autodetected ? IpSelectType.Autodetected : IpSelectType.Manually;
                SetOption(settings, optionSelector.Options.First(x => x.Transition is IpSelectType type && type == selectType));
                return selectType;
            }

            return StdRequestResults.NotSkipRequest;
        }
        
        public override object RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string? defaultValue)
        {
            PrintGreetings(erpService, consoleWrapper);
            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<IPAddress?> option)
        {
            // Transition holds the IpSelectType, so the cast selects the path; a manual selection
            // leaves PublicIp as it was.
            if ((IpSelectType)option.Transition == IpSelectType.Autodetected)
            {
                settings.NetworkSettings.PublicIp = option.SelectedValue;
            }
        }

        private static void PrintGreetings(IErpService erpService, IConsoleWrapper console)
        {
            // The waiting notice is printed only while the address has not arrived yet.
            if (!erpService.ExternalIpRecived)
            {                    
                console.WriteLine(Strings.Get("RECEIVING_EXTERNAL_IP"));
            }
            // Starts empty, so a failed lookup, direct or wrapped in an AggregateException, still
            // prints the prompt, just without an address.
            var ip = string.Empty;
            try
            {
                ip = erpService.ExternalIp.ToString();
            }
            catch (ExternalIpReceivingException)
            {
            }
            catch (AggregateException ex) when(ex.InnerException is ExternalIpReceivingException) 
            {
            }

            console.WriteLine(Strings.Get("SELECT_YOU_PUBLIC_IP") + ip);
        }

        private Option<IPAddress?>[] GetOptions(IConsoleWrapper console)
        {
            var options = new List<Option<IPAddress?>>();

            // Both catch blocks act the same way: the direct exception and one wrapped in an
            // AggregateException are reported and a new lookup is started, leaving apiIp null.
            IPAddress? apiIp = null;
            try
            {
                apiIp = erpService.ExternalIp;
            }
            catch (ExternalIpReceivingException ex)
            {
                var message = string.Format(CultureInfo.InvariantCulture, Strings.Get("ERROR_RECEIVING_EXTERNAL_IP_ADDRESS"), ex.Message);
                console.WriteLine(message);
                errorNotifier?.Invoke(message);
                erpService.StartExternalIpRequest(false);
            }
            catch (AggregateException ex) when (ex.InnerException is ExternalIpReceivingException ipResEx)
            { 
                var message = string.Format(CultureInfo.InvariantCulture, Strings.Get("ERROR_RECEIVING_EXTERNAL_IP_ADDRESS"), ipResEx.Message);
                console.WriteLine(message);
                errorNotifier?.Invoke(message);
                erpService.StartExternalIpRequest(false);
            }
            // Without an address only the manual option is built, so the list always has at least
            // one entry.
            if (apiIp != null)
            {
                options.Add(new Option<IPAddress?>
                {
                    SelectedValue = apiIp,
                    Text = Strings.Get("AUTOMATICALLY_DETECTED_IP") + apiIp,
                    Transition = IpSelectType.Autodetected,
                    Code = "auto"
                });
            }

            options.Add(new Option<IPAddress?>
            {
                SelectedValue = null,
                Text = Strings.Get("MANUALLY_ENTER_PUBLIC_IP"),
                Transition = IpSelectType.Manually,
                Code = "manual"
            });

            return options.ToArray();
        }
    }
}
