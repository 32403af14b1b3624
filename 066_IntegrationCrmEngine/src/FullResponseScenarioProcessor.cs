/*
 * A scenario processor that keeps the whole response text: when ProcessFinalResult runs, the
 * stored full response is copied into Result, and value lookups use the incoming manager extended
 * with the scenario's variables provider.
 */
#nullable enable
namespace Integration.Crm.Engine
{
    using Microsoft.Extensions.Logging;
    using SolbeTor;

    class FullResponseScenarioProcessor : ScenarioProcessorBase
    {
        /// <summary>
        /// Stays empty until ProcessFinalResult runs; a null full response also gives an empty
        /// string.
        /// </summary>
        public string Result { get; private set; } = "";
        public FullResponseScenarioProcessor(
            ProcessingContext context,
            ILogger<FullResponseScenarioProcessor> logger,
            IHttpClientProvider httpClientProvider,
            ISQLClientFactory sqlClientFactory,
            INoSQLClientFactory noSqlClientFactory,
            IValueManager valueManager
        ) : base(context, httpClientProvider, logger, sqlClientFactory, noSqlClientFactory, valueManager)
        {
        }

        protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
        {
            Result = _fullResponse ?? "";
        }
        protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider)
        {
            return valueManager.With(valueProvider);
        }
    }
}
