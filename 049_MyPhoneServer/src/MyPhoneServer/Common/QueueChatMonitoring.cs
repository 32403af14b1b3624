/*
 * Keeps an in-memory map from queue number to the clients watching that queue, and uses it both to
 * authorise queue-manager requests and to fan out chat events. A client subscribes with
 * AddMonitoring, which also marks its session under "QM_MONITOR" and returns the queue's
 * unfinished conversations with their last messages; RemoveMonitoring, OnQueueDeleted and
 * OnQueueChanged undo both marks. The Send methods copy the subscribers of a queue and push a
 * ChatMonitoringEvent to each, unsubscribing any client whose notification fails. Request handlers
 * read conversations, recent messages and event history from PostgreSQL, and WhisperToConversation
 * adds the manager as a member if needed before posting a whisper. All access to the map goes
 * through a lock on the map itself.
 */
using Microsoft.Extensions.Logging;
using MyPhone.Notifications;
using Npgsql;
using ProtoBuf;
using System.Data;
using SOLLAVEX.Configuration;
using DN = SOLLAVEX.Configuration.DN;
using DateTime = System.DateTime;

namespace MyPhoneServer.Common
{
    //представляет подписку на мониторинг очереди активных чатов и передачу соответствующих событий очереди
    internal static class QueueChatMonitoring
    {
        /// <summary>
        /// Used only by GetEvents, which hands it to MyPhoneWatcher.
        /// </summary>
        private static readonly ILogger Log = InjectionVariables.LoggerFactory.CreateLogger("MyPhone.QueueChatMonitoring");
        /// <summary>
        /// Keyed by queue number; each list holds the subscribed clients. Since AddMonitoring first
        /// removes a client from every list, a client added there sits in at most one list. Lists
        /// emptied by RemoveMonitoring stay in the map, so checks test the list's count, not only
        /// the key. Every read or write takes lock(_subscriptions).
        /// </summary>
        private static readonly Dictionary<string, List<IClient>> _subscriptions = new();

        //включить мониторинг очереди для клиента
        internal static Task<ResponseChatMonitoring> AddMonitoring(string queue, IClient client)
        {
            // The whole remove-then-add runs under one lock, so other code that takes the lock
            // never sees the client in two queues or in none.
            lock (_subscriptions)
            {
                // The nested call takes the same lock again; a C# lock is reentrant for the thread
                // that holds it, so this does not deadlock. It also clears the session mark, which
                // is why the new queue is written to the session only after it.
                RemoveMonitoring(client);

                if (!_subscriptions.TryGetValue(queue, out List<IClient> cls))
                {
                    cls = new List<IClient>();
                    // A queue gets its list on its first subscription.
                    _subscriptions.Add(queue, cls);
                }

                cls.Add(client);
                // The session mark is what IsClientMonitoring, GetLastMessages and GetEvents
                // check; a client without a session is still in the list and receives events but
                // fails those checks.
                if (client.Session != null)
                    client.Session["QM_MONITOR"] = queue;
            }

            // Runs after the lock is released, so the database reads do not hold up other
            // subscribers; the client is already subscribed and can receive live events before
            // this snapshot returns.
            return GetActiveConversations(queue, client); //вернуть ответ со списком активных чатов очереди
        }

        //выключить мониторинг очереди для клиента
        internal static void RemoveMonitoring(IClient client)
        {
            lock (_subscriptions)
            {
                // Removes the client from every queue's list instead of looking up one queue, so
                // the caller need not know which queue it watched; removing from a list that lacks
                // it does nothing.
                foreach (var cl in _subscriptions)
                    cl.Value.Remove(client);
            }

            // A null client is tolerated here; the loop above then only removes null entries, if
            // any.
            if (client?.Session != null)
                client.Session["QM_MONITOR"] = string.Empty;
        }

        //выключить мониторинг очереди для клиентов, если очередь удалена из пбх
        internal static void OnQueueDeleted(string queue)
        {
            lock (_subscriptions)
            {
                // Sessions are cleared before the entry is dropped, so these clients no longer
                // pass the session-based checks for the deleted queue.
                if (_subscriptions.TryGetValue(queue, out List<IClient> cls))
                    foreach (var client in cls)
                    {
                        if (client != null && client.Session != null)
                            client.Session["QM_MONITOR"] = string.Empty;
                    }

                // Dictionary.Remove on a missing key just returns false, so calling this for an
                // unwatched queue does nothing.
                _subscriptions.Remove(queue);
            }
        }

        //проверка, что указанный клиент мониторит указанную очередь
        internal static bool IsClientMonitoring(string queue, IClient client)
            => client.Session?["QM_MONITOR"] as string == queue;

        //проверка, что очередь мониторится любым клиентом (кроме QM)
        internal static bool QueueIsMonitored(string queue)
        {
            // An entry with an empty list counts as not monitored, which covers lists left behind
            // by RemoveMonitoring.
            lock (_subscriptions)
                return _subscriptions.TryGetValue(queue, out List<IClient> cls) && cls.Count > 0;
        }

        //если список очередей менодежра изменен, нужно отключить мониторинг тех менеджеров, которые выведены из очереди
        internal static void OnQueueChanged(Queue q)
        {
            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(q.Number, out List<IClient> cls))
                {
                    // Collects the DN ids of the queue's current managers; a subscriber stays only
                    // if its DNHash is among them. For example, managers with ids 12 and 15 and
                    // subscribers with DNHash 12 and 20 leave only the first one subscribed.
                    HashSet<int> ids = new(q.QueueManagers.Select((x) => { return x.DNRef.ID; }));

                    // Clients are gathered first and removed in a second loop because removing
                    // from a List while a foreach enumerates it throws InvalidOperationException.
                    HashSet<IClient> removed = new();

                    foreach (IClient client in cls)
                        if (!ids.Contains(client.DNHash))
                        {
                            removed.Add(client);
                        }

                    foreach (IClient d in removed)
                    {
                        // The session mark and the list entry are cleared together while the lock
                        // is held, so the client stops passing both the session check and the
                        // subscription check.
                        if (d.Session != null)
                            d.Session["QM_MONITOR"] = string.Empty;

                        cls.Remove(d);
                    }
                }
            }
        }

        //запрос последних сообщений
        internal static async Task<IExtensible> GetLastMessages(RequestGetQMLastMessages message, IClient client, CancellationToken cancellationToken)
        {
            //проверка разрешения
            if (string.IsNullOrEmpty(client.Session?["QM_MONITOR"] as string))
                return Acknowledges.NoPermission();

            //определить очередь
            if (!message.IdConversation.HasValue)
                return Acknowledges.RequiredFieldIsEmpty("IdConversation must be specified", "IdConversation");

            // The conversation id drives the whole request: it finds the owning queue for the
            // permission check and filters the message query.
            int idCnv = message.IdConversation.Value;

            // Only the conversation's queue number is read; a conversation without a queue, or no
            // such row, yields null or empty and is refused below.
            string queue = await DBUtils.ExecuteScalarWithParamsAsync("select queue_no from chat_conversation where id=:id", [new NpgsqlParameter<int>("id", idCnv)], cancellationToken) as string;
            if (string.IsNullOrEmpty(queue))
                return Acknowledges.NoPermission("conversation doesn't belong to any Queue");

            //проверка разрешения
            ResponseAcknowledge resp = ObjectModel.InvokeOnDNType<ResponseAcknowledge, DN>(queue, (dn) =>
            {
                // The number may resolve to a DN that is not a Queue, and anything else is
                // refused. Returning null from the callback means the request is allowed.
                if (dn is Queue q)
                {
                    if (!ClientManager.AllQueues.IsManagerOf(q, client.DNHash))
                        return Acknowledges.NoPermission("You are not a manager of the queue");
                    return null;
                }
                else
                    return Acknowledges.NoPermission();
            });

            // A non-null acknowledge from the callback is returned as is, so the client gets the
            // specific refusal reason.
            if (resp != null) return resp;

            //запрашиваем последние сообщения
            int count = message.Count ?? 25;

            // Keyed by message id because the query returns one row per message and participant;
            // the first row for an id builds the message and every row adds one recipient. For
            // example, a message with three members arrives as three rows and ends as one
            // ChatMessage with three recipients.
            Dictionary<int, ChatMessage> messages = new();

            // Optional paging condition added to the SQL text, while the value itself is bound as
            // a parameter. With StartFromId 1000 and Count 25, the CTE picks the 25 highest
            // message ids below 1000, so a client pages backwards by passing the smallest id it
            // already holds.
            string startFilter = "";
            if (message.StartFromId != null)
                startFilter = " and id_message<:startfrom";

            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {
                using (NpgsqlCommand dbCommand = new(@"with lastmsgs as (
select id_message from chat_message where fkid_chat_conversation=:idcnv" + startFilter + @" order by id_message DESC limit :limit
)
select lastmsgs.id_message, message, edited_at, message_type, param, time_sent, chat_participant.is_sender, chat_participant.is_received, chat_participant.delivery_status, chat_participant.emoji, public_file_name, internal_file_name, file_info, file_archived,
prt.id as participant_id, msg_gid, replyon_id, replyon_msg_gid, forward_id
from lastmsgs
inner join chat_message on (lastmsgs.id_message=chat_message.id_message)
inner join chat_participant on (chat_participant.fkid_message=chat_message.id_message)
inner join chat_conversation_member prt on (prt.id=chat_participant.fkid_chat_conversation_member);", connDB))
                {
                    // The limit applies to message ids inside the CTE, not to the joined rows, so
                    // per-participant rows do not eat into the count.
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("limit", count));
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    // The startfrom parameter is added only when its placeholder was appended,
                    // keeping placeholders and parameters in step.
                    if (message.StartFromId != null)
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("startfrom", message.StartFromId.Value));

                    await DBUtils.ExecuteReaderAsync(dbCommand, async (x, t) =>
                    {
                        while (await x.ReadAsync(t))
                        {
                            int id = (int)x["id_message"];

                            if (!messages.TryGetValue(id, out ChatMessage msg))
                            {
                                // SpecifyKind marks the stored time as UTC without shifting its
                                // value.
                                msg = new ChatMessage()
                                {
                                    Id = id,
                                    IdConversation = idCnv,
                                    Message = x["message"] as string,
                                    MessageType = (ChatMessageType)(int)x["message_type"],
                                    Param = x["param"] as string,
                                    Time = DateTime.SpecifyKind((System.DateTime)x["time_sent"], DateTimeKind.Utc),
                                    MsgGid = x["msg_gid"] as string,
                                    ReplyOnMsgGid = x["replyon_msg_gid"] as string
                                };

                                // edited_at is nullable; DBNull leaves EditedAt unset.
                                object ea = x["edited_at"];
                                if (ea != DBNull.Value)
                                {
                                    msg.EditedAt = DateTime.SpecifyKind((System.DateTime)ea, DateTimeKind.Utc);
                                };

                                // replyon_id is read only when the reply gid is present, so a null
                                // reply gid never reaches the int cast.
                                if (msg.ReplyOnMsgGid != null)
                                    msg.ReplyOnIdMessage = (int)x["replyon_id"];

                                // A non-null forward_id marks the message as forwarded and carries
                                // the original message id.
                                object forwardId = x["forward_id"];
                                if (forwardId != DBNull.Value)
                                {
                                    msg.Forwarded = new()
                                    {
                                        OriginalMsgId = (int)forwardId
                                    };
                                }

                                // The file entry is found or created from the current row's file
                                // columns; the null-conditional leaves File unset when no entry
                                // comes back.
                                msg.File = ChatFilesManager.GetOrAddFile(id, msg.PartyNew, msg.IdConversation.Value, x)?.GetChatFileFor(null);

                                messages.Add(id, msg);
                            }

                            // Built from every row, whether the message was created on this row or
                            // earlier.
                            ChatRecipientRef recp = new()
                            {
                                IdRecipient = (int)x["participant_id"],
                                IsRead = (bool)x["is_received"],
                                IsSender = (bool)x["is_sender"],
                                Emoji = x["emoji"] as string
                            };

                            // A participant that has read the message is reported as delivered;
                            // otherwise the stored delivery status is used.
                            recp.Delivery = recp.IsRead.Value ? ChatDeliveryStatus.CDS_Read : (ChatDeliveryStatus)(int)x["delivery_status"];


                            msg.Recipients.Add(recp);
                        }
                    }, token);
                };
            }, cancellationToken);

            // One entry per message id found.
            ResponseMyMessages response = new();
            response.Messages.AddRange(messages.Values);

            return response;
        }

        //запрос списка активных чатов при включении мониторинга
        internal static async Task<ResponseChatMonitoring> GetActiveConversations(string queue, IClient client)
        {
            // Returned empty when the client has no user id, so the caller still gets a valid
            // response.
            ResponseChatMonitoring result = new();

            //Id должен быть не нулевой
            if (client.UserID == null)
                return result;

            //get queue name from queue number
            string? queueName = (PhoneSystem.Root.GetDNByNumber(queue) as Queue)?.Name;

            // parties maps a conversation id to its info; takens maps a conversation's
            // taken_by_member_id to that conversation, so the taker's recipient entry can be
            // attached once all members are read.
            Dictionary<int, ChatPartyInfo> parties = new();
            Dictionary<int, ChatPartyInfo> takens = new();

            // Member id of this client, used later to decide IsNew from that member's read flag;
            // the last matching row wins, and 0 remains when none match.
            int myId = 0;

            // Both queries run inside one ExecuteActionAsync call and share its connection.
            await DBUtils.ExecuteActionAsync(async (connDB, token) =>
            {

                //обновить все записи здесь, чтобы не прописывать для каждой конкретной конференции
                using (NpgsqlCommand dbCommand = new(@"update chat_conversation_member set is_whisperer=true 
from chat_conversation,chat_results
where chat_conversation_member.fkid_conversation = chat_conversation.id and queue_no=:queue and chat_results.fkid_conversation=chat_conversation.id and not chat_results.is_finished and type=0 and participant_no=:ext;
select chat_conversation.id as idc, chat_conversation.party, chat_conversation.queue_no, chat_conversation.taken_by_member_id, chat_conversation.public_name, chat_conversation.cnv_gid,
prt.id as participant_id, prt.participant_no, prt.participant_pbx, prt.participant_name, prt.participant_email, prt.participant_phone, prt.participant_ip, prt.user_data, prt.type, prt.is_removed, prt.is_whisperer, prt.moderator, prt.member_gid
from chat_conversation
inner join chat_results on (chat_results.fkid_conversation=chat_conversation.id)
inner join chat_conversation_member prt on (prt.fkid_conversation = chat_conversation.id)
where queue_no=:queue and not is_finished order by idc, participant_id;", connDB))
                {
                    // The batch first sets is_whisperer on this client's own member rows
                    // (participant_no equal to its user id, type 0) in every unfinished
                    // conversation of the queue, then selects, so the select already sees those
                    // rows flagged. One row comes back per conversation and member, ordered by
                    // conversation id then member id.
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("queue", queue));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));

                    await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) =>
                    {
                        while (await dr.ReadAsync(t))
                        {
                            // Rows of one conversation arrive together because of the ordering,
                            // and the dictionary lookup groups them by id.
                            int idc = (int)dr["idc"];

                            ChatPartyInfo pi;
                            if (!parties.TryGetValue(idc, out pi))
                            {
                                pi = new()
                                {
                                    IdConversation = idc,
                                    CnvGid = dr["cnv_gid"] as string,
                                    IsExternal = true,
                                    Party = dr["party"] as string,
                                    PublicName = dr["public_name"] as string,
                                    QueueNo = queue,
                                    QueueName = queueName
                                };

                                // A null taken_by_member_id means the conversation has no taker
                                // and gets no TakenBy.
                                object taken = dr["taken_by_member_id"];
                                if (taken != DBNull.Value)
                                    takens.Add((int)taken, pi);

                                parties.Add(idc, pi);
                            }

                            // CanAddUsers and CanBeDeleted are set false for every member in this
                            // view.
                            ChatRecipientEx r = new()
                            {
                                Recipient = new()
                                {
                                    IdRecipient = (int)dr["participant_id"],
                                    ExtNumber = dr["participant_no"] as string,
                                    BridgeNumber = dr["participant_pbx"] as string ?? "",
                                    Name = dr["participant_name"] as string,
                                    Email = dr["participant_email"] as string,
                                    PhoneNumber = dr["participant_phone"] as string,
                                    IpAddress = dr["participant_ip"] as string,
                                    UserData = dr["user_data"] as string,
                                    RecipientType = (ChatRecipientType)(int)dr["type"],
                                    IsModerator = (bool)dr["moderator"],
                                    MemberGid = dr["member_gid"] as string
                                },
                                IsRemoved = (bool)dr["is_removed"],
                                IsWhisperer = (bool)dr["is_whisperer"],
                                CanAddUsers = false,
                                CanBeDeleted = false
                            };

                            // Matches this client by comparing the member's extension number with
                            // the client's user id, for local members only.
                            if (r.Recipient.ExtNumber == client.UserID && r.Recipient.RecipientType == ChatRecipientType.CRT_Local)
                                myId = r.Recipient.IdRecipient.Value;

                            // Anonymous members are flagged active by their type here;
                            // GetPartyInfo flags them by a "webrtc" bridge number instead.
                            if (r.Recipient.RecipientType == ChatRecipientType.CRT_Anonymous)
                            {
                                r.IsAnonymousActive = true;
                            }

                            // Recipient fields are completed for the viewing client's DN through
                            // ChatManager.
                            ChatManager.FillRecipient(r.Recipient, client.DNHash);

                            pi.Recipients.Add(r);
                        }
                    }, token);

                    // Each taker id is looked up among the recipients of its own conversation; if
                    // it is not there, TakenBy stays null.
                    if (takens.Count > 0)
                    {
                        //fill TakenBy
                        foreach (var pi in takens)
                            pi.Value.TakenBy = pi.Value.Recipients.FirstOrDefault(x => x.Recipient.IdRecipient == pi.Key)?.Recipient;
                    }

                    // Conversations are added before their last messages are known; those without
                    // any message are dropped at the end.
                    result.Conversations.AddRange(parties.Values);
                };

                // Same grouping as in GetLastMessages: one ChatMessage per last message id, one
                // recipient per row.
                Dictionary<int, ChatMessage> messages = new();

                //последнее сообщение от участников
                using (NpgsqlCommand dbCommand = new(@"with lastmsg as (
select fkid_chat_conversation as idc, max(id_message) as lastid from chat_message where fkid_chat_conversation=ANY(:ids) group by fkid_chat_conversation
)
select idc, lastid, message, edited_at, message_type, param, time_sent, chat_participant.is_sender, chat_participant.is_received, chat_participant.delivery_status, chat_participant.emoji,
prt.id as participant_id, msg_gid, replyon_id, replyon_msg_gid, forward_id
from lastmsg
inner join chat_message on (lastid=chat_message.id_message)
inner join chat_participant on (chat_participant.fkid_message=chat_message.id_message)
inner join chat_conversation_member prt on (prt.id=chat_participant.fkid_chat_conversation_member)
order by idc;", connDB))
                {
                    // The conversation ids go in as one integer array matched with ANY, so a
                    // single query serves all conversations; an empty array matches nothing and
                    // leaves the message list empty. The CTE takes max(id_message) per
                    // conversation, the newest message of each.
                    dbCommand.Parameters.Add(new NpgsqlParameter("ids", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Integer));
                    dbCommand.Parameters["ids"].Value = parties.Keys.ToArray();

                    await DBUtils.ExecuteReaderAsync(dbCommand, async (x, t) =>
                    {
                        while (await x.ReadAsync(t))
                        {
                            // lastid is the newest id of one conversation, so each message id here
                            // belongs to exactly one conversation.
                            int id = (int)x["lastid"];

                            ChatMessage msg;
                            if (!messages.TryGetValue(id, out msg))
                            {
                                // Unlike GetLastMessages, no file is attached here and IsNew
                                // starts false.
                                msg = new()
                                {
                                    Id = id,
                                    IdConversation = (int)x["idc"],
                                    Message = x["message"] as string,
                                    Param = x["param"] as string,
                                    MessageType = (ChatMessageType)(int)x["message_type"],
                                    Time = DateTime.SpecifyKind((System.DateTime)x["time_sent"], DateTimeKind.Utc),
                                    IsNew = false,
                                    MsgGid = x["msg_gid"] as string,
                                    ReplyOnMsgGid = x["replyon_msg_gid"] as string
                                };

                                object ea = x["edited_at"];
                                if (ea != DBNull.Value)
                                {
                                    msg.EditedAt = DateTime.SpecifyKind((System.DateTime)ea, DateTimeKind.Utc);
                                };

                                if (msg.ReplyOnMsgGid != null)
                                    msg.ReplyOnIdMessage = (int)x["replyon_id"];

                                object forwardId = x["forward_id"];
                                if (forwardId != DBNull.Value)
                                {
                                    msg.Forwarded = new()
                                    {
                                        OriginalMsgId = (int)forwardId
                                    };
                                }

                                messages.Add(id, msg);
                            }

                            ChatRecipientRef recp = new()
                            {
                                IdRecipient = (int)x["participant_id"],
                                IsRead = (bool)x["is_received"],
                                IsSender = (bool)x["is_sender"],
                                Emoji = x["emoji"] as string,
                            };

                            // Only the row for this client's own member decides IsNew: unread by
                            // the client means new. For example, with myId 57, a last message
                            // whose row for member 57 has is_received false is marked new.
                            if (recp.IdRecipient == myId)
                                msg.IsNew = !recp.IsRead;

                            // Same delivery rule as for recent messages: read means delivered.
                            recp.Delivery = recp.IsRead.Value ? ChatDeliveryStatus.CDS_Read : (ChatDeliveryStatus)(int)x["delivery_status"];

                            msg.Recipients.Add(recp);
                        }
                    }, token);
                };

                // Added only after both readers have finished.
                result.Messages.AddRange(messages.Values);
            });

            // Drops conversations with no message at all. For example, conversations 5 and 8 where
            // only 5 has messages yield a result with conversation 5 alone.
            result.Conversations.RemoveAll((c) =>
            {
                return !result.Messages.Any((m) => { return m.IdConversation == c.IdConversation; });
            });

            return result;
        }


        /// <summary>
        /// Returns a copy of the subscriber list so callers can iterate it without holding the
        /// lock; a null, empty or unknown queue gives an empty array.
        /// </summary>
        internal static IEnumerable<IClient> GetMonitoringClients(string? queue)
        {
            if (string.IsNullOrEmpty(queue))
                return Array.Empty<IClient>();

            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(queue, out List<IClient> cls))
                    return cls.ToArray();
            }

            return Array.Empty<IClient>();
        }

        /// <summary>
        /// Sends one prebuilt event to every subscriber of the queue. The list is copied under the
        /// lock and notified outside it, so RemoveMonitoring, which takes the lock, can run for
        /// failing clients during the loop.
        /// </summary>
        private static void DoSendEvent(string queue, ChatMonitoringEvent evt)
        {
            if (string.IsNullOrEmpty(queue))
                return;

            IClient[] cls = Array.Empty<IClient>();

            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(queue, out List<IClient> lst))
                    cls = lst.ToArray();
            }

            if (cls.Length > 0)
            {
                // Serialized once and shared by all recipients, since the event is the same for
                // each.
                byte[] event_bytes = ClientManager.serializer.Serialize(evt);

                foreach (var client in cls)
                    if (!ClientManager.NotifyClientAsync(client, evt, event_bytes))
                    {
                        // A false result from the notify call unsubscribes the client from every
                        // queue and clears its session mark.
                        RemoveMonitoring(client);
                    }
            }
        }

        /// <summary>
        /// Per-client variant: the callback builds an event for each subscriber or returns null to
        /// skip it, and each event is serialized separately because it can differ per client.
        /// Subscribers are handled one after another, each callback awaited before the next.
        /// </summary>
        private static async Task DoSendEvent(string queue, Func<IClient, Task<ChatMonitoringEvent?>> getEvt)
        {
            if (string.IsNullOrEmpty(queue))
                return;

            IClient[] cls = Array.Empty<IClient>();

            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(queue, out List<IClient> lst))
                    cls = lst.ToArray();
            }

            if (cls.Length > 0)
            {
                foreach (var client in cls)
                {
                    // Awaited before serialization, so a callback that changes a shared message
                    // object has its changes captured for this client before the next call alters
                    // them.
                    ChatMonitoringEvent? evt = await getEvt(client);
                    if (evt != null)
                    {
                        byte[] event_bytes = ClientManager.serializer.Serialize(evt);

                        // Failure handling matches the other overload.
                        if (!ClientManager.NotifyClient(client, evt, event_bytes))
                        {
                            RemoveMonitoring(client);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the view of one unfinished conversation for a given DN, on a connection the
        /// caller supplies. Returns null when the conversation is missing or finished, since then
        /// no row is read.
        /// </summary>
        internal static async Task<ChatPartyInfo?> GetPartyInfo(NpgsqlConnection connDB, int idCnv, string queue, int iddn)
        {
            ChatPartyInfo? partyInfo = null;
            // 0 means no taker; a null taken_by_member_id leaves it at 0.
            int takenBy = 0;
            // Null when the number does not resolve to a Queue.
            string? queueName = (PhoneSystem.Root.GetDNByNumber(queue) as Queue)?.Name;

            using (NpgsqlCommand dbCommand = new NpgsqlCommand(@"select chat_conversation.party, chat_conversation.queue_no, chat_conversation.taken_by_member_id, chat_conversation.public_name, chat_conversation.cnv_gid,
prt.id as participant_id, prt.participant_no, prt.participant_pbx, prt.participant_name, prt.participant_email, prt.participant_phone, prt.participant_ip, prt.user_data, prt.is_removed, prt.is_whisperer, prt.type, prt.moderator, prt.member_gid
from chat_conversation
inner join chat_results on (chat_results.fkid_conversation=chat_conversation.id)
inner join chat_conversation_member prt on (prt.fkid_conversation = chat_conversation.id)
where chat_conversation.id=:idcnv and not is_finished order by participant_id;", connDB))
            {
                dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) =>
                {
                    while (await dr.ReadAsync(t))
                    {
                        // Conversation columns repeat on every row, so only the first row builds
                        // partyInfo; later rows only add members.
                        if (partyInfo == null)
                        {
                            partyInfo = new()
                            {
                                IdConversation = idCnv,
                                CnvGid = dr["cnv_gid"] as string,
                                IsExternal = true,
                                Party = dr["party"] as string,
                                PublicName = dr["public_name"] as string,
                                QueueNo = queue,
                                QueueName = queueName
                            };

                            object taken = dr["taken_by_member_id"];
                            if (taken != DBNull.Value)
                                takenBy = (int)taken;
                        }

                        ChatRecipientEx r = new()
                        {
                            Recipient = new()
                            {
                                IdRecipient = (int)dr["participant_id"],
                                ExtNumber = dr["participant_no"] as string,
                                BridgeNumber = dr["participant_pbx"] as string,
                                Name = dr["participant_name"] as string,
                                Email = dr["participant_email"] as string,
                                PhoneNumber = dr["participant_phone"] as string,
                                IpAddress = dr["participant_ip"] as string,
                                UserData = dr["user_data"] as string,
                                RecipientType = (ChatRecipientType)(int)dr["type"],
                                IsModerator = (bool)dr["moderator"],
                                MemberGid = dr["member_gid"] as string
                            },
                            IsRemoved = (bool)dr["is_removed"],
                            IsWhisperer = (bool)dr["is_whisperer"],
                            CanAddUsers = false,
                            CanBeDeleted = false
                        };

                        // Here anonymous members are recognised by their bridge number.
                        if (r.Recipient.BridgeNumber == "webrtc")
                        {
                            r.IsAnonymousActive = true;
                        }

                        // Filled for the DN passed in, so each caller gets recipients shaped for
                        // its own viewer.
                        ChatManager.FillRecipient(r.Recipient, iddn);

                        partyInfo.Recipients.Add(r);
                    }
                }, CancellationToken.None);
            }

            // The taker is resolved after all members are read and stays null if its member row is
            // absent.
            if (takenBy != 0 && partyInfo != null)
                partyInfo.TakenBy = partyInfo.Recipients.FirstOrDefault((x) => { return x.Recipient.IdRecipient == takenBy; })?.Recipient;

            return partyInfo;
        }

        internal static void SendCoversationClosed(string queue, AnonymousSessionClosed msg)
        {
            // The same event goes to all subscribers through the synchronous overload.
            ChatMonitoringEvent evt = new() { OnCloseConversation = msg };
            DoSendEvent(queue, evt);
        }

        internal static async Task SendConversationChanged(string queue, ResponseConversationInfo msg)
        {
            await DoSendEvent(queue, (IClient client) =>
            {
                // The shared msg is refilled for each client before its event is returned; this
                // works because DoSendEvent serializes each client's event before calling the
                // callback for the next client.
                foreach (var recep in msg.Conversation.Recipients)
                    ChatManager.FillRecipient(recep.Recipient, client.DNHash);

                return Task.FromResult<ChatMonitoringEvent?>(new ChatMonitoringEvent() { OnConversationChanged = msg });
            });
        }

        internal static async Task SendMessageEvent(string queue, ChatMessage msg)
        {
            await DoSendEvent(queue, (IClient client) =>
            {
                // IsNew is true when the sender is not this client or the sender has a bridge
                // number. For example, a message from extension 101 with an empty bridge number
                // reaches client 101 with IsNew false and client 102 with IsNew true.
                msg.IsNew = msg.SenderNumber != client.UserID || !string.IsNullOrEmpty(msg.SenderBridgeNumber) ? true : false;

                return Task.FromResult<ChatMonitoringEvent?>(new ChatMonitoringEvent() { OnNewMessage = msg });
            });
        }

        internal static async Task SendTakenOver(string queue, int idCnv, NpgsqlConnection connDb)
        {
            // Reads the conversation again for each subscriber, shaped for that subscriber's DN;
            // subscribers are handled in sequence, so this method does not run two reads on the
            // caller's connection at once.
            await DoSendEvent(queue, async (IClient client) =>
            {
                ChatMonitoringEvent evt = new() { OnConversationChanged = new() { Conversation = await GetPartyInfo(connDb, idCnv, queue, client.DNHash), IsNew = false } };
                // A finished or missing conversation gives null info, and that subscriber is
                // skipped.
                return evt.OnConversationChanged.Conversation == null ? null : evt;
            });
        }

        internal static void SendTransferred(string queue, NotificationChatTransferred msg)
        {
            // The transferred party info is passed as is, identical for every subscriber.
            ChatMonitoringEvent evt = new() { OnConversationChanged = new() { Conversation = msg.PartyInfo, IsNew = false } };
            DoSendEvent(queue, evt);
        }

        internal static async Task SendTyping(string queue, ChatTyping msg, string exceptClient)
        {
            ChatMonitoringEvent evt = new() { OnTyping = msg };
            // The client whose user id equals exceptClient gets no event, so the typist is not
            // told of their own typing; everyone else gets the same event object.
            await DoSendEvent(queue, (IClient client) => { return client.UserID == exceptClient ? Task.FromResult<ChatMonitoringEvent?>(null) : Task.FromResult<ChatMonitoringEvent?>(evt); });
        }

        //отправить сообщения в конференцию - только по требованию из QM модуля
        internal static async Task<IExtensible> WhisperToConversation(RequestWhisperMessage request, IClient client, CancellationToken token)
        {
            // Only extension sessions with a user id can whisper, and the conversation id is
            // required.
            if (client.Session?.ClientType != ClientTypes.Extension || !request.IdConversation.HasValue || client.UserID == null)
                return Acknowledges.NoPermission();

            string message = request.Message;

            int idCnv = request.IdConversation.Value;
            //по имени файла проверяем запрещенные расширения
            if (!string.IsNullOrEmpty(request.FileName))
            {
                // The extension is compared in lower case against the blocked list.
                string ext = ChatFilesManager.GetFileExtension(request.FileName).ToLowerInvariant();
                if (string.IsNullOrEmpty(message)) //стандартное сообщение в случае отправки файла
                    message = "File " + request.FileName;
                if (ChatFilesManager.InvalidFileExtensions.Contains(ext))
                    return Acknowledges.InvalidValueCustom("Name", "File is blocked. File with this file extension is not supported.");
            }

            // Filled by the lookup inside the database action; resp carries any refusal out of the
            // lambda, since a return inside it only ends the lambda.
            string? queue = null, party = null;
            int? qmId = null;
            bool? qmRemoved = null, qmWhisperer = null;
            ResponseAcknowledge? resp = null;
            // Set when this manager is inserted as a new member, which later triggers
            // conversation-changed notifications.
            bool partyChanged = false;
            string? senderName = "";
            string? cnvGid = null;

            // Lookup, permission check and optional member insert share one connection.
            await DBUtils.ExecuteActionAsync(async (connDB, token2) =>
            {
                //проверить, что у чата указанная очередь и он активный
                using (NpgsqlCommand dbCommand = new NpgsqlCommand("select chat_conversation.party, chat_conversation.queue_no, qm.id as qmid, qm.is_removed, qm.is_whisperer, cnv_gid" + @"
from chat_conversation
inner join chat_results on (chat_results.fkid_conversation=chat_conversation.id)
left outer join chat_conversation_member qm on (qm.fkid_conversation=chat_conversation.id and qm.participant_no=:qmext and qm.participant_pbx='')
where chat_conversation.id=:idcnv and not is_finished;", connDB))
                {
                    // The left outer join returns the conversation even when this manager has no
                    // local member row (empty participant_pbx), leaving qmid, is_removed and
                    // is_whisperer null. No row at all means the conversation is missing or
                    // finished.
                    dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                    dbCommand.Parameters.Add(new NpgsqlParameter<string>("qmext", client.UserID));
                    await DBUtils.ExecuteReaderAsync(dbCommand, async (x, t) =>
                    {
                        while (await x.ReadAsync(t))
                        {
                            // Values from the last row read are kept.
                            party = x["party"] as string;
                            queue = x["queue_no"] as string;
                            cnvGid = x["cnv_gid"] as string;
                            object qmid = x["qmid"];
                            if (qmid != DBNull.Value)
                                qmId = (int)qmid;

                            qmid = x["is_removed"];
                            if (qmid != DBNull.Value)
                                qmRemoved = (bool)qmid;

                            qmid = x["is_whisperer"];
                            if (qmid != DBNull.Value)
                                qmWhisperer = (bool)qmid;

                        }
                    }, token2);
                };

                // queue stays null when no row came back.
                if (queue == null)
                {
                    resp = Acknowledges.InvalidOperation($"Cannot find active conversation with id={idCnv}");
                    return;
                }

                //проверка разрешения
                lock (_subscriptions)
                {
                    // Permission here comes from the subscription map, not from the session mark:
                    // the client must be subscribed to this conversation's own queue.
                    if (!_subscriptions.TryGetValue(queue, out List<IClient> cls) || !cls.Contains(client))
                    {
                        resp = Acknowledges.NoPermission("You are not monitoring queue " + queue);
                        return;
                    }
                }

                //если получатель не был упомянут в диалоге (чат без участия в нем QM)
                if (qmId == null)
                {
                    // The manager's extension is resolved to get a display name for the new member
                    // row; a missing extension sets a refusal and stops the action.
                    ObjectModel.InvokeOnDNType<Extension>(client.UserID, (ext) =>
                    {
                        if (ext == null)
                        {
                            resp = Acknowledges.ExtensionNotFound(client.UserID);
                            return;
                        }

                        senderName = ClientManager.GetExtName(ext);
                    });

                    if (resp != null) return;

                    //добавляем получателя в чат
                    using (NpgsqlCommand dbCommand = new NpgsqlCommand("insert into chat_conversation_member (fkid_conversation, participant_no, group_no, participant_pbx, participant_name, participant_email,participant_phone,participant_ip,conversation_name,is_removed,is_whisperer,type,moderator,member_gid) values (:idcnv, :ext, :grpno, '', :name, '', '', '', '',true,true,0,true,:gid) returning id;", connDB))
                    {
                        // The new member row gets is_removed, is_whisperer and moderator set true,
                        // type 0, an empty bridge number, the queue number as group and a new
                        // random gid.
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", idCnv));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("ext", client.UserID));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("grpno", queue));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("name", senderName));
                        dbCommand.Parameters.Add(new NpgsqlParameter<string>("gid", Guid.NewGuid().ToString("N")));

                        // returning id yields the new member id; a null result is treated as a
                        // failure.
                        object execres = await dbCommand.ExecuteScalarAsync(token);
                        if (execres != null)
                        {
                            qmId = (int)execres;
                            partyChanged = true;
                        }
                        else
                            resp = Acknowledges.InvalidOperation();
                    }
                }
            }, token);

            // Returns any refusal set inside the database action.
            if (resp != null) return resp;

            ChatFilesManager.ChatFileRunTime? cfrt = null;
            if (!string.IsNullOrEmpty(request.FileName))
            {
                // The file entry starts with size 0; session id, file name and party are asserted
                // non-null here.
                cfrt = new ChatFilesManager.ChatFileRunTime(client.Session!.SessionID, request.FileName!, party!, idCnv)
                {
                    Size = 0
                }; //размер заполнится позже
            }

            // The whisper has this manager as sender with an empty bridge number and a fresh
            // message gid.
            ChatMessage chatMessage = new()
            {
                IdConversation = idCnv,
                Message = message,
                SenderNumber = client.UserID,
                SenderBridgeNumber = "",
                PartyNew = party,
                MessageType = ChatMessageType.CMT_Whisper,
                MsgGid = Guid.NewGuid().ToString("N")!,
                CnvGid = cnvGid,
                ReplyOnIdMessage = request.ReplyOnIdMessage
            };

            // The manager is listed as sender by member id, so the stored message records who
            // whispered.
            if (qmId != null)
            {
                chatMessage.Recipients.Add(new ChatRecipientRef()
                {
                    IdRecipient = qmId,
                    IsSender = true
                });
            }

            //отправить в конференцию
            var (idMessage, resp2, recipients, _) = await ChatManager.SendChatToConversation(chatMessage, queue, token, cfrt, " and type=0");

            // The send outcome becomes the response unless a later step replaces it.
            resp = resp2;

            if (resp.Success == true)
            {
                // The stored id is set only on success, so events carry it.
                chatMessage.Id = idMessage;

                // Finds the manager's own entry among the conversation's recipients, matched as
                // local (no bridge number) with the same extension number; without it the whisper
                // is refused.
                var recp = recipients?.FirstOrDefault((x) => { return x.Value.ExtNumber == client.UserID && string.IsNullOrEmpty(x.Value.BridgeNumber); });
                if (recp?.Value == null)
                    return Acknowledges.NoPermission();

                //нужно оповещать других участников
                if (partyChanged && recipients != null)
                {
                    // When the manager was just added, every other non-removed member that is
                    // logged in gets refreshed conversation info. The info is built once for the
                    // first logged-in client of that extension and sent to all its clients.
                    foreach (var kv in recipients)
                    {
                        if (kv.Key != recp.Value.Key && !kv.Value.IsRemoved) // новый появился, надо оповестить остальных
                        {
                            IClient[] exts = ClientManager.FindLoggedInClient(kv.Value.ExtNumber);
                            if (exts.Length > 0)
                            {
                                IClient? v = exts.FirstOrDefault();
                                ChatPartyInfo? partyInfo = await ChatManager.ChatPartyInfoById(kv.Value.ExtNumber, idCnv, v == null ? 0 : v.DNHash, v, token);
                                if (partyInfo != null)
                                {
                                    ResponseConversationInfo resp3 = new() { Conversation = partyInfo, IsNew = false };
                                    var resp_bytes = ClientManager.serializer.Serialize(resp3);

                                    exts.NotifyClientsAsync(resp3, resp_bytes);
                                }
                            }
                        }
                    }

                    // Clients monitoring the queue then get the same refresh through
                    // SendConversationChanged.
                    if (queue != null)
                    {
                        ChatPartyInfo? partyInfo = await ChatManager.ChatPartyInfoById(client.UserID, idCnv, 0, client, token);
                        if (partyInfo != null)
                        {
                            ResponseConversationInfo resp3 = new() { Conversation = partyInfo, IsNew = false };
                            await SendConversationChanged(queue, resp3);
                        }
                    }
                }

                // Members are told of the whisper, with the manager's own recipient key passed
                // along.
                if (recipients != null)
                    ClientManager.SendWhisperNotifications(chatMessage, recipients, recp.Value.Key, cfrt);

                chatMessage.IsNew = false; //повторно не высылаем
                if (queue != null)
                {
                    await SendMessageEvent(queue, chatMessage); //отправить событие всем клиентам

                    //Только после того, как отправили нотифай всем участникам конференции, запускаем бекграунд-таск на обработку файла
                    if (cfrt != null)
                    {
                        // Progress updates go to the clients monitoring the queue at this moment.
                        cfrt.NotifyAboutProgress(QueueChatMonitoring.GetMonitoringClients(queue));
                        // With a file attached, the response comes from the file-finishing step
                        // instead of the send result.
                        return ChatFilesManager.FinishSending(cfrt, client);
                    }
                }
            }

            // Without a file, the send result is returned, whether or not it succeeded.
            return resp;
        }

        //запрос списка событий конференции - только по требованию из QM модуля
        internal static async Task<IExtensible> GetEvents(IClient client, RequestGetQMConversationEvents request)
        {
            //проверяем подписку
            if (string.IsNullOrEmpty(client.Session?["QM_MONITOR"] as string) || !request.IdConversation.HasValue)
                return Acknowledges.NoPermission();

            //определить очередь конференции
            string cnvQueue = await DBUtils.ExecuteScalarWithParamsAsync("select queue_no from chat_conversation where id=:id", [new NpgsqlParameter<int>("id", request.IdConversation.Value)], CancellationToken.None) as string;
            // Permission follows GetLastMessages: any monitoring mark on the session plus manager
            // rights on the conversation's own queue.
            if (string.IsNullOrEmpty(cnvQueue))
                return Acknowledges.NoPermission("conversation doesn't belong to any Queue");

            //проверка разрешения
            ResponseAcknowledge permResp = ObjectModel.InvokeOnDNType<ResponseAcknowledge, DN>(cnvQueue, (dn) =>
            {
                if (dn is Queue q)
                {
                    if (!ClientManager.AllQueues.IsManagerOf(q, client.DNHash))
                        return Acknowledges.NoPermission("You are not a manager of the queue");
                    return null;
                }
                else
                    return Acknowledges.NoPermission();
            });

            if (permResp != null) return permResp;

            // Offset and limit are appended only when requested, with values bound as parameters;
            // string.Format puts the text into the query's {0} slot. For example, Offset 20 and
            // Count 10 give "offset :offset limit :count" after the descending order, returning
            // the 21st to 30th newest events.
            string query = "";
            if (request.Offset != null)
                query += " offset :offset";

            if (request.Count != null)
                query += " limit :count";

            // Selects the conversation's first message plus messages of type 1, 2, 4, 5 or 10,
            // newest first, each with its sending member joined through the participant row
            // flagged is_sender.
            query = string.Format(@"with firstmsg as (
select id_message from chat_message 
where fkid_chat_conversation=:idcnv order by id_message,1 limit 1
)
select id_message, message_type, time_sent, message, 
sender.id as id_sender, sender.participant_no as sender_no, sender.participant_pbx as sender_pbx, sender.participant_name as sender_name, sender.participant_email as sender_email, sender.user_data as sender_user_data, sender.type as sender_type,
sender.participant_phone as sender_phone, sender.participant_ip as sender_ip, sender.moderator as sender_moderator, sender.member_gid
from chat_message
left join chat_participant cpsender on (cpsender.fkid_message=id_message and cpsender.is_sender)
left join chat_conversation_member sender on (cpsender.fkid_chat_conversation_member = sender.id)
where fkid_chat_conversation=:idcnv and (id_message=(select id_message from firstmsg) or (message_type=1 or message_type=2 or message_type=4 or message_type=5 or message_type=10))
order by id_message DESC {0};",
 query);

            ResponseConversationEvents resp = new();

            // The conversation id, offset and count are passed to MyPhoneWatcher with the logger
            // for the span of the query.
            using (var w = new MyPhoneWatcher(Log, "GetEvents(cnvid={0}, from={1}, count={2})", request.IdConversation, request.Offset, request.Count))
            {
                await DBUtils.ExecuteActionAsync(async (connDB, token) =>
                {
                    using (NpgsqlCommand dbCommand = new(query,
                        connDB))
                    {
                        // idcnv appears in both the CTE and the outer filter and binds to both
                        // through one named parameter.
                        dbCommand.Parameters.Add(new NpgsqlParameter<int>("idcnv", request.IdConversation.Value));

                        // Offset and count are bound as long to match the appended placeholders.
                        if (request.Offset != null)
                            dbCommand.Parameters.Add(new NpgsqlParameter<long>("offset", request.Offset.Value));
                        if (request.Count != null)
                            dbCommand.Parameters.Add(new NpgsqlParameter<long>("count", request.Count.Value));

                        await DBUtils.ExecuteReaderAsync(dbCommand, async (dr, t) =>
                        {
                            while (await dr.ReadAsync(t))
                            {
                                // Each row becomes one event, with its sender when one is recorded.
                                ConversationEvent evt = new()
                                {
                                    IdMessage = (int)dr["id_message"],
                                    Message = dr["message"] as string,
                                    MessageType = (ChatMessageType)(int)dr["message_type"],
                                    TimeSent = DateTime.SpecifyKind((System.DateTime)dr["time_sent"], DateTimeKind.Utc),
                                    Sender = dr["id_sender"] == DBNull.Value ? null : new()
                                    {
                                        IdRecipient = (int)dr["id_sender"],
                                        ExtNumber = dr["sender_no"] as string,
                                        BridgeNumber = dr["sender_pbx"] as string,
                                        Name = dr["sender_name"] as string,
                                        Email = dr["sender_email"] as string,
                                        UserData = dr["sender_user_data"] as string,
                                        PhoneNumber = dr["sender_phone"] as string,
                                        IpAddress = dr["sender_ip"] as string,
                                        RecipientType = (ChatRecipientType)(int)dr["sender_type"],
                                        IsModerator = (bool)dr["sender_moderator"],
                                        MemberGid = dr["member_gid"] as string
                                    }
                                };

                                // The sender is filled for the requesting client's DN, as
                                // elsewhere.
                                if (evt.Sender != null)
                                    ChatManager.FillRecipient(evt.Sender, client.DNHash);

                                resp.Events.Add(evt);
                            }
                        }, token);
                    };
                });
            }

            // Events are returned in query order, newest first.
            return resp;
        }
    }
}
