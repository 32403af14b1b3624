using _BRIVOLIA.Firmwares;

using ProductUpdater.Services;

namespace ProductUpdater.Items;

public static class FirmwareExtensions
{
    /// <summary>
    /// returns true, if there is no corresponding firmware file
    /// </summary>
    public static bool IsPhoneFirmwareOutdated(this Firmware firmware, string version)
    {
        if (firmware == null)
            return false;
        return !firmware.GetFirmwares().Any(a => VersionStringComparer.CompareStatic(version, a.Version) == 0);
    }

}
