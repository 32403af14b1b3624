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
        // an updated object brings what is attached to it or deleted on its save, as its Save does
        root.Store.Commit(ops.SelectMany(op => op.Delete ? new[] { op } : op.Item.SaveOps()).ToList(), notified == null ? null : notified.Contains);
        foreach (var op in ops.Where(op => !op.Delete)) op.Item.Saved();
        ops.Clear();
        return this;
    }

    public bool IsEmpty => ops.Count == 0;

    public Task<IOMTransactionResult> ExecuteInTransactionAsync()
    {
        // An embedded part (a group membership...) is written with the object that holds it.
        for (var i = 0; i < ops.Count; i++)
        {
            var item = ops[i].Item;
            while (item.Owner != null)
                item = item.Owner;
            ops[i] = new ConfigurationStore.Op(item, ops[i].Delete);
        }
        var items = ops.Select(o => (IOMSnapshot)o.Item).ToArray();
        try
        {
            return Task.FromResult<IOMTransactionResult>(Commit());
        }
        catch (Exception e)
        {
            ops.Clear();
            return Task.FromResult<IOMTransactionResult>(new FailedResult(e.Message, items));
        }
    }

    private sealed record FailedResult(string Explanation, IOMSnapshot[] FailedItems) : IOMTransactionResult
    {
        public IOMTransactionResult.TransactionStatus Status => IOMTransactionResult.TransactionStatus.Failed;

        public void Dispose() { }
    }

    public string Explanation => null;

    public void Dispose() => ops.Clear();
}
