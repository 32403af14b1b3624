// Stand-in for the configuration object model: who added an IP block/allow list entry (kept as
// its number in BlackListEntry.AddedBy; the console restrictions are entries added as 4).
namespace SOLLAVEX.Configuration;

public enum BlackListAddedByValues
{
    ManuallyAdded = 4,
}
