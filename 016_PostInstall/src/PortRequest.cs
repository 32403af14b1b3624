/*
 * Base class for requests that ask for a network port. It prompts through a string provider, and
 * ProcessResult turns the text into a port. The port is checked against ranges forbidden by the
 * subclass, against other configured ports, and by PortHelper's CheckOrReleasePort before the
 * subclass stores it. Subclasses supply the forbidden ranges, the conflict test and the setter.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using PostInstall.DataProviders;

namespace PostInstall;

internal abstract class PortRequest : RequestBase
{
    private readonly StringProvider stringProvider;

    private PortHelper portHelper;

    protected abstract PortRange[] NotAllowedByConfigPorts { get; }

    protected abstract void SetPort(SetupSettings settings, ushort port);

    protected abstract bool IsPortAlreadyInConfig(SetupSettings settings, ushort port);

    public PortRequest(StringProvider stringProvider, string requestCode, ushort initialValue, PortHelper portHelper)
        : base(requestCode)
    {
        // The port helper
        this.portHelper = portHelper;

        // Manual typing is on by default; RequestData still refuses to prompt during auto
        // installation when no answer was given.
        IsManualInputAllowed = true;

        this.stringProvider = stringProvider;
        // The initial port becomes the suggested answer, formatted with invariant culture so that
        // it reads as plain digits such as "5060".
        stringProvider.SuggestedValue = initialValue.ToString(CultureInfo.InvariantCulture);
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings) => StdRequestResults.NotSkipRequest;

    /// <summary>
    /// Запрашивает ввод порта
    /// </summary>
    /// <param name="console">Окно консоли</param>
    /// <param name="settings">Настройки установщика</param>
    /// <param name="existingValue">Уже тведенное значение (для восстановления)</param>
    /// <returns>null - ввод успешен, иное - повтор запроса</returns>
    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
    {
        // An empty answer under auto installation, or while manual input is off, yields
        // UndefinedAnswer instead of a prompt.
        if (string.IsNullOrWhiteSpace(existingValue) && (!IsManualInputAllowed || settings.IsAutoInstallation))
        {
            return Repeat.UndefinedAnswer(RequestCode);
        }

        return stringProvider.RequestData(existingValue, value => ProcessResult(settings, value), null);
    }

    private Repeat? ProcessResult(SetupSettings settings, string value)
    {
        // Parsing as ushort rejects text, negative numbers and values above 65535; for example,
        // "70000" fails here.
        if (!ushort.TryParse(value, out var portNumber))
        {
            return new Repeat("PORT_SHOULD_BE_INTEGER", new { PortCode = RequestCode });
        }

        // Zero parses as a ushort but is not a usable port, so it gets the same message.
        if (portNumber == 0)
        {
            return new Repeat("PORT_SHOULD_BE_INTEGER", new { PortCode = RequestCode });
        }

        // A non-null result is the forbidden range that contains the port, and its text is put
        // into the message.
        var portRangeFromSetupConfig = PortHelper.FindIntersectedPortRange(NotAllowedByConfigPorts, portNumber);

        if (portRangeFromSetupConfig.HasValue)
        {
            return new Repeat("PORT_NOT_ALLOWED_SETUP_CONFIG", new { NotAllowedPortRange = portRangeFromSetupConfig.Value.ToString(), PortCode = RequestCode });
        }

        if (IsPortAlreadyInConfig(settings, portNumber))
        {
            return new Repeat("PORTS_SHOULD_NOT_BE_EQUAL_SETUP_CONFIG", new { PortCode = RequestCode });
        }

        // This check runs last, after all settings-based checks have passed; a port reported as
        // not free asks for another one.
        if (!portHelper.CheckOrReleasePort(portNumber).IsFree)
        {
            return new Repeat("CAN_NOT_USE_PORT", new { PortCode = RequestCode });
        }

        // The subclass stores the port only after every check has passed; any earlier return
        // leaves the settings unchanged.
        SetPort(settings, portNumber);

        return null;
    }
}
