/*
 * Deletes the stored call, chat and call-centre history of one removed entity, and only when the
 * phone system runs in multi-company mode. EraseChatAndCallHistory runs its deletes one after
 * another over a single pooled connection, and the entity's runtime type decides which tables it
 * touches. All callers of one instance share a semaphore, so at most ten erasures hold a
 * connection at once while the rest wait.
 */
using System.Data.Common;
using ExtensionUtils;
using Npgsql;
using SOLLAVEX.Configuration;

namespace _torreLin;

public sealed class EntityFuncs : IDisposable
{
    /// <summary>
    /// NOTE: since those delete methods are called from many threads simultaneously, we may exceed the Npgsql connection pool maximum size and start to see timeouts.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private NpgsqlDataSource _dataSource;
    private IPhoneSystem _phoneSystem;

    /// <summary>
    /// Initial and maximum count are both 10, so the first ten callers enter at once and an
    /// eleventh waits until one of them releases.
    /// </summary>
    public EntityFuncs(NpgsqlDataSource dataSource, IPhoneSystem phoneSystem)
    {
        _dataSource = dataSource;
        _phoneSystem = phoneSystem;
        // Maximizes this at 10
        _semaphore = new SemaphoreSlim(10, 10);
    }

    /// <summary>
    /// Releases only the semaphore; the data source and phone system stay owned by whoever supplied
    /// them. It must not run while an erasure is still waiting or running, since WaitAsync and
    /// Release on a disposed SemaphoreSlim throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _semaphore.Dispose();
    }

    /// <summary>
    /// Note: It seems that chat data are erased manually, not through trigger.
    /// </summary>
    public async Task EraseChatAndCallHistory(DN dn)
    {
        // Outside multi-company mode the method returns at once without touching the database.
        if (_phoneSystem.IsMultiCompanyMode())
        {
            // Searching a very long list with :Num is performing very badly with, approx 30sec. We just search DN_OWNER instead
            const string cmdDelClCallHistory = "SELECT sp_delete_mcm_entity_cl_call_history(:num);";
            const string cmdDelMyPhoneCallHistory = "DELETE FROM myphone_callhistory_v14 WHERE dnowner = :num;";
            // The CTE removes every conversation with a matching queue number and, in the same
            // statement, the messages linked to those conversation ids, so no message is left
            // pointing at a deleted conversation.
            const string cmdDelChatHistory = "with ids as (delete from chat_conversation where queue_no=:num returning id)\r\ndelete from chat_message where fkid_chat_conversation IN (SELECT id FROM ids);";
            const string cmdDelCallCentQueueCalls = "DELETE FROM callcent_queuecalls WHERE q_num = :num;";
            const string cmdDelCallCentAgDroppedCalls = "DELETE FROM callcent_ag_dropped_calls WHERE q_num = :num;";
            const string cmdDelCallCentAgQueueStatus = "DELETE FROM callcent_ag_queuestatus WHERE q_num = :num;";

            try
            {
                // The wait is inside the try, and the finally gives back one slot whatever happens
                // in between.
                await _semaphore.WaitAsync();

                LoggerNet.Log.Trace("Delete call history data (cl_* tables) for {0}", dn.Number);
                // The statements run in sequence on one connection with no transaction: if one
                // fails, the deletes before it stay done, the later ones are skipped, and the
                // exception is only logged, so the caller's task still completes normally.
                await using (var conn = await _dataSource.OpenConnectionAsync())
                {
                    await using (var command = conn.CreateCommand())
                    {
                        command.CommandText = cmdDelClCallHistory;
                        command.Parameters.AddWithValue("num", dn.Number);
                        // Zero disables the command timeout, so a slow delete over a long history
                        // waits as long as the database needs instead of failing.
                        command.CommandTimeout = 0;
                        await command.ExecuteNonQueryAsync();
                    }

                    LoggerNet.Log.Trace("Delete call history data (myphone_callhistory* table) for {0}", dn.Number);
                    await using (var command = conn.CreateCommand())
                    {
                        command.CommandText = cmdDelMyPhoneCallHistory;
                        command.Parameters.AddWithValue("num", dn.Number);
                        command.CommandTimeout = 0;
                        await command.ExecuteNonQueryAsync();
                    }

                    // Chat history is removed only for ring groups and queues; other entity types
                    // stop after the two call-history deletes.
                    if (dn is RingGroup || dn is Queue)
                    {
                        LoggerNet.Log.Trace("Delete chat history data (chat_* tables) for {0}", dn.Number);
                        await using (var command = conn.CreateCommand())
                        {
                            command.CommandText = cmdDelChatHistory;
                            command.Parameters.AddWithValue("num", dn.Number);
                            command.CommandTimeout = 0;
                            await command.ExecuteNonQueryAsync();
                        }

                        // The three call-centre tables are keyed by queue number, so they are
                        // cleared only for queues.
                        if (dn is Queue)
                        {
                            LoggerNet.Log.Trace("Delete callcent_queuecalls data for {0}", dn.Number);
                            await using (var command = conn.CreateCommand())
                            {
                                command.CommandText = cmdDelCallCentQueueCalls;
                                command.Parameters.AddWithValue("num", dn.Number);
                                command.CommandTimeout = 0;
                                await command.ExecuteNonQueryAsync();
                            }

                            LoggerNet.Log.Trace("Delete callcent_ag_dropped_calls data for {0}", dn.Number);
                            await using (var command = conn.CreateCommand())
                            {
                                command.CommandText = cmdDelCallCentAgDroppedCalls;
                                command.Parameters.AddWithValue("num", dn.Number);
                                command.CommandTimeout = 0;
                                await command.ExecuteNonQueryAsync();
                            }

                            LoggerNet.Log.Trace("Delete callcent_ag_queuestatus data for {0}", dn.Number);
                            await using (var command = conn.CreateCommand())
                            {
                                command.CommandText = cmdDelCallCentAgQueueStatus;
                                command.Parameters.AddWithValue("num", dn.Number);
                                command.CommandTimeout = 0;
                                await command.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Exception(ex);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
