/*
 * Collects the voicemail messages of one DNID into a list message. The constructor builds a
 * VoiceMail per record and appends it to Items, which is what gets serialized. It also registers
 * each item in the base class's TheList under the record's hash code, the same value the item uses
 * as its Id.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications
{
    [global::ProtoBuf.ProtoContract(Name = @"VoiceMails")]
    public class VoiceMails : ExtensibleExtListBase<VoiceMails, VoiceMail>, IExtensibleExtList<VoiceMail>, IExtensibleExt, global::ProtoBuf.IExtensible
    {
        private ActionType? _Action;

        /// <summary>
        /// Not a protobuf member, so it is never serialized.
        /// </summary>
        public int DNID { get; private set; }

        private readonly global::System.Collections.Generic.List<VoiceMail> _Items = new global::System.Collections.Generic.List<VoiceMail>();

        internal VoiceMails(System.Collections.Generic.IEnumerable<SOLLAVEX.Configuration.Statistics> vms, int dnid)
        {
            DNID = dnid;
            Action = Notifications.ActionType.FullUpdate;

            foreach (var vm in vms)
            {
                var vmss = new VoiceMail(vm);
                Items.Add(vmss);
                // Items keeps every record, but two records with the same hash code share one
                // TheList entry and the later one wins.
                TheList[vm.GetHashCode()] = vmss;
            }
        }

        public VoiceMails()
        {
        }

        private global::ProtoBuf.IExtension extensionObject;

        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [global::ProtoBuf.ProtoMember(2, Name = @"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
        public global::System.Collections.Generic.List<VoiceMail> Items
        {
            get { return _Items; }
        }

        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            // The action line comes first, followed by one line per item from VoiceMail.ToString.
            stringBuilder.AppendLine($"VoiceMails.Action={Action}");

            foreach (var call in Items)
            {
                stringBuilder.AppendLine(call.ToString());
            }
            return stringBuilder.ToString();
        }

    }
}
