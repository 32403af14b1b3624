/*
 * Turns one voicemail statistics record into a protobuf message and diffs two such messages field
 * by field. The constructor reads the record's keyed values and normalizes the caller string, the
 * file name and the timestamp. CompareAndUpdate copies this instance's content fields, but not
 * Action or Id, into a scratch object. It hands that object and the target to SyncProps2, which
 * writes every set, differing value into the target and also into a lazily built Updated message
 * that carries only those fields. The target is therefore changed in place, and a null result
 * means nothing differed.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications
{

    [global::ProtoBuf.ProtoContract(Name = @"VoiceMail")]
    public class VoiceMail : IExtensibleExt, IExtensibleExtGeneric<VoiceMail>, global::ProtoBuf.IExtensible
    {
        private ActionType? _Action;

        private int? _Id;

        private UsersFolder? _Folder;

        private string _Filename;


        private string _CallerId;

        private string _CallerName;


        private DateTime _ReceivedAt;

        private int? _Duration;

        private bool? _IsNew;

        private string _Transcription;


        private Contact _CallerContact;

        private bool? _IsArchived;

        private global::ProtoBuf.IExtension extensionObject;

        /// <summary>
        /// Id is the record's hash code. VoiceMails keys its TheList entry with the same call, so
        /// the item and its map entry stay paired.
        /// </summary>
        internal VoiceMail(SOLLAVEX.Configuration.Statistics vmi)
        {
            Action = ActionType.FullUpdate;
            Id = vmi.GetHashCode();
            Folder = Notifications.UsersFolder.VoiceMailFolder;
            // Keeps only the last path segment of the record name and appends .wav, so a name like
            // folder/msg01 becomes msg01.wav.
            Filename = System.IO.Path.GetFileName(vmi.GetName()) + ".wav";
            // A leading minus in the caller string is swapped for a star, so -123 becomes *123;
            // any other string passes unchanged.
            CallerId = (vmi["caller"].StartsWith('-') ? "*" + vmi["caller"].Remove(0, 1) : vmi["caller"]);
            CallerName = vmi["caller_name"];
            {
                System.DateTime createTime;
                // Accepts fourteen date-time digits, a dot and two or three fraction digits. The
                // null provider means the current culture is used. If parsing fails, ReceivedAt is
                // left unset and nothing is thrown.
                if (System.DateTime.TryParseExact(vmi["created_time"], new string[] {@"yyyyMMddHHmmss.ff",
@"yyyyMMddHHmmss.fff"}, null, System.Globalization.DateTimeStyles.None, out createTime))
                {
                    ReceivedAt = createTime;
                }
            }
            {
                int res;
                // A non-numeric duration leaves Duration null, so SyncProps2 never sends it.
                if (int.TryParse(vmi["duration"], out res)) Duration = res;
            }
            // Any value other than exactly "1", such as "0" or empty text, marks the message as
            // new.
            IsNew = !(vmi["heard"] == "1");
            Transcription = vmi["transcription"];
            CallerContact = MyPhoneServer.Common.DBUtils.ParseContact(vmi["crm_contact"]);
            // Archived only when the flag is exactly "1", the opposite default from IsNew.
            IsArchived = (vmi["pv_archived"] == "1");
        }

        /// <summary>
        /// Returns null when this instance has no Id, since the update message is keyed by it.
        /// Otherwise this instance supplies the new values, and fullUpdate is the stored copy that
        /// gets overwritten.
        /// </summary>
        public VoiceMail CompareAndUpdate(VoiceMail fullUpdate)
        {
            if (!Id.HasValue)
                return null;

            // Action and Id are left out of the copy, so SyncProps2 skips its Action branch and
            // the result always carries Action Updated.
            var previousVoiceMail = new VoiceMail
            {
                Folder = Folder,
                Filename = Filename,
                CallerId = CallerId,
                CallerName = CallerName,
                ReceivedAt = ReceivedAt,
                Duration = Duration,
                IsNew = IsNew,
                Transcription = Transcription,
                CallerContact = CallerContact,
                IsArchived = IsArchived
            };

            return SyncProps2(fullUpdate, previousVoiceMail, Id.Value);
        }

        /// <summary>
        /// A field that is set in val and differs from fullUpdate is written into both fullUpdate
        /// and the update. A field that is null in val is never copied, so a value cannot be
        /// cleared this way. Example: Duration 30 in fullUpdate and 45 in val gives an update of
        /// Action Updated, the id and Duration 45, and fullUpdate.Duration becomes 45.
        /// </summary>
        internal static VoiceMail SyncProps2(VoiceMail fullUpdate, VoiceMail val, int id)
        {
            // Resets the stored copy to FullUpdate first, so the Action comparison below is always
            // made against FullUpdate.
            fullUpdate.Action = Notifications.ActionType.FullUpdate;
            // Because creation is lazy, the update object exists only once some branch touches
            // update.Value.
            var update = new System.Lazy<VoiceMail>(() => new VoiceMail { Action = Notifications.ActionType.Updated, Id = id });

            // A differing action is written to both messages. Only this branch also writes the id
            // into fullUpdate.
            if (val.Action.HasValue && !val.Action.Equals(fullUpdate.Action)) { update.Value.Action = val.Action; fullUpdate.Action = val.Action; fullUpdate.Id = id; }
            if (val.Folder.HasValue && !val.Folder.Equals(fullUpdate.Folder)) { fullUpdate.Folder = update.Value.Folder = val.Folder; }
            if (val.Filename != null && !val.Filename.Equals(fullUpdate.Filename)) { fullUpdate.Filename = update.Value.Filename = val.Filename; }
            if (val.CallerId != null && !val.CallerId.Equals(fullUpdate.CallerId)) { fullUpdate.CallerId = update.Value.CallerId = val.CallerId; }
            if (val.CallerName != null && !val.CallerName.Equals(fullUpdate.CallerName)) { fullUpdate.CallerName = update.Value.CallerName = val.CallerName; }
            if (val.ReceivedAt != null && !val.ReceivedAt.Equals(fullUpdate.ReceivedAt)) { fullUpdate.ReceivedAt = update.Value.ReceivedAt = val.ReceivedAt; }
            if (val.Duration.HasValue && !val.Duration.Equals(fullUpdate.Duration)) { fullUpdate.Duration = update.Value.Duration = val.Duration; }
            if (val.IsNew.HasValue && !val.IsNew.Equals(fullUpdate.IsNew)) { fullUpdate.IsNew = update.Value.IsNew = val.IsNew; }
            if (val.Transcription != null && !val.Transcription.Equals(fullUpdate.Transcription)) { fullUpdate.Transcription = update.Value.Transcription = val.Transcription; }
            if (val.CallerContact != null && !val.CallerContact.Equals(fullUpdate.CallerContact)) { fullUpdate.CallerContact = update.Value.CallerContact = val.CallerContact; }
            if (val.IsArchived.HasValue && !val.IsArchived.Equals(fullUpdate.IsArchived)) { fullUpdate.IsArchived = update.Value.IsArchived = val.IsArchived; }

            // No branch fired, so the two messages match and there is nothing to send.
            if (!update.IsValueCreated) return null;

            return update.Value;
        }

        public VoiceMail()
        {
        }

        /// <summary>
        /// Action and Id are required tags 1 and 2. Every content field after them is optional and
        /// is left off the wire while null.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return _Action; }
            set { _Action = value; }
        }

        [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"Folder", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public UsersFolder? Folder
        {
            get { return _Folder; }
            set { _Folder = value; }
        }

        [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"Filename", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string Filename
        {
            get { return _Filename; }
            set { _Filename = value; }
        }


        [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"CallerId", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string CallerId
        {
            get { return _CallerId; }
            set { _CallerId = value; }
        }

        [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"CallerName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string CallerName
        {
            get { return _CallerName; }
            set { _CallerName = value; }
        }


        [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"ReceivedAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public DateTime ReceivedAt
        {
            get { return _ReceivedAt; }
            set { _ReceivedAt = value; }
        }

        [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"Duration", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public int? Duration
        {
            get { return _Duration; }
            set { _Duration = value; }
        }

        [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"IsNew", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public bool? IsNew
        {
            get { return _IsNew; }
            set { _IsNew = value; }
        }

        [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"Transcription", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public string Transcription
        {
            get { return _Transcription; }
            set { _Transcription = value; }
        }

        /// <summary>
        /// Marked obsolete but still serialized as tag 11. The CS0612 suppression at the top of the
        /// file lets the constructor and the diff keep using it without warnings.
        /// </summary>
        [global::System.Obsolete]
        [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name = @"CallerContact", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public Contact CallerContact
        {
            get { return _CallerContact; }
            set { _CallerContact = value; }
        }

        [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"IsArchived", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [global::System.ComponentModel.DefaultValue((string)null)]
        public bool? IsArchived
        {
            get { return _IsArchived; }
            set { _IsArchived = value; }
        }

        /// <summary>
        /// Gives protobuf-net a place to keep fields it does not recognize, creating that store
        /// only when asked to.
        /// </summary>
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
        }
        /// <summary>
        /// The contact is printed through a null-conditional call, so a missing contact prints as
        /// empty text.
        /// </summary>
        public override string ToString()
        {
            return $"Id={Id} Action={Action}. CallerId={CallerId}, CallerName={CallerName}. Contact={CallerContact?.ToString()}";
        }
    }
}
