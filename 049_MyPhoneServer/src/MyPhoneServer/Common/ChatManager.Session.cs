/*
 * The conversation a client's session is in: kept under the session key "Conversation", where
 * UpdateLiveChatUser (ChatManager.20.cs) reads it back.
 */
using MyPhone.Notifications;

namespace MyPhoneServer.Common;

static partial class ChatManager
{
    internal static void SetCurrentConversation(IClient client, ChatPartyInfo conversation)
    {
        if (client?.Session != null)
            client.Session["Conversation"] = conversation;
    }
}
