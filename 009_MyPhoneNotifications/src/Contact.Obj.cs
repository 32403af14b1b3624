/*
 * Holds one phonebook contact as a protobuf-net message: names, numbers, company, ten free slots
 * (AddressNumberOrData0 to 9), image, flags and a required Id and Action. ToString builds a short
 * log line whose content depends on whether a name is present and on ContactType and DnType.
 * GetDisplayName builds the list label from the names in either order and falls back to Company.
 * Both methods only read the properties, so they can be called at any time, even on a partly
 * filled contact.
 */
using System;
using System.ComponentModel;
namespace MyPhone.Notifications
{
	[global::ProtoBuf.ProtoContractAttribute(Name = @"Contact")]
    public partial class Contact : global::ProtoBuf.IExtensible
    {
        /// <summary>
        /// Output usually starts with a space, because each part is appended with its own leading
        /// separator. Null parts concatenate as empty text.
        /// </summary>
        public override string ToString()
        {
            string s = "";

            // Branch for a contact with no name at all: shows only internal number, phone, company
            // and slot 5, labelled email. For example, Number "555" and Company "Acme" give "
            // ext:555 company: Acme".
            if (string.IsNullOrEmpty(LastName) && string.IsNullOrEmpty(FirstName))
            {
                // A null ContactType compares unequal to both values, so contacts without a type
                // never show the internal number.
                if (ContactType == ContactType.LocalUser || ContactType == ContactType.BridgeExtension)
                    s += " int:" + ExtensionNumber;
                if (!String.IsNullOrEmpty(Number))
                    s += " ext:" + Number;
                if (!String.IsNullOrEmpty(Company))
                    s += " company: " + Company;
                if (!string.IsNullOrEmpty(AddressNumberOrData5))
                    s += " email: " + AddressNumberOrData5;
			}
            else
            {
                // Branch for a named contact. With ContactType null, FirstName "Ann", LastName
                // "Lee" and Number "555", the result is " phone:555 Ann Lee", followed by company
                // and email if they are set.
                if (ContactType == ContactType.LocalUser || ContactType == ContactType.BridgeExtension)
                    s += " int:" + ExtensionNumber;
                if (!String.IsNullOrEmpty(Number))
                    s += " phone:" + Number;
                // A LocalUser whose DnType is not Extension shows its DnType and first name only.
                // A null DnType also counts as not Extension here, and the null Nullable prints as
                // empty text, giving " type: name:Ann".
                if (DnType != MyPhone.Notifications.DnType.Extension && ContactType == ContactType.LocalUser)
                    s += " type:" + DnType.ToString() + " name:" + FirstName;
                else
                    s += " " + FirstName + " " + LastName;
                // This test is exactly the opposite of the one above, so company and email appear
                // only when the full first and last name was shown.
                if (DnType == MyPhone.Notifications.DnType.Extension || ContactType != ContactType.LocalUser)
                {
                    if (!String.IsNullOrEmpty(Company))
                        s += " company: " + Company;
                    if (!string.IsNullOrEmpty(AddressNumberOrData5))
                        s += " email: " + AddressNumberOrData5;
                }
            }
			return s;
        }


        /// <summary>
        /// With phonebookLastFirst, LastName null and FirstName "Ann", the text ", Ann" is trimmed
        /// to ", Ann", then to " Ann", then to "Ann". "Lee, " becomes "Lee" in the same way. When
        /// both names are null or blank, only "," remains and is trimmed away, so Company is
        /// returned, which may itself be null.
        /// </summary>
        public string GetDisplayName(bool phonebookLastFirst)
        {
            string s = (phonebookLastFirst ? LastName + ", " + FirstName : FirstName + " " + LastName).Trim().Trim(',').Trim();
            return string.IsNullOrEmpty(s) ? Company : s;
        }
        public Contact() { }
		private int? _Id = null;
		/// <summary>
		/// Tag 1 is required, so protobuf-net expects an Id on every contact it writes or reads.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(1, IsRequired=true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public int? Id
        {
            get { return this._Id; }
            set { this._Id = value; }
        }

		private string _FirstName = null;
		[global::ProtoBuf.ProtoMemberAttribute(2, IsRequired=false, Name=@"FirstName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string FirstName
        {
            get { return this._FirstName; }
            set { this._FirstName = value; }
        }

		private string _LastName = null;
		[global::ProtoBuf.ProtoMemberAttribute(3, IsRequired=false, Name=@"LastName", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string LastName
        {
            get { return this._LastName; }
            set { this._LastName = value; }
        }

		private string _Number = null;
		[global::ProtoBuf.ProtoMemberAttribute(4, IsRequired=false, Name=@"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Number
        {
            get { return this._Number; }
            set { this._Number = value; }
        }
		
        private string _ExtensionNumber = null;
		[global::ProtoBuf.ProtoMemberAttribute(5, IsRequired=false, Name=@"ExtensionNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string ExtensionNumber
        {
            get { return this._ExtensionNumber; }
            set { this._ExtensionNumber = value; }
        }

		/// <summary>
		/// Read by ToString to decide whether the internal number is shown and which name form is
		/// used.
		/// </summary>
		private ContactType? _ContactType = null;
		[global::ProtoBuf.ProtoMemberAttribute(6, IsRequired=false, Name=@"ContactType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public ContactType? ContactType
        {
            get { return this._ContactType; }
            set { this._ContactType = value; }
        }

		private string _Company = null;
		[global::ProtoBuf.ProtoMemberAttribute(7, IsRequired=false, Name=@"Company", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string Company
        {
            get { return this._Company; }
            set { this._Company = value; }
        }
		
        /// <summary>
        /// Slots 0 to 9 use tags 8 to 17 and carry untyped text. Only slot 5 is given a meaning in
        /// this class: ToString prints it as the email.
        /// </summary>
        private string _AddressNumberOrData0 = null;
		[global::ProtoBuf.ProtoMemberAttribute(8, IsRequired=false, Name=@"AddressNumberOrData0", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData0
        {
            get { return this._AddressNumberOrData0; }
            set { this._AddressNumberOrData0 = value; }
        }

		private string _AddressNumberOrData1 = null;
		[global::ProtoBuf.ProtoMemberAttribute(9, IsRequired=false, Name=@"AddressNumberOrData1", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData1
        {
            get { return this._AddressNumberOrData1; }
            set { this._AddressNumberOrData1 = value; }
        }

		private string _AddressNumberOrData2 = null;
		[global::ProtoBuf.ProtoMemberAttribute(10, IsRequired=false, Name=@"AddressNumberOrData2", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData2
        {
            get { return this._AddressNumberOrData2; }
            set { this._AddressNumberOrData2 = value; }
        }

		private string _AddressNumberOrData3 = null;
		[global::ProtoBuf.ProtoMemberAttribute(11, IsRequired=false, Name=@"AddressNumberOrData3", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData3
        {
            get { return this._AddressNumberOrData3; }
            set { this._AddressNumberOrData3 = value; }
        }

		private string _AddressNumberOrData4 = null;
		[global::ProtoBuf.ProtoMemberAttribute(12, IsRequired=false, Name=@"AddressNumberOrData4", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData4
        {
            get { return this._AddressNumberOrData4; }
            set { this._AddressNumberOrData4 = value; }
        }

		/// <summary>
		/// Printed by ToString after "email:".
		/// </summary>
		private string _AddressNumberOrData5 = null;
		[global::ProtoBuf.ProtoMemberAttribute(13, IsRequired=false, Name=@"AddressNumberOrData5", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData5
        {
            get { return this._AddressNumberOrData5; }
            set { this._AddressNumberOrData5 = value; }
        }

		private string _AddressNumberOrData6 = null;
		[global::ProtoBuf.ProtoMemberAttribute(14, IsRequired=false, Name=@"AddressNumberOrData6", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData6
        {
            get { return this._AddressNumberOrData6; }
            set { this._AddressNumberOrData6 = value; }
        }

		private string _AddressNumberOrData7 = null;
		[global::ProtoBuf.ProtoMemberAttribute(15, IsRequired=false, Name=@"AddressNumberOrData7", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData7
        {
            get { return this._AddressNumberOrData7; }
            set { this._AddressNumberOrData7 = value; }
        }

		private string _AddressNumberOrData8 = null;
		[global::ProtoBuf.ProtoMemberAttribute(16, IsRequired=false, Name=@"AddressNumberOrData8", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData8
        {
            get { return this._AddressNumberOrData8; }
            set { this._AddressNumberOrData8 = value; }
        }

		private string _AddressNumberOrData9 = null;
		[global::ProtoBuf.ProtoMemberAttribute(17, IsRequired=false, Name=@"AddressNumberOrData9", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string AddressNumberOrData9
        {
            get { return this._AddressNumberOrData9; }
            set { this._AddressNumberOrData9 = value; }
        }

		private ActionType? _Action = null;
		/// <summary>
		/// Tag 18 is required like Id, so an Action must be set before serializing.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(18, IsRequired=true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        public ActionType? Action
        {
            get { return this._Action; }
            set { this._Action = value; }
        }

		private string _ContactImage = null;
		[global::ProtoBuf.ProtoMemberAttribute(19, IsRequired=false, Name=@"ContactImage", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string ContactImage
        {
            get { return this._ContactImage; }
            set { this._ContactImage = value; }
        }

		private bool? _IsEditable = null;
		[global::ProtoBuf.ProtoMemberAttribute(20, IsRequired=false, Name=@"IsEditable", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? IsEditable
        {
            get { return this._IsEditable; }
            set { this._IsEditable = value; }
        }

        private string _CrmContactData = null;
		/// <summary>
		/// Uses tag 22. The tag numbers are the wire contract and must stay as they are for the
		/// peer to read each field.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(22, IsRequired=false, Name=@"CrmContactData", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string CrmContactData
        {
            get { return this._CrmContactData; }
            set { this._CrmContactData = value; }
        }

		private ContactAddedByEnum? _AddedBy = null;
		[global::ProtoBuf.ProtoMemberAttribute(23, IsRequired=false, Name=@"AddedBy", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public ContactAddedByEnum? AddedBy
        {
            get { return this._AddedBy; }
            set { this._AddedBy = value; }
        }
		private DnType? _DnType = null;
		/// <summary>
		/// Together with ContactType, decides in ToString whether a local user is shown by type or
		/// by full name.
		/// </summary>
		[global::ProtoBuf.ProtoMemberAttribute(24, IsRequired=false, Name=@"DnType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
        [DefaultValue(null)]
        public DnType? DnType
        {
            get { return this._DnType; }
            set { this._DnType = value; }
        }

        private string _OpenLink = null;
		[global::ProtoBuf.ProtoMemberAttribute(25, IsRequired=false, Name=@"OpenLink", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public string OpenLink
        {
            get { return this._OpenLink; }
            set { this._OpenLink = value; }
        }

        private bool? _AvailableForTransfer = null;
		[global::ProtoBuf.ProtoMemberAttribute(26, IsRequired=false, Name=@"AvailableForTransfer", DataFormat = global::ProtoBuf.DataFormat.Default)]
        [DefaultValue(null)]
        public bool? AvailableForTransfer
        {
            get { return this._AvailableForTransfer; }
            set { this._AvailableForTransfer = value; }
        }
		/// <summary>
		/// Stores fields whose tags have no member here, so they are kept across a round trip.
		/// </summary>
		private global::ProtoBuf.IExtension extensionObject;

		global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing) 
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
