/*
 * The conversation a client's session is in: kept under the session key "Conversation", where
 * UpdateLiveChatUser (ChatManager.LiveChatUser.cs) reads it back; and the gateway service's client, to which
 * chat for outside channels is also sent (ClientManager.Notify.cs).
 */
using MyPhone.Notifications;

namespace MyPhoneServer.Common;

static partial class ChatManager
{
    /// <summary>The client of the gateway service that relays chat to outside channels, when one is logged in (else null): the one its log-in sets.</summary>
    internal static IClient _gatewayService => ClientManager._gatewayService;

    internal static void SetCurrentConversation(IClient client, ChatPartyInfo conversation)
    {
        if (client?.Session != null)
            client.Session["Conversation"] = conversation;
    }
}
