// Stand-in for the configuration object model: a list of configuration objects that disposes all
// of them at the end of a using block (GetDisposer).
using System.Collections;

namespace SOLLAVEX.Configuration;

public sealed class ObjectDisposer<T> : IArrayDisposer<T>
{
    private readonly T[] all;
    private readonly T[] items;
    private readonly HashSet<object> kept = new(ReferenceEqualityComparer.Instance);

    internal ObjectDisposer(IEnumerable<T> source, Func<T, bool> filter)
    {
        all = source?.ToArray() ?? [];
        items = filter == null ? all : all.Where(filter).ToArray();
    }

    public int Length => items.Length;

    /// <summary>The items.</summary>
    public T[] Value => items;

    /// <summary>The objects (as Value).</summary>
    public T[] Subject => items;

    public T this[int index] => items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void ExcludeFromDispose(T item)
    {
        if (item != null) kept.Add(item);
    }

    public void ExcludeFromDispose(IEnumerable<T> items)
    {
        foreach (var item in items ?? [])
            ExcludeFromDispose(item);
    }

    public void Dispose()
    {
        foreach (var item in all)
            if (item == null || !kept.Contains(item))
                (item as IDisposable)?.Dispose();
    }
}
