/*
 * Data holders for a chat conversation. A conversation has a queue extension, a close time,
 * participants and messages. Each message carries its sender and type, and each participant
 * carries contact details and a type.
 */
using System;
using System.Collections.Generic;

namespace Integration.Crm.ChatJournaling
{
    internal class ChatConversation
    {
        public int ID { get; set; }
        public string QueueExtension { get; set; }
        public DateTimeOffset ClosedAt { get; set; }

        /// <summary>
        /// The lists start empty and can only be replaced inside the class, so callers add to them
        /// instead of swapping them.
        /// </summary>
        public List<ChatParticipant> ChatParticipants { get; private set; } = new List<ChatParticipant>();
        public List<ChatMessage> ChatMessages { get; private set; } = new List<ChatMessage>();
    }

    internal class ChatMessage
    {
        internal ChatMessage(DateTime messageDt, string message, string senderName, string senderNumber, int messageType)
        {
            MessageDt = messageDt;
            Message = message;
            // Falls back to the sender number and then to "No Name". Example: an empty name with
            // number "200" gives "200".
            SenderName = string.IsNullOrEmpty(senderName) ? (string.IsNullOrEmpty(senderNumber) ? "No Name" : senderNumber) : senderName;
            SenderNumber = senderNumber;
            MessageType = messageType;
        }

        public DateTime MessageDt { get; private set; }
        public string Message { get; private set; }
        public string SenderName { get; private set; }
        public string SenderNumber { get; private set; }
        public int MessageType { get; private set; }
    }

    internal class ChatParticipant
    {
        /// <summary>
        /// All values are set here and cannot change later, because every setter is private.
        /// </summary>
        internal ChatParticipant(string number, string pbx, string name, string email, string phone, string userData, ChatParticipantTypes type)
        {
            Number = number;
            Pbx = pbx;
            Name = name;
            Email = email;
            Phone = phone;
            UserData = userData;
            Type = type;
        }

        public string Number { get; private set; }
        public string Pbx { get; private set; }
        public string Name { get; private set; }
        public string Email { get; private set; }
        public string Phone { get; private set; }
        public string UserData { get; private set; }
        public ChatParticipantTypes Type { get; private set; }
    }
}
