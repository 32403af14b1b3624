/*
 * Receives notifications while scenarios run: the start, the request as text, form or message, the
 * raw response, the parsed response, matched variables and the finish. It also receives final
 * results and any exception.
 */
using System;
using System.Collections.Generic;

namespace Integration.Crm.Engine
{
    public interface ICrmProcessorDebugger
    {
        void ScenarioStarted(ProtocolScenario scenario);
        void ScenarioRequestTextObtained(string request);
        void ScenarioRequestFormObtained(Dictionary<string, string> formValues);
        void ScenarioRequestMessageObtained(string message);
        void ScenarioResponseTextObtained(string response);
        void ScenarioResponseFinished(ProtocolScenario scenario, ResponseRepresentation response);
        void ScenarioVariableSet(List<VariableMatchingResult> variables);
        void ScenarioFinished(ProtocolScenario scenario);
        void ResultObtained(IEnumerable<CrmSearchResult> result);
        void ExceptionObtained(Exception exception);
    }
}
