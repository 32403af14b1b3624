// Stand-in for the configuration object model: an IP block/allow list entry (address with mask;
// BlockType 0 blocked, 1 allowed) valid until ExpiresAt (UTC).
namespace SOLLAVEX.Configuration;

public class BlackListEntry : OMObject
{
    public override string EntityName => "BLACKLIST";

    public string IPAddr { get => Get<string>(); set => Set(value); }

    public string IPMask { get => Get<string>(); set => Set(value); }

    /// <summary>Empty when not set.</summary>
    public string Description { get => Get<string>() ?? ""; set => Set(value); }

    public DateTime ExpiresAt { get => Get<DateTime>(); set => Set(value); }

    public int BlockType { get => Get<int>(); set => Set(value); }

    /// <summary>Who added the entry (a BlackListAddedByValues number as text; empty or "0" by the administrator).</summary>
    public string AddedBy { get => Get<string>(); set => Set(value); }
}
