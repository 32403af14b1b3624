// Stand-in for the configuration object model: outcome of a committed transaction.
namespace SOLLAVEX.Configuration;

public interface IOMTransactionResult : IDisposable
{
    /// <summary>Why the transaction failed; null when it succeeded (the stand-in throws a PhoneSystemException instead of failing).</summary>
    string Explanation { get; }

    enum TransactionStatus
    {
        Success,
        Failed,
    }

    TransactionStatus Status => TransactionStatus.Success;

    /// <summary>The objects that could not be written.</summary>
    IOMSnapshot[] FailedItems => [];
}
