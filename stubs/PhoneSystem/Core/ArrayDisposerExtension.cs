// Stand-in for the configuration object model: GetDisposer called through its class name.
namespace SOLLAVEX.Configuration;

public static class ArrayDisposerExtension
{
    /// <summary>The items (those passing filter, when given); all of them are disposed with the result.</summary>
    public static ObjectDisposer<T> GetDisposer<T>(IEnumerable<T> items, Func<T, bool> filter = null) => new(items, filter);
}
