// Stand-in for the configuration object model: IPhoneSystem members of area BlackList (see PhoneSystem.BlackList.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    BlackListEntry[] GetBlackListEntries();

    BlackListEntry CreateBlackListEntry();

    void UpdateBlackListEntries(IEnumerable<BlackListEntry> entries);

    void DeleteBlackListEntries(IEnumerable<BlackListEntry> entries);

    void PhoneBlackListChanged();
}
