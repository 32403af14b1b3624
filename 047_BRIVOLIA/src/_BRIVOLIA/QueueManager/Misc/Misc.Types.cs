/*
 * Defines the kinds of record change, the reasons a call is dropped, and a provider that supplies
 * an Npgsql command.
 */
using _BRIVOLIA.QueueManager;

namespace _BRIVOLIA.QueueManager.Misc
{
    public enum Record_Action
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }
    public enum Drop_Reason
    {
        Unknown,
        Blacklisted,
        Queue_Shutting_Down
    };
}

namespace _BRIVOLIA.QueueManager
{
    internal interface ICommandProvider
    {
        Npgsql.NpgsqlCommand GetCommand();
    };

}
