// Stand-in for the licence server: its answer to one request.
namespace LicenseServer;

public sealed class LicenseServerAnswer
{
    public bool Accepted { get; init; }

    /// <summary>Name of the error (a QuareZa.ErrorType member) when the request is refused.</summary>
    public string Error { get; init; }

    /// <summary>The server's text about the refusal.</summary>
    public string Message { get; init; }

    /// <summary>The sealed licence record, on acceptance.</summary>
    public string Record { get; init; }
}
