/*
 * Describes one internal number on the phone system, such as an extension, queue, IVR, ring group,
 * conference or external line, as a protobuf-net message with a required Action and Id. The class
 * is marked Obsolete, so code that uses it gets a compiler warning. ToString and GetDisplayName
 * both switch on Type to decide which of Number, FirstName and LastName to show. Neither method
 * changes state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
namespace MyPhone.Notifications
{
	[global::System.Obsolete("Not provided to clients anymore")]
	[global::ProtoBuf.ProtoContractAttribute(Name = @"ExtensionInfo")]
    public partial class ExtensionInfo : global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// A null Number prints as empty text. A null Type matches no case and goes to the default
        /// branch, where it prints as empty text. For example, Queue with Number "800" and LastName
        /// "Sales" gives "Queue - 800 Sales".
        /// </summary>
        public override string ToString()
        {
            string number = this.Number ?? "";
            switch (this.Type)
            {
                case DnType.Extension:
                    // Extensions are shown number first, then last name and first name. A null
                    // name leaves an extra space.
                    return number + " " + this.LastName + " " + this.FirstName;
                case DnType.Queue:
                case DnType.IVR:
                case DnType.RingGroup:
                    return Type.ToString() + " - " + number + " " + this.LastName;
                default:
                    return Type.ToString() + " - " + number;
            }
        }
        /// <summary>
        /// Extensions give "First Last" trimmed, so a missing part leaves no stray space.
        /// Conference returns fixed text, ExternalLine and None return Number, and every other
        /// type, including a null Type, returns FirstName, which may be null.
        /// </summary>
        public string GetDisplayName()
        {
            switch (this.Type)
            {
                case DnType.Extension:
                    return (this.FirstName + " " + this.LastName).Trim();
                case DnType.Conference:
                    return "Conference place";
                case DnType.ExternalLine:
                case DnType.None:
                    return Number;
                default:
                    return FirstName;
            }
        }
        public ExtensionInfo() {}

		private ActionType? _Action = null;
		/// <summary>
		/// Tag 1 is required, so Action must be set before serializing.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(1, IsRequired=true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return this._Action; }
            set { this._Action = value; }
        }

		private int? _Id = null;
		/// <summary>
		/// Also required, so every serialized instance carries an Id.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(2, IsRequired=true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return this._Id; }
            set { this._Id = value; }
        }

		private DnType? _Type = null;
		/// <summary>
		/// Drives both ToString and GetDisplayName, and a null value falls to their default
		/// branches.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(3, IsRequired=false, Name=@"Type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public DnType? Type
        {
            get { return this._Type; }
            set { this._Type = value; }
        }

		private string _Number = null;
		/// <summary>
		/// Kept as text, not as an integer, so it reaches the display methods as it was stored.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(4, IsRequired=false, Name=@"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Number
        {
            get { return this._Number; }
            set { this._Number = value; }
        }

		private string _FirstName = null;
		[global::ProtoBuf.ProtoMemberAttribute(5, IsRequired=false, Name=@"FirstName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string FirstName
        {
            get { return this._FirstName; }
            set { this._FirstName = value; }
        }

		private string _LastName = null;
		[global::ProtoBuf.ProtoMemberAttribute(6, IsRequired=false, Name=@"LastName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string LastName
        {
            get { return this._LastName; }
            set { this._LastName = value; }
        }

		private string _MobileNumber = null;
		[global::ProtoBuf.ProtoMemberAttribute(7, IsRequired=false, Name=@"MobileNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string MobileNumber
        {
            get { return this._MobileNumber; }
            set { this._MobileNumber = value; }
        }

		private string _EmailAddress = null;
		[global::ProtoBuf.ProtoMemberAttribute(8, IsRequired=false, Name=@"EmailAddress", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string EmailAddress
        {
            get { return this._EmailAddress; }
            set { this._EmailAddress = value; }
        }

		private string _Other = null;
		[global::ProtoBuf.ProtoMemberAttribute(9, IsRequired=false, Name=@"Other", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Other
        {
            get { return this._Other; }
            set { this._Other = value; }
        }

		private string _ContactImage = null;
		[global::ProtoBuf.ProtoMemberAttribute(10, IsRequired=false, Name=@"ContactImage", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string ContactImage
        {
            get { return this._ContactImage; }
            set { this._ContactImage = value; }
        }

		private bool? _HideInPhoneBook = null;
		/// <summary>
		/// A nullable flag, so an unset value stays null and is not written.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(11, IsRequired=false, Name=@"HideInPhoneBook", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? HideInPhoneBook
        {
            get { return this._HideInPhoneBook; }
            set { this._HideInPhoneBook = value; }
        }
		/// <summary>
		/// Unknown tags read from the wire are kept here, so they survive a round trip.
		/// </summary>
		private global::ProtoBuf.IExtension extensionObject;

		global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) 
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
