/*
 * Contract for looking up one named value; a true result guarantees a non-null value.
 */
using System.Diagnostics.CodeAnalysis;

namespace SolbeTor;
/// <summary>
/// Provides maner for complex values.
/// Returns simple values itself.
/// </summary>
public interface IValueProvider
{
    bool TryGetValue(string path, [NotNullWhen(true)] out object? value);
}
