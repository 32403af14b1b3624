/*
 * Queues database commands from callers and runs them in the background, opening one connection
 * per batch. Each public method posts an ICommandProvider to a channel and returns at once, and
 * does nothing unless cfgMgr.IsCCE() is true. ExecuteAsync wakes whenever items arrive, and
 * WriteBatch drains them. On shutdown the channel is completed and one last batch is flushed.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace _BRIVOLIA.QueueManager
{

    public class DbWriter : BackgroundService, IDbWriter
    {

        private readonly ILogger<DbWriter> logger;
        private readonly NpgsqlDataSource dataSource;
        private readonly IQCfgMgr cfgMgr;

        private readonly Channel<ICommandProvider> channel;

        public DbWriter(ILogger<DbWriter> logger, NpgsqlDataSource dataSource, IQCfgMgr cfgMgr)
        {
            this.logger = logger;
            this.dataSource = dataSource;
            this.cfgMgr = cfgMgr;
            // The channel is read only by ExecuteAsync's loop and the flush after it, never at the
            // same time. TryWrite on an unbounded channel fails only after Complete, and its
            // result is ignored, so items posted after shutdown are dropped.
            this.channel = Channel.CreateUnbounded<ICommandProvider>(new UnboundedChannelOptions() { SingleReader = true });
        }

        public void QueueCallInfo(Record info)
        {
            if (!cfgMgr.IsCCE()) return;
            channel.Writer.TryWrite(info);
        }

        public void PollingCallInfo(PollCallRecord info, string QDN)
        {
            if (!cfgMgr.IsCCE()) return;
            info.QueueNumber = QDN;
            channel.Writer.TryWrite(info);
        }
        public void AgentLogInfo(string qnum, string ag_num, bool is_in)
        {
            if (!cfgMgr.IsCCE()) return;
            // An empty qnum means all queues: qnum "" with is_in true gives IsLoggedInAll true and
            // IsLoggedInQueue false. qnum must not be null because its Length is read.
            var cmdProvider = new QStatusCommandProvider()
            {
                QueueNumber = qnum,
                AgentNumber = ag_num,
                IsLoggedInQueue = is_in && (qnum.Length != 0),
                IsLoggedInAll = is_in && (qnum.Length == 0)

            };
            channel.Writer.TryWrite(cmdProvider);
        }


        private async Task WriteBatch()
        {

            try
            {
                using var conn = await dataSource.OpenConnectionAsync();

                // Items written while this loop runs join the same batch. A failed command is
                // logged and skipped, and the remaining commands still run.
                while (channel.Reader.TryRead(out var command))
                {
                    using var cmd = command.GetCommand();
                    cmd.Connection = conn;
                    try
                    {
                        await cmd.PrepareAsync();
                        await cmd.ExecuteNonQueryAsync();
                    }
                    catch
                    {
                        logger.LogWarning("Failed to execute command {Type}", command.GetType());
                    }
                }

            }
            catch (OperationCanceledException)
            {
                //do nothing - cancelling
            }
            catch (Exception e)
            {
                // When the connection cannot be opened, every command queued at that moment is
                // discarded and only their count is logged.
                var count = 0;
                while (channel.Reader.TryRead(out _))
                    count++;
                logger.LogWarning("Failed to open DB connection: {Message}, skipping {Count} commands", e.Message, count);
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (await channel.Reader.WaitToReadAsync(stoppingToken))
                    await WriteBatch();
            }
            catch (OperationCanceledException)
            {
                //do nothing - cancelling
            }
            catch (Exception ex)
            {
                logger.LogWarning("Unexpected {ErrorMessage}", ex.Message); //should normally not happen
            }

            //write pending data on exit
            channel.Writer.Complete();


            // After Complete nothing new is accepted, so this final flush handles only what
            // remained, and it runs without a cancellation token.
            if (channel.Reader.TryPeek(out _))
                await WriteBatch();
        }
    }
}
