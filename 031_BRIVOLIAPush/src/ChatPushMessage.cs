/*
 * What a chat push tells the extension's devices: the sender, the text, the conversation and
 * message ids, an optional file, and the unread counters. The counters are lazy: they are read
 * only when a device's message is built.
 */
using System;

namespace _BRIVOLIA.Push
{
    public class ChatPushMessage
    {
        public ChatPushMessage(Lazy<object> unreadMessages, Lazy<uint> newMessagesCount, Lazy<uint> newConversationsCount, Lazy<uint> newMessagesInConversation)
        {
            UnreadMessages = unreadMessages;
            NewMessagesCount = newMessagesCount;
            NewConversationsCount = newConversationsCount;
            NewMessagesInConversation = newMessagesInConversation;
        }

        public Lazy<object> UnreadMessages { get; }
        public Lazy<uint> NewMessagesCount { get; }
        public Lazy<uint> NewConversationsCount { get; }
        public Lazy<uint> NewMessagesInConversation { get; }
        public string ExtNumber { get; set; }
        public string Message { get; set; }
        public string FromNumber { get; set; }
        public string FromName { get; set; }
        public int IdCnv { get; set; }
        public int IdMessage { get; set; }
        public string ImageUrl { get; set; }
        public bool PhonebookLastFirst { get; set; }
        public int ChatMessageType { get; set; }
        public string PreviewUrl { get; set; }
        public int? FileType { get; set; }
        public long? FileSize { get; set; }
        public int? DurationMs { get; set; }
    }
}
