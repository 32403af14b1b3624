/*
 * Loads one user's chat messages from a reader that returns one row per message and participant
 * pair, and marks the user's undelivered incoming messages as delivered. Rows for the same message
 * are merged into one ChatMessage. Participants are cached once across all messages, so every
 * message shares the same ChatRecipient instance for a participant. After reading, the delivered
 * ids are saved through SetDelivered, grouped by sender and conversation, and pushed to each
 * sender, who is not removed, as one status notification per conversation.
 */
namespace MyPhoneServer.Common
{
    using MyPhone.Notifications;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using LoggerNet;
    using GenericUtilsNet;
    using System.Linq;
    using System.Data.Common;
    using System.Threading;

    static partial class ChatManager
    {
        /// <summary>
        /// Appends to result rather than replacing it. The prms value must be a string naming the
        /// reading user as extension, optionally followed by '@' and a bridge id.
        /// </summary>
        private static async Task ReadMyMessages(DbDataReader dr, List<ChatMessage> result, object prms, CancellationToken token)
        {
            if (prms is not string s)
                throw new ArgumentNullException(nameof(prms));

            // For "101@x" ext is "101" and cid is "x". For "101" or "101@", cid becomes "", which
            // must match the participant's BridgeNumber exactly in the byme check below.
            var _ = s.Split('@', StringSplitOptions.RemoveEmptyEntries);
            string ext = _[0];
            string cid = _.Length > 1 ? _[1] : "";
            Dictionary<int, ChatMessage> messages = [];
            Dictionary<int, List<int>> deliveringMessages = [];
            // Overwritten by every new message. The notifications below take the conversation of
            // each delivered message from that message instead.
            int id_conversation = 0;
            string cnv_gid = null;
            ChatRecipientRef myRecipient = null;

            Dictionary<int, ChatRecipientEx> recipientMap = [];

            while (await dr.ReadAsync(token))
            {
                try
                {
                    int id_message = (int)dr["id_message"];

                    ChatMessage msg;

                    // Only the first row of each message builds it. Later rows for the same id
                    // only add recipient data.
                    if (!messages.TryGetValue(id_message, out msg))
                    {
                        id_conversation = (int)dr["id_conversation"];
                        cnv_gid = dr["cnv_gid"] as string;
                        msg = new ChatMessage
                        {
                            Id = id_message,
                            IdConversation = id_conversation,
                            CnvGid = cnv_gid,
                            Time = (MyPhone.Notifications.DateTime)System.DateTime.SpecifyKind((System.DateTime)dr["time_sent"], DateTimeKind.Utc),
                            Message = dr["message"] as string,
                            MessageType = (ChatMessageType)(int)dr["message_type"],
                            Param = dr["param"] as string,
                            Party = dr["party"] as string,
                            IsAnonymousActive = (bool)dr["is_active"],
                            MsgGid = dr["msg_gid"] as string,
                            ReplyOnMsgGid = dr["replyon_msg_gid"] as string,
                        };
                        
                        var editedAt = dr["edited_at"];

                        if (editedAt != DBNull.Value)
                        {
                            msg.EditedAt = (MyPhone.Notifications.DateTime)System.DateTime.SpecifyKind((System.DateTime)editedAt, DateTimeKind.Utc);
                        }

                        if (msg.ReplyOnMsgGid != null)
                        {
                            // A reply gid is expected to come with a non-null replyon_id.
                            // Otherwise the cast throws and the catch below skips the rest of this
                            // row.
                            msg.ReplyOnIdMessage = (int)dr["replyon_id"];
                        }

                        var forwardId = dr["forward_id"];

                        if (forwardId != DBNull.Value)
                        {
                            msg.Forwarded = new ForwardInfo { OriginalMsgId = (int?)forwardId };
                        }

                        // The original party is kept in PartyNew before it is blanked below, and
                        // the file lookup uses that unblanked value.
                        msg.PartyNew = msg.Party;

                        msg.File = ChatFilesManager.GetOrAddFile(id_message, msg.PartyNew, id_conversation, dr)?.GetChatFileFor(null);

                        // A party with exactly one colon is cleared for clients, for example
                        // "pbx1:42". A value with none or with two colons is left as it is.
                        if (msg.Party?.Count(x => x == ':') == 1) // pbx1:id_user
                        {
                            msg.Party = "";
                        }
                        messages.Add(id_message, msg);
                    }

                    int id_participant = (int)dr["participant_id"];

                    ChatRecipientRef recipient = new()
                    {
                        IdRecipient = id_participant,
                        IsRead = (bool)dr["is_received"],
                        IsSender = (bool)dr["is_sender"],
                        Delivery = (bool)dr["is_received"] ? ChatDeliveryStatus.CDS_Delivered : (ChatDeliveryStatus)(int)dr["delivery_status"],
                        MemberGid = dr["member_gid"] as string,
                        Emoji = (dr["emoji"] as string) // can be null for openlines and pbx1
                    };

                    ChatRecipientEx recipientEx;

                    // Filled once per participant id across all messages, so name, type and
                    // removal flag come from that participant's first row.
                    if (!recipientMap.TryGetValue(id_participant, out recipientEx))
                    {
                        recipientEx = new ChatRecipientEx
                        {
                            Recipient = new ChatRecipient
                            {
                                IdRecipient = id_participant,
                                ExtNumber = dr["participant_no"] as string,
                                BridgeNumber = dr["participant_pbx"] as string,
                                Name = dr["participant_name"] as string,
                                RecipientType = (ChatRecipientType)(int)dr["type"],
                                IsModerator = (bool)dr["moderator"],
                                MemberGid = recipient.MemberGid,
                            },
                            IsRemoved = (bool)dr["is_removed"]
                        };
                        recipientMap.Add(id_participant, recipientEx);
                    }

                    // set isread
                    bool byme = (recipientEx.Recipient.ExtNumber == ext) && (recipientEx.Recipient.BridgeNumber == cid) && (recipientEx.IsRemoved == false);

                    // Only this user's own non-sender rows that are still CDS_Creating are
                    // switched to delivered. They are collected under the user's participant id
                    // for the SetDelivered call below.
                    if (byme && recipient.IsSender != true && recipient.Delivery == ChatDeliveryStatus.CDS_Creating)
                    {
                        recipient.Delivery = ChatDeliveryStatus.CDS_Delivered;

                        if (!deliveringMessages.TryGetValue(id_participant, out List<int> deliveryList))
                        {
                            deliveryList = [];
                            deliveringMessages.Add(id_participant, deliveryList);
                        }

                        deliveryList.Add(id_message);

                        // Keeps the first row marked; it tells below whether anything was marked.
                        myRecipient ??= recipient; // only for blank (first) messages
                    }

                    if (recipient.IsSender == true)
                    {
                        // sender is always user/ext

                        msg.SenderNumber = recipientEx.Recipient.ExtNumber;
                        msg.SenderBridgeNumber = recipientEx.Recipient.BridgeNumber;
                        msg.SenderName = recipientEx.Recipient.Name;
                        if (byme)
                        {
                            // Messages the user sent are never new for them.
                            msg.IsNew = false;
                        }
                    }
                    else if (byme)
                    {
                        // The user's own row takes priority and replaces any other participant set
                        // earlier as Recipient.
                        msg.IsNew = !recipient.IsRead;
                        msg.Recipient = recipientEx.Recipient;
                    }
                    else
                    {
                        // Otherwise the first non-sender participant seen becomes Recipient.
                        msg.Recipient ??= recipientEx.Recipient;
                    }

                    // Removed participants are left out unless they sent the message.
                    if (recipient.IsSender == true || recipientEx.IsRemoved == false)
                        msg.Recipients.Add(recipient);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole read. Any other error only drops the remaining
                    // steps of this row, and the loop carries on.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                }
            }

            result.AddRange(messages.Values);

            // Runs only if at least one message was marked delivered by this read.
            if (myRecipient != null) // clear mark (send notification to sender)
            {
                foreach (var deliverItem in deliveringMessages)
                {
                    // Each call gets one participant id with all of its message ids.
                    await SetDelivered(deliverItem.Value, deliverItem.Key);
                }

                Dictionary<(ChatRecipient Recipient, int? IdConversation), NotificationChatMessageStatus> mapStatus = [];

                foreach (var (idMe, idMsg) in deliveringMessages.SelectMany(x => x.Value.Select(m => (x.Key, m))))
                {
                    var sender = messages[idMsg].Recipients.FirstOrDefault(x => x.IsSender == true);

                    // Matches only when a sender row exists and its IdRecipient holds an int.
                    if (sender is { IdRecipient: int idr })
                    {
                        var exOfSender = recipientMap[idr];
                        if (exOfSender.IsRemoved != true)
                        {
                            // Keyed on the shared ChatRecipient from recipientMap and the
                            // message's conversation. Several messages from the same sender in
                            // one conversation therefore gather into one status, with
                            // IdMessage and MsgGid filled in the same order.
                            var statusKey = (exOfSender.Recipient, messages[idMsg].IdConversation);
                            if (!mapStatus.TryGetValue(statusKey, out NotificationChatMessageStatus status))
                            {
                                status = new NotificationChatMessageStatus
                                {
                                    RecipientStatus = messages[idMsg].Recipients.FirstOrDefault(x => x.IdRecipient == idMe) ?? myRecipient,
                                    IdConversation = messages[idMsg].IdConversation,
                                    CnvGid = messages[idMsg].CnvGid,
                                    SenderGid = sender.MemberGid,
                                };
                                mapStatus.Add(statusKey, status);
                            }
                            status.IdMessage.Add(idMsg);
                            status.MsgGid.Add(messages[idMsg].MsgGid);
                        }
                    }
                }
                // Sends one notification per sender and conversation, addressed by that sender's
                // member gid, extension and bridge number.
                mapStatus.AsyncParallelForEach(x => ClientManager.NotifySenderAboutDelivery(x.Key.Recipient.MemberGid, x.Key.Recipient.ExtNumber, x.Key.Recipient.BridgeNumber, x.Value));
            }
        }
    }
}
