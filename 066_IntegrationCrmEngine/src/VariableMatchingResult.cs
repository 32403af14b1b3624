/*
 * Pairs a scenario variable with the path it matched and the value it received, as passed to
 * ScenarioVariableSet. The name and path are read from the variable when the object is built.
 */
namespace Integration.Crm.Engine
{
    public class VariableMatchingResult
    {
        public readonly ScenarioVariable Variable;

        public readonly MatchingPath MatchingPath;

        public string VariableName { get; private set; }

        public string Path { get; private set; }

        public object Value { get; private set; }

        public VariableMatchingResult(ScenarioVariable variable, MatchingPath matchingPath, object value)
        {
            Variable = variable;

            VariableName = variable.Name;
            Path = variable.Path;
            MatchingPath = matchingPath;
            Value = value;
        }
    }
}
