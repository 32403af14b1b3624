/*
 * Declares a local firmware lookup and update preparation for a list of MACs.
 */
namespace _BRIVOLIA.Firmwares;

public interface IFirmwareRepository
{
    Firmware GetLocalFirmware(string userAgent);
    void PrepareUpdate(Firmware firmware, string[] MACs, FirmwareAlternative alternative);
}
