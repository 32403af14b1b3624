// Stand-in for the configuration object model: a list of configuration objects that disposes them
// at the end of a using block (what GetDisposer returns), except the ones taken out of it.
namespace SOLLAVEX.Configuration;

public interface IArrayDisposer<T> : IEnumerable<T>, IDisposable
{
    int Length { get; }

    T this[int index] { get; }

    /// <summary>Keeps <paramref name="item"/> alive when the list is disposed (the caller goes on using it).</summary>
    void ExcludeFromDispose(T item);

    void ExcludeFromDispose(IEnumerable<T> items);
}
