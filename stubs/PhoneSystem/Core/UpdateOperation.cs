// Stand-in for the configuration object model: kind of change a notification reports.
namespace SOLLAVEX.Configuration;

public enum UpdateOperation
{
    Inserted,
    Updated,
    Deleted,
    Delete = Deleted,
    StartTransaction,
    EndTransaction,
}
