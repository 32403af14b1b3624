/*
 * Builds parameterized PostgreSQL inserts that record an agent's login state, for one queue and
 * across all queues, at a given time. A single template command is created lazily with typed
 * parameters. GetCommand clones the template and fills the clone from the instance's properties,
 * leaving the template unchanged.
 */
using Npgsql;
using System;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager
{
internal class QStatusCommandProvider : ICommandProvider
{
    private static readonly Lazy<NpgsqlCommand> _commandLazy = new Lazy<NpgsqlCommand>(() =>
    {
        const string sql = @"insert into callcent_ag_queuestatus (q_num,ag_num,timeofupdate,is_loggedin_in_queue,is_loggedin_in_allqueues) VALUES(:q_num, :ag_num, :timeofupdate, :is_loggedin_in_queue, :is_loggedin_in_allqueues);";

        var insertCommand = new NpgsqlCommand(sql);

        var parameterCollection = insertCommand.Parameters;
        parameterCollection.Add(new NpgsqlParameter("q_num", NpgsqlTypes.NpgsqlDbType.Varchar));
        parameterCollection.Add(new NpgsqlParameter("ag_num", NpgsqlTypes.NpgsqlDbType.Varchar));
        parameterCollection.Add(new NpgsqlParameter("timeofupdate", NpgsqlTypes.NpgsqlDbType.TimestampTz));
        parameterCollection.Add(new NpgsqlParameter("is_loggedin_in_queue", NpgsqlTypes.NpgsqlDbType.Boolean));
        parameterCollection.Add(new NpgsqlParameter("is_loggedin_in_allqueues", NpgsqlTypes.NpgsqlDbType.Boolean));
     
        return insertCommand;
        });
        
    public string QueueNumber { get; set; }
    public string AgentNumber { get; set; }
    /// <summary>
    /// Cuts the current UTC time down to whole seconds, since 10,000,000 ticks make one second:
    /// 12:00:05.734 becomes 12:00:05.
    /// </summary>
    public DateTime TimeOfUpdate { get; set; } = new DateTime(DateTime.UtcNow.Ticks / 10000000 * 10000000);
    public bool IsLoggedInQueue { get; set; }
    public bool IsLoggedInAll { get; set; }
        
    public NpgsqlCommand GetCommand()
    {
        // Each call gets its own clone, so callers filling parameters at the same time do not
        // share values. The command built here has no connection.
        var command = _commandLazy.Value.Clone();
        var parameterCollection = command.Parameters; 

        parameterCollection["q_num"].Value = QueueNumber;
        parameterCollection["ag_num"].Value = AgentNumber;
        // new DateTime(ticks) has an unspecified Kind, so the value is marked as UTC for the
        // timestamptz parameter. It is relabelled, not converted.
        parameterCollection["timeofupdate"].Value = DateTime.SpecifyKind(TimeOfUpdate, DateTimeKind.Utc);
        parameterCollection["is_loggedin_in_queue"].Value = IsLoggedInQueue;
        parameterCollection["is_loggedin_in_allqueues"].Value = IsLoggedInAll;

        return command;
    }
}
}
