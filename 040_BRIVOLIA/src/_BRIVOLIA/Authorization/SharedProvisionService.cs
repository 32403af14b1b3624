/*
 * Finds an extension by its short provisioning ID, using a case-insensitive lookup built over the
 * phone system's extensions and keyed on GetShortProvId.
 */
using System;
using System.Linq;
using System.Net;
using ConfigurationManagementModel;
using ExtensionUtils.Passwords;

using SOLLAVEX.Configuration;
using System.Diagnostics.CodeAnalysis;
using ExtensionUtils;
using GenericUtilsNet;

namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

internal class SharedProvisionService : IDisposable, ISharedProvisionService
{

    private readonly IOMLookup<string, Extension> provLookup;

    public SharedProvisionService(IPhoneSystem phoneSystem)
    {
        provLookup = phoneSystem.CreateLookup<string, Extension>(phoneSystem.GetExtensions, x => x.GetShortProvId(), "DN", StringComparer.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        provLookup.Dispose();
    }

    public Extension? GetExtension(string provId)
    {
        // Takes the first match when several extensions share the ID and returns the result of its
        // Clone; returns null when the ID has no match.
        return (Extension?)((IOMSnapshot?)provLookup.Lookup(provId)?.FirstOrDefault())?.Clone();
    }
}
