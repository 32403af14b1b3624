// Stand-in for the configuration object model: indexes of configuration objects by a computed key.
namespace SOLLAVEX.Configuration;

public partial class PhoneSystem
{
    /// <summary>
    /// An index of the objects <paramref name="loader"/> returns by <paramref name="keySelector"/>
    /// (objects with a null key are left out), kept up to date with the changes of the entity
    /// <paramref name="entityName"/> (or statistics table <paramref name="statsname"/>; without
    /// either, of objects of type TValue).
    /// </summary>
    public IOMLookup<TKey, TValue> CreateLookup<TKey, TValue>(Func<IEnumerable<TValue>> loader, Func<TValue, TKey> keySelector,
        string entityName = null, IEqualityComparer<TKey> comparer = null, string statsname = null) =>
        new OMLookup<TKey, TValue>(this, loader, keySelector, entityName ?? statsname, comparer);
}
