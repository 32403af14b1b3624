// Stand-in for the configuration object model: a batch of saves and deletes that the store
// applies as one transaction at Commit.
namespace SOLLAVEX.Configuration;

public interface IOMTransaction : IDisposable
{
    void AppendUpdate(params IOMSnapshot[] objects);

    void AppendDelete(params IOMSnapshot[] objects);

    IOMTransactionResult Commit();
}
