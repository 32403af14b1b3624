/*
 * Sends a conference's participant list as one protobuf-net message made of an Action (tag 1) and
 * repeated ConferenceParticipant entries (tag 2). Items is a get-only, readonly list created with
 * the object. Deserialization appends to it instead of replacing it, and ToString reads it to
 * print one line per participant.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace MyPhone.Notifications
{
	[global::ProtoBuf.ProtoContractAttribute(Name = @"ConferenceParticipants")]
    public partial class ConferenceParticipants : global::ProtoBuf.IExtensible
    {
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("Conference Participants:");
            // Writes one indented line per entry as "Id:[Number] DisplayName Status". An empty
            // list still yields the header line.
            foreach (var p in Items)
            {
                b.AppendFormat("    {0}:[{1}] {2} {3}", p.Id, p.Number, p.DisplayName, p.Status);
                b.AppendLine();
            }
            return b.ToString();
        }
        public ConferenceParticipants() { }
        /// <summary>
        /// Never null and never swapped, so callers and the deserializer always add to this same
        /// instance.
        /// </summary>
        private readonly List<ConferenceParticipant> _Items = new List<ConferenceParticipant>();
		private ActionType? _Action = null;
		/// <summary>
		/// IsRequired is true although the type is nullable, so protobuf-net expects tag 1 to be
		/// present when writing and reading.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(1, IsRequired=true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get => _Action;
            set => _Action = value;
        }
        [global::ProtoBuf.ProtoMemberAttribute(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public List<ConferenceParticipant> Items => _Items;

		private global::ProtoBuf.IExtension extensionObject;

		global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) 
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
