// Stand-in for the configuration object model: the batch behind IOMTransaction. Appended objects
// are kept in order and written together at Commit; a batch disposed without Commit writes
// nothing.
namespace SOLLAVEX.Configuration;

internal sealed class OMTransaction(PhoneSystem root, string name) : IOMTransaction, IOMTransactionResult
{
    private readonly List<ConfigurationStore.Op> ops = new();

    public string Name { get; } = name;

    public void AppendUpdate(params IOMSnapshot[] objects) =>
        ops.AddRange(objects.Select(o => new ConfigurationStore.Op((OMObject)o, false)));

    public void AppendDelete(params IOMSnapshot[] objects) =>
        ops.AddRange(objects.Select(o => new ConfigurationStore.Op((OMObject)o, true)));

    public IOMTransactionResult Commit() => Commit(null);

    public IOMTransactionResult Commit(IEnumerable<string> notifiedEntities)
    {
        var notified = notifiedEntities?.ToHashSet();
        root.Store.Commit(ops.ToList(), notified == null ? null : notified.Contains);
        ops.Clear();
        return this;
    }

    public bool IsEmpty => ops.Count == 0;

    public string Explanation => null;

    public void Dispose() => ops.Clear();
}
