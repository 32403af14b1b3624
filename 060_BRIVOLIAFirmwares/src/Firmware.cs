/*
 * Describes a firmware package and the concrete files it can be served as. Firmware holds
 * package-level data plus an optional list of alternatives, and GetFirmwares is the one place that
 * yields the alternatives list. When none are configured, GetFirmwares builds a single entry from
 * LocalVersion, Description and Filename, and both selection methods go through it.
 */
namespace _BRIVOLIA.Firmwares;

public record Firmware
{
    public Firmware(string name = "", string vendor = "", string localVersion = "", string language = "",
        string description = "", string[] downloads = null, string[] patches = null, string filename = null,
        string subdirectory = "", FirmwareAlternative[] firmwareAlternatives = null)
    {
        Name = name ?? "";
        Vendor = vendor;
        LocalVersion = localVersion;
        Language = language;
        Description = description;
        // The array parameters are normalized to empty arrays, so callers can enumerate Downloads,
        // Patches and FirmwareAlternatives without null checks.
        Downloads = downloads ?? [];
        Patches = patches ?? [];
        Subdirectory = subdirectory;
        Filename = filename ?? "";
        FirmwareAlternatives = firmwareAlternatives ?? [];
    }

    public override string ToString() => Name;

    public string Name { get; set; }
    public string    Vendor           { get; set; }
    public string    LocalVersion     { get; set; }

    public string? Language { get; set; }

    public string Description { get; set; }

    public string[] Downloads { get; set; }

    public string[] Patches { get; set; }

    public string Subdirectory { get; set; }

    public string Filename { get; set; }

    public FirmwareAlternative[] FirmwareAlternatives { get; set; }

    /// <summary>
    /// The id must equal Subdirectory joined to the alternative's Filename; for example,
    /// subdirectory "a" and filename "b.bin" give "a/b.bin" with a forward-slash separator.
    /// </summary>
    public FirmwareAlternative? SelectById(string firmwareId) =>
        GetFirmwares().FirstOrDefault(alt => alt.GetAlternativeKey(Subdirectory) == firmwareId);

    public FirmwareAlternative SelectByVersion(string selectedVersion)
    {
        var allAlternative = GetFirmwares();
        // With a single entry the version is ignored and that entry is returned; with several, the
        // first exact Version match wins, and First throws InvalidOperationException when none
        // matches.
        return allAlternative.Length > 1? allAlternative.First(alt => alt.Version == selectedVersion) : allAlternative.First();
    }

    /// <summary>
    /// The fallback entry carries no hash.
    /// </summary>
    public FirmwareAlternative[] GetFirmwares() => FirmwareAlternatives.Length == 0 ? [new(LocalVersion, Description, Filename)] : FirmwareAlternatives;
}

public struct FirmwareAlternative
{
    public FirmwareAlternative(string version, string description, string filename, string hash = null)
    {
        Version = version;
        Description = description;
        Filename = filename;
        Hash = hash;
    }

    public string Version { get; set; }

    public string Description { get; set; }

    public string Filename { get; set; }
    public string? Hash { get; set; }

    public readonly bool IsAlternative() => string.IsNullOrEmpty(Version);

    /// <summary>
    /// Path.Combine uses the platform separator, so ids built elsewhere must use the same separator
    /// to match.
    /// </summary>
    public readonly string GetAlternativeKey(string subdirectory) => System.IO.Path.Combine(subdirectory, Filename);
}
