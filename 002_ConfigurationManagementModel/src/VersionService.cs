using System;
using System.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel;

public class VersionService : IVersionService
{
    public const string DefaultVersion = "20.0.0.0";
    public VersionService(IPhoneSystem phoneSystem)
    {
        var pbxVersion = phoneSystem.GetParameterValue("VERSION");
        if (Version.TryParse(pbxVersion, out var ver))
            Version = ver;
        else
            Version = new Version(DefaultVersion);
        FileVersion = StaticVersion.FileVersion;
    }

    public static bool VersionMatch(Version pbx, Version mask)
    {
        if (mask.Major == pbx.Major
            && mask.Minor == pbx.Minor
            && (mask.Build == pbx.Build || mask.Build == -1)
            && (mask.Revision == pbx.Revision || mask.Revision == -1))
            return true;
        return false;
    }

    public static bool VersionMatch(Version pbx, Version[] masks)
    {
        // No masks means no restriction, so null or empty matches every version.
        return masks == null
               || masks.Length == 0
               || masks.Any(ver => VersionMatch(pbx, ver));
    }

    public Version FileVersion { get; }
    public Version Version { get; }
}
