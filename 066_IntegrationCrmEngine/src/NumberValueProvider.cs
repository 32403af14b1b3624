/*
 * Resolves fixed names for expression lookup about one phone interaction. These are the number,
 * its URI-escaped form, and a direction label and interaction-type label derived from the
 * interaction kind. It also resolves the current size of the search-result list passed in. Unknown
 * names fail and yield null.
 */
using System.Diagnostics.CodeAnalysis;

using SolbeTor;

namespace Integration.Crm.Engine;

internal class NumberValueProvider : IValueProvider
{
    internal const string NumberPropertyName = "Number";
    internal const string EscapedNumberPropertyName = "EscapedNumber";
    internal const string CallDirectionPropertyName = "CallDirection";
    internal const string InteractionTypePropertyName = "InteractionType";
    internal const string FoundRecordCountPropertyName = "FoundRecordCount";
    private readonly string _number;
    private readonly string _escapedNumber;
    private readonly string _callDirection;
    private readonly string _interactionType;
    private readonly List<CrmSearchResult> _currentResult;

    public NumberValueProvider(string number, InteractionTypes interactionType, List<CrmSearchResult> currentResult)
    {
        _number = number;
        // Escaped once here; for example "+1 555" becomes "%2B1%20555", because '+' and the space
        // are both percent-encoded.
        _escapedNumber = Uri.EscapeDataString(number);
        // Chat maps to "Chat"/"None" and Call maps to "InboundCall"/"Inbound". Every other enum
        // value falls through to "OutboundCall"/"Outbound", not only an explicit outbound one.
        if (interactionType == InteractionTypes.Chat)
        {
            _interactionType = "Chat";
            _callDirection = "None";
        }
        else if (interactionType == InteractionTypes.Call)
        {
            _interactionType = "InboundCall";
            _callDirection = "Inbound";
        }
        else
        {
            _interactionType = "OutboundCall";
            _callDirection = "Outbound";
        }
        _currentResult = currentResult;
    }

    public bool TryGetValue(string path, [NotNullWhen(true)] out object? value)
    {
        if (path == NumberPropertyName)
        {
            value = _number;
            return true;
        }
        else if (path == EscapedNumberPropertyName)
        {
            value = _escapedNumber;
            return true;
        }
        else if (path == CallDirectionPropertyName)
        {
            value = _callDirection;
            return true;
        }
        else if (path == InteractionTypePropertyName)
        {
            value = _interactionType;
            return true;
        }
        else if (path == FoundRecordCountPropertyName)
        {
            // Counted at lookup time from the list reference kept in the constructor, so records
            // added to it later are included.
            value = _currentResult.Count;
            return true;
        }
        value = null;
        return false;
    }
}
