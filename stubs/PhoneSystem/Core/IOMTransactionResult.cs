// Stand-in for the configuration object model: outcome of a committed transaction.
namespace SOLLAVEX.Configuration;

public interface IOMTransactionResult : IDisposable
{
}
