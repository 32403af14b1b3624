/*
 * Builds the list of domain groups from the distinct Group values of the fetched DNS suffixes and
 * lets the user pick one. The chosen group's Code is stored in the settings, where
 * DnsSuffixRequest uses it to filter its own options. When a configured domain resolves, both its
 * group and the prompt's suggestion are filled in beforehand.
 */
using System.Globalization;
using PostInstall.DataProviders;

namespace PostInstall;

/// <summary>
/// Name is the text shown to the user and Code is the raw group value, which is null for domains
/// without a group. Name has a setter so that group can receive a readable label.
/// </summary>
internal record DomainGroup
{
    public required string Name { get; set; }
    public required string? Code { get; init; }
}

internal sealed class DomainGroupRequest : RequestBase
{
    private IErpService erpService;
    private Action<string> errorNotifier;

    public DomainGroupRequest(IDataProviderFactory dataProviderFactory, IErpService erpService, Action<string> errorNotifier)
        : base("DomainGroup")
    {
        this.erpService = erpService;
        this.errorNotifier = errorNotifier;
        optionSelector = dataProviderFactory.CreateOptionSelector<DomainGroup>(Strings.Get("SELECT_DOMAIN_GROUP"), 1);
    }

    private readonly OptionSelector<DomainGroup> optionSelector;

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
        // The suggestion is the 1-based position of the domain's group. FindIndex returns -1 when
        // there is no match, which gives "0".
        FqdnDomain? selectedDomain = DnsSuffixRequest.SelectDomainByCode(console, settings, erpService, errorNotifier);
        if (selectedDomain != null)
        {
            DomainGroup[] groups = GetGroups(console, settings)!;
            optionSelector.SuggestedValue = (Array.FindIndex(groups, g => string.Equals(g.Code, selectedDomain.Group, StringComparison.Ordinal)) + 1).ToString(CultureInfo.InvariantCulture);
            settings.NetworkSettings.DomainGroup = selectedDomain.Group;
        }

        // The skip flag is left set here, so DnsSuffixRequest can also skip its prompt and then
        // clear the flag.
        if (settings.NetworkSettings.SkipFqdnDnsNameSettings && settings.NetworkSettings.FqdnDomain != null)
        {
            return null;
        }

        return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
    }

    private static void SetOption(SetupSettings settings, Option<DomainGroup> option)
    {
        if (option.SelectedValue != null)
        {
            // An ungrouped choice stores null, and DnsSuffixRequest then matches only the suffixes
            // whose Group is null, because string.Equals(null, null) is true.
            settings.NetworkSettings.DomainGroup = option.SelectedValue.Code;
        }
    }

    private Option<DomainGroup>[]? GetOptions(IConsoleWrapper console, SetupSettings settings)
    {
        var groups = GetGroups(console, settings);
        if (groups == null)
        {
            // A failed fetch yields a single TRY_AGAIN option whose Repeat transition asks again.
            return new Option<DomainGroup>[] { new() { SelectedValue = null, Text = Strings.Get("TRY_AGAIN"), Transition = new Repeat() } };
        }

        return groups
            .Select(g => new Option<DomainGroup> { SelectedValue = g, Text = g.Name, Code = g.Code! })
            .ToArray(); // cached ERP responce
    }

    private DomainGroup[]? GetGroups(IConsoleWrapper console, SetupSettings settings)
    {
        FqdnDomain[]? dnsSuffixesRes = DnsSuffixRequest.GetFqdnDomains(console, settings, erpService, errorNotifier);
        if (dnsSuffixesRes == null) return null;

        // The groups are sorted before the label is applied. For example, "us", "eu", "eu" and
        // null become null, "eu", "us", so the ungrouped entry comes first.
        DomainGroup[] domainGroups = dnsSuffixesRes.Select(s => s.Group).Distinct()
            .Select(g => new DomainGroup { Name = g, Code = g })
            .OrderBy(g => g.Name).ToArray();

        // domains without a group get a readable group name
        DomainGroup? notGrouppedDomains = domainGroups.FirstOrDefault(g => g.Code == null);
        if (notGrouppedDomains != null)
        {
            notGrouppedDomains.Name = Strings.Get("NOT_GROUPPED_DOMAINS");
        }

        return domainGroups;
    }
}
