namespace _BRIVOLIA.ServiceManager;

/// <summary>
/// Start mode for the service
/// </summary>
public enum ServiceStartMode
{
    /// <summary>
    /// Started when the OS starts
    /// </summary>
    Automatic = 2,

    /// <summary>
    /// Started manually
    /// </summary>
    Manual = 3,

    /// <summary>
    /// Should never start
    /// </summary>
    Disabled = 4,

    /// <summary>
    /// Names of Automatic used by callers written against other revisions
    /// </summary>
    Auto = Automatic,
    SERVICE_AUTO_START = Automatic
}
