/*
 * Declares the Plugin name and version pair and the numbered provisioning format versions.
 */
using System.Collections.Concurrent;
using GenericUtilsNet;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace SOLLAVEX.Configuration.Templates;

public struct Plugin
{
    public string Name;
    public string Version;
}

public enum ProvisionVersion
{
    Standard = 2,
    V3 = 3,
    V2 = Standard,
    Authenticated = V3
}
