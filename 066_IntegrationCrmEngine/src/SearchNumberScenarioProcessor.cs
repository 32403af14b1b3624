/*
 * Turns the outputs of a finished search scenario into contact records. The base processor runs
 * the scenario. ProcessFinalResult then evaluates each output's expression against the value
 * manager and copies the text into one CrmSearchResult, chosen by the output's type, and adds that
 * record to Result. ProcessValueManager is the hook through which the base class gets a value
 * manager that includes the scenario's variables via With. Every ProcessFinalResult call adds
 * exactly one record, so repeated calls on the same instance accumulate records.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using SolbeTor;

namespace Integration.Crm.Engine
{
    internal class SearchNumberScenarioProcessor : ScenarioProcessorBase
    {
        /// <summary>
        /// Grows by one entry per ProcessFinalResult call and is never cleared here, so callers
        /// read it after all runs finish.
        /// </summary>
        public List<CrmSearchResult> Result { get; } = new();

        public SearchNumberScenarioProcessor(
            ProcessingContext context,
            IHttpClientProvider httpClientProvider,
            ILogger<SearchNumberScenarioProcessor> logger,
            ISQLClientFactory sqlClientFactory,
            INoSQLClientFactory noSqlClientFactory,
            IValueManager valueManager)
            : base(context, httpClientProvider, logger, sqlClientFactory, noSqlClientFactory, valueManager)
        {
        }

        protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
        {
            var result = new CrmSearchResult();

            // A null scenario or missing outputs skips the loop, but an empty CrmSearchResult is
            // still added below.
            foreach (ScenarioOutput output in scenario?.Outputs?.Items ?? [])
            {
                var value = output.Value;
                // A Passes value of zero or less counts as one pass. With Passes 2, the text from
                // the first parse is parsed again, so an expression whose value is itself an
                // expression gets resolved. A null parse result becomes an empty string so the
                // next pass and DoReplace get a string.
                var parsingPasses = output.Passes > 0 ? output.Passes : 1;

                while (parsingPasses-- > 0)
                    value = _context.ExpressionEvaluator.ParseExpressionNoReplace(value, false, valueManager) ?? "";

                // Replacement runs once, after all parse passes, not after each pass.
                value = _context.ExpressionEvaluator.DoReplace(value);

                // Output types that do not parse are skipped, but only after their value was
                // already evaluated. Types that parse but have no case below, such as Bearer or
                // Result, are also ignored.
                if (!Enum.TryParse(output.OutputType, out OutputType outputType))
                    continue;

                switch (outputType)
                {
                    case OutputType.FirstName:
                        result.FirstName = value;
                        break;

                    case OutputType.LastName:
                        result.LastName = value;
                        break;

                    case OutputType.CompanyName:
                        result.CompanyName = value;
                        break;

                    case OutputType.Title:
                        result.Title = value;
                        break;

                    case OutputType.Department:
                        result.Department = value;
                        break;

                    case OutputType.ContactUrl:
                        result.ContactUrl = value;
                        break;

                    case OutputType.PhotoUrl:
                        result.PhotoUrl = value;
                        break;

                    case OutputType.PhoneBusiness:
                        result.PhoneBusiness = value;
                        break;

                    case OutputType.PhoneBusiness2:
                        result.PhoneBusiness2 = value;
                        break;

                    case OutputType.PhoneHome:
                        result.PhoneHome = value;
                        break;

                    case OutputType.PhoneMobile:
                        result.PhoneMobile = value;
                        break;

                    case OutputType.PhoneMobile2:
                        result.PhoneMobile2 = value;
                        break;

                    case OutputType.PhoneOther:
                        result.PhoneOther = value;
                        break;

                    case OutputType.FaxBusiness:
                        result.FaxBusiness = value;
                        break;

                    case OutputType.Pager:
                        result.Pager = value;
                        break;

                    case OutputType.Email:
                        result.Email = value;
                        break;

                    // The id goes before any text already present, so the order of the two outputs
                    // does not matter. EntityType first gives "|Contact", and then EntityId "42"
                    // gives "42|Contact". EntityId first gives "42", and then EntityType gives the
                    // same "42|Contact".
                    case OutputType.EntityId:
                        result.ContactRawData = string.IsNullOrEmpty(result.ContactRawData)
                            ? value
                            : value + result.ContactRawData;
                        break;

                    case OutputType.EntityType:
                        result.ContactRawData = string.IsNullOrEmpty(result.ContactRawData)
                            ? $"|{value}"
                            : $"{result.ContactRawData}|{value}";
                        break;
                }
            }

            Result.Add(result);
        }
        /// <summary>
        /// Layers the scenario's variables onto the caller's value manager, so output expressions
        /// can refer to them.
        /// </summary>
        protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider)
        {
            return valueManager.With(valueProvider);
        }
    }
}
