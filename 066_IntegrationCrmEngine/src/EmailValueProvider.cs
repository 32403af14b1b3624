/*
 * Resolves three fixed names for expression lookup: the email as given, its URI-escaped form, and
 * the size of the search-result list passed in. Any other name fails and yields null.
 */
using System.Diagnostics.CodeAnalysis;

using SolbeTor;

namespace Integration.Crm.Engine;

internal class EmailValueProvider : IValueProvider
{
    internal const string EscapedEmailPropertyName = "EscapedEmail";
    internal const string EmailPropertyName = "Email";
    internal const string FoundRecordCountPropertyName = "FoundRecordCount";
    private readonly string _email;
    private readonly string _escapedEmail;
    private readonly List<CrmSearchResult> _currentResult;

    public EmailValueProvider(string email, List<CrmSearchResult> currentResult)
    {
        _email = email;
        _escapedEmail = Uri.EscapeDataString(email);
        _currentResult = currentResult;
    }

    public bool TryGetValue(string path, [NotNullWhen(true)] out object? value)
    {
        if (path == EmailPropertyName)
        {
            value = _email;
            return true;
        }
        else if (path == EscapedEmailPropertyName)
        {
            value = _escapedEmail;
            return true;
        }
        else if (path == FoundRecordCountPropertyName)
        {
            // The list is held by reference, so the count is read at lookup time and includes
            // entries added after construction.
            value = _currentResult.Count;
            return true;
        }
        value = null;
        return false;
    }
}
