/*
 * Runs a chain of configured scenarios. Each scenario sends an HTTP request, runs a SQL query or
 * runs a NoSQL command, parses the response, and matches it against the scenario's rule groups.
 * For each matching, the configured variables are extracted and repeated variable sets are
 * dropped. A subclass-built value manager then carries the variables into the scenario named by
 * Outputs.Next, recursing until a scenario has no successor, where the subclass's final-result
 * hook runs. Scenarios whose id is in the auth list have their request bodies, form values,
 * responses and variable values masked in logs and debugger output.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SolbeTor;

namespace Integration.Crm.Engine;

internal abstract partial class ScenarioProcessorBase
{
    /// <summary>
    /// Mask written in place of payload text for auth-listed scenarios.
    /// </summary>
    private const string Hidden = "********";
    /// <summary>
    /// Compared case-insensitively against the scenario id. A match switches on masking here and
    /// decides what ProcessMatching logs.
    /// </summary>
    private static readonly string[] AuthScenarios = ["Auth", "OAuthGetAccessToken", "ReportCall", "CreateCallActivity"];
    protected readonly ProcessingContext _context;
    private readonly IHttpClientProvider _httpClientProvider;
    protected readonly ILogger _logger;

    private readonly ISQLClientFactory _sqlClientFactory;
    private readonly INoSQLClientFactory _noSqlClientFactory;
    private readonly IValueManager _valueManager;
    /// <summary>
    /// Raw text of the latest scenario response. Each scenario in a chain overwrites it, so after
    /// recursion it holds the last one's text, or null when that scenario was skipped.
    /// </summary>
    protected string? _fullResponse;

    protected ScenarioProcessorBase(ProcessingContext context, IHttpClientProvider httpClientProvider, ILogger logger, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory, IValueManager valueManager)
    {
        _context = context;
        _httpClientProvider = httpClientProvider;
        _logger = logger;
        _sqlClientFactory = sqlClientFactory;
        _noSqlClientFactory = noSqlClientFactory;
        _valueManager = valueManager;
        _fullResponse = string.Empty;
    }

    /// <summary>
    /// Starts the chain with the injected value manager. Later scenarios in the chain evaluate
    /// against managers built by ProcessValueManager instead.
    /// </summary>
    public async Task Execute(ProtocolScenario scenario, SqlQueryParameter[] sqlQueryParameter, CancellationToken token)
    {
        await ProcessScenario(scenario, _valueManager, sqlQueryParameter, token);
    }

    /// <summary>
    /// Handles one scenario in order: fetch, parse, match, then pass each matching on. Debugger
    /// hooks mark the start, the parsed response and the end.
    /// </summary>
    private async Task ProcessScenario(ProtocolScenario scenario, IValueManager customManager, SqlQueryParameter[] sqlQueryParameter, CancellationToken token)
    {
        // An empty id is logged and checked against the auth list as "Default".
        var scenarioId = string.IsNullOrEmpty(scenario.Id) ? "Default" : scenario.Id;
        _logger.LogDebug("CRM: Processing scenario '{Value}'.", scenarioId);

        _context.Debugger?.ScenarioStarted(scenario);

        ResponseRepresentation? responseRepresentation;
        switch (scenario.ScenarioType)
        {
            case ScenarioType.REST:
                // A fresh client per REST scenario; it is disposed once the response has been read
                // and parsed.
                using (var client = await _httpClientProvider.Create(token))
                {
                    // retry is always false on this path, so any 401 clears the stored bearer
                    // expiry before the exception propagates.
                    _fullResponse = await ProcessRequest(AuthScenarios.Contains(scenarioId, StringComparer.OrdinalIgnoreCase), scenario.Request!, customManager, client, false, token);
                    // A skipped or empty response becomes an empty-string value instead of being
                    // parsed. Otherwise the request settings choose the parser.
                    responseRepresentation = string.IsNullOrEmpty(_fullResponse) ? ResponseRepresentation.AsValue(string.Empty) : ResponseParserFactory.GetParser(scenario.Request!).Parse(_fullResponse);
                }
                break;
            case ScenarioType.SQLDatabase:
                _fullResponse = await ProcessSQLDatabaseQuery(_sqlClientFactory, scenario.Query!, customManager, sqlQueryParameter, token);
                // Database results are always parsed as JSON. An empty statement yields "[]",
                // which parses to an empty array.
                responseRepresentation = string.IsNullOrEmpty(_fullResponse) ? ResponseRepresentation.AsValue(string.Empty) : new JsonResponseParser().Parse(_fullResponse);
                break;
            case ScenarioType.NoSQLDatabase:
                _fullResponse = await ProcessNoSQLDatabaseCommand(_noSqlClientFactory, scenario.Command!, customManager, token);
                responseRepresentation = string.IsNullOrEmpty(_fullResponse) ? ResponseRepresentation.AsValue(string.Empty) : new JsonResponseParser().Parse(_fullResponse);
                break;
            default:
                throw new ArgumentException($"Unknown Scenario Type='{scenario.ScenarioType}'");
        }
        _context.Debugger?.ScenarioResponseFinished(scenario, responseRepresentation);

        // One matcher serves both the rule-group search and the per-variable filters applied later
        // in ProcessMatching.
        var responseMatcher = new ResponseMatcher(_context, customManager, _logger);
        var matchings = FindMatchings(scenario, responseRepresentation, responseMatcher);
        await ProcessFoundMatchings(scenario, customManager, sqlQueryParameter, matchings, responseMatcher, token);

        _context.Debugger?.ScenarioFinished(scenario);
    }

    /// <summary>
    /// Concatenates the matchings of every rule group in group order. A null response or missing
    /// rule groups gives an empty list, which the caller treats as no match.
    /// </summary>
    private static List<MatchingPath> FindMatchings(ProtocolScenario scenario, ResponseRepresentation? response, ResponseMatcher responseMatcher)
    {
        var allMatchings = new List<MatchingPath>();
        if (response == null)
            return allMatchings;

        // Search for matchings in the responseRepresentation
        var matchingRuleGroups = scenario.RuleGroups;
        if (matchingRuleGroups == null || matchingRuleGroups.Length == 0)
        {
            // no rules means no matchings, so returning empty list of matching points
            return allMatchings;
        }
        foreach (var group in matchingRuleGroups)
        {
            var matchings = responseMatcher.FindMatching(response, group.Rules);
            allMatchings.AddRange(matchings);
        }
        return allMatchings;
    }

    /// <summary>
    /// With matchings, each one is processed in turn against one shared set, so a repeated variable
    /// set runs only once. With none, the chain continues once with a null matching only if
    /// Outputs.AllowEmpty is set; otherwise it stops here and no final result is produced.
    /// </summary>
    private async Task ProcessFoundMatchings(ProtocolScenario scenario, IValueManager customManager, SqlQueryParameter[] sqlQueryParameter, List<MatchingPath> matchings, ResponseMatcher responseMatcher, CancellationToken token)
    {
        if (matchings.Count != 0)
        {
            // Filter for unique variable sets
            var distinctMatchings = new HashSet<string>();
            foreach (var matching in matchings)
            {
                // Awaited one at a time, so a matching's whole downstream chain, including its
                // final result, finishes before the next matching starts.
                await ProcessMatching(scenario, matching, responseMatcher, customManager, sqlQueryParameter, distinctMatchings, token);
            }
        }
        else
        {
            if (scenario.Outputs.AllowEmpty)
            {
                _logger.LogDebug("CRM: Continue with empty matching.");
                // A null matching gives every variable an empty string. The null set skips both
                // the duplicate check and the variable logging.
                await ProcessMatching(scenario, null, responseMatcher, customManager, sqlQueryParameter, null, token);
            }
            else
            {
                _logger.LogDebug("CRM: No matchings found.");
            }
        }
    }

    /// <summary>
    /// Extracts this matching's variables and skips the matching if the same variable set was
    /// already handled. It then either recurses into the next scenario or calls the final-result
    /// hook.
    /// </summary>
    private async Task ProcessMatching(ProtocolScenario scenario, MatchingPath? matching, ResponseMatcher responseMatcher, IValueManager customManager, SqlQueryParameter[] sqlQueryParameter, HashSet<string>? distinctMatchings, CancellationToken token)
    {
        var isAuthScenario = !string.IsNullOrEmpty(scenario.Id) && AuthScenarios.Contains(scenario.Id, StringComparer.OrdinalIgnoreCase);

        // Copy all matched variables or specific variables based on settings
        var variablesProvider = new VariablesProvider();
        var resultVariables = new List<VariableMatchingResult>();
        if (scenario.Variables != null)
        {
            foreach (var variable in scenario.Variables)
            {
                var subMatching = matching;
                // A filtered variable narrows the matching to the first sub-match of its filter.
                // When nothing matches, subMatching becomes null and the value falls back to an
                // empty string.
                if (variable.Filter.Length > 0 && subMatching != null)
                {
                    subMatching = responseMatcher.FindMatching(matching!, variable.Filter).FirstOrDefault();
                }
                var value = subMatching?.GetValue(MatchingPath.GetPathElements(variable), variable.LookupValue) ?? string.Empty;
                // Same-named variables overwrite each other in the provider, but each still gets
                // its own entry in resultVariables for the debugger.
                variablesProvider.AddVariable(variable.Name, value);
                resultVariables.Add(new VariableMatchingResult(variable, subMatching, value));
            }
        }
        if (distinctMatchings != null)
        {
            // Test if this variable set is already processed, then skip processing
            var matchingString = variablesProvider.GetParametersString();
            if (distinctMatchings.Contains(matchingString))
            {
                return;
            }
            distinctMatchings.Add(matchingString);

            _logger.LogDebug("CRM: Filtered variables for matching:");
            foreach (var variable in variablesProvider.Variables)
            {
                // Auth scenarios log the mask instead of each variable's value.
                var value = (isAuthScenario ? Hidden : variable.Value);
                _logger.LogDebug("CRM:    '{Key}' = '{Value}'", variable.Key, value);
            }
        }
        _context.Debugger?.ScenarioVariableSet(resultVariables);

        // Process custom scenario parameters
        var nextCustomManager = ProcessValueManager(customManager, variablesProvider);
        if (!string.IsNullOrEmpty(scenario.Outputs?.Next))
        {
            // Find the next scenario in the processing queue
            var nextScenario = _context.Template.Scenarios.FirstOrDefault(s => s.Id == scenario.Outputs.Next) ?? throw new ArgumentException($"Unknown scenario Id='{scenario.Outputs.Next}'");
            // Each hop adds one level of recursion, and the same sqlQueryParameter array is passed
            // down to every scenario in the chain.
            await ProcessScenario(nextScenario, nextCustomManager, sqlQueryParameter, token);
        }
        else
        {
            ProcessFinalResult(scenario, nextCustomManager);
        }
    }

    /// <summary>
    /// Builds a raw text body from request.Message. The evaluator runs without final replacement
    /// for MessagePasses passes, each pass parsing the previous pass's output, and DoReplace then
    /// runs once on the result.
    /// </summary>
    private StringContent CreateStringContent(bool authScenario, ScenarioRequest request, string requestString, IValueManager customManager)
    {
        // Do message processing and replacing by evaluator
        var message = request.Message;
        // Zero or a negative value still gives one pass; with 3, the loop below runs three times.
        var i = request.MessagePasses > 0 ? request.MessagePasses : 1;
        while (i-- > 0)
        {
            message = _context.ExpressionEvaluator.ParseExpressionNoReplace(message!, false, customManager) ?? "";
        }
        message = _context.ExpressionEvaluator.DoReplace(message);

        // Only the logged and debugger copy is masked; the body sent is the real message.
        var dataText = authScenario ? Hidden : message;
        _context.Debugger?.ScenarioRequestMessageObtained(dataText);
        // requestString is the scheme-and-server text, so the URL path and query do not appear in
        // this log.
        _logger.LogDebug("CRM: Performing POST request to '{Value}' with message '{Data}'.", requestString, dataText);

        // The media type comes from request.RequestContentType and the text is encoded as UTF-8.
        return new StringContent(message, Encoding.UTF8, request.RequestContentType);
    }

    /// <summary>
    /// Evaluates SkipIf, the URL, the headers and the body against customManager, then sends the
    /// request and returns the body text on success. A true SkipIf returns null without sending
    /// anything. A non-success status always throws: 429 as TooManyRequestsException, anything else
    /// as a plain Exception.
    /// </summary>
    private async Task<string> ProcessRequest(bool authScenario, ScenarioRequest request, IValueManager customManager, HttpClient client, bool retry, CancellationToken token)
    {
        if (!string.IsNullOrEmpty(request.SkipIf))
        {
            // The evaluated text must be "true" or "false" in any letter case, or bool.Parse
            // throws FormatException. A null evaluation counts as false.
            var skipIf = bool.Parse(_context.ExpressionEvaluator.ParseExpression(request.SkipIf, true, customManager) ?? "false");
            if (skipIf)
            {
                _logger.LogDebug("CRM: Skipping request...");
                // Returns null through a non-nullable type; ProcessScenario's IsNullOrEmpty check
                // treats it as an empty response.
                return null!;
            }
        }

        // Build request Uri
        var requestUri = new Uri(_context.ExpressionEvaluator.ParseExpression(request.Url, false, customManager) ?? "");
        // Only the scheme, host and port are passed to the debugger and to the POST logs; the path
        // and query are left out.
        var requestBaseText = requestUri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);

        _context.Debugger?.ScenarioRequestTextObtained(requestBaseText);

        using var httpRequest = new HttpRequestMessage
        {
            RequestUri = requestUri
        };

        if (request.Headers != null)
        {
            // Headers whose skip condition holds are left out. Content headers such as
            // Content-Type are rejected by the request header collection and make Add throw.
            foreach (var header in request.Headers.Where(x => !x.IsSkipped(_context, customManager)))
            {
                httpRequest.Headers.Add(header.Key, header.Evaluate(_context, customManager));
            }
        }

        switch (request.RequestType)
        {
            case RequestType.Get:
                // Do GET request
                httpRequest.Method = HttpMethod.Get;
                break;
            case RequestType.Post:
            case RequestType.Put:
                // Do POST or PUT request
                httpRequest.Method = request.RequestType == RequestType.Post ? HttpMethod.Post : HttpMethod.Put;
                HttpContent? httpContent;
                // Structured post values take precedence over Message. JSON encoding builds a
                // nested object, and other encodings send flat Values as a form. Only when neither
                // applies is the raw Message body sent.
                if (request.PostValues != null && request.PostValues.HasContent())
                {
                    if (request.RequestEncoding == RequestEncodingType.Json)
                    {
                        var jsonText = CreateJsonFromPostValues(request.PostValues, customManager)?.ToString(Formatting.None) ?? "";
                        var dataText = authScenario ? Hidden : jsonText;
                        _context.Debugger?.ScenarioRequestMessageObtained(dataText);
                        _logger.LogDebug("CRM: Performing POST request to '{Value}' with message '{Data}'.", requestBaseText, dataText);

                        httpContent = new StringContent(jsonText, Encoding.UTF8, "application/json");
                    }
                    else
                    {
                        if (request.PostValues.Values != null)
                        {
                            var formData = new Dictionary<string, string>();

                            _logger.LogDebug("CRM: Performing POST request to '{Value}' with following form values:", requestBaseText);
                            foreach (var value in request.PostValues.Values)
                            {
                                if (!value.IsSkipped(_context, customManager))
                                {
                                    var text = value.Evaluate(_context, customManager);
                                    // Dictionary.Add throws if two non-skipped values share a Key.
                                    formData.Add(value.Key, text);

                                    var dataText = authScenario ? Hidden : text;
                                    _logger.LogDebug("CRM:    '{Key}' = '{Value}'", value.Key, dataText);
                                }
                            }
                            _context.Debugger?.ScenarioRequestFormObtained(formData);

                            httpContent = new FormUrlEncodedContent(formData);
                            // Adds charset=utf-8 to the form's default media type.
                            if (httpContent.Headers.ContentType != null)
                            {
                                httpContent.Headers.ContentType.CharSet = "utf-8";
                            }
                        }
                        else
                        {
                            // Reached when post values hold only nested objects or arrays under a
                            // non-JSON encoding; those are ignored and Message is sent instead.
                            httpContent = CreateStringContent(authScenario, request, requestBaseText, customManager);
                        }
                    }
                }
                else
                {
                    httpContent = CreateStringContent(authScenario, request, requestBaseText, customManager);
                }
                httpRequest.Content = httpContent;
                break;
            default:
                throw new ArgumentException($"Unknown request type: {request.RequestType}");
        }

        using var response = await client.SendAsync(httpRequest, token);

        if (response.IsSuccessStatusCode)
        {
            // Success bodies are decoded as UTF-8 whatever charset the server declares.
            var responseContent = response.Content == null ? string.Empty : Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync(token));
            var dataContentText = authScenario ? Hidden : responseContent;
            _logger.LogDebug("CRM: The response is: '{Data}'", dataContentText);
            _context.Debugger?.ScenarioResponseTextObtained(dataContentText);
            return responseContent;
        }
        else
        {
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Thrown at once with the Retry-After header value, which may be null, and no body
                // is read.
                throw new TooManyRequestsException(response.Headers.RetryAfter);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized && !retry)
            {
                // Clears the stored bearer expiry value and saves the options before throwing; the
                // exception below is still raised.
                _context.OptionsStorage.SetValue("_bearerExpirationUtc", "");
                _context.OptionsStorage.Save();
            }

            var responseContent = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync(token);
            // The message carries the status code, reason phrase and full response body.
            throw new Exception($"Server returned a non successful status code - HTTPStatusCode={response.StatusCode} - Reason={response.ReasonPhrase} - Content={responseContent}");
        }
    }

    /// <summary>
    /// Evaluates SkipIf and the connection string, then expands Statement over StatementPasses
    /// passes the same way CreateStringContent expands a message. It runs the statement with the
    /// caller's parameters. A skipped query returns null, and an empty expanded statement returns
    /// "[]" without opening a client.
    /// </summary>
    private async Task<string> ProcessSQLDatabaseQuery(ISQLClientFactory sqlClientFactory, ScenarioQuery query, IValueManager customManager, SqlQueryParameter[] queryParameters, CancellationToken token)
    {
        if (!string.IsNullOrEmpty(query.SkipIf))
        {
            var skipIf = bool.Parse(_context.ExpressionEvaluator.ParseExpression(query.SkipIf, true, customManager) ?? "false");
            if (skipIf)
            {
                _logger.LogDebug("CRM: Skipping SQL database query...");
                return null!;
            }
        }

        var connectionString = _context.ExpressionEvaluator.ParseExpression(query.ConnectionString, false, customManager) ?? "";
        var statementText = query.Statement;
        // Zero or a negative value still gives one pass.
        var i = query.StatementPasses > 0 ? query.StatementPasses : 1;
        while (i-- > 0)
        {
            statementText = _context.ExpressionEvaluator.ParseExpressionNoReplace(statementText, false, customManager) ?? "";
        }
        statementText = _context.ExpressionEvaluator.DoReplace(statementText);

        var requestText = new StringBuilder();
        requestText.Append("Statement: ").Append(statementText).AppendLine();

        _context.Debugger?.ScenarioRequestTextObtained(requestText.ToString());

        if (string.IsNullOrEmpty(statementText))
        {
            _logger.LogDebug("CRM: Empty SQL Query will not be executed, skipping...");
            var result = "[]";
            _context.Debugger?.ScenarioResponseTextObtained(result);
            return result;
        }

        // A client is created per query from DatabaseType and the evaluated connection string.
        var sqlDatabaseClient = sqlClientFactory.CreateSQLDatabaseClient(query.DatabaseType, connectionString);
        _logger.LogDebug("CRM: Executing SQL Query statement '{Value}'.", statementText);

        var responseContent = await sqlDatabaseClient.Execute(statementText, queryParameters, token);

        _logger.LogDebug("CRM: The result of the SQL Query Execution is \n'{Data}' .", responseContent);
        _context.Debugger?.ScenarioResponseTextObtained(responseContent);

        return responseContent;
    }

    /// <summary>
    /// Evaluates the connection string, database, collection, skip and limit, and expands Command
    /// over CommandPasses passes. It then runs either a Filter or an Insert. Structured CommandData
    /// with content replaces the text command with a JSON document built from it.
    /// </summary>
    private async Task<string> ProcessNoSQLDatabaseCommand(INoSQLClientFactory noSQLClientFactory, ScenarioCommand scenarioCommand, IValueManager customManager, CancellationToken token)
    {
        if (!string.IsNullOrEmpty(scenarioCommand.SkipIf))
        {
            var skipIf = bool.Parse(_context.ExpressionEvaluator.ParseExpression(scenarioCommand.SkipIf, true, customManager) ?? "false");
            if (skipIf)
            {
                _logger.LogDebug("CRM: Skipping NoSQL database command...");
                return null!;
            }
        }

        var connectionString = _context.ExpressionEvaluator.ParseExpression(scenarioCommand.ConnectionString, false, customManager) ?? "";
        var database = _context.ExpressionEvaluator.ParseExpression(scenarioCommand.Database, false, customManager) ?? "";
        var collection = _context.ExpressionEvaluator.ParseExpression(scenarioCommand.Collection, false, customManager) ?? "";
        var commandText = scenarioCommand.Command;

        var i = scenarioCommand.CommandPasses > 0 ? scenarioCommand.CommandPasses : 1;
        while (i-- > 0)
        {
            commandText = _context.ExpressionEvaluator.ParseExpressionNoReplace(commandText, false, customManager) ?? "";
        }
        commandText = _context.ExpressionEvaluator.DoReplace(commandText);

        var skip = _context.ExpressionEvaluator.ParseExpression(scenarioCommand.Skip, false, customManager) ?? "";
        var limit = _context.ExpressionEvaluator.ParseExpression(scenarioCommand.Limit, false, customManager) ?? "";

        var requestText = new StringBuilder();
        requestText.Append("NoSQLDatabase: ").Append(database).AppendLine();
        requestText.Append("NoSQLCollection: ").Append(collection).AppendLine();
        requestText.Append("Command: ").Append(commandText).AppendLine();

        _context.Debugger?.ScenarioRequestTextObtained(requestText.ToString());

        // The client is created before the command type is checked, so an unknown type still
        // creates one before throwing.
        var noSqlDatabaseClient = noSQLClientFactory.CreateNoSQLDatabaseClient(scenarioCommand.DatabaseType, connectionString);

        switch (scenarioCommand.CommandType)
        {
            case NoSQLDatabaseCommandType.Filter:
                _logger.LogDebug("CRM: Executing Filter NoSQL Command using the Configuration: \n'{Data}'.", requestText);

                string filterCommand;
                if (scenarioCommand.CommandData != null && scenarioCommand.CommandData.HasContent())
                {
                    filterCommand = CreateJsonFromPostValues(scenarioCommand.CommandData, customManager)?.ToString(Formatting.None) ?? "";
                    _context.Debugger?.ScenarioRequestMessageObtained(filterCommand);
                    _logger.LogDebug("CRM: Filter NoSQL Command Data: \n'{Data}'.", filterCommand);
                }
                else
                {
                    // commandText is already processed, so we can use it directly
                    filterCommand = commandText;
                    _context.Debugger?.ScenarioRequestMessageObtained(filterCommand);
                    _logger.LogDebug("CRM: Filter NoSQL Json Command Data passed as text in Command Property: \n'{Data}'.", filterCommand);
                }

                // Empty or non-numeric skip and limit text is passed as -1; for example, a limit
                // of "" gives -1 and "20" gives 20.
                if (!int.TryParse(skip, out var skipCount))
                    skipCount = -1;
                if (!int.TryParse(limit, out var limitCount))
                    limitCount = -1;

                var result = await noSqlDatabaseClient.Filter(filterCommand, skipCount, limitCount, database, collection, token);
                _context.Debugger?.ScenarioResponseTextObtained(result);
                _logger.LogDebug("CRM: The result of the Filter NoSQL Command Execution is \n'{Data}' .", result);
                return result;
            case NoSQLDatabaseCommandType.Insert:
                _logger.LogDebug("CRM: Executing Insert NoSQL Command using the Configuration: \n'{Data}'.", requestText);

                string insertCommand;
                if (scenarioCommand.CommandData != null && scenarioCommand.CommandData.HasContent())
                {
                    insertCommand = CreateJsonFromPostValues(scenarioCommand.CommandData, customManager)?.ToString(Formatting.None) ?? "";
                    _context.Debugger?.ScenarioRequestMessageObtained(insertCommand);
                    _logger.LogDebug("CRM: Insert NoSQL Command Data: \n'{Data}'.", insertCommand);
                }
                else
                {
                    // commandText is already processed, so we can use it directly
                    insertCommand = commandText;
                    _context.Debugger?.ScenarioRequestMessageObtained(insertCommand);
                    _logger.LogDebug("CRM: Insert NoSQL Command Data passed as text in Command Property: \n'{Data}'.", insertCommand);
                }

                // Assigns the result variable declared in the Filter section, since all switch
                // sections share one scope.
                result = await noSqlDatabaseClient.Insert(insertCommand, database, collection, token);
                _context.Debugger?.ScenarioResponseTextObtained(result);
                _logger.LogDebug("CRM: The result of the Insert NoSQL Command Execution is \n'{Data}' .", result);
                return result;
            default:
                throw new ArgumentException($"Unknown command type: {scenarioCommand.CommandType}");
        }
    }

    /// <summary>
    /// Callback that places one named JSON token into its container; array containers ignore the
    /// name.
    /// </summary>
    public delegate void Add(string propertyName, JToken value);

    /// <summary>
    /// Builds the JSON body or command from a tree of request values: each object becomes a JSON
    /// object keyed by its items' Key, each array a JSON array in document order. Skipped items
    /// are left out, and each value is written as its declared type.
    /// </summary>
    private JObject CreateJsonFromPostValues(RequestObject requestObject, IValueManager customManager)
    {
        var result = new JObject();
        AddObjectItems(requestObject, customManager, (name, value) => result.Add(name, value));
        return result;
    }

    /// <summary>
    /// Writes items grouped by kind: all values first, then objects, then arrays, each group in its
    /// own order. JSON property order therefore follows this grouping. A null collection counts as
    /// empty.
    /// </summary>
    private void AddObjectItems(RequestObject requestObject, IValueManager customManager, Add add)
    {
        foreach (var value in requestObject.Values ?? [])
            AddItem(value, customManager, add);
        foreach (var obj in requestObject.Objects ?? [])
            AddItem(obj, customManager, add);
        foreach (var array in requestObject.Arrays ?? [])
            AddItem(array, customManager, add);
    }

    private void AddItem(RequestItem item, IValueManager customManager, Add add)
    {
        // A skipped item is omitted together with all of its children.
        if (item.IsSkipped(_context, customManager))
            return;
        switch (item)
        {
            case RequestValue value:
                // JObject.Add throws on a duplicate property name, so two items with the same Key
                // in one object make the build fail.
                add(value.Key, CreateJsonValue(value, customManager));
                break;
            case RequestObject obj:
                var jObject = new JObject();
                AddObjectItems(obj, customManager, (name, token) => jObject.Add(name, token));
                add(obj.Key, jObject);
                break;
            case RequestArray array:
                var jArray = new JArray();
                foreach (var arrayItem in array.Items ?? [])
                    AddItem(arrayItem, customManager, (_, token) => jArray.Add(token));
                add(array.Key, jArray);
                break;
        }
    }

    /// <summary>
    /// Integer and Boolean text that fails to parse becomes a JSON string instead of throwing. For
    /// example, Integer "42" gives 42, Integer "4.2" gives "4.2", and Boolean "True" gives true.
    /// </summary>
    private JToken CreateJsonValue(RequestValue value, IValueManager customManager)
    {
        var text = value.Evaluate(_context, customManager);
        return value.ValueType switch
        {
            ValueType.Integer when long.TryParse(text, out var number) => new JValue(number),
            ValueType.Boolean when bool.TryParse(text, out var flag) => new JValue(flag),
            _ => new JValue(text)
        };
    }

    /// <summary>
    /// Subclass hook called once for each matching that reaches the end of a chain without a Next
    /// scenario.
    /// </summary>
    protected abstract void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager);
    /// <summary>
    /// Subclass hook that builds the next step's value manager from the current one plus this
    /// matching's variables.
    /// </summary>
    protected abstract IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider);
}
