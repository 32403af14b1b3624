// Stand-in for the configuration object model: GetDisposer on any list of configuration objects.
namespace SOLLAVEX.Configuration;

public static class ArrayDisposerExtension
{
    /// <summary>The items (those passing filter, when given); all of them are disposed with the result.</summary>
    public static ObjectDisposer<T> GetDisposer<T>(this IEnumerable<T> items, Func<T, bool> filter = null) => new(items, filter);

    /// <summary>The items passing <paramref name="predicate"/>; the other items are disposed.</summary>
    public static T[] Extract<T>(this IEnumerable<T> items, Func<T, bool> predicate)
    {
        var found = new List<T>();
        foreach (var item in items)
        {
            if (predicate(item)) found.Add(item);
            else (item as IDisposable)?.Dispose();
        }
        return found.ToArray();
    }

    /// <summary>The first item passing <paramref name="predicate"/> (or null); the other items are disposed.</summary>
    public static T ExtractFirstOrDefault<T>(this IEnumerable<T> items, Func<T, bool> predicate = null) where T : class
    {
        T found = null;
        foreach (var item in items)
        {
            if (found == null && (predicate == null || predicate(item)))
                found = item;
            else
                (item as IDisposable)?.Dispose();
        }
        return found;
    }
}
