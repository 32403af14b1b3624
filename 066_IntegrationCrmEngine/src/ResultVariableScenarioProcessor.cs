/*
 * Scenario processor that reduces the run to one string result. For each configured output, the
 * text is expanded by the expression evaluator Passes times, at least once, without replacement,
 * and then DoReplace is applied once.
 */
using Microsoft.Extensions.Logging;
using SolbeTor;

namespace Integration.Crm.Engine;

internal class ResultVariableScenarioProcessor(
    ProcessingContext context,
    IHttpClientProvider httpClientProvider,
    ILogger<ResultVariableScenarioProcessor> logger,
    ISQLClientFactory sqlClientFactory,
    INoSQLClientFactory noSqlClientFactory,
    IValueManager valueManager)
    : ScenarioProcessorBase(context, httpClientProvider, logger, sqlClientFactory, noSqlClientFactory, valueManager)
{
    /// <summary>
    /// Remains empty when no output has the Result type.
    /// </summary>
    public string Result { get; private set; } = "";


    protected override void ProcessFinalResult(
        ProtocolScenario scenario,
        IValueManager valueManager)
    {
        if (scenario.Outputs.Items != null)
        {
            foreach (var output in scenario.Outputs.Items)
            {
                var s = output.Value;
                // Zero or negative passes count as one. With 3 passes, each pass evaluates the
                // previous pass's output, so expressions that yield further expressions get
                // expanded.
                var passes = output.Passes > 0 ? output.Passes : 1;
                while (passes-- > 0)
                {
                    // A null evaluation becomes an empty string before the next pass.
                    s = _context.ExpressionEvaluator.ParseExpressionNoReplace(s, false, valueManager) ?? "";
                }

                s = _context.ExpressionEvaluator.DoReplace(s);
                // Output types that do not parse are skipped. When several outputs are Result, the
                // last one overwrites the earlier ones.
                if (Enum.TryParse<OutputType>(output.OutputType, out var outputType))
                {
                    if (outputType == OutputType.Result)
                    {
                        Result = s;
                    }
                }
            }
        }
    }

    protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider)
    {
        return valueManager.With(valueProvider);
    }
}
