// Stand-in for the configuration object model: IPhoneSystem members of area Lookup (see PhoneSystem.Lookup.cs).
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    IOMLookup<TKey, TValue> CreateLookup<TKey, TValue>(Func<IEnumerable<TValue>> loader, Func<TValue, TKey> keySelector,
        string entityName = null, IEqualityComparer<TKey> comparer = null, string statsname = null);
}
