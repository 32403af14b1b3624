/*
 * Before installation, checks that every address in the configuration's
 * UrlsToResolveBeforeInstallation list can be resolved, honouring the ERP retry setting. If all
 * resolve, CheckBeforeRequest returns true. If not, it prints and reports the unresolved names,
 * and RequestData then waits for Enter and returns a Repeat.
 */
using PostInstall.Services;
using PostInstall.Services.DnsNamesChecking;

namespace PostInstall;

/// <summary>
/// Перед запросом выполняет проверку, что имя сервера, с которого будет выполняться установка, может быть распознано
/// </summary>
internal sealed class ResolveDnsNames : RequestBase
{
    /// <summary>
    /// The config.
    /// </summary>
    private IInstallConfig config;
    /// <summary>
    /// The dns names checker.
    /// </summary>
    private IDnsNamesChecker dnsNamesChecker;
    /// <summary>
    /// The error message notifier.
    /// </summary>
    private Action<string?> errorNotifier;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="config">Конфигурация ссылок</param>
    public ResolveDnsNames(IInstallConfig config, IDnsNamesChecker dnsNamesChecker, Action<string?> errorNotifier)
        : base("ResolveDnsNames")
    {
        this.config = config;
        this.dnsNamesChecker = dnsNamesChecker;
        // The error message notifier
        this.errorNotifier = errorNotifier;
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        console.WriteLine(Strings.Get("RESOLVING_DNS_NAMES"));

        var checkResult = dnsNamesChecker.Check(config.UrlsToResolveBeforeInstallation, settings.ShouldRetryCallsToErp);
        if (checkResult.Unresolved.Count == 0)
        {
            console.WriteLine(Strings.Get("DNS_NAMES_RESOLVED"));
            // Every name resolved; the result is true rather than the null that other requests
            // use.
            return true;
        }

        // Unresolved names are joined with ", ", so two failures appear as "a.example, b.example"
        // in the message.
        var message = string.Format(Strings.Get("CANT_RESOLVE_DNS"), string.Join(", ", checkResult.Unresolved));
        console.WriteLine(message);
        // The notifier may be null; when present, it receives the same text that was printed.
        errorNotifier?.Invoke(message);
        return StdRequestResults.NotSkipRequest;
    }

    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? defaultValue)
    {
        // Blocks until the user presses Enter, then returns the Repeat result.
        console.ReadLine();
        return new Repeat("CANT_RESOLVE_DNS", messageParameters: null);
    }
}
