/*
 * Loads the list of DNS suffixes from the registration service and lets the user choose one of
 * them within the domain group already chosen. GetFqdnDomains and SelectDomainByCode are static
 * and also serve DomainGroupRequest. CheckBeforeRequest builds the option list once (again after
 * a failed fetch), and RequestData then pre-selects the configured domain before it prompts.
 */
using System.Globalization;
using PostInstall.DataProviders;

namespace PostInstall;

internal sealed class DnsSuffixRequest : RequestBase
{
    private IErpService erpService;
    private Action<string> errorNotifier;

    public DnsSuffixRequest(IDataProviderFactory dataProviderFactory, IErpService erpService, Action<string> errorNotifier)
        : base("DnsSuffix")
    {
        this.erpService = erpService;
        this.errorNotifier = errorNotifier;
        optionSelector = dataProviderFactory.CreateOptionSelector<FqdnDomain>(Strings.Get("SELECT_DNS_SUFFIX"), default);
    }

    private readonly OptionSelector<FqdnDomain> optionSelector;

    public static FqdnDomain[]? GetFqdnDomains(IConsoleWrapper console, SetupSettings settings, IErpService erpService, Action<string> errorNotifier)
    {
        // The progress line is printed only while the service reports that its names request has
        // not completed.
        if (!erpService.FqdnRequestCompleted) console.WriteLine(Strings.Get("RECEIVING_FQDN_DNS_SUFFIXES"));

        FqdnDomain[]? fqdnDnsSuffixOptions = null;
        // Only an AggregateException that wraps FqdnDnsSuffixesRecivingException is caught here,
        // and every other exception from the property propagates.
        try { fqdnDnsSuffixOptions = erpService.DnsSuffixes; } // it WILL do network request
        catch (AggregateException e) when (e.InnerException is FqdnDnsSuffixesRecivingException dnsSuffixesException)
        {
            var errorMessage = string.Format(Strings.Get("ERROR_RECIVING_DNS_SUFFIXES"), dnsSuffixesException.Message);
            console.WriteLine(errorMessage);
            errorNotifier?.Invoke(errorMessage);
            // The fetch is started again so that a later call can succeed. The null return makes
            // callers show a single TRY_AGAIN option.
            erpService.StartFqdnNamesRequest(false);
            return null;
        }

        // The list keeps the suffixes that are open to new registrations, plus the one whose Code
        // equals the configured domain's, so an existing setting stays selectable.
        fqdnDnsSuffixOptions = fqdnDnsSuffixOptions!.Where(s => s.AllowedToNewRegistrations || string.Equals(s.Code, settings.NetworkSettings.FqdnDomain?.Code)).ToArray();
        return fqdnDnsSuffixOptions;
    }

    /// <summary>
    /// Resolves the configured domain against the fetched list. It tries equality through Contains
    /// first, then an ordinal match on Code, and then a case-insensitive match on Domain. The
    /// result is null when nothing is configured or the fetch fails.
    /// </summary>
    public static FqdnDomain? SelectDomainByCode(IConsoleWrapper console, SetupSettings settings, IErpService erpService, Action<string> errorNotifier)
    {
        if(settings.NetworkSettings.FqdnDomain == null)
        {
            return null;
        }

        FqdnDomain[]? fqdnDnsSuffixOptions = GetFqdnDomains(console, settings, erpService, errorNotifier);
        if(fqdnDnsSuffixOptions == null)
        {
            return null;
        }

        if(fqdnDnsSuffixOptions.Contains(settings.NetworkSettings.FqdnDomain))
        {
            return settings.NetworkSettings.FqdnDomain;
        }

        // try to search by code
        if(!string.IsNullOrEmpty(settings.NetworkSettings.FqdnDomain?.Code))
        {
            return fqdnDnsSuffixOptions.FirstOrDefault(s => string.Equals(s.Code, settings.NetworkSettings.FqdnDomain.Code, StringComparison.Ordinal));
        }

        if(string.IsNullOrEmpty(settings.NetworkSettings?.FqdnDomain?.Domain))
        {
            return null;
        }
        // Only this fallback writes back to the settings. For example, "Example.COM" is replaced
        // by the list's "example.com" entry, and no match sets the domain to null.
        settings.NetworkSettings.FqdnDomain = fqdnDnsSuffixOptions.FirstOrDefault(s => string.Equals(s.Domain, settings.NetworkSettings.FqdnDomain.Domain, StringComparison.OrdinalIgnoreCase));

        return settings.NetworkSettings.FqdnDomain;
    }

    public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        // Options are built while the field is still null or holds only the TRY_AGAIN entry, so a
        // failed fetch is retried here.
        if (optionSelector.Options == null || optionSelector.Options.All(o => o.SelectedValue == null))
        {
            optionSelector.Options = GetOptions(console, settings);
        }

        return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? defaultValue)
    {
        FqdnDomain? selectedDomain = SelectDomainByCode(console, settings, erpService, errorNotifier);
        if (selectedDomain != null)
        {
            // domains are idempotent within one session, we should not worry about indices changing
            var domainIndex = optionSelector.Options?.ToList().FindIndex(o => Equals(o.SelectedValue, selectedDomain)) ?? -1;
            if (domainIndex >= 0)
            {
                optionSelector.SuggestedValue = (domainIndex + 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        // When the skip flag is set and a domain exists, the flag is cleared and no prompt is
        // shown, so the skip applies only once.
        if (settings.NetworkSettings.SkipFqdnDnsNameSettings && settings.NetworkSettings.FqdnDomain != null)
        {
            settings.NetworkSettings.SkipFqdnDnsNameSettings = false;
            return null;
        }
        return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
    }

    /// <summary>
    /// The internal host name is copied from FullExternalFqdn whenever a suffix is chosen, while a
    /// null choice (TRY_AGAIN) leaves both settings unchanged.
    /// </summary>
    private static void SetOption(SetupSettings settings, Option<FqdnDomain> option)
    {
        if (option.SelectedValue != null)
        {
            settings.NetworkSettings.FqdnDomain = option.SelectedValue;
            settings.NetworkSettings.InternalFqdn = settings.NetworkSettings.FullExternalFqdn;
        }
    }

    /// <summary>
    /// Options come only from the chosen group, compared by ordinal. Each reads as "domain (name) "
    /// when a name exists and is then ordered by the option's Name.
    /// </summary>
    private Option<FqdnDomain>[]? GetOptions(IConsoleWrapper console, SetupSettings settings)
    {
        FqdnDomain[]? fqdnDnsSuffixOptions = GetFqdnDomains(console, settings, erpService, errorNotifier);

        if (fqdnDnsSuffixOptions == null)
        {
            return new Option<FqdnDomain>[] { new() { SelectedValue = null, Text = Strings.Get("TRY_AGAIN"), Transition = new Repeat() } };
        }

        return fqdnDnsSuffixOptions
            .Where(s => string.Equals(s.Group, settings.NetworkSettings.DomainGroup, StringComparison.Ordinal))
            .Select(n => new Option<FqdnDomain>{SelectedValue = n, Text = n.Domain + ((n.Name != null) ? " (" + n.Name + ") " : string.Empty), Code = n.Code})
            .OrderBy(s => s.Name)
            .ToArray(); // cached ERP responce
    }
}
