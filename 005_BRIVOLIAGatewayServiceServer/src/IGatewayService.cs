/*
 * Declares the gateway's service contract: trunk lookup, resolving the chat party and recipient
 * for a message, closing conversations, and passing requests to the phone system, plus connection
 * state and change events.
 */
using System;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using MyPhone.Notifications;

namespace _BRIVOLIA.GatewayService.Server
{
    public interface IGatewayService
    {
        event EventHandler OnChatTruncated;
        event EventHandler<string> OnProviderUpdated;

        ExternalLine GetTrunkByTypeAndNumber(string type, string number);
        Task<(ChatPartyInfo, ChatRecipientEx)> GetContext(ExternalLine provider, string type, string src, string dest, Func<Task<string>> userData = null, bool dontCreate = false);
        void CloseConversation(int cnvId);
        Task<IExtensible> RequestAsync(IExtensible request);
        string ChannelUri { get; }
        string SessionId { get; }
        bool IsConnected { get; }
    }
}
