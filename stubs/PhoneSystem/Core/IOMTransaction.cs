// Stand-in for the configuration object model: a batch of saves and deletes that the store
// applies as one transaction at Commit.
namespace SOLLAVEX.Configuration;

public interface IOMTransaction : IDisposable
{
    void AppendUpdate(params IOMSnapshot[] objects);

    void AppendDelete(params IOMSnapshot[] objects);

    IOMTransactionResult Commit();

    /// <summary>Commits; only the changes of the entities named in <paramref name="notifiedEntities"/> are notified to the listeners of this process.</summary>
    IOMTransactionResult Commit(IEnumerable<string> notifiedEntities);

    /// <summary>Nothing was appended.</summary>
    bool IsEmpty { get; }

    /// <summary>Commits the batch; a failed write gives a result with status Failed and the batch's objects as failed items.</summary>
    Task<IOMTransactionResult> ExecuteInTransactionAsync();
}
