/*
 * Declares lookup, alternatives, deletion and version saving for installed firmwares, plus the
 * paths of their folders.
 */
using System.Diagnostics.CodeAnalysis;

namespace _BRIVOLIA.Firmwares;

public interface IFirmwareManager
{
    Firmware GetLocalFirmware(string userAgent);
    bool HasFirmware(string vendor, string version, string fileName);
    Firmware[] Firmwares { get; }

    void Update(Firmware firmware);
    /// <summary>
    /// NotNullWhen(true) tells callers that output holds a value whenever the method returns true.
    /// </summary>
    bool TryFindAlternative(string alternativeKey, [NotNullWhen(true)] out (Firmware Firmware, FirmwareAlternative Alternative)? output);
    void AddAlternative(string name, string vendor, string filename);
    void Delete(string alternativeKey);
    bool Delete(Firmware firmware);

    void DeleteAll();
    void SaveVersions();

    string GetPathToNewFirmwareFolder(string? vendor = null);
    string GetPathToFirmwareFolder(string? vendor = null);
}
