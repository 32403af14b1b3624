/*
 * Turns phone-system requests into runs of configured template scenarios and shapes their results:
 * contact lookups by number or email, text search, paging, contact creation, call and chat
 * reports, and call-flow lookups. Each public method builds a value manager from the shared
 * context plus its own variables, or builds SQL parameters instead when a scenario is of the SQL
 * type. It then hands the matching scenarios to a scenario processor, which runs them through the
 * shared HTTP provider and the SQL and NoSQL factories. Lookups run scenarios in entity order,
 * filter and de-duplicate what comes back, and turn failures into empty results. Reports retry
 * while the service answers 429 with a usable Retry-After.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SolbeTor;

namespace Integration.Crm.Engine;

internal class CrmProcessor : ICrmProcessor
{
    /// <summary>
    /// Handed to every scenario processor this class creates, so SQL scenarios of all kinds share
    /// one factory.
    /// </summary>
    private readonly ISQLClientFactory _sqlClientFactory;
    private readonly INoSQLClientFactory _noSqlClientFactory;
    private readonly ILogger<CrmProcessor> logger;
    private readonly ILoggerFactory loggerFactory;
    /// <summary>
    /// Called once per scenario run that asks for an unauthenticated provider, so each such run
    /// gets a fresh provider instead of the shared authenticated one.
    /// </summary>
    private readonly Func<NoAuthHttpClientProvider> _noAuthFactory;

    /// <summary>
    /// Builds a fresh context from the template and options, then asks the factory for the HTTP
    /// provider bound to that context; the context must exist before the provider is requested
    /// because the factory takes it as input.
    /// </summary>
    public CrmProcessor(ILoggerFactory loggerFactory, CrmIntegrationTemplate template, IOptionsStorage optionsStorage, Func<NoAuthHttpClientProvider> noAuthFactory, Func<ProcessingContext, HttpClientProviderFactory> clientProviderFactory, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<CrmProcessor>();
        _noAuthFactory = noAuthFactory;
        Context = new ProcessingContext(template, optionsStorage);
        HttpClientProvider = clientProviderFactory(Context).GetProvider();
        _sqlClientFactory = sqlClientFactory;
        _noSqlClientFactory = noSqlClientFactory;
    }

    /// <summary>
    /// Used by CreateKeepingAuth: the new context keeps the authentication of the other processor's
    /// context, and the HTTP provider instance is reused rather than rebuilt.
    /// </summary>
    private CrmProcessor(ILoggerFactory loggerFactory, CrmProcessor other, CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<CrmProcessor>();
        _noAuthFactory = other._noAuthFactory;
        Context = other.Context.CreateKeepingAuth(template, optionsStorage);
        HttpClientProvider = other.HttpClientProvider;
        // The provider is the same object the other processor holds, so after this assignment that
        // processor's provider also resolves against the new context.
        HttpClientProvider.Context = Context;
        _sqlClientFactory = other._sqlClientFactory;
        _noSqlClientFactory = other._noSqlClientFactory;
    }

    /// <summary>
    /// Holds the template, options, value manager, expression evaluator and optional debugger that
    /// every method reads; it is fixed for the processor's lifetime.
    /// </summary>
    internal ProcessingContext Context { get; }
    internal IHttpClientProvider HttpClientProvider { get; }

    /// <summary>
    /// Debugger notifications throughout this class go through Context.Debugger with a null check,
    /// so nothing is reported until a debugger is attached here.
    /// </summary>
    public void AttachDebugger(ICrmProcessorDebugger debugger)
    {
        Context.AttachDebugger(debugger);
    }

    public ICrmProcessor CreateKeepingAuth(CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
    {
        return new CrmProcessor(loggerFactory, this, template, optionsStorage);
    }

    /// <summary>
    /// Looks up a contact by phone number using only scenarios with no Id, stopping at the first
    /// scenario that yields a usable match; errors are logged and give an empty result instead of
    /// an exception.
    /// </summary>
    public async Task<IEnumerable<CrmSearchResult>> GetContactInfo(string contactNumber, InteractionTypes interactionType, CancellationToken token = default)
    {
        try
        {
            List<CrmSearchResult> result = new List<CrmSearchResult>();

            // Numbers with invalid characters skip every scenario, but the debugger still receives
            // the empty list, unlike the normal empty-result path further down.
            if (!PhoneMatcher.TelephoneContainsValidChars(contactNumber))
            {
                logger.LogDebug("CRM: Number includes invalid characters: '{Value}'. Lookup will not be performed.", contactNumber);
                Context.Debugger?.ResultObtained(result);
                return result;
            }

            // The normalized number feeds both the value provider and the SQL parameter; the later
            // phone filter compares against the caller's original contactNumber.
            string number = PhoneMatcher.NormalizePhoneNumber(contactNumber, Context.Template.NumberOptions, Context.ExpressionEvaluator);

            // The result list passed to the provider is the same list GetContactInfoFromCrm fills.
            IValueManager customManager = Context.ValueManager.With(new NumberValueProvider(number, interactionType, result));

            IEnumerable<ProtocolScenario> scenarios = Context.Template.Scenarios.Where(s =>
                string.IsNullOrEmpty(s.Id)
            );

            // A kept result must hold a phone number matching the caller's number and at least one
            // name field; exactMatch true ends the scenario loop once anything passes.
            return await GetContactInfoFromCrm(result, scenarios, customManager, [new SqlQueryParameter("Number", number)], r =>
                ResultContainsPhone(r, contactNumber)
                && ResultContainsName(r), true, token);

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception executing contact lookup for number '{Value}'", contactNumber);
            Context.Debugger?.ExceptionObtained(ex);
            return Array.Empty<CrmSearchResult>();
        }
    }

    /// <summary>
    /// Email lookups are lowercased once, and the same lowercased text goes to the provider, the
    /// SQL parameter, the result filter and the error log.
    /// </summary>
    public async Task<IEnumerable<CrmSearchResult>> GetContactInfoByEmail(string email, CancellationToken token)
    {
        string emailLowercase = email.ToLowerInvariant();
        try
        {
            List<CrmSearchResult> result = new List<CrmSearchResult>();

            IValueManager customManager = Context.ValueManager.With(new EmailValueProvider(emailLowercase, result));

            // Every scenario whose Id starts with LookupByEmail takes part, compared ordinally, so
            // the template can hold several variants that run in entity order.
            IEnumerable<ProtocolScenario> scenarios = Context.Template.Scenarios.Where(s =>
                !string.IsNullOrEmpty(s.Id)
                && s.Id.StartsWith("LookupByEmail", StringComparison.Ordinal)
            );

            return await GetContactInfoFromCrm(result, scenarios, customManager, [new SqlQueryParameter("Email", emailLowercase)], r =>
                ResultContainsEmail(r, emailLowercase)
                && ResultContainsName(r), true, token);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception executing contact lookup for email '{Value}'", emailLowercase);
            Context.Debugger?.ExceptionObtained(ex);
            return Array.Empty<CrmSearchResult>();
        }
    }

    /// <summary>
    /// Searches contacts by free text, collecting up to maxContactCount results (10 when null)
    /// keyed by ContactRawData; cancellation is logged at information level and gives an empty
    /// result without notifying the debugger.
    /// </summary>
    public async Task<IEnumerable<CrmSearchResult>> SearchContacts(string searchText, int? maxContactCount, CancellationToken token)
    {
        try
        {
            Dictionary<string, CrmSearchResult> result = new Dictionary<string, CrmSearchResult>();

            IEnumerable<ProtocolScenario> scenarios = Context.Template.Scenarios.Where(s =>
                !string.IsNullOrEmpty(s.Id)
                && s.Id.StartsWith("SearchContacts", StringComparison.Ordinal)
            );


            SqlQueryParameter[] sqlParameters = [];

            VariablesProvider variablesProvider = new VariablesProvider();
            // The choice is made once for the whole scenario set: if any one of them is an SQL
            // scenario, all receive SQL parameters and no template variables.
            if (scenarios.Any(scenario => scenario.ScenarioType == ScenarioType.SQLDatabase))
            {
                // Backslashes are placed before % and _ so the text stays literal inside an SQL
                // LIKE pattern; "50%_off" becomes "50\%\_off".
                sqlParameters = [
                    new SqlQueryParameter("SearchText", (searchText ?? "").Replace("%", "\\%").Replace("_", "\\_")),
                    new SqlQueryParameter("MaxCount", maxContactCount ?? 10)
                ];
            }
            else
            {
                // Non-SQL scenarios get the raw text and a URI-escaped copy, so "a b" is also
                // available as "a%20b" for URLs.
                variablesProvider.AddVariable("SearchText", searchText ?? "");
                variablesProvider.AddVariable("EscapedSearchText", Uri.EscapeDataString(searchText ?? ""));
                variablesProvider.AddVariable("MaxCount", maxContactCount ?? 10);
            }

            
            IValueManager customManager = Context.ValueManager.With(variablesProvider);

            // Calls the dictionary overload, which stops once the count is reached and returns
            // only the dictionary values.
            return (await GetContactInfoFromCrm(result, scenarios, customManager, sqlParameters, maxContactCount ?? 10, token)).Values;
        }
        catch (OperationCanceledException)
        {
            logger.LogInformation("CRM: Search has been canceled");
            return Array.Empty<CrmSearchResult>();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception executing search contacts '{Value}'", searchText);
            Context.Debugger?.ExceptionObtained(ex);
            return Array.Empty<CrmSearchResult>();
        }
    }

    /// <summary>
    /// Fetches one page of contacts from the GetAllContacts scenario; a nonzero ListPageSize in the
    /// template replaces the caller's page size.
    /// </summary>
    public async Task<CrmContactsPage> GetCrmContactsPage(int page, int pageSize, CancellationToken token)
    {
        if (Context.Template.ListPageSize != 0)
        {
            pageSize = Context.Template.ListPageSize;
        }

        // The page object is created before the try, so a failure still returns the page with its
        // number and size and an empty contact list.
        CrmContactsPage result = new CrmContactsPage(page, pageSize);
        VariablesProvider variablesProvider = new VariablesProvider();
        try
        {
            variablesProvider.AddVariable("Page", page);
            // Gives templates both numberings of the same page: page 2 yields Page=2 and Page+1=3.
            variablesProvider.AddVariable("Page+1", page + 1);
            variablesProvider.AddVariable("PageSize", pageSize);

            IValueManager customManager = Context.ValueManager.With(variablesProvider);

            IEnumerable<ProtocolScenario> scenarios = Context.Template.Scenarios.Where(s =>
                s.Id == "GetAllContacts"
            );

            // The filter accepts every result and exactMatch is false, so all matching scenarios
            // run; only duplicates by ContactRawData are dropped.
            IEnumerable<CrmSearchResult> scenarioResult = await GetContactInfoFromCrm([], scenarios, customManager, [], x =>
                true, false, token);
            
            result.Contacts.AddRange(scenarioResult);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception executing get CRM contacts");
            Context.Debugger?.ExceptionObtained(ex);
        }

        return result;
    }

    /// <summary>
    /// Creates a contact through the CreateContactRecordFromClient scenario and returns the created
    /// records that pass the filter; unlike the lookups, failures are rethrown to the caller after
    /// being logged.
    /// </summary>
    public async Task<IEnumerable<CrmSearchResult>> CreateContactFromClient(string firstName, string lastName, string company, string contactNumber, string email, CancellationToken token)
    {
        string emailLowercase = email?.ToLowerInvariant();

        try
        {
            VariablesProvider variablesProvider = new VariablesProvider();
            SqlQueryParameter[] sqlParameters = [];

            // Parameter style depends on the creation scenario alone: SQL gets positional query
            // parameters, anything else gets template variables; every null input becomes an empty
            // string either way.
            if (Context.Template.Scenarios.Any(s =>
                    s.Id == "CreateContactRecordFromClient"
                    && s.ScenarioType == ScenarioType.SQLDatabase
                ))
            {
                sqlParameters =
                [
                    new SqlQueryParameter("FirstName", firstName ?? ""),
                    new SqlQueryParameter("LastName", lastName ?? ""),
                    new SqlQueryParameter("Number", contactNumber ?? ""),
                    new SqlQueryParameter("Email", emailLowercase ?? ""),
                    new SqlQueryParameter("Company", company ?? ""),
                ];
            }
            else
            {
                variablesProvider.AddVariable("FirstName", firstName ?? "");
                variablesProvider.AddVariable("LastName", lastName ?? "");
                variablesProvider.AddVariable("Number", contactNumber ?? "");
                variablesProvider.AddVariable("Email", emailLowercase ?? "");
                variablesProvider.AddVariable("Company", company ?? "");
            }

            IValueManager customManager = Context.ValueManager.With(variablesProvider);

            // The phone and email checks apply only when that value was supplied, so a contact
            // created with just a name passes as long as it has a name field.
            return await CreateContactRecord(customManager, sqlParameters, "CreateContactRecordFromClient", r =>
                (
                    (string.IsNullOrEmpty(contactNumber) || ResultContainsPhone(r, contactNumber))
                    && (string.IsNullOrEmpty(emailLowercase) || ResultContainsEmail(r, emailLowercase))
                )
                && ResultContainsName(r), token);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception executing contact creation for firstName='{FirstName}', lastName='{LastName}', number='{Number}', email='{Value}'", firstName, lastName, contactNumber, emailLowercase);
            Context.Debugger?.ExceptionObtained(ex);
            throw;
        }
    }

    /// <summary>
    /// Runs the single scenario with the given Id and filters its results; a missing scenario logs
    /// a warning and returns an empty sequence instead of throwing.
    /// </summary>
    private async Task<IEnumerable<CrmSearchResult>> CreateContactRecord(IValueManager customManager, SqlQueryParameter[] sqlQueryParameters, string scenarioId, Func<CrmSearchResult, bool> filterResultsFunctor, CancellationToken token)
    {
        try
        {
            SearchNumberScenarioProcessor scenarioProcessor = new SearchNumberScenarioProcessor(Context, HttpClientProvider, loggerFactory.CreateLogger<SearchNumberScenarioProcessor>(), _sqlClientFactory, _noSqlClientFactory, customManager);

            ProtocolScenario? scenario = Context.Template.Scenarios.FirstOrDefault(s =>
                s.Id == scenarioId
            );

            if (scenario != null)
            {
                await scenarioProcessor.Execute(scenario, sqlQueryParameters, token);

                // The filter is applied lazily, so it runs when the caller or the debugger
                // enumerates the sequence.
                IEnumerable<CrmSearchResult> result = scenarioProcessor.Result.Where(filterResultsFunctor);
                Context.Debugger?.ResultObtained(result);
                return result;
            }

            logger.LogWarning("CRM: Contact creation scenario with ID='{Value}' couldn't be found, contact will not be created.", scenarioId);
        }
        catch (Exception ex)
        {
            // Only the message is logged here; the exception is rethrown and the calling method
            // logs it again and reports it to the debugger a second time.
            logger.LogError("CRM: Exception during contact creation: {ErrorMessage}", ex.Message);
            Context.Debugger?.ExceptionObtained(ex);
            throw;
        }

        return Array.Empty<CrmSearchResult>();
    }


    /// <summary>
    /// Gives a scenario its sort position: the index of its EntityId in the slash-separated list
    /// produced by evaluating EntityOrder, or 0 when either is empty, the Id is not listed, or
    /// evaluation throws.
    /// </summary>
    private int GetScenarioOrder(ProtocolScenario scenario, IValueManager customManager)
    {
        try
        {
            logger.LogTrace("CRM: Obtaining scenario entity order for entity '{EntityId}'", scenario.EntityId);

            // If the entity is in the scenario entity, order list, calculate the order using the list index. Else the order is 0
            if (!string.IsNullOrEmpty(scenario.EntityId) &&
                !string.IsNullOrEmpty(scenario.EntityOrder)
               )
            {
                // EntityOrder is evaluated as an expression against the current value manager, so
                // the order can depend on the request's variables.
                string entityOrder = Context.ExpressionEvaluator.ParseExpression(scenario.EntityOrder, false, customManager);
                string[] entityScenarioOrder = entityOrder?.Split('/') ?? [];
                // For an evaluated order of "Contact/Lead/Account" and EntityId "Lead", the loop
                // returns 1; unlisted entities fall back to 0 and so sort with the first listed
                // one.
                for (int index = 0; index < entityScenarioOrder.Length; index++)
                {
                    if (entityScenarioOrder[index] == scenario.EntityId)
                    {
                        logger.LogTrace("CRM: Obtained scenario entity order '{Index}' for entity '{EntityId}'", index, scenario.EntityId);
                        return index;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception obtaining scenario entity order");
        }
        logger.LogTrace("CRM: Ordering configuration not found, using scenario entity order 0 for entity '{EntityId}'", scenario.EntityId);
        return 0;
    }

    /// <summary>
    /// Runs the scenarios in entity order with one shared processor, appends filtered results that
    /// are new by ContactRawData, and with exactMatch stops after the first scenario that adds
    /// anything.
    /// </summary>
    private async Task<IEnumerable<CrmSearchResult>> GetContactInfoFromCrm(List<CrmSearchResult> result, IEnumerable<ProtocolScenario> scenariosToProcess, IValueManager customManager, SqlQueryParameter[] sqlQueryParameters, Func<CrmSearchResult, bool> filterResultsFunctor, bool exactMatch, CancellationToken token)
    {
        SearchNumberScenarioProcessor scenarioProcessor = new SearchNumberScenarioProcessor(Context, HttpClientProvider, loggerFactory.CreateLogger<SearchNumberScenarioProcessor>(), _sqlClientFactory, _noSqlClientFactory, customManager);

        // LINQ OrderBy is stable, so scenarios with equal order keep their template order; the
        // order key is computed while sorting, before any scenario runs.
        foreach (ProtocolScenario scenario in scenariosToProcess.OrderBy(scenario => GetScenarioOrder(scenario, customManager)))
        {
            // The processor is reused across scenarios, so its result must be cleared or earlier
            // scenarios' rows would be filtered and added again.
            scenarioProcessor.Result.Clear();
            await scenarioProcessor.Execute(scenario, sqlQueryParameters, token);
            // A row is dropped if a result with the same ContactRawData is already in the list, so
            // the first scenario in order wins for a repeated contact.
            result.AddRange(scenarioProcessor.Result.Where(r => filterResultsFunctor(r) && !result.Any(existingResult => existingResult.ContactRawData == r.ContactRawData)));

            if (exactMatch && result.Any())
            {
                break;
            }
        }

        // An empty outcome returns a fresh empty array and does not notify the debugger; only
        // non-empty results are reported.
        if (result.Any())
        {
            Context.Debugger?.ResultObtained(result);
            return result;
        }
        return Array.Empty<CrmSearchResult>();
    }

    /// <summary>
    /// Search variant: gathers results into a dictionary keyed by ContactRawData until the count
    /// equals maxContactCount, checking the limit after each addition and again after each
    /// scenario.
    /// </summary>
    private async Task<Dictionary<string, CrmSearchResult>> GetContactInfoFromCrm(Dictionary<string, CrmSearchResult> result, IEnumerable<ProtocolScenario> scenariosToProcess, IValueManager customManager, SqlQueryParameter[] sqlQueryParameters, int maxContactCount, CancellationToken token)
    {
        SearchNumberScenarioProcessor scenarioProcessor = new SearchNumberScenarioProcessor(Context, HttpClientProvider, loggerFactory.CreateLogger<SearchNumberScenarioProcessor>(), _sqlClientFactory, _noSqlClientFactory, customManager);

        foreach (ProtocolScenario scenario in scenariosToProcess.OrderBy(scenario => GetScenarioOrder(scenario, customManager)))
        {
            scenarioProcessor.Result.Clear();
            await scenarioProcessor.Execute(scenario, sqlQueryParameters, token);

            foreach (CrmSearchResult searchResult in scenarioProcessor.Result)
            {
                // Rows without ContactRawData are skipped, and TryAdd rejects repeated keys, so
                // only a newly added row can trigger the limit; with a limit of 3 the third
                // distinct contact ends both loops.
                if (searchResult.ContactRawData != null && result.TryAdd(searchResult.ContactRawData, searchResult) && result.Count == maxContactCount)
                {
                    break;
                }
            }

            // The inner break leaves only the row loop, so this repeated check is what stops the
            // remaining scenarios; because it tests equality, a limit of 0 never matches and every
            // scenario runs.
            if (result.Count == maxContactCount)
            {
                break;
            }
        }

        if (result.Any())
        {
            Context.Debugger?.ResultObtained(result.Values);
            return result;
        }
        return new Dictionary<string, CrmSearchResult>();
    }

    /// <summary>
    /// Filter shared by lookups and creation: a result with none of first name, last name or
    /// company name is rejected and logged at debug level.
    /// </summary>
    private bool ResultContainsName(CrmSearchResult result)
    {
        if (!result.HasName())
        {
            logger.LogDebug("CRM: Result returned does not include a name field (FirstName/LastName/CompanyName). Result will not be included.");
            return false;
        }
        return true;
    }

    private bool ResultContainsPhone(CrmSearchResult result, string contactNumber)
    {
        // A MaxCompareLength of -1 sets the full-length flag; the same configured value is passed
        // on as the length argument in every case.
        bool considerFullMatchLength = Context.OptionsStorage.PbxOptions.MaxCompareLength == -1;

        // A result passes if any of its phone numbers matches under PhoneMatcher's rules.
        return result.GetAllPhoneNumbers().Any(n => PhoneMatcher.TelephoneMatches(contactNumber, n, considerFullMatchLength, Context.OptionsStorage.PbxOptions.MaxCompareLength));
    }

    private static bool ResultContainsEmail(CrmSearchResult result, string email)
    {
        return string.Equals(result.Email, email, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs one scenario found by exact Id and returns the processor's result string; Single throws
    /// if no scenario or more than one has that Id, and nothing here catches it.
    /// </summary>
    public async Task<string> ExecuteScenarioByName(string scenarioName, IEnumerable<KeyValuePair<string, object>> parameters, bool useNoAuthProvider, CancellationToken token)
    {
        ProtocolScenario scenario = Context.Template.Scenarios.Single(s => s.Id == scenarioName);

        SqlQueryParameter[] sqlQueryParameters = [];
        VariablesProvider variablesProvider = new VariablesProvider();
        // SQL scenarios receive the parameters as query parameters in enumeration order; other
        // kinds get them as template variables, and the variables provider is then left empty for
        // SQL.
        if (scenario.ScenarioType == ScenarioType.SQLDatabase)
        {
            sqlQueryParameters = parameters.Select(val => new SqlQueryParameter(val.Key, val.Value)).ToArray();
        }
        else
        {
            foreach (KeyValuePair<string, object> val in parameters)
            {
                variablesProvider.AddVariable(val.Key, val.Value);
            }
        }

        IValueManager customManager = Context.ValueManager.With(variablesProvider);

        // With useNoAuthProvider a new provider comes from the factory for this one call;
        // otherwise the shared authenticated provider is used.
        ResultVariableScenarioProcessor scenarioProcessor = new ResultVariableScenarioProcessor(Context, useNoAuthProvider ? _noAuthFactory() : HttpClientProvider, loggerFactory.CreateLogger<ResultVariableScenarioProcessor>(), _sqlClientFactory, _noSqlClientFactory, customManager);

        await scenarioProcessor.Execute(scenario, sqlQueryParameters, token);
        return scenarioProcessor.Result;
    }

    /// <summary>
    /// Runs a scenario and returns true, retrying while the scenario throws
    /// TooManyRequestsException with a Retry-After it can read; there is no retry limit, and
    /// cancellation during a wait ends the loop with an exception.
    /// </summary>
    public async Task<bool> ExecuteScenarioWithRetries(string scenarioId, Dictionary<string, object> parameters, CancellationToken token)
    {
        TooManyRequestsException lastException;
        while (true)
        {
            try
            {
                await ExecuteScenarioByName(scenarioId, parameters, false, token);
                return true;
            }
            catch (TooManyRequestsException ex)
            {
                lastException = ex;
                // A 429 without Retry-After throws at once from inside the catch block, so no
                // further attempts are made.
                System.Net.Http.Headers.RetryConditionHeaderValue retryAfter = ex.RetryAfterHeader ?? throw new Exception("429 TooManyRequests response received, but Retry-After header is not present.", ex);
                // The delta form waits exactly the given span, for example 5 seconds, before the
                // next attempt.
                if (retryAfter.Delta.HasValue)
                {
                    logger.LogWarning("CRM: 429 TooManyRequests response received, waiting {Value} milliseconds and retrying", retryAfter.Delta.Value.TotalMilliseconds);
                    await Task.Delay(retryAfter.Delta.Value, token);
                }
                else if (retryAfter.Date.HasValue)
                {
                    // The date form waits until that moment; a date already in the past gives a
                    // zero wait, so the retry happens immediately.
                    TimeSpan waitTime = retryAfter.Date.Value.Subtract(DateTimeOffset.UtcNow);
                    if (waitTime < TimeSpan.Zero)
                    {
                        waitTime = TimeSpan.Zero;
                    }
                    logger.LogWarning("CRM: 429 TooManyRequests response received, waiting {Value} milliseconds and retrying", waitTime.TotalMilliseconds);
                    await Task.Delay(waitTime, token);
                }
                else
                {
                    // A header with neither form leaves the loop and falls through to the
                    // exception below, which carries the last 429 as its inner exception.
                    break;
                }
            }
        }

        throw new Exception("CRM: 429 TooManyRequests response received, but Retry-After header is invalid.", lastException);
    }

    /// <summary>
    /// Reports a finished call through the ReportCall scenario with retries; any failure, including
    /// an exception from the retry helper, is logged and gives false.
    /// </summary>
    public async Task<bool> ReportCall(CallEndedEvent callEndedEvent, CancellationToken token)
    {
        try
        {
            // Callbacks and answered or missed incoming calls count as inbound, so CallDirection
            // is "Outbound" only for the remaining call types.
            bool isIncomingCall = callEndedEvent.CallType is CallType.Inbound or CallType.CallBack or CallType.InAnswered or CallType.InMissed;
            string entityId = "";
            string entityType = "";
            // ContactRawData is read as "id|type"; "123|Contact" gives EntityId 123 and EntityType
            // Contact, and any other number of parts leaves both empty.
            string[] entity = callEndedEvent.ContactRawData?.Split('|') ?? [];
            if (entity.Length == 2)
            {
                entityId = entity[0];
                entityType = entity[1];
            }

            TimeSpan duration = callEndedEvent.EndTime - callEndedEvent.StartTime;

            string email = callEndedEvent.AgentEmail?.ToLowerInvariant() ?? "";

            // Times are offered as UTC values, local values, Unix milliseconds of each, and a
            // culture-formatted short date plus short time, so templates can pick whichever form
            // the service expects.
            Dictionary<string, object> dictionary = new Dictionary<string, object>
            {
                ["CallType"] = callEndedEvent.CallType.ToString(),
                ["Number"] = callEndedEvent.PhoneNumber ?? "",
                ["CallDirection"] = isIncomingCall ? "Inbound" : "Outbound",
                ["Name"] = callEndedEvent.ContactName ?? "",
                ["EntityId"] = entityId ?? "",
                ["EntityType"] = entityType ?? "",
                ["DateTime"] = string.Format("{0:d} {0:t}", callEndedEvent.StartTime.ToLocalTime()),
                ["CallStartTimeUTC"] = callEndedEvent.StartTime,
                ["CallStartTimeLocal"] = callEndedEvent.StartTime.ToLocalTime(),
                ["CallEndTimeUTC"] = callEndedEvent.EndTime,
                ["CallEndTimeLocal"] = callEndedEvent.EndTime.ToLocalTime(),
                ["CallStartTimeUTCMillis"] = new DateTimeOffset(callEndedEvent.StartTime).ToUnixTimeMilliseconds(),
                ["CallStartTimeLocalMillis"] = new DateTimeOffset(callEndedEvent.StartTime.ToLocalTime()).ToUnixTimeMilliseconds(),
                ["CallEndTimeUTCMillis"] = new DateTimeOffset(callEndedEvent.EndTime).ToUnixTimeMilliseconds(),
                ["CallEndTimeLocalMillis"] = new DateTimeOffset(callEndedEvent.EndTime.ToLocalTime()).ToUnixTimeMilliseconds(),
                ["Agent"] = callEndedEvent.AgentExtension ?? "",
                ["AgentFirstName"] = callEndedEvent.AgentFirstName ?? "",
                ["AgentLastName"] = callEndedEvent.AgentLastName ?? "",
                ["AgentEmail"] = email,
                ["EscapedAgentEmail"] = Uri.EscapeDataString(email),
                ["QueueExtension"] = callEndedEvent.QueueExtension ?? "",
                ["DurationTimespan"] = duration,
                ["Duration"] = string.Format(duration.TotalHours >= 1 ? "{0:h\\:mm\\:ss}" : "{0:mm\\:ss}", duration),
                ["Transcription"] = callEndedEvent.Recording?.Transcription ?? "",
                ["RecordingUrl"] = callEndedEvent.Recording?.RecordingUrl ?? "",
                ["RecordingHyperLink"] = string.IsNullOrEmpty(callEndedEvent.Recording?.RecordingUrl) ? "" : "<a href='" + callEndedEvent.Recording.RecordingUrl + "'>Download</a>",
                ["Summary"] = callEndedEvent.Recording?.Summary ?? "",
                ["LineBreak"] = "\n",
            };

            // Only a present, non-MinValue established time adds the four established-time values;
            // otherwise only the two millisecond keys exist, set to -1.
            if (callEndedEvent.EstablishedTime is { } establishedTime && establishedTime != DateTime.MinValue)
            {
                dictionary["CallEstablishedTimeUTC"] = establishedTime;
                dictionary["CallEstablishedTimeLocal"] = establishedTime.ToLocalTime();
                dictionary["CallEstablishedTimeUTCMillis"] = new DateTimeOffset(establishedTime).ToUnixTimeMilliseconds();
                dictionary["CallEstablishedTimeLocalMillis"] = new DateTimeOffset(establishedTime.ToLocalTime()).ToUnixTimeMilliseconds();
            }
            else
            {
                dictionary["CallEstablishedTimeUTCMillis"] = -1;
                dictionary["CallEstablishedTimeLocalMillis"] = -1;
            }

            return await ExecuteScenarioWithRetries("ReportCall", dictionary, token);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception during call reporting");
            Context.Debugger?.ExceptionObtained(ex);
            return false;
        }
    }

    /// <summary>
    /// Reports a finished chat through the ReportChat scenario with the same retry and error
    /// handling as call reports.
    /// </summary>
    public async Task<bool> ReportChat(ChatEndedEvent chatEndedEvent, CancellationToken token)
    {
        try
        {
            string entityId = "";
            string entityType = "";
            // Same "id|type" split as in ReportCall; anything other than exactly two parts leaves
            // both entity values empty.
            string[] entity = chatEndedEvent.ContactRawData?.Split('|') ?? [];
            if (entity.Length == 2)
            {
                entityId = entity[0];
                entityType = entity[1];
            }

            TimeSpan duration = chatEndedEvent.ChatEndDateTime - chatEndedEvent.ChatStartDateTime;

            string email = chatEndedEvent.AgentEmail?.ToLowerInvariant() ?? "";

            // Duration uses hours only from one hour up: 1 h 5 min 3 s becomes "1:05:03", while 4
            // min 7 s becomes "04:07".
            return await ExecuteScenarioWithRetries("ReportChat", new Dictionary<string, object>
            {
                ["Number"] = chatEndedEvent.PhoneNumber ?? "",
                ["Email"] = chatEndedEvent.Email?.ToLowerInvariant() ?? "",
                ["Name"] = chatEndedEvent.ContactName ?? "",
                ["ChatMessages"] = (chatEndedEvent.ChatMessages?.Replace("\"", "\\\"").Replace("'", "\\'") ?? ""),
                ["QueueExtension"] = chatEndedEvent.QueueExtension ?? "",
                ["Agent"] = chatEndedEvent.AgentExtension ?? "",
                ["AgentFirstName"] = chatEndedEvent.AgentFirstName ?? "",
                ["AgentLastName"] = chatEndedEvent.AgentLastName ?? "",
                ["AgentEmail"] = email,
                ["EscapedAgentEmail"] = Uri.EscapeDataString(email),
                ["EntityId"] = entityId ?? "",
                ["EntityType"] = entityType ?? "",
                ["DateTime"] = string.Format("{0:d} {0:t}", chatEndedEvent.ChatStartDateTime.ToLocalTime()),
                ["ChatStartTimeUTC"] = chatEndedEvent.ChatStartDateTime,
                ["ChatStartTimeLocal"] = chatEndedEvent.ChatStartDateTime.ToLocalTime(),
                ["ChatEndTimeUTC"] = chatEndedEvent.ChatEndDateTime,
                ["ChatEndTimeLocal"] = chatEndedEvent.ChatEndDateTime.ToLocalTime(),
                ["ChatStartTimeUTCMillis"] = new DateTimeOffset(chatEndedEvent.ChatStartDateTime).ToUnixTimeMilliseconds(),
                ["ChatStartTimeLocalMillis"] = new DateTimeOffset(chatEndedEvent.ChatStartDateTime.ToLocalTime()).ToUnixTimeMilliseconds(),
                ["ChatEndTimeUTCMillis"] = new DateTimeOffset(chatEndedEvent.ChatEndDateTime).ToUnixTimeMilliseconds(),
                ["ChatEndTimeLocalMillis"] = new DateTimeOffset(chatEndedEvent.ChatEndDateTime.ToLocalTime()).ToUnixTimeMilliseconds(),
                ["DurationTimespan"] = duration,
                ["Duration"] = string.Format(duration.TotalHours >= 1 ? "{0:h\\:mm\\:ss}" : "{0:mm\\:ss}", duration),
            }, token);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception during chat reporting");
            Context.Debugger?.ExceptionObtained(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs the call-flow lookup scenario named from the entity type and query type and returns the
    /// processor's full result string; any failure, including a missing scenario, yields an empty
    /// string.
    /// </summary>
    public async Task<string> LookupFromCallFlowDesigner(EntityTypes entityType, CFDQueryTypes cfdQueryType, string data, CancellationToken token)
    {
        try
        {
            VariablesProvider variablesProvider = new VariablesProvider();
            variablesProvider.AddVariable("EntityType", entityType.ToString());
            variablesProvider.AddVariable("QueryType", cfdQueryType.ToString());
            
            // Number lookups store the data as Number, ID lookups as EntityID, and every other
            // query type as Query.
            string dataKey = cfdQueryType == CFDQueryTypes.LookupByNumber ? "Number" : (cfdQueryType == CFDQueryTypes.LookupID ? "EntityID" : "Query");
            
            variablesProvider.AddVariable(dataKey, data);

            // Only Number and Query get a URI-escaped copy; EntityID is passed as given.
            if (dataKey == "Number")
            {
                variablesProvider.AddVariable("EscapedNumber", Uri.EscapeDataString(data));
            }
            else if (dataKey == "Query")
            {
                variablesProvider.AddVariable("EscapedQuery", Uri.EscapeDataString(data));
            }
            
            // For entity type Contact and query type LookupByNumber the scenario Id is
            // "LookupFromCFD_Contact_LookupByNumber".
            string scenarioName = "LookupFromCFD_" + entityType.ToString() + "_" + cfdQueryType.ToString();

            IValueManager customManager = Context.ValueManager.With(variablesProvider);

            FullResponseScenarioProcessor scenarioProcessor = new FullResponseScenarioProcessor(Context, loggerFactory.CreateLogger<FullResponseScenarioProcessor>(), HttpClientProvider, _sqlClientFactory, _noSqlClientFactory, customManager);
            // No SQL parameters are passed here, so scenarios reach the values only through the
            // template variables; Single throws unless exactly one scenario has the composed Id,
            // and that exception is caught below.
            await scenarioProcessor.Execute(Context.Template.Scenarios.Single(s => s.Id == scenarioName), [], token);
            return scenarioProcessor.Result;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "CRM: Exception during lookup from Call Flow Designer");
            Context.Debugger?.ExceptionObtained(ex);
            return string.Empty;
        }
    }
}
