// Stand-in for the configuration object model: what an IP block/allow list entry does (the
// BlackListEntry.BlockType value).
namespace SOLLAVEX.Configuration;

public enum BlockType
{
    Blocked = 0,
    Whitelisted = 1,
    Included = Whitelisted,
    Excluded = Blocked,
}
