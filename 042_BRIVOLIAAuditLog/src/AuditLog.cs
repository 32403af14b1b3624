/*
 * Queues audit records from callers and writes them to the audit_log table in the background.
 * Record checks its input and enqueues without touching the database. ExecuteAsync wakes when
 * records arrive, opens one connection and one prepared insert per wake-up, and drains the queue
 * through StoreRecord. StoreRecord fills the parameters by position and logs each failure, so one
 * bad record does not stop the batch.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Net;
using NpgsqlTypes;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.AuditLog;

internal record AuditRecord(
    string user,
    string ip,
    AuditActionType action,
    int objectType,
    string objectName,
    string prevData,
    string newData);

public class AuditLog : BackgroundService, IAuditLog
{
    readonly Channel<AuditRecord> WorkQueue;
    IPhoneSystem phoneSystem;
    private readonly NpgsqlDataSource dbDataSource;
    private readonly ILogger<AuditLog> logger;

    public AuditLog(IPhoneSystem phoneSystem, NpgsqlDataSource dbDataSource, ILogger<AuditLog> logger)
    {
        this.phoneSystem = phoneSystem;
        this.dbDataSource = dbDataSource;
        this.logger = logger;
        WorkQueue = Channel.CreateUnbounded<AuditRecord>(
            new UnboundedChannelOptions { SingleReader = true });
    }

    /// <summary>
    /// Auditing is on unless the setting is exactly "0", so a missing value or "1" both give true.
    /// </summary>
    public bool IsEnabled()
    {
        string enabled = phoneSystem.GetParameterValue("AUDITLOG_ENABLE");
        return enabled == null || enabled != "0";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("Auditor started");
        while (!stoppingToken.IsCancellationRequested)
        try
        {
            // Returns false once the writer is completed and throws when stoppingToken fires; the
            // empty catch below turns that into a normal exit.
            while (await WorkQueue.Reader.WaitToReadAsync(stoppingToken))
            {
                // The connection and command are disposed at the end of each pass. Opening and
                // preparing ignore stoppingToken, and an exception here ends this pass through
                // the outer catch, which logs it and starts again.
                using var conn = await dbDataSource.OpenConnectionAsync(CancellationToken.None);
                var sql = "INSERT INTO audit_log(user_name,ip,action,object_type,object_name,prev_data,new_data) VALUES (:user,:ip,:action,:type,:name,:prevData,:newData) RETURNING id";
                using var cmd = new NpgsqlCommand(sql, conn);
                // StoreRecord sets these by index, so their order must match those assignments and
                // the VALUES list.
                cmd.Parameters.Add("user",     NpgsqlDbType.Varchar);
                cmd.Parameters.Add("ip",       NpgsqlDbType.Inet);
                cmd.Parameters.Add("action",   NpgsqlDbType.Integer);
                cmd.Parameters.Add("type",     NpgsqlDbType.Integer);
                cmd.Parameters.Add("name",     NpgsqlDbType.Varchar);
                cmd.Parameters.Add("prevData", NpgsqlDbType.Varchar);
                cmd.Parameters.Add("newData",  NpgsqlDbType.Varchar);
                await cmd.PrepareAsync(CancellationToken.None);

                // Drains everything queued now; records arriving later are picked up on the next
                // wake-up with a fresh connection.
                while (WorkQueue.Reader.TryRead(out AuditRecord rec))
                {
                    try
                    {
                        await StoreRecord(cmd, rec);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Unknown error");
                    }
                }
            }
            break;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[AuditLog] Writer failed; retrying");
            // Waits before the next pass so that an unreachable database is not retried in a
            // tight loop; a stop ends the wait at once.
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(5), stoppingToken));
        }
        logger.LogInformation("Auditor exited");
    }

    private async Task StoreRecord(NpgsqlCommand cmd, AuditRecord rec)
    {
        try
        {
            cmd.Parameters[0].Value = rec.user;
            // A string that is not a valid IP address throws here; the catch below logs it and
            // that record is not stored.
            cmd.Parameters[1].Value = IPAddress.Parse(rec.ip);
            cmd.Parameters[2].Value = (int)rec.action;
            cmd.Parameters[3].Value = rec.objectType;
            // Optional strings that are null are sent as DBNull, so the column receives SQL NULL.
            cmd.Parameters[4].Value = (object)rec.objectName ?? DBNull.Value;
            cmd.Parameters[5].Value = (object)rec.prevData ?? DBNull.Value;
            cmd.Parameters[6].Value = (object)rec.newData ?? DBNull.Value;
            // RETURNING id makes the scalar result the new row's id, which is used only in the
            // debug message.
            int newId = (int)await cmd.ExecuteScalarAsync();
            logger.LogDebug("[AuditLog] Recorded activity #{Id} of user {User}@{Ip}, action {Action}, object type {ObjectType}, object name '{ObjectName}'",
                newId, rec.user, rec.ip, rec.action, rec.objectType, rec.objectName);
        }
        catch (Exception ex)
        {
            logger.LogError("[AuditLog] Error recording activity of user {User}@{Ip}, action {Action}, object type {ObjectType}, object name '{ObjectName}': {Ex}",
                rec.user, rec.ip, rec.action, rec.objectType, rec.objectName, ex.Message);
        }
    }

    public void Record(string user, string ip, AuditActionType action, int objectType, string objectName = null, string prevData = null, string newData = null)
    {
        // A null user or ip is rejected before queuing; the other strings may be null.
        if (user == null) throw new ArgumentNullException(nameof(user));
        if (ip == null) throw new ArgumentNullException(nameof(ip));
        var rec = new AuditRecord(user, ip, action, objectType, objectName, prevData, newData);
        // An unbounded channel refuses a write only after its writer is completed; the record is
        // then logged and dropped.
        if (!WorkQueue.Writer.TryWrite(rec))
        {
            logger.LogError("[AuditLog] FAILED recording activity of user {User}@{Ip}, action {Action}, object type {ObjectType}, object name '{ObjectName}'",
                user, ip, action, objectType, objectName);
        }
    }
}
