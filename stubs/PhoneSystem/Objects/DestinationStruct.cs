// Stand-in for the configuration object model: a call destination (kind, internal DN, external
// number), stored in its owner's fields as {To, Internal: DN id, External}.
using System.Text.Json.Nodes;

namespace SOLLAVEX.Configuration;

public struct DestinationStruct
{
    public DestinationType To { get; set; }

    public DN Internal { get; set; }

    public string External { get; set; }

    public DestinationStruct(DestinationType to, DN dn)
    {
        To = to;
        Internal = dn;
        External = null;
    }

    /// <summary>A destination of a number that is not a DN (external, PSTN...), or of a DN.</summary>
    public DestinationStruct(DestinationType to, DN dn = null, string number = null)
    {
        To = to;
        Internal = dn;
        External = number;
    }

    /// <summary>The DN itself, of the kind its type gives.</summary>
    public DestinationStruct(DN dn)
    {
        To = dn switch
        {
            Queue => DestinationType.Queue,
            RingGroup => DestinationType.Ringgroup,
            IVR => DestinationType.IVR,
            _ => DestinationType.Extension,
        };
        Internal = dn;
        External = null;
    }

    public static implicit operator DestinationStruct(Destination other) =>
        other is null ? default : new DestinationStruct { To = other.To, Internal = other.Internal, External = other.External };

    public DestinationStruct(DestinationStruct other)
    {
        To = other.To;
        Internal = other.Internal;
        External = other.External;
    }

    /// <summary>
    /// Reads the text form "Kind" or "Kind:Number" (Number names a DN when one has it, else an
    /// outside number); false when the kind is not known.
    /// </summary>
    public static bool TryParse(string text, out DestinationStruct result)
    {
        result = default;
        var parts = (text ?? "").Split(':', 2);
        if (!Enum.TryParse<DestinationType>(parts[0].Trim(), true, out var to) || int.TryParse(parts[0], out _))
            return false;
        var number = parts.Length > 1 ? parts[1].Trim() : null;
        var dn = string.IsNullOrEmpty(number) ? null : PhoneSystem.Root.GetDNByNumber(number);
        result = new DestinationStruct(to, dn, dn == null ? number : null);
        return true;
    }

    public void CopyFrom(DestinationStruct other) => this = other;

    public void CopyFrom(Destination other)
    {
        To = other.To;
        Internal = other.Internal;
        External = other.External;
    }

    internal static DestinationStruct FromNode(JsonNode node, PhoneSystem root) => node is JsonObject o
        ? new DestinationStruct
        {
            To = Enum.Parse<DestinationType>((string)o["To"]),
            Internal = root.GetByID<DN>((int?)o["Internal"] ?? 0),
            External = (string)o["External"],
        }
        : default;

    internal JsonObject ToNode() => new()
    {
        ["To"] = To.Name(),
        ["Internal"] = Internal?.ID ?? 0,
        ["External"] = External,
    };
}
