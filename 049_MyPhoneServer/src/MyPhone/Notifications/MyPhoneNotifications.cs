/*
 * Defines protobuf messages for directory entries and conference participants, each of which can
 * diff itself against a stored full state. An entry is built from one configuration object, and a
 * participant is parsed from a text record. CompareAndUpdate copies every non-null field that
 * differs into the caller's full-state object. It also copies that field into a lazily created
 * Updated delta that carries only the Id and the changed fields, and returns the delta, or null
 * when nothing changed. ConferenceParticipants gathers the parsed participants into one list and
 * hands the diff of the whole list to JoinTool.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Web;
using System.ComponentModel;
using System.Text;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using MyPhoneServer.Common;
using Microsoft.Extensions.Logging;
using static MyPhoneServer.CallStorage;
using System.Reflection.Emit;

namespace MyPhone.Notifications
{
    /// <summary>
    /// Directory entry for one dialable number. Each constructor maps one kind of configured object
    /// to a DnType, fills the name fields with the object's name or a fixed label, and takes the Id
    /// from that object's GetHashCode. The parameterless constructor leaves every field null, which
    /// is the starting point for deserialization and for a fresh full state.
    /// </summary>
    [ProtoContract(Name = "ExtensionInfo")]
    [Obsolete("Not provided to clients anymore")]
    public class ExtensionInfo : IExtensibleExtGeneric<ExtensionInfo>, IExtensibleExt, IExtensible
    {
        /// <summary>
        /// Backing fields for the protobuf properties. Null means the field was not set, and
        /// CompareAndUpdate never copies a null value, so a null can't clear a stored one.
        /// </summary>
        private System.Nullable<ActionType> _Action;
        private System.Nullable<int> _Id;
        private System.Nullable<DnType> _Type;
        private string _Number;
        private string _FirstName;
        private string _LastName;
        private string _MobileNumber;
        private string _EmailAddress;
        private string _Other;
        private string _ContactImage;
        private bool? _HideInPhoneBook;

        public ExtensionInfo(SpecialMenu sm, ActionType action)
        {
            this.Id = sm.GetHashCode();
            this.Type = DnType.SpecialMenu;
            this.FirstName = "";
            this.LastName = "";
            this.Number = sm.Number;
            this.Action = action;
        }

        /// <summary>
        /// A failing property lookup is swallowed and leaves MobileNumber, ContactImage or
        /// HideInPhoneBook null, so a later diff treats that field as unchanged rather than
        /// cleared. HideInPhoneBook is true only when the returned property text is exactly "1";
        /// any other returned value gives false.
        /// </summary>
        internal ExtensionInfo(Extension ext, ActionType action)
        {
            this.Id = ext.GetHashCode();
            this.Type = DnType.Extension;
            this.FirstName = ext.FirstName;
            this.LastName = ext.LastName;
            this.Number = ext.Number;
            this.Action = action;
            this.EmailAddress = ext.EmailAddress;
            // A missing mobile number becomes an empty string rather than null, so it still takes
            // part in the diff and can overwrite a stored number.
            try { this.MobileNumber = ext.GetPropertyValue("MOBILENUMBER") ?? ""; } catch { }
            try { this.ContactImage = ExtensionExtensions.GetContactImage(ext); } catch { }
            try { this.HideInPhoneBook = ext.GetPropertyValue("DONT_SHOW_EXT_IN_PHBK") == "1"; } catch { }
        }

        public ExtensionInfo(Queue q, ActionType action)
        {
            this.Id = q.GetHashCode();
            this.Type = DnType.Queue;
            this.FirstName = q.Name;
            this.LastName = q.Name;
            this.Number = q.Number;
            this.Action = action;
        }

        public ExtensionInfo(RingGroup rg, ActionType action)
        {
            this.Id = rg.GetHashCode();
            this.Type = DnType.RingGroup;
            this.FirstName = rg.Name;
            this.LastName = rg.Name;
            this.Number = rg.Number;
            this.Action = action;
        }

        public ExtensionInfo(FaxExtension f, ActionType action)
        {
            this.Id = f.GetHashCode();
            this.Type = DnType.Fax;
            this.FirstName = "FAX";
            this.LastName = "FAX";
            this.Number = f.Number;
            this.EmailAddress = f.FaxEmailAddress;
            this.Action = action;
        }

        public ExtensionInfo(IVR ivr, ActionType action)
        {
            this.Id = ivr.GetHashCode();
            this.Type = DnType.IVR;
            this.FirstName = ivr.Name;
            this.LastName = ivr.Name;
            this.Number = ivr.Number;
            this.Action = action;
        }

        public ExtensionInfo(ConferencePlaceExtension ce, ActionType action)
        {
            this.Id = ce.GetHashCode();
            this.Type = DnType.Conference;
            this.FirstName = "Conference";
            this.LastName = "Conference";
            this.Number = ce.Number;
            this.Action = action;
        }

        public ExtensionInfo()
        {
        }

        /// <param name="fullUpdate">This object will store the changes that occurred</param>
        public ExtensionInfo CompareAndUpdate(ExtensionInfo? fullUpdate)
        {
            // fullUpdate is the stored full state and is changed in place. When it is null, a
            // fresh empty object is used instead, so every non-null field here counts as changed.
            if (fullUpdate == null)
                fullUpdate = new ExtensionInfo();
            // Setting FullUpdate first means the Action check below always compares against
            // FullUpdate. Any other action of this entry goes into both the delta and the stored
            // state, together with the Id.
            fullUpdate.Action = ActionType.FullUpdate;

            // The delta is created only on the first difference, because reading update.Value is
            // what creates it. IsValueCreated at the end therefore tells whether anything changed,
            // and the delta always starts as Updated with this Id.
            var update = new Lazy<ExtensionInfo>(() => new ExtensionInfo()
            {
                Action = ActionType.Updated,
                Id = this.Id
            });

            if (this.Action.HasValue && !this.Action.Equals(fullUpdate.Action))
            {
                update.Value.Action = this.Action;
                fullUpdate.Action = this.Action;
                fullUpdate.Id = this.Id;
            }

            if (this.Type.HasValue && !this.Type.Equals(fullUpdate.Type))
                fullUpdate.Type = update.Value.Type = this.Type;

            // Each field follows the same rule, where null here means no news and is skipped.
            // Example: FirstName "Ann" against a stored "Anna" writes "Ann" to both the stored
            // state and the delta. A null FirstName leaves "Anna" in place and adds nothing to the
            // delta.
            if (this.FirstName != null && !this.FirstName.Equals(fullUpdate.FirstName))
                fullUpdate.FirstName = update.Value.FirstName = this.FirstName;

            if (this.LastName != null && !this.LastName.Equals(fullUpdate.LastName))
                fullUpdate.LastName = update.Value.LastName = this.LastName;

            if (this.Number != null && !this.Number.Equals(fullUpdate.Number))
                fullUpdate.Number = update.Value.Number = this.Number;
            
            if (this.EmailAddress != null && !this.EmailAddress.Equals(fullUpdate.EmailAddress))
                fullUpdate.EmailAddress = update.Value.EmailAddress = this.EmailAddress;
            
            if (this.MobileNumber != null && !this.MobileNumber.Equals(fullUpdate.MobileNumber))
                fullUpdate.MobileNumber = update.Value.MobileNumber = this.MobileNumber;

            if (this.ContactImage != null && !this.ContactImage.Equals(fullUpdate.ContactImage))
                fullUpdate.ContactImage = update.Value.ContactImage = this.ContactImage;
            
            if (this.HideInPhoneBook.HasValue && !this.HideInPhoneBook.Equals(fullUpdate.HideInPhoneBook))
                fullUpdate.HideInPhoneBook = update.Value.HideInPhoneBook = this.HideInPhoneBook;
            
            // Returns the delta, or null when every field matched or was null.
            return update.IsValueCreated ? update.Value : null; 

        }

        /// <summary>
        /// Example: Extension 101 for John Smith gives "101 Smith John", and Queue 800 named Sales
        /// gives "Queue - 800 Sales". Other types, such as Fax 300, give "Fax - 300".
        /// </summary>
        public override string ToString()
        {
            string mainPart = this.Number ?? "";
            if (Type == DnType.Extension)
                return mainPart + " " + LastName + " " + FirstName;
            else if (Type == DnType.Queue || Type == DnType.IVR || Type == DnType.RingGroup)
                return Type.ToString() + " - " + mainPart + " " + LastName;
            else
                return Type.ToString() + " - " + mainPart;
        }

        /// <summary>
        /// Extensions show the first and last name trimmed, so a missing part leaves no stray
        /// space. None and ExternalLine fall back to the number, and the remaining types use
        /// FirstName, which their constructors set to the object name or a fixed label.
        /// </summary>
        public string GetDisplayName()
        {
            return Type switch
            {
                DnType.None => Number,
                DnType.Extension => $"{FirstName} {LastName}".Trim(),
                DnType.Conference => "Conference place",
                DnType.ExternalLine => Number,
                _ => FirstName
            };
        }


        /// <summary>
        /// Protobuf tag numbers are the wire identity of each field, so renumbering breaks reading
        /// messages that were already produced. Action and Id are marked required, so they are
        /// always written.
        /// </summary>
        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public System.Nullable<ActionType> Action { get => _Action; set => _Action = value; }

        [ProtoMember(2, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public System.Nullable<int> Id { get => _Id; set => _Id = value; }

        [ProtoMember(3, IsRequired = false, DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(default(string))]
        public System.Nullable<DnType> Type { get => _Type; set => _Type = value; }

        [ProtoMember(4, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string Number { get => _Number; set => _Number = value; }

        [ProtoMember(5, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string FirstName { get => _FirstName; set => _FirstName = value; }

        [ProtoMember(6, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string LastName { get => _LastName; set => _LastName = value; }

        [ProtoMember(7, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string MobileNumber { get => _MobileNumber; set => _MobileNumber = value; }

        [ProtoMember(8, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string EmailAddress { get => _EmailAddress; set => _EmailAddress = value; }

        [ProtoMember(9, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string Other { get => _Other; set => _Other = value; }

        [ProtoMember(10, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string ContactImage { get => _ContactImage; set => _ContactImage = value; }

        [ProtoMember(11, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public bool? HideInPhoneBook { get => _HideInPhoneBook; set => _HideInPhoneBook = value; }
        /// <summary>
        /// Holds fields read from the wire that this class doesn't declare, through protobuf-net's
        /// Extensible helper, so they survive a read followed by a re-write.
        /// </summary>
        private IExtension extensionObject;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    }

    /// <summary>
    /// One conference participant, either parsed from a text record or created empty for
    /// deserialization and diffs. The diff itself sits in the static SyncProps2, which compares a
    /// given value object against the stored state.
    /// </summary>
    [ProtoContract(Name = "ConferenceParticipant")]
    public class ConferenceParticipant : IExtensibleExt, IExtensibleExtGeneric<ConferenceParticipant>, IExtensible
    {

        /// <summary>
        /// Any parse failure, such as a missing part or a non-numeric Id or status, becomes null
        /// instead of an exception, so callers must check the result.
        /// </summary>
        public static ConferenceParticipant BuildParticipant(string info)
        {
            try
            {
                return new ConferenceParticipant(info);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: "5,2,[101]Alice" splits on commas into at most three parts: "5", "2" and
        /// "[101]Alice". That gives Id 5 and status 2, and the limit of three parts keeps any
        /// commas inside the name intact.
        /// </summary>
        private ConferenceParticipant(
            string    // format "{0},{1},[{2}]{3}" Id, Status, Number, DisplayName
            info)
        {
            string[] split = info.Split(new char[] { ',' }, 3);
            this.Action = ActionType.FullUpdate;
            this.Id = int.Parse(split[0]);

            int status = int.Parse(split[1]);
            // Status values outside 0 to 6 are mapped to 0 rather than rejected.
            if (status < 0 || status > 6) status = 0;
            this.Status = (ConferenceParticipantStatus)status;

            string opargs = split[2];
            // Dropping the first character strips the opening bracket, so "[101]Alice" becomes
            // "101]Alice". That text splits at the first ']' into Number "101" and DisplayName
            // "Alice", and any later ']' stays in the name. Without any ']', split[1] does not
            // exist, and the exception makes BuildParticipant return null.
            split = opargs.Substring(1, opargs.Length - 1).Split(']', 2);
            this.Number = split[0];
            this.DisplayName = split[1];
        }

        public ConferenceParticipant()
        {
        }

        public ConferenceParticipant CompareAndUpdate(ConferenceParticipant? fullUpdate)
        {
            // Without an Id there is nothing to key the delta on, so no change is reported. The
            // copy passed on carries no Action, so the Action branch of SyncProps2 is skipped here
            // and only Number, DisplayName and Status are compared.
            if (Id == null)
                return null;
            if (fullUpdate == null)
                fullUpdate = new ConferenceParticipant();
            return SyncProps2(fullUpdate,
                new ConferenceParticipant()
                {
                    Number = Number,
                    DisplayName = DisplayName,
                    Status = Status
                },
                Id.Value);  // ok because of if (Id == null)
        }

        /// <summary>
        /// Uses the same rule as ExtensionInfo.CompareAndUpdate. fullUpdate is set to FullUpdate
        /// and changed in place, and each non-null field of val that differs goes into it and into
        /// a lazily created Updated delta with the given id. The delta, or null, is returned.
        /// </summary>
        internal static ConferenceParticipant SyncProps2(ConferenceParticipant fullUpdate, ConferenceParticipant val, int id)
        {
            fullUpdate.Action = ActionType.FullUpdate;

            var update = new Lazy<ConferenceParticipant>(() => new ConferenceParticipant()
            {
                Action = ActionType.Updated,
                Id = id
            });

            if (val.Action.HasValue && !val.Action.Equals(fullUpdate.Action))
            {
                update.Value.Action = val.Action;
                fullUpdate.Action = val.Action;
                fullUpdate.Id = id;
            }

            if (val.Number != null && !val.Number.Equals(fullUpdate.Number))
                fullUpdate.Number = update.Value.Number = val.Number;

            if (val.DisplayName != null && !val.DisplayName.Equals(fullUpdate.DisplayName))
                fullUpdate.DisplayName = update.Value.DisplayName = val.DisplayName;

            if (val.Status.HasValue && !val.Status.Equals(fullUpdate.Status))
                fullUpdate.Status = update.Value.Status = val.Status;

            return update.IsValueCreated ? update.Value : null;
        }


        /// <summary>
        /// Tag numbers are the wire identity of each field. Action and Id are required, so they are
        /// always written.
        /// </summary>
        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public System.Nullable<ActionType> Action { get => _Action; set => _Action = value; }

        [ProtoMember(2, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public System.Nullable<int> Id { get => _Id; set => _Id = value; }

        [ProtoMember(3, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string Number { get => _Number; set => _Number = value; }

        [ProtoMember(4, IsRequired = false, DataFormat = DataFormat.Default)]
        [DefaultValue(default(string))]
        public string DisplayName { get => _DisplayName; set => _DisplayName = value; }

        [ProtoMember(5, IsRequired = false, DataFormat = DataFormat.TwosComplement)]
        [DefaultValue(default(string))]
        public System.Nullable<ConferenceParticipantStatus> Status { get => _Status; set => _Status = value; }
        private IExtension extensionObject;

        private System.Nullable<ActionType> _Action;
        private System.Nullable<int> _Id;
        private string _Number;
        private string _DisplayName;
        private System.Nullable<ConferenceParticipantStatus> _Status;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }


    /// <summary>
    /// Full participant list of one conference. Each entry is kept in Items, which is serialized,
    /// and is also assigned by Id into TheList from the base class.
    /// </summary>
    [ProtoContract(Name = "ConferenceParticipants")]
    public class ConferenceParticipants : ExtensibleExtListBase<ConferenceParticipants, ConferenceParticipant>, IExtensibleExtList<ConferenceParticipant>, IExtensibleExt, IExtensible
    {
        /// <summary>
        /// Both sequences are parsed the same way and appended in order, participants first.
        /// Records that fail to parse or carry no Id are dropped silently, and two records with the
        /// same Id both end up in Items.
        /// </summary>
        public ConferenceParticipants(IEnumerable<string> participants, IEnumerable<string> other)
        {
            this.Action = ActionType.FullUpdate;
            foreach (string item in participants)
            {
                var part = ConferenceParticipant.BuildParticipant(item);
                if (part != null && part.Id != null)
                {
                    this.Items.Add(part);
                    this.TheList[part.Id.Value] = part;
                }
            }
            foreach (string item in other)
            {
                var part = ConferenceParticipant.BuildParticipant(item);
                if (part != null && part.Id != null)
                {
                    this.Items.Add(part);
                    this.TheList[part.Id.Value] = part;
                }
            }
        }

        public ConferenceParticipants()
        {
        }

        /// <param name="fullupdate">This object will store the changes that occurred</param>
        public ConferenceParticipants CompareAndUpdate(ConferenceParticipants fullupdate)
        {
            // Delegates the whole list diff to JoinTool, with this object as the new state.
            return JoinTool.CompareAndUpdate<ConferenceParticipants, ConferenceParticipant>(this, fullupdate);
        }


        [ProtoMember(1, IsRequired = true, DataFormat = DataFormat.TwosComplement)]
        public System.Nullable<ActionType> Action { get => this._Action; set => this._Action = value; }

        /// <summary>
        /// The property is get-only, so protobuf-net adds to the existing list when reading instead
        /// of replacing it.
        /// </summary>
        [ProtoMember(2, DataFormat = DataFormat.Default)]
        public List<ConferenceParticipant> Items
        {
            get => _Items;
        }
        private IExtension extensionObject;

        /// <summary>
        /// copy _Items or process changes 
        /// </summary>
        private readonly List<ConferenceParticipant> _Items = new List<ConferenceParticipant>();
        private System.Nullable<ActionType> _Action;

        public override string ToString()
        {
            StringBuilder res = new System.Text.StringBuilder();
            res.AppendLine("Conference Participants:");
            foreach (var item in this.Items)
            {
                // Each participant becomes one indented line such as "    5:[101] Alice", followed
                // by the status name.
                res.AppendFormat("    {0}:[{1}] {2} {3}", item.Id, item.Number, item.DisplayName, item.Status);
                res.AppendLine();
            }
            return res.ToString();
        }


        IExtension IExtensible.GetExtensionObject(bool createIfMissing) => Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
