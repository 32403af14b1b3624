// Stand-in for the configuration object model: the IP block/allow list.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    public BlackListEntry[] GetBlackListEntries() => GetAll<BlackListEntry>();

    public BlackListEntry CreateBlackListEntry() => New<BlackListEntry>();
}
