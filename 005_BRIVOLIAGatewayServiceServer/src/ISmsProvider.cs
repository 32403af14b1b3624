/*
 * Declares the contract each messaging provider implements and the factory that returns a provider
 * by name. A provider handles inbound provider data and outbound messages, typing indicators,
 * message edits and read receipts.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.GatewayService.Server
{
    public interface ISmsProviderFactory
    {
        ISmsProviderService GetService(string name);
    }

    public interface ISmsProviderService
    {
        Task<string> OnMessageFromProvider(ExternalLine provider, JObject data);
        Task<string> SendMessage(ChatMessage message, ChatPartyInfo cnv, ChatRecipientEx receiver);
        string Name { get; }
        Task OnChatTyping(ChatPartyInfo cnv, ChatRecipient recipient);
        Task OnMessageUpdated(ChatPartyInfo cnv, NotificationChatMessageChanged updated, ChatRecipient recipient);
        Task SendRead(ChatPartyInfo cnv, string messageId, ChatRecipient recipient);
    }
}
