/*
 * Drives the CRM integration's configuration repository, template provider, processor factory,
 * processor chain, hosted call processing and phone book sync against a local test CRM server,
 * resolving each service from the engine host. xUnit makes a new instance for each test, so every
 * test gets its own server with one seeded contact and a freshly saved, randomly named template.
 * Configuration records each CRMINT_<ID> parameter it builds so that DisposeAsync can delete them,
 * together with CRMINT_DEFAULT and the template. DisposeAsync also restores PHONEBOOK_MIN_MATCH,
 * which InitializeAsync pins to 9 for the lookups.
 */
using Backend.Tests.Part058;
using Backend.Tests.Part066;
using ExtensionUtils;
using GenericUtilsNet;
using Integration.Crm.Engine;
using Integration.Crm.NumberProcessors;
using Integration.Crm.Storing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part014;

/// <summary>
/// The integration's stores, processor wrappers and call processing service, resolved from the
/// host as the programs build it, against the test CRM service.
/// </summary>
public class CrmIntegrationTests : IAsyncLifetime
{
    /// <summary>
    /// Test CRM server, started in InitializeAsync. Its Url feeds the ServiceUrl variable, and its
    /// Received and To records let tests see which requests reached it.
    /// </summary>
    private readonly CrmService _crm = new();
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    /// <summary>
    /// Format "N" gives only hex digits, so the name stays alphanumeric, which Templates.Save
    /// demands. The eight-character suffix keeps it unique between runs.
    /// </summary>
    private readonly string _templateName = "Crm" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Parameter names deleted in DisposeAsync. Configuration fills this list, and so do tests that
    /// set parameters of their own.
    /// </summary>
    private readonly List<string> _parameters = new();
    /// <summary>
    /// Earlier PHONEBOOK_MIN_MATCH value. A null here makes DisposeAsync delete the parameter
    /// instead of restoring a value.
    /// </summary>
    private string _minMatch;

    /// <summary>
    /// The host's template provider keeps one &lt;name&gt;.xml file per template in this folder,
    /// which Templates_StoredAsFilesAndReadBack checks directly on disk.
    /// </summary>
    private static string TemplatesFolder => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates", "crm");
    /// <summary>
    /// Resolved on every access rather than cached in fields.
    /// </summary>
    private static T Resolve<T>() => CrmEngineHost.Resolve<T>();
    private static ICrmIntegrationRepository Repository => Resolve<ICrmIntegrationRepository>();
    private static ICrmTemplateProvider Templates => Resolve<ICrmTemplateProvider>();

    public async Task InitializeAsync()
    {
        // the phone book's number matching, which the lookups' number comparison follows
        _minMatch = _ps.GetParameterValue("PHONEBOOK_MIN_MATCH");
        // Lookup tests assert their results under 9. CallProcessing overrides the value for each
        // of its cases.
        _ps.SetParameter("PHONEBOOK_MIN_MATCH", "9");
        await _crm.StartAsync();
        // The one contact that the lookup and rebuild tests expect to find by its number.
        _crm.AddContact("Ann", "Lee", "+44 20 7946 0001", "ann@example.com");
        Directory.CreateDirectory(TemplatesFolder);
        // The folder is created first. Save then writes <name>.xml there, which the template tests
        // rely on.
        Templates.Save(CrmTemplates.Read(CrmTemplates.Xml(_templateName)));
    }

    public async Task DisposeAsync()
    {
        // CRMINT_DEFAULT is always deleted, even when no test saved it. If Configuration also
        // recorded it, it is deleted twice.
        foreach (var name in _parameters.Append("CRMINT_DEFAULT"))
            _ps.DeleteParameter(name);
        // The template test has already deleted the template, so this call can find nothing to
        // remove.
        Templates.Delete(_templateName);
        if (_minMatch == null)
            _ps.DeleteParameter("PHONEBOOK_MIN_MATCH");
        else
            _ps.SetParameter("PHONEBOOK_MIN_MATCH", _minMatch);
        await _crm.DisposeAsync();
    }

    /// <summary>
    /// Builds a GB configuration for the test template and server and records its parameter name in
    /// upper case. For example, id "t014ab12cd34" is recorded as CRMINT_T014AB12CD34. The
    /// serviceUrl argument replaces the server URL, as the rebuild test does with a closed port.
    /// </summary>
    private CrmIntegrationConfiguration Configuration(string id, string templateName = null, string serviceUrl = null)
    {
        _parameters.Add("CRMINT_" + id.ToUpperInvariant());
        return new CrmIntegrationConfiguration(id)
        {
            TemplateName = templateName ?? _templateName,
            TemplateCountry = "GB",
            VariableChoices = { ["ServiceUrl"] = serviceUrl ?? _crm.Url, ["Password"] = "secret" },
        };
    }

    // Job: integration configurations kept as CRMINT_<ID> parameters: save, find, all, remove.
    [Fact]
    public void Configurations_SavedFoundListedRemoved()
    {
        var id = "t014" + Guid.NewGuid().ToString("N")[..8];
        var config = Configuration(id);
        config.PhonebookPriorityOptions = PhonebookPriorityOptions.NotQueryIfInPhonebookFound;
        config.QueryCrmForContactsOptions.ForDidCalls = false;
        config.QueryCrmForContactsOptions.Dids.Add("1000");
        Repository.Save(config);

        // The stored value is XML whose root CrmIntegration element carries the id in its original
        // case, while the parameter name is upper case.
        Assert.StartsWith("<CrmIntegration Id=\"" + id + "\"", _ps.GetParameterValue("CRMINT_" + id.ToUpperInvariant()));
        // Find accepts the upper-cased id and still gives back the identifier in its original
        // case.
        var found = Repository.Find(id.ToUpperInvariant());
        // One tuple compares every saved field, including the DID list with its single entry.
        Assert.Equal((id, _templateName, "GB", PhonebookPriorityOptions.NotQueryIfInPhonebookFound, _crm.Url, false, "1000"),
            (found.Identifier, found.TemplateName, found.TemplateCountry, found.PhonebookPriorityOptions, found.VariableChoices["ServiceUrl"],
             found.QueryCrmForContactsOptions.ForDidCalls, Assert.Single(found.QueryCrmForContactsOptions.Dids)));
        Assert.Contains(Repository.GetAll(), c => c.Identifier == id);

        // Remove takes the found configuration. Afterwards Find gives null, and removing the same
        // id again returns false because nothing is left.
        Assert.True(Repository.Remove(found));
        Assert.Null(Repository.Find(id));
        Assert.False(Repository.Remove(id));
    }

    // Job: a configuration parameter written or deleted elsewhere comes out as Updated / Deleted.
    [Fact]
    public void Configurations_ChangesOfTheParameterRaiseUpdatedAndDeleted()
    {
        var id = "t014" + Guid.NewGuid().ToString("N")[..8];
        var events = new List<string>();
        // Events are recorded as strings, so one equality check covers both their order and their
        // payload.
        EventHandler<CrmIntegrationConfigurationEventArgs> updated = (_, e) => events.Add("updated " + e.CrmIntegration.Identifier + " " + e.CrmIntegration.TemplateName);
        EventHandler<CrmIntegrationConfigurationEventArgs> deleted = (_, e) => events.Add("deleted " + e.CrmIntegration.Identifier);
        Repository.Updated += updated;
        Repository.Deleted += deleted;
        try
        {
            // An element without an Id is written first. The expected list has no entry for it, so
            // it must raise nothing.
            _ps.SetParameter("CRMINT_" + id.ToUpperInvariant(), "<CrmIntegration />");
            // A complete configuration raises Updated with the parsed TemplateName, Other.
            _ps.SetParameter("CRMINT_" + id.ToUpperInvariant(), $"""<CrmIntegration Id="{id}" TemplateCountry="GB" TemplateName="Other" PhonebookPriorityOptions="0"><Variables /></CrmIntegration>""");
            // This name starts with NOT_, not with CRMINT_, so neither its write nor its delete
            // may raise an event.
            _ps.SetParameter("NOT_CRMINT_" + id, "x");
            _ps.DeleteParameter("NOT_CRMINT_" + id);
            _ps.DeleteParameter("CRMINT_" + id.ToUpperInvariant());
        }
        finally
        {
            // Unsubscribed in finally, so a failing step cannot leave handlers on the repository
            // the host shares.
            Repository.Updated -= updated;
            Repository.Deleted -= deleted;
        }
        Assert.Equal(["updated " + id + " Other", "deleted " + id], events);
    }

    // Job: templates as XML files: all, by name, by country and name, save, delete; a bad file skipped.
    [Fact]
    public void Templates_StoredAsFilesAndReadBack()
    {
        Assert.True(File.Exists(Path.Combine(TemplatesFolder, _templateName + ".xml")));
        var broken = Path.Combine(TemplatesFolder, "broken" + _templateName + ".xml");
        // A truncated XML file. GetAll must skip it and still list the good template.
        File.WriteAllText(broken, "<Crm Name=");
        try
        {
            Assert.Contains(Templates.GetAll(), t => t.Name == _templateName);
            // Lookup by a lower-cased name succeeds, so name matching ignores case. The country
            // lookups below do the same with "gb".
            Assert.Equal("GB", Templates.GetByName(_templateName.ToLowerInvariant()).Country);
            Assert.NotNull(Templates.GetByCountryAndName("gb", _templateName));
            Assert.Null(Templates.GetByCountryAndName("us", _templateName));

            var changed = Templates.GetByName(_templateName);
            changed.Version = 7;
            // Saving over an existing name replaces it, and the new Version 7 is read back.
            Templates.Save(changed);
            Assert.Equal(7, Templates.GetByName(_templateName).Version);
            // The hyphen breaks the alphanumeric rule, so Save throws.
            Assert.Throws<AlphaNumericNameAllowedException>(() => Templates.Save(CrmTemplates.Read(CrmTemplates.Xml("Not-Alphanumeric"))));

            // The first Delete returns true and the second false, with nothing left between them.
            Assert.True(Templates.Delete(_templateName));
            Assert.Null(Templates.GetByName(_templateName));
            Assert.False(Templates.Delete(_templateName));
        }
        finally
        {
            File.Delete(broken);
        }
    }

    // A first save, before the templates folder exists, makes the folder and keeps the template.
    [Fact]
    public void Templates_FirstSaveMakesTheFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "crm014-" + Guid.NewGuid().ToString("N"));
        // Built directly on a temp folder that does not exist yet, not resolved from the host.
        var templates = new CrmTemplateProvider(Microsoft.Extensions.Logging.Abstractions.NullLogger<CrmTemplateProvider>.Instance, folder);
        try
        {
            templates.Save(CrmTemplates.Read(CrmTemplates.Xml(_templateName)));
            Assert.Equal(_templateName, templates.GetByName(_templateName)?.Name);
        }
        finally
        {
            // Only removed if Save created it.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    // Job: lookup through ICrmProcessorFactory.Default, the processor built from the selected
    // configuration and its template, with the configuration's options.
    [Fact]
    public async Task Default_LooksUpThroughSelectedConfiguration()
    {
        // Saving the DEFAULT id makes this configuration the one GetSelected returns.
        Repository.Save(Configuration("DEFAULT"));
        Assert.Equal(_templateName, Repository.GetSelected().TemplateName);

        var wrapper = Resolve<ICrmProcessorFactory>().Default;
        Assert.Equal(_templateName, wrapper.Template.Name);
        // A lookup through the default wrapper returns exactly one contact, whose raw data is the
        // template's "1|Contacts".
        var contact = Assert.Single(await wrapper.Processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));
        Assert.Equal(("Ann", "1|Contacts"), (contact.FirstName, contact.ContactRawData));
        // Exactly one request reached /contacts. Its query shows the number normalized, with
        // spaces dropped and the plus sign encoded as %2B, followed by the direction and the
        // interaction type.
        Assert.Equal("?phone=%2B442079460001&direction=Inbound&interaction=InboundCall", Assert.Single(_crm.To("/contacts")).Query);
    }

    // Job: the wrapper rebuilds its processor when the configuration changes, and drops out when
    // the configuration goes (the next Get builds a new, empty one).
    [Fact]
    public async Task Wrapper_RebuiltOnChange_GoneWithConfiguration()
    {
        var id = "t014" + Guid.NewGuid().ToString("N")[..8];
        // The port is closed, so the first processor's lookup comes back empty instead of
        // throwing.
        Repository.Save(Configuration(id, serviceUrl: "http://127.0.0.1:" + CrmEngineTests.ClosedPort()));
        var factory = Resolve<ICrmProcessorFactory>();
        var wrapper = factory.Get(id);
        var first = wrapper.Processor;
        Assert.Empty(await first.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));

        // Saving the same id with the reachable server URL makes the wrapper swap in a new
        // processor.
        Repository.Save(Configuration(id));
        Assert.NotSame(first, wrapper.Processor);
        // The factory still hands out the same wrapper for the id, and its new processor finds the
        // contact.
        Assert.Same(wrapper, factory.Get(id));
        Assert.Single(await wrapper.Processor.GetContactInfo("+44 20 7946 0001", InteractionTypes.InboundCall));

        // Removing the configuration clears the wrapper's processor. The next Get returns a
        // different wrapper that has no processor, because the configuration is gone.
        Assert.True(Repository.Remove(id));
        Assert.Null(wrapper.Processor);
        Assert.NotSame(wrapper, factory.Get(id));
        Assert.Null(factory.Get(id).Processor);
    }

    // Error path: a configuration whose template is missing gives no processor and is not selected.
    [Fact]
    public void MissingTemplate_NoProcessor()
    {
        // The template named here does not exist, so the configuration is neither selected nor
        // given a processor.
        Repository.Save(Configuration("DEFAULT", templateName: "Missing" + _templateName));
        Assert.Null(Repository.GetSelected());
        Assert.Null(Resolve<ICrmProcessorFactory>().Default.Processor);
    }

    // Two connections with one number reach the lookup chain at once, both past the check before
    // either registers the number: one gets the lookup, the other joins it and gets none.
    [Fact]
    public async Task ProcessorChain_SameNumberAtOnce_OneLookupForBoth()
    {
        Repository.Save(Configuration("DEFAULT"));
        var types = typeof(ICrmProcessorFactory).Assembly;
        // The queue and chain types are looked up by name in the factory's assembly and created
        // through Activator.
        var queueType = types.GetType("Integration.Crm.NumberProcessors.CrmProcessorQueue")!;
        var chainType = types.GetType("Integration.Crm.NumberProcessors.ProcessorChainFactory")!;
        // Builds a Logger<T> for a type known only at run time.
        object Logger(Type t) => Activator.CreateInstance(typeof(Microsoft.Extensions.Logging.Logger<>).MakeGenericType(t), NullLoggerFactory.Instance)!;
        // The queue gets BothAtOnceFactory, so each chain's call to Default blocks until both
        // builds have reached it.
        var queue = Activator.CreateInstance(queueType, NullLoggerFactory.Instance, Logger(queueType), new BothAtOnceFactory(Resolve<ICrmProcessorFactory>()));
        var chains = Activator.CreateInstance(chainType, Logger(chainType), queue)!;
        // Both calls pass inbound connections with the same external number and a completion
        // callback that does nothing.
        object Build(int callId) => chainType.GetMethod("BuildProcessors")!.Invoke(chains,
            [new ActiveConnection { CallID = callId, ExternalParty = "+442079460001", IsInbound = true, HistoryIDOfTheCall = "hist-" + callId },
             (ContactLookupCompleteFunc)((_, _, _) => { })]);

        // Both builds run on pool threads. The 10-second limit fails the test instead of letting
        // it hang.
        var chainsBuilt = await Task.WhenAll(Task.Run(() => Build(1)), Task.Run(() => Build(2))).WaitAsync(TimeSpan.FromSeconds(10));
        // Only one build returns a chain. The other joined the same lookup and got null.
        Assert.Single(chainsBuilt, c => c != null);
        // Complete is awaited so the queue finishes before the test ends.
        await (Task)chainType.GetMethod("Complete")!.Invoke(chains, null)!;
    }

    // The selected integration, handed out only once two callers ask for it.
    private sealed class BothAtOnceFactory(ICrmProcessorFactory factory) : ICrmProcessorFactory
    {
        /// <summary>
        /// A two-party barrier: each Default call waits up to 5 seconds for the other. If the wait
        /// times out, Default returns null instead of the wrapper.
        /// </summary>
        private readonly Barrier _both = new(2);
        public ICrmProcessorWrapper Default => _both.SignalAndWait(TimeSpan.FromSeconds(5)) ? factory.Default : null;
        public ICrmProcessorWrapper Get(string crmIntegrationId) => factory.Get(crmIntegrationId);
        public ICrmProcessorWrapper Get(CrmIntegrationConfiguration crmIntegration) => factory.Get(crmIntegration);
    }

    // Job: live lookup and journaling of external calls: the hosted service follows the calls on
    // the configuration, but asks the CRM nothing while the licence is refused or
    // PHONEBOOK_MIN_MATCH is 0.
    [Theory]
    [InlineData("6")]
    [InlineData("0")]
    public async Task CallProcessing_NoCrmRequestWithoutLicenceOrMinMatch(string minMatch)
    {
        // Case "6" sets a usable match length, so only the licence can keep the CRM from being
        // asked. Case "0" turns matching off.
        _ps.SetParameter("PHONEBOOK_MIN_MATCH", minMatch);
        Repository.Save(Configuration("DEFAULT"));
        // A separately built host is started so its hosted service follows the active connections.
        using var host = CrmEngineHost.Build();
        await host.StartAsync();
        var created = new List<OMObject>();
        try
        {
            var gateway = _ps.CreateGateway();
            gateway.Name = "crm-test-" + _templateName;
            gateway.Save();
            using var tenant = _ps.GetTenant();
            // An external line on the new gateway, with a random number that begins with 9.
            var line = tenant.CreateExternalLine(gateway, "9" + Random.Shared.Next(1000000, 9999999));
            line.Save();
            var extension = ExtensionUtilsHost.NewExtension();
            // Recorded so that finally can delete everything even when an assertion fails.
            created.AddRange([gateway, line, extension]);

            var callId = Random.Shared.Next(100000, 999999);
            var leg = new ActiveConnection
            {
                CallID = callId, DN = line, InternalParty = extension, ExternalParty = "+442079460001", IsInbound = true,
                HistoryIDOfTheCall = "hist-" + callId, Status = ConnectionStatus.Ringing,
            };
            // The connection is saved as ringing and then as talking, so the service sees both
            // states.
            leg.Save();
            leg.Status = ConnectionStatus.Talking;
            leg.Save();
            // The delays give the hosted service time to react before the assertions run.
            await Task.Delay(1500);
            leg.Delete();
            await Task.Delay(500);

            // Nothing reached the CRM in either case.
            Assert.Empty(_crm.Received);
            Assert.Null(_ps.GetByID<ActiveConnection>(leg.ID));
        }
        finally
        {
            await host.StopAsync();
            // Deleted in reverse order: extension, then line, then gateway.
            foreach (var item in created.AsEnumerable().Reverse())
                item.Delete();
        }
    }

    // Job: CRM contacts merged into the company phone book while CRM_PHONEBOOK_SYNC is 1: a new
    // contact is created, a known one (same contact URL) updated in place.
    [Fact]
    public void PhonebookSync_CreatesThenUpdatesByContactUrl()
    {
        // A unique contact URL, which is the key an existing phone book entry is matched by.
        var url = _crm.Url + "/contacts/" + Guid.NewGuid().ToString("N");
        // The first name ends in ";", while the entry is expected to hold "Ann", so the sync
        // strips that character.
        var contact = new CrmSearchResult { FirstName = "Ann;", LastName = "Lee", PhoneMobile = "+442079460001", Email = "ann@example.com", ContactUrl = url, ContactRawData = "1|Contacts" };
        var logger = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _parameters.Add("CRM_PHONEBOOK_SYNC");
        // With CRM_PHONEBOOK_SYNC at 0, the sync adds no entry.
        _ps.SetParameter("CRM_PHONEBOOK_SYNC", "0");
        Integration.Crm.Util.SyncWith3cx(logger, [contact]);
        using var tenant = _ps.GetTenant();
        Assert.DoesNotContain(tenant.GetPhoneBookEntries(), e => e.CrmContactData == url);

        _ps.SetParameter("CRM_PHONEBOOK_SYNC", "1");
        Integration.Crm.Util.SyncWith3cx(logger, [contact]);
        var entry = Assert.Single(tenant.GetPhoneBookEntries(), e => e.CrmContactData == url);
        try
        {
            // The contact's email is stored in AddressNumberOrData5.
            Assert.Equal(("Ann", "Lee", "+442079460001", "ann@example.com"), (entry.FirstName, entry.LastName, entry.PhoneNumber, entry.AddressNumberOrData5));
            Assert.True(entry.IsCrmEntry());
            // The tag ends with the CRM raw data in brackets.
            Assert.EndsWith("][1|Contacts]", entry.Tag);

            contact.LastName = "Lee-Smith";
            Integration.Crm.Util.SyncWith3cx(logger, [contact]);
            var updated = Assert.Single(tenant.GetPhoneBookEntries(), e => e.CrmContactData == url);
            // A second sync with the same URL updates the entry in place: the ID is unchanged and
            // the new last name is stored.
            Assert.Equal((entry.ID, "Lee-Smith"), (updated.ID, updated.LastName));
        }
        finally
        {
            entry.Delete();
        }
    }
}
