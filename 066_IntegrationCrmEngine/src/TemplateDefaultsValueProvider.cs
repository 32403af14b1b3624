/*
 * Serves a template's default parameter values to the expression evaluator when a path names a
 * parameter. Lookups ignore case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SolbeTor;

namespace Integration.Crm.Engine
{
    internal class TemplateDefaultsValueProvider : IValueProvider
    {
        private readonly Dictionary<string, object> _defaultParameterValues;

        public TemplateDefaultsValueProvider(ProtocolParameter[] parameters)
        {
            // Names that differ only in case collapse into one key, and the first parameter's
            // Default wins. With "Token" then "token", the first one's default is kept. A null
            // array throws here.
            _defaultParameterValues = parameters.
                GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).
                ToDictionary(x => x.Key, x => (object)x.First().Default, StringComparer.OrdinalIgnoreCase);
        }

        public bool TryGetValue(string path, [NotNullWhen(true)] out object value)
        {
            return _defaultParameterValues.TryGetValue(path, out value);
        }
    }
}
