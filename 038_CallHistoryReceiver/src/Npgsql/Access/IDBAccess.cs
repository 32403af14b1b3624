/*
 * Declares Npgsql database access for opening, checking and closing a connection, creating
 * commands from SQL text, and controlling transactions.
 */
using System.Threading.Tasks;
using Npgsql;
namespace Npgsql.Access
{
    public interface IDBAccess
    {
        void CloseConnection();        
        Task<bool> EnsureIsOpen();             
        Task<bool> OpenConnection();
        Task<NpgsqlCommand> CreateCommand(string sql);        
        Task BeginTransaction();        
        Task EndTransaction();                
        Task CancelTransaction();
    }
}
