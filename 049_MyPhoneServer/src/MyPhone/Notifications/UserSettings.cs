/*
 * Keeps a user's chat-blocked list as protobuf field 1 and defines value equality, a matching hash
 * and readable text over that list, so two settings compare by their entries in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPhone.Notifications
{
    using global::ProtoBuf;

    [global::ProtoBuf.ProtoContract(Name = @"UserSettings")]
    public class UserSettings : global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// Readonly with no setter, so callers and the serializer fill this one list rather than
        /// replacing it.
        /// </summary>
        private readonly global::System.Collections.Generic.List<string> _ChatBlockedUsers = new global::System.Collections.Generic.List<string>();
        [global::ProtoBuf.ProtoMember(1, Name = @"ChatBlockedUsers", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<string> ChatBlockedUsers { get { return _ChatBlockedUsers; } }

        private global::ProtoBuf.IExtension extensionObject;
        public override bool Equals(object obj)
        {
            UserSettings us = obj as UserSettings;
            // Order matters: [a,b] and [b,a] are unequal, and null or another type gives false.
            return us != null && this.ChatBlockedUsers.SequenceEqual(us.ChatBlockedUsers);
        }

        public override int GetHashCode()
        {
            // An empty list hashes to the type's hash alone; adding each index usually makes
            // swapped entries hash differently.
            int result = typeof(UserSettings).GetHashCode();
            int i = 0;
            foreach (string blockedUser in this.ChatBlockedUsers)
            {
                result ^= blockedUser.GetHashCode() + (i++);
            }
            return result;
        }

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);

        public override string ToString()
        {
            // A list of a and b gives "Blocked users: a,b".
            return "Blocked users: " + string.Join(",", this.ChatBlockedUsers);
        }
    }
}
