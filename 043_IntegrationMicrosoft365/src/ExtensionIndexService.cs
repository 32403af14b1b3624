/*
 * Builds three lookups over all extensions, keyed by the AZURE_USER_ID property, the AZURE_UPN
 * property and the email address, and resolves a user to an extension by trying those keys in that
 * order, returning a clone of the match.
 */
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365;

internal class ExtensionIndexService : IExtensionIndexService
{
    private readonly IOMLookup<string, Extension> _lookupByAzureId;
    private readonly IOMLookup<string, Extension> _lookupByAzureUPN;
    private readonly IOMLookup<string, Extension> _lookupByAzureEmail;

    public ExtensionIndexService(IPhoneSystem phoneSystem)
    {
        _lookupByAzureId = phoneSystem.CreateLookup<string, Extension>(
            phoneSystem.GetAll<Extension>,
            x => ((DN)x).GetPropertyValue("AZURE_USER_ID"),
            "DN",
            null
        );
        _lookupByAzureUPN = phoneSystem.CreateLookup<string, Extension>(
            phoneSystem.GetAll<Extension>,
            x => ((DN)x).GetPropertyValue("AZURE_UPN"),
            "DN",
            null
        );
        // Only the email lookup compares keys without case; the two property lookups pass null as
        // the comparer.
        _lookupByAzureEmail = phoneSystem.CreateLookup<string, Extension>(
            phoneSystem.GetAll<Extension>,
            x => x.EmailAddress,
            "DN",
            StringComparer.OrdinalIgnoreCase
        );
    }

    public Extension? GetMatchedExtension(string userId, string userPrincipalName, string userMail)
    {
        // The first key with a hit wins, so a user ID match is used even if UPN or mail would name
        // another extension.
        var matchedExtension = _lookupByAzureId.Lookup(userId).FirstOrDefault()
                               ?? _lookupByAzureUPN.Lookup(userPrincipalName).FirstOrDefault()
                               ?? _lookupByAzureEmail.Lookup(userMail).FirstOrDefault();
        // A null match stays null through the cast and the conditional Clone call.
        return (Extension?)((IOMSnapshot?)matchedExtension)?.Clone();
    }
}
