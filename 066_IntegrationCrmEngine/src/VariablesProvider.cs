/*
 * Holds named values for expression lookup, with the last write winning per name.
 * GetParametersString renders every pair in name order; ProcessMatching uses that string to spot
 * repeated variable sets. AddRange copies another provider's entries in, overwriting same-named
 * ones.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text;

using SolbeTor;

namespace Integration.Crm.Engine;

internal class VariablesProvider : IValueProvider
{
    private readonly ConcurrentDictionary<string, object> _dictionary = new();

    public IEnumerable<KeyValuePair<string, object>> Variables => _dictionary.AsEnumerable();

    public bool TryGetValue(string path, [NotNullWhen(true)] out object? value)
    {
        return _dictionary.TryGetValue(path, out value);
    }

    public void AddVariable(string name, object value)
    {
        _dictionary[name] = value;
    }

    public string GetParametersString()
    {
        var builder = new StringBuilder();
        // Sorting makes the string independent of insertion order: adding b=2 then a=1 gives
        // "a=1;b=2;", the same as adding a=1 first.
        foreach (var key in _dictionary.Keys.OrderBy(s => s))
        {
            builder.Append(key);
            builder.Append('=');
            // Values are written through their ToString, so two different objects with equal text
            // produce the same key.
            builder.Append(_dictionary[key]);
            builder.Append(';');
        }
        return builder.ToString();
    }

    public void AddRange(VariablesProvider variablesProvider)
    {
        foreach (var variable in variablesProvider._dictionary)
        {
            _dictionary[variable.Key] = variable.Value;
        }
    }
}
