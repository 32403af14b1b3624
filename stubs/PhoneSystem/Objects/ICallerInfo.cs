// Stand-in for the configuration object model: the calling party of a call as the core reports it
// (its number and name, the DID it came in on, the number it called, its DN, and
// the data attached to it by name).
namespace SOLLAVEX.Configuration;

public interface ICallerInfo
{
    string CallerID { get; }

    string CallerName { get; }

    string DIDName { get; }

    string CalledNumber { get; }

    DN DN { get; }

    string this[string name] { get; }
}
