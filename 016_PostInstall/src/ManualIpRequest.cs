/*
 * Asks for an IP address typed by hand and stores it as the local or the public address, depending
 * on isLocalIp. The step always prompts, but in an unattended run, or when manual input is not
 * allowed, a blank answer becomes an undefined-answer repeat.
 */
using System.Net;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class ManualIpRequest : RequestBase
    {
        private readonly bool isLocalIp;
        private readonly StringProvider stringProvider;

        public ManualIpRequest(IDataProviderFactory dataProviderFactory, bool isLocalIp)
            : base(isLocalIp ? "ManualLocalIP" : "ManualPublicIP")
        {
            this.isLocalIp = isLocalIp;
            IsManualInputAllowed = true;
            stringProvider = isLocalIp
                ? dataProviderFactory.CreateStringProvider(Strings.Get("MANUAL_LOCAL_IP_REQUEST"), Strings.Get("MANUAL_IP_PROMPT"))
                : dataProviderFactory.CreateStringProvider(Strings.Get("MANUAL_PUBLIC_IP_REQUEST"), Strings.Get("MANUAL_IP_PROMPT"));
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
        {
            if (string.IsNullOrWhiteSpace(existingValue) && (!IsManualInputAllowed || settings.IsAutoInstallation))
            {
                return Repeat.UndefinedAnswer(RequestCode);
            }

            return stringProvider.RequestData(existingValue, value => ProcessResult(settings, value), null);
        }

        private Repeat? ProcessResult(SetupSettings settings, string value)
        {
            // IPAddress.TryParse also accepts IPv6 and shorthand forms such as 10.1; an unparsable
            // value such as abc repeats the step with the text as a parameter.
            if (!IPAddress.TryParse(value, out IPAddress? address))
            {
                return new Repeat("INVALID_I_PADDRESS_FORMAT", new { value });
            }

            if (isLocalIp)
            {
                settings.NetworkSettings.LocalIp = address;
            }
            else
            {
                settings.NetworkSettings.PublicIp = address;
            }

            return null;
        }
    }
}
