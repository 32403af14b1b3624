/*
 * Runs an authentication scenario and turns its declared outputs into a bearer token, its lifetime
 * in seconds, one custom header and a refresh token, which ScenarioAuthHttpClientProvider reads
 * after Execute. Variables the scenario produces are also copied into the context's shared auth
 * variable set.
 */
using Microsoft.Extensions.Logging;
using SolbeTor;

namespace Integration.Crm.Engine;

internal class AuthScenarioProcessor(
    ProcessingContext context,
    ILogger<AuthScenarioProcessor> logger,
    IHttpClientProvider httpClientProvider,
    ISQLClientFactory sqlClientFactory,
    INoSQLClientFactory noSqlClientFactory)
    : ScenarioProcessorBase(context, httpClientProvider, logger, sqlClientFactory, noSqlClientFactory, context.ValueManager)
{
    public string? Bearer { get; private set; }
    public int BearerExpiration { get; private set; }
    public string? HeaderName { get; private set; }
    public string? HeaderValue { get; private set; }
    public string? RefreshToken { get; private set; }
    /// <summary>
    /// Each output expression is evaluated against the scenario's final values, and a later output
    /// of the same type overwrites an earlier one.
    /// </summary>
    protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
    {
        if (scenario?.Outputs?.Items != null)
        {
            foreach (var output in scenario.Outputs.Items)
            {
                var valueToAdd = _context.ExpressionEvaluator.ParseExpression(output.Value, false, valueManager);
                // Output types that don't parse as an OutputType are skipped without error.
                if (Enum.TryParse(output.OutputType, out OutputType outputType))
                {
                    switch (outputType)
                    {
                        case OutputType.Bearer:
                            Bearer = valueToAdd;
                            break;
                        case OutputType.BearerExpiration:
                            // A missing value or non-integer text throws, so a scenario that
                            // declares this output must always produce a whole number of seconds.
                            BearerExpiration = int.Parse(valueToAdd ?? throw new Exception("BearerExpiration expected"));
                            break;
                        case OutputType.HeaderName:
                            HeaderName = valueToAdd;
                            break;
                        case OutputType.HeaderValue:
                            HeaderValue = valueToAdd;
                            break;
                        case OutputType.RefreshToken:
                            RefreshToken = valueToAdd;
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the scenario's variables to the context-wide set that StoreAuthData later saves, and
    /// returns the value manager unchanged.
    /// </summary>
    protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider)
    {
        _context.AuthVariablesProvider.AddRange(valueProvider);
        return valueManager;
    }
}
