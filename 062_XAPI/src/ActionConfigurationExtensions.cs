/*
 * Fluent helpers for the OData model builder that mark an action's or function's return value, or
 * a parameter, as non-nullable and hand back the same configuration for chaining.
 */
using Microsoft.OData.ModelBuilder;

namespace XAPI
{
    public static class ActionConfigurationExtensions
    {
        public static ActionConfiguration NonNullable(this ActionConfiguration conf)
        {
            ((OperationConfiguration)conf).ReturnNullable = false;
            return conf;
        }

        public static FunctionConfiguration NonNullable(this FunctionConfiguration conf)
        {
            ((OperationConfiguration)conf).ReturnNullable = false;
            return conf;
        }

        public static ParameterConfiguration NonNullable(this ParameterConfiguration conf)
        {
            conf.Nullable = false;
            return conf;
        }
    }
}
