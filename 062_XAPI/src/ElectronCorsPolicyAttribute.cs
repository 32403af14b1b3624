using Microsoft.AspNetCore.Cors;

namespace XAPI;

/// <summary>
/// Specifies the CORS policy to use for the Electron launcher.
/// </summary>
public sealed class ElectronCorsPolicyAttribute : EnableCorsAttribute
{
    /// <summary>
    /// The Cors policy name.
    /// </summary>
    public const string Name = "Electron";

    /// <summary>
    /// Initializes a new instance of the <see cref="ElectronCorsPolicyAttribute"/>.
    /// </summary>
    public ElectronCorsPolicyAttribute() : base(Name)
    {
    }
}
