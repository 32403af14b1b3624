// Stand-in for the licence server, which can't be had here, and for the part of its client that
// checks the seal of the licence records it issues. The stand-in refuses every request (activate,
// refresh, query, replace) and holds none of the server's keys: it issues no record, so no record
// opens. No key is made and no licence check can pass.
namespace LicenseServer;

public static class LicenseServerClient
{
    /// <summary>Sends <paramref name="request"/> with its fields; the stand-in refuses it.</summary>
    public static LicenseServerAnswer Send(string request, IReadOnlyDictionary<string, string> fields, string trustedStorage) =>
        new()
        {
            Accepted = false,
            Error = "KeyNotFound",
            Message = $"The licence server refused the {request} request: the licence key is not known to it.",
        };

    /// <summary>Opens a record the server issued, checking its seal; the stand-in opens none.</summary>
    public static bool TryOpenRecord(string record, out string content)
    {
        content = null;
        return false;
    }
}
