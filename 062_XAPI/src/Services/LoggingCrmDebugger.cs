/*
 * Collects a readable trace of a CRM lookup by appending one line per debugger callback to a
 * single buffer, which ToString returns whole. It keeps the last exception seen, so a caller can
 * tell failure from success after the run. Request forms, raw request and response texts, and
 * matched variables are logged verbatim.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Integration.Crm.Engine;

namespace XAPI.Services
{
    public class LoggingCrmDebugger : ICrmProcessorDebugger
    {
        /// <summary>
        /// Grows for the object's whole lifetime and is never cleared, so a fresh trace needs a new
        /// instance.
        /// </summary>
        private readonly StringBuilder logMessages = new StringBuilder();

        /// <summary>
        /// Holds only the most recent exception; each ExceptionObtained call overwrites it, while
        /// the log keeps every one.
        /// </summary>
        public Exception? Exception { get; private set; }

        public override string ToString()
        {
            return logMessages.ToString();
        }

        public void ExceptionObtained(Exception exception)
        {
            Exception = exception;
            // Exception.ToString includes the type, message, inner exceptions and stack trace.
            logMessages.AppendLine($"{exception.ToString()}");
        }

        public void ResultObtained(IEnumerable<CrmSearchResult> result)
        {
            // Only the fact that a result arrived is logged, not its items.
            logMessages.AppendLine("Result obtained");
        }

        public void ScenarioFinished(ProtocolScenario scenario)
        {
            // A null or empty scenario id is logged with a fixed phrase instead of a blank name.
            logMessages.AppendLine(string.IsNullOrEmpty(scenario.Id)
                ? "Finished scenario with empty id"
                : ("Finished " + scenario.Id));
        }

        public void ScenarioRequestFormObtained(Dictionary<string, string> formValues)
        {
            // Adds one line per form field in dictionary enumeration order; an empty form adds
            // nothing.
            foreach (var r in formValues)
                logMessages.AppendLine($"Request form value {r.Key} set to {r.Value}");
        }

        public void ScenarioRequestMessageObtained(string message)
        {
            logMessages.AppendLine($"Request message: {message}");
        }

        public void ScenarioRequestTextObtained(string request)
        {
            logMessages.AppendLine($"Request text: {request}");
        }

        public void ScenarioResponseFinished(ProtocolScenario scenario, ResponseRepresentation response)
        {
            logMessages.AppendLine("Response finished");
        }

        public void ScenarioResponseTextObtained(string response)
        {
            logMessages.AppendLine($"Response text: {response}");
        }

        public void ScenarioStarted(ProtocolScenario scenario)
        {
            logMessages.AppendLine(string.IsNullOrEmpty(scenario.Id)
                ? "Started scenario with empty id"
                : ("Started " + scenario.Id));
        }

        public void ScenarioVariableSet(List<VariableMatchingResult> variables)
        {
            variables.ForEach(x =>
            {
                logMessages.AppendLine($"Variable {x.VariableName} set to {x.Value}");
            });
        }
    }
}
