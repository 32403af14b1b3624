/*
 * Queues open-or-create conversation requests in an unbounded channel and answers them in batches
 * from Start. Each batch shares one database connection, is grouped by Party, and makes one
 * ChatManager.ConversationIdFromPartyTask call per group. The first request in a group gets that
 * result as returned, and the others get a copy with created set to false. Stop completes the
 * writer, so Start ends once the queue is drained.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using System.Threading.Channels;
using static MyPhoneServer.Common.ChatManager;
using LoggerNet;

namespace MyPhoneServer.Common
{
    // Result structure to return both idCnv and cnvGid
    internal record struct ChatCreateResult(
        int idCnv,
        string? cnvGid,
        ResponseAcknowledge? ack,
        bool created);

    internal record AddOrReturnData(
        IClient Client,
        string Party,
        string PublicName,
        string PrivateName,
        string CnvGid,
        bool Create,
        string UserData,
        List<ChatRecipientEx> Recepients)
    {
        /// <summary>
        /// Callers await this task; TrySetResult means a request answered once keeps its first
        /// result.
        /// </summary>
        public TaskCompletionSource<ChatCreateResult> Completion { get; } = new TaskCompletionSource<ChatCreateResult>();
    };

    internal class ChatCreateProcessor
    {
        private readonly Channel<AddOrReturnData> channel =
      Channel.CreateUnbounded<AddOrReturnData>(
          new UnboundedChannelOptions() { SingleReader = false });

        private readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger<ChatCreateProcessor>();

        public ChatCreateProcessor()
        {
        }

        /// <summary>
        /// On this unbounded channel TryWrite returns false only after Stop has completed the
        /// writer.
        /// </summary>
        public bool Put(AddOrReturnData data) => channel.Writer.TryWrite(data);

        /// <summary>
        /// Holds the current batch between reading and answering; Start clears it after every
        /// cycle.
        /// </summary>
        private readonly List<AddOrReturnData> currentTasks = new List<AddOrReturnData>();
        internal async Task Start()
        {
            while (await channel.Reader.WaitToReadAsync())
            {
                // Reading cycling
                int count = channel.Reader.Count;
                // Count is a snapshot, so a batch is capped at what was queued when reading began:
                // with 3 queued, at most 3 items are taken and later arrivals wait for the next
                // cycle.
                while (count-- > 0 && channel.Reader.TryRead(out var currentTask))
                    currentTasks.Add(currentTask);

                try
                {
                    using var connDB = await InjectionVariables.DataSource!.OpenConnectionAsync();

                    // Group by 'Data.Party'
                    foreach (var partyGroup in currentTasks.GroupBy(item => item.Party))
                    {
                        // Data has the same values in all the group, choose the first in group
                        var Data = partyGroup.First();

                        ChatCreateResult groupResult;
                        try
                        {
                            groupResult = await ChatManager.ConversationIdFromPartyTask(
                                connDB,
                                Data.Client, Data.Party, Data.PublicName, Data.PrivateName,
                                Data.CnvGid, Data.Create, Data.UserData,
                                Data.Recepients, false);
                        }
                        catch (Exception e)
                        {
                            Log.LogException(e);
                            // A failure for one party answers only that group, with id 0 and an
                            // exception acknowledgement.
                            groupResult = new ChatCreateResult(0, null, Acknowledges.ExceptionOccured(e), false);
                        }

                        // Action to return actual result
                        Data.Completion.TrySetResult(groupResult);

                        // Touch all the rest of the group
                        var result = new ChatCreateResult(groupResult.idCnv, groupResult.cnvGid, groupResult.ack, false);
                        // With three requests for one party, only the first can see created as
                        // true.
                        foreach (var item in partyGroup.Skip(1))
                            item.Completion.TrySetResult(result);
                    }
                }
                catch (Exception e)
                {
                    // Reached when something outside the per-party catch fails, such as opening
                    // the connection, so every request in the batch gets the exception
                    // acknowledgement.
                    Log.LogException(e);

                    var result = new ChatCreateResult(0, null, Acknowledges.ExceptionOccured(e), false);
                    foreach (var item in currentTasks)
                        item.Completion.TrySetResult(result);
                }

                // Without this, requests already answered would be processed again in the next
                // batch.
                currentTasks.Clear();
            } // Wait while (await channel.Reader.WaitToReadAsync())
        }

        internal void Stop() => channel.Writer.Complete();
    }
}
