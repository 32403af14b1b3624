// Stand-in for the configuration object model: members the user-client server (049) calls.
namespace SOLLAVEX.Configuration;

public partial interface IPhoneSystem
{
    /// <summary>The statistics record of the given table with the id, or null.</summary>
    Statistics GetByID(string table, int id);
}
