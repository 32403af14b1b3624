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

    public IOMTransactionResult Commit()
    {
        root.Store.Commit(ops.ToList());
        ops.Clear();
        return this;
    }

    public void Dispose() => ops.Clear();
}
