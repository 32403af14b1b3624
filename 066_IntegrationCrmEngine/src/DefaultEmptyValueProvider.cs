/*
 * Answers every path lookup with success and an empty string, whatever the path.
 */
using SolbeTor;

namespace Integration.Crm.Engine
{
    internal class DefaultEmptyValueProvider : IValueProvider
    {
        public bool TryGetValue(string path, out object? value)
        {
            value = "";
            return true;
        }
    }
}
