/*
 * Builds contact records from phonebook entries, directory group members or system DNs, and
 * serializes them to clients with protobuf-net. Each constructor fills the wire properties and
 * then calls PrepareContact, which caches digit-only copies of the main number and address slots
 * 0, 1, 3 and 4, plus two display strings. The MatchBy and ExactMatch methods read those cached
 * copies to answer caller lookups by substring, exact value or trailing digits. Equals,
 * GetHashCode and CompareTo let contacts be compared, hashed and sorted in collections.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using System.ComponentModel;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using MyPhoneServer.Common;

namespace MyPhone.Notifications
{
	/// <summary>
	/// Sorts by contact type and then by extension or number, and keeps unknown protobuf fields
	/// through IExtensible.
	/// </summary>
	[ProtoContractAttribute(Name="Contact")]
	public class Contact : System.IComparable, global::ProtoBuf.IExtensible
	{
		private int? _Id;
		private string _FirstName;
		private string _LastName;
		private string _Number;
		private string _ExtensionNumber;
		private ContactType? _ContactType;
		private string _Company;
		private string _AddressNumberOrData0;
		private string _AddressNumberOrData1;
		private string _AddressNumberOrData2;
		private string _AddressNumberOrData3;
		private string _AddressNumberOrData4;
		private string _AddressNumberOrData5;
		private string _AddressNumberOrData6;
		private string _AddressNumberOrData7;
		private string _AddressNumberOrData8;
		private string _AddressNumberOrData9;
		private ActionType? _Action;
		private string _ContactImage;
		private bool? _IsEditable;
		private string _CrmContactData;
		private ContactAddedByEnum? _AddedBy;
		private DnType? _DnType;
		private string _OpenLink;
		private bool? _AvailableForTransfer;
		/// <summary>
		/// Holds fields from the wire that this class does not declare, so protobuf-net can write
		/// them back out unchanged.
		/// </summary>
		private global::ProtoBuf.IExtension extensibleFields;



		/// <summary>
		/// Keeps only ASCII digits, so "+1 (555) 010-2030" becomes "15550102030". Any letter or '@'
		/// anywhere makes the result empty, so "F13" or an e-mail address is never matched as a
		/// number. Null or empty input also gives "".
		/// </summary>
		internal static string CleanNumber(string s)
		{
			if(string.IsNullOrEmpty(s))
				return "";

			var ret = new char[s.Length + 1];
			var idx = 0;

			foreach (char ch in s)
			{
				//numbers like F13, no number, but e-mail is allowed, do not make phonebook entry clean
				if (char.IsLetter(ch) || ch == '@')
					return "";

				if (char.IsAsciiDigit(ch))
					ret[idx++] = ch;
			}
			return new string(ret, 0, idx);
		}

		/// <summary>
		/// Caches filled only by PrepareContact. They start as "", so every match method returns
		/// false on them until it runs.
		/// </summary>
		private string _normalNumber = "";
		private string _normalAddressNumberOrData0 = "";
		private string _normalAddressNumberOrData1 = "";
		private string _normalAddressNumberOrData3 = "";
		private string _normalAddressNumberOrData4 = "";
		/// <summary>
		/// Stays "" unless a group member or DN constructor sets it.
		/// </summary>
		internal string ExtGuid { get; private set; } = "";

		internal string DisplayFirstLast { get; private set; } = "";

		internal string DisplayLastFirst { get; private set; } = "";

		/// <summary>
		/// Maps a phonebook entry into a contact. Slot 5 and Company are turned from null into "",
		/// while the other slots keep whatever the entry holds.
		/// </summary>
		public Contact(SOLLAVEX.Configuration.PhoneBookEntry pb, ContactType ct)
		{
			Action = ActionType.FullUpdate;
			FirstName = pb.FirstName;
			LastName = pb.LastName;
			Number = pb.PhoneNumber;
			Company = pb.CompanyName ?? "";
			// Takes the Id from the entry's hash code through the IOMSnapshot view, not from a
			// stored key.
			Id = (pb as SOLLAVEX.Configuration.IOMSnapshot).GetHashCode();

			AddressNumberOrData0 = pb.AddressNumberOrData0;
			AddressNumberOrData1 = pb.AddressNumberOrData1;
			AddressNumberOrData2 = pb.AddressNumberOrData2;
			AddressNumberOrData3 = pb.AddressNumberOrData3;
			AddressNumberOrData4 = pb.AddressNumberOrData4;
			AddressNumberOrData5 = pb.AddressNumberOrData5 ?? "";
			AddressNumberOrData6 = pb.AddressNumberOrData6;
			AddressNumberOrData7 = pb.AddressNumberOrData7;
			 AddressNumberOrData8 = pb.AddressNumberOrData8;
			 AddressNumberOrData9 = pb.AddressNumberOrData9;

			CrmContactData = pb.CrmContactData;
			ContactImage = pb.GetContactImage();
			ContactType = ct;
			DnType = MyPhone.Notifications.DnType.None;
			// An entry with an empty Tag is treated as user-editable.
			IsEditable = string.IsNullOrEmpty(pb.Tag);

			// Editable entries are always AB_Unknown. Otherwise the CRM check is tried first, then
			// Microsoft 365, and AB_Other is the fallback, so an entry passing both checks is
			// reported as CRM.
			AddedBy = IsEditable.Value ? ContactAddedByEnum.AB_Unknown : pb.IsCrmEntry() ? ContactAddedByEnum.AB_Crm : pb.IsMicrosoft365Entry() ? ContactAddedByEnum.AB_Office365 : ContactAddedByEnum.AB_Other;
			AvailableForTransfer = false;

			PrepareContact();
		}

		/// <summary>
		/// Builds a bridge contact from a remote group member. The prefix is added only to the
		/// dialable fields, so both the prefixed and the raw forms stay available.
		/// </summary>
		public Contact(GroupMember gm, string prefix, string name, string bridgeNumber)
		{
			Action = ActionType.FullUpdate;
			FirstName = gm.FirstName;
			LastName = gm.LastName;
			// With prefix "9" and extension "101", ExtensionNumber becomes "9101" while slot 8
			// keeps "101". ExactMatchForBridge checks both forms.
			ExtensionNumber = prefix + gm.ExtensionNumber;
			Id = gm.Id ?? 0;

			AddressNumberOrData0 = "";
			AddressNumberOrData1 = "";
			AddressNumberOrData2 = "";
			AddressNumberOrData3 = "";
			AddressNumberOrData4 = "";
			AddressNumberOrData5 = gm.EmailAddress;
			AddressNumberOrData6 = "";

			AddressNumberOrData7 = gm.MobileNumber;
			AddressNumberOrData8 = gm.ExtensionNumber;
			AddressNumberOrData9 = bridgeNumber;

			ContactImage = gm.ContactImage;

			// Leaves Number empty when there is no mobile, so the prefix alone is never stored as
			// a number.
			Number = string.IsNullOrEmpty(gm.MobileNumber) ? "" : prefix + gm.MobileNumber;
			Company = name;
			ContactType = MyPhone.Notifications.ContactType.BridgeExtension;
			DnType = MyPhone.Notifications.DnType.None;
			IsEditable = false;
			AddedBy = ContactAddedByEnum.AB_Sollavex;
			AvailableForTransfer = false;

			ExtGuid = gm.ExtGuid;
			
			PrepareContact();
		}

		/// <summary>
		/// Must run again after any change to Number, slots 0, 1, 3, 4, or the names or company,
		/// because the matches and display strings read these cached copies. The parameterless
		/// constructor does not call it.
		/// </summary>
		public void PrepareContact()
		{
			_normalNumber = CleanNumber(Number);
			_normalAddressNumberOrData0 = CleanNumber(AddressNumberOrData0);
			_normalAddressNumberOrData1 = CleanNumber(AddressNumberOrData1);
			_normalAddressNumberOrData3 = CleanNumber(AddressNumberOrData3);
			_normalAddressNumberOrData4 = CleanNumber(AddressNumberOrData4);

			// Only the ends are trimmed. "Ann", a null last name and "Acme" give "Ann  Acme", with
			// two spaces inside.
			DisplayFirstLast = $"{FirstName} {LastName} {Company}".Trim();
			DisplayLastFirst = $"{LastName} {FirstName} {Company}".Trim();
		}


		/// <summary>
		/// All numbers starting with prefix
		/// </summary>
		public IEnumerable<string> GetCleanNumbers(string prefix)
		{
			// Each digit-only number is yielded with the prefix, in the order Number, slot 0, 1,
			// 3, 4. Empty slots are skipped and the results are not deduplicated.
			if (_normalNumber != "")            yield return prefix + _normalNumber;
			if (_normalAddressNumberOrData0 != "") yield return prefix + _normalAddressNumberOrData0;
			if (_normalAddressNumberOrData1 != "") yield return prefix + _normalAddressNumberOrData1;
			if (_normalAddressNumberOrData3 != "") yield return prefix + _normalAddressNumberOrData3;
			if (_normalAddressNumberOrData4 != "") yield return prefix + _normalAddressNumberOrData4;
		}

		//If it gets filtered out, it will return null
		public static Contact CreateContact(DN dn, DnType filterOut)
		{
			// Groups never become contacts, whatever the filter.
			if (dn is Group)
				return null;

			// None means no filtering, so every non-group DN is built.
			if (filterOut == MyPhone.Notifications.DnType.None)
				return new Contact(dn);


			// The DN's type is tested as a bit mask against filterOut. With filterOut set to
			// Queue|Fax, a Queue DN gives a non-zero result and is dropped.
			if((DnToType(dn) & filterOut) != 0)
				return null;
			
			return new Contact(dn);
		}

		/// <summary>
		/// Builds a local-user contact for a system DN. The first and last name both start as the
		/// DN's class name, and a per-kind label replaces that name for known kinds.
		/// </summary>
		private Contact(DN dn)
		{
			Action = ActionType.FullUpdate;

			// Used as the name for DN kinds that none of the branches below handle.
			string name = dn.GetType().Name;
			DnType = DnToType(dn);

			if (dn is RingGroup rg)
				name = rg.Name;
			else if (dn is Queue q)
				name = q.Name;
			else if (dn is IVR ivr)
				name = ivr.Name;
			else if (dn is FaxExtension)
				name = "FAX";
			else if (dn is ConferencePlaceExtension)
				name = "Conference";
			else if (dn is ExternalLine ext)
				name = ext.Gateway?.Name ?? "";
			else if(dn is SpecialMenu)
				name = "SpecialMenu";
			else if (dn is ParkExtension)
				name = "Parking";

			FirstName = name;
			LastName = name;

			if (dn is RoutePoint) //Special case for apps, show app name
			{
				FirstName = dn.GetPropertyValue("CF_APP_NAME") ?? "";
				LastName = dn.Number ?? "";
			}

			// Missing properties become "", so ExtGuid, Number and Company are never null here.
			ExtGuid = dn.GetPropertyValue("EXTGUID") ?? "";
			ExtensionNumber = dn.Number;
			Id = dn.ID;

			AddressNumberOrData0 = dn.AddressNumberOrData0;
			AddressNumberOrData1 = dn.AddressNumberOrData1;
			AddressNumberOrData2 = dn.AddressNumberOrData2;
			AddressNumberOrData3 = dn.AddressNumberOrData3;
			AddressNumberOrData4 = dn.AddressNumberOrData4;
			AddressNumberOrData5 = dn.AddressNumberOrData5;
			AddressNumberOrData6 = dn.AddressNumberOrData6;
			AddressNumberOrData7 = dn.AddressNumberOrData7;
			AddressNumberOrData8 = dn.AddressNumberOrData8;
			AddressNumberOrData9 = dn.AddressNumberOrData9;

			ContactImage = dn.GetContactImage();

			Number = dn.GetPropertyValue("MOBILENUMBER") ?? "";
			Company = dn.GetPropertyValue("COMPANY_NAME") ?? "";
			AvailableForTransfer = false;
			// For extensions, the real first and last names override the labels set above,
			// including the RoutePoint values.
			if (dn is Extension ex)
			{
				FirstName = ex.FirstName;
				LastName = ex.LastName;

				if (!string.IsNullOrEmpty(ex.EmailAddress))
					AddressNumberOrData5 = ex.EmailAddress; //Always use email from extension, applies also to web clients

				OpenLink = ClientManager.ServerMessageProcessor.GetPublicQuickMeetingFor(ex);
			}
			else if (dn is Queue)
			{
				OpenLink = ClientManager.ServerMessageProcessor.GetPublicQuickMeetingFor(dn);
			}

			// Every system DN is LocalUser, so CompareTo orders these by ExtensionNumber.
			ContactType = MyPhone.Notifications.ContactType.LocalUser;
			IsEditable = false;
			AddedBy = ContactAddedByEnum.AB_Sollavex;

			PrepareContact();
		}

		/// <summary>
		/// Checks run in a fixed order and the first match wins. Anything not listed, including
		/// plain extensions, falls through to Extension.
		/// </summary>
		internal static DnType DnToType(DN dn)
		{
			if (dn is RingGroup)
				return MyPhone.Notifications.DnType.RingGroup;
			
			if (dn is Queue)
				return MyPhone.Notifications.DnType.Queue;
			
			if (dn is IVR)
				return MyPhone.Notifications.DnType.IVR;
			
			if (dn is FaxExtension)
				return MyPhone.Notifications.DnType.Fax;
			
			if (dn is ConferencePlaceExtension)
				return MyPhone.Notifications.DnType.Conference;
			
			if (dn is ExternalLine)
				return MyPhone.Notifications.DnType.ExternalLine;

			if (dn is SpecialMenu)
				return MyPhone.Notifications.DnType.SpecialMenu;

			if (dn is ParkExtension)
				return MyPhone.Notifications.DnType.Parking;

			if (dn is RoutePoint)
				return MyPhone.Notifications.DnType.Service;
			
			return MyPhone.Notifications.DnType.Extension;
		}


		/// <summary>
		/// Compares every wire field except IsEditable, AddedBy, Action and AvailableForTransfer. A
		/// contact is never equal to a non-Contact or to null.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj is Contact other)
			{
				return this.ContactType == other.ContactType
				       && this.Id == other.Id
				       && this.DnType == other.DnType
				       && this.FirstName == other.FirstName
				       && this.LastName == other.LastName
				       && this.Company == other.Company
				       && this.ExtensionNumber == other.ExtensionNumber
				       && this.Number == other.Number

				       && this.AddressNumberOrData0 == other.AddressNumberOrData0
				       && this.AddressNumberOrData1 == other.AddressNumberOrData1
				       && this.AddressNumberOrData2 == other.AddressNumberOrData2
				       && this.AddressNumberOrData3 == other.AddressNumberOrData3
				       && this.AddressNumberOrData4 == other.AddressNumberOrData4
				       && this.AddressNumberOrData5 == other.AddressNumberOrData5
				       && this.ContactImage == other.ContactImage
				       && this.AddressNumberOrData8 == other.AddressNumberOrData8
				       && this.AddressNumberOrData9 == other.AddressNumberOrData9
				       && this.AddressNumberOrData6 == other.AddressNumberOrData6
				       && this.AddressNumberOrData7 == other.AddressNumberOrData7
				       && this.OpenLink == other.OpenLink
					   && this.CrmContactData == other.CrmContactData;
			}
			return false;
		}

		/// <summary>
		/// Uses only fields that Equals also compares, so equal contacts always get equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return new { this.Id, this.ContactType, this.DnType, this.CrmContactData }.GetHashCode();
		}


		/// <summary>
		/// Contacts of different types are ordered by the numeric value of the type. Within a type,
		/// LocalUser contacts are ordered by extension and all others by number, with ordinal
		/// comparison.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is Contact o)
			{
				if (this.ContactType != o.ContactType)
					return this.ContactType.GetValueOrDefault().CompareTo(o.ContactType.GetValueOrDefault());

				if (this.ContactType == MyPhone.Notifications.ContactType.LocalUser)
					return string.CompareOrdinal(this.ExtensionNumber, o.ExtensionNumber);
				else
					return string.CompareOrdinal(this.Number, o.Number);
			}
			// A non-Contact argument always sorts after this one.
			return -1;
		}

		/// <summary>
		/// Substring test, so "01" matches extension "101". An empty value never matches, and a
		/// contact without an extension never matches.
		/// </summary>
		public bool MatchByExtNumber(string val)
		{
			if (val == "")
				return false;
			return this.ExtensionNumber?.Contains(val) ?? false;
		}

		/// <summary>
		/// The value is found anywhere in the digit-only number. "0102" matches "5550102030", and
		/// "" never matches.
		/// </summary>
		public bool MatchByMobile(string val)
		{
			return val != "" && _normalNumber.Contains(val);
		}

		public bool MatchByMobile2(string val)
		{
			return val != "" && _normalAddressNumberOrData0.Contains(val);
		}

		public bool MatchByHome(string val)
		{
			return val != "" && _normalAddressNumberOrData1.Contains(val);
		}

		public bool MatchByBusiness(string val)
		{
			return val != "" && _normalAddressNumberOrData3.Contains(val);
		}

		public bool MatchByBusiness2(string val)
		{
			return val != "" && _normalAddressNumberOrData4.Contains(val);
		}

		public bool MatchByBusinessFax(string val)
		{
			return val != "" && CleanNumber(AddressNumberOrData7).Contains(val);
		}

		/// <summary>
		/// Succeeds if any of the five cached numbers contains the value.
		/// </summary>
		public bool MatchByOtherNumber(string val)
		{
			return val != "" && (_normalNumber.Contains(val)
								 || _normalAddressNumberOrData0.Contains(val)
								 || _normalAddressNumberOrData1.Contains(val)
								 || _normalAddressNumberOrData3.Contains(val)
								 || _normalAddressNumberOrData4.Contains(val)
					  );
		}

		/// <summary>
		/// The value must equal a whole cached number. It is compared with the digit-only copies,
		/// not the raw text.
		/// </summary>
		public bool ExactMatchByOtherNumber(string val)
		{
			return val != "" && (_normalNumber == val
								 || _normalAddressNumberOrData0 == val
								 || _normalAddressNumberOrData1 == val
								 || _normalAddressNumberOrData3 == val
								 || _normalAddressNumberOrData4 == val
					  );
		}

		/// <summary>
		/// How far to match depends on ClientManager.PhonebookMinMatch. 0 turns number lookup off
		/// entirely, -1 allows exact matches only, and a positive N also accepts a match on the
		/// last N digits.
		/// </summary>
		public bool ExactMatchByNumber(string val)
		{
			var minLen = ClientManager.PhonebookMinMatch;
			if (minLen == 0)
				return false;

			// The exact check also covers the extension number. It runs before the length rules,
			// so a short extension still matches.
			if (this.ExtensionNumber == val || _normalNumber == val || _normalAddressNumberOrData0 == val || _normalAddressNumberOrData1 == val
				|| _normalAddressNumberOrData3 == val || _normalAddressNumberOrData4 == val)
				return true;

			if (minLen == -1)
				return false;


			// This length check also keeps MatchXDigits inside the bounds of val.
			if (val.Length < minLen)
				return false;

			// Every cached number at least minLen long is tried, and any match returns true.
			// With minLen 6, a value of "0015550102030" against a number of "5550102030" compares
			// "102030" and "102030", so it returns true.
			if (this._normalNumber.Length >= minLen && MatchXDigits(val, this._normalNumber, minLen))
				return true;

			if (this._normalAddressNumberOrData0.Length >= minLen && MatchXDigits(val, this._normalAddressNumberOrData0, minLen))
				return true;

			if (this._normalAddressNumberOrData1.Length >= minLen && MatchXDigits(val, this._normalAddressNumberOrData1, minLen))
				return true;

			if (this._normalAddressNumberOrData3.Length >= minLen && MatchXDigits(val, this._normalAddressNumberOrData3, minLen))
				return true;

			if (this._normalAddressNumberOrData4.Length >= minLen && MatchXDigits(val, this._normalAddressNumberOrData4, minLen))
				return true;

			return false;
		}

		/// <summary>
		/// Compares the last minmatch characters from right to left. Both strings must be at least
		/// minmatch long.
		/// </summary>
		private static bool MatchXDigits(string s1, string s2, int minmatch)
		{
			for (var i = 0; i < minmatch; ++i)
				if (s1[s1.Length - i - 1] != s2[s2.Length - i - 1])
					return false;

			return true;
		}

		/// <summary>
		/// Matches the prefixed extension, the raw extension in slot 8, or the digit-only mobile
		/// number.
		/// </summary>
		public bool ExactMatchForBridge(string val)
		{
			return this.ExtensionNumber == val || this.AddressNumberOrData8 == val || this._normalNumber == val;
		}

		/// <summary>
		/// The comparison ignores case. val must not be null, because Equals is called on it.
		/// </summary>
		public bool ExactMatchByEmail(string val)
		{
			return val.Equals(this.AddressNumberOrData5, StringComparison.OrdinalIgnoreCase);
		}

		public bool ExactMatchByExtNumber(string val)
		{
			return this.ExtensionNumber == val;
		}

		/// <summary>
		/// Builds a one-line text with a leading space, in one of two layouts depending on whether
		/// any name is present.
		/// </summary>
		public override string ToString()
		{
			string s = "";

			// Without names, the fields that are present are listed instead, and the number is
			// labelled "ext:".
			if (string.IsNullOrEmpty(LastName) && string.IsNullOrEmpty(FirstName))
			{
				if (ContactType == MyPhone.Notifications.ContactType.LocalUser || ContactType == MyPhone.Notifications.ContactType.BridgeExtension)
					s += " int:" + this.ExtensionNumber;
				
				if (!string.IsNullOrEmpty(Number))
					s += " ext:" + Number;

				if (!string.IsNullOrEmpty(Company))
					s += " company: " + Company;
				
				if (!string.IsNullOrEmpty(AddressNumberOrData5))
					s += " email: " + AddressNumberOrData5;
				return s;
			}

			if (ContactType == MyPhone.Notifications.ContactType.LocalUser || ContactType == MyPhone.Notifications.ContactType.BridgeExtension)
				s += " int:" + this.ExtensionNumber;
			
			if (!string.IsNullOrEmpty(Number))
				s += " phone:" + Number;

			// Non-extension system DNs show their type and label instead of a person's name, and
			// their company and e-mail are left out.
			if (DnType == MyPhone.Notifications.DnType.Extension || ContactType != MyPhone.Notifications.ContactType.LocalUser)
				s += " " + FirstName + " " + LastName;
			else
				s += " type:" + this.DnType.ToString() + " name:" + FirstName;

			//Do not print these always
			if ((DnType == MyPhone.Notifications.DnType.Extension || ContactType != MyPhone.Notifications.ContactType.LocalUser))
			{
				if (!string.IsNullOrEmpty(Company))
					s += " company: " + Company;

				if (!string.IsNullOrEmpty(AddressNumberOrData5))
					s += " email: " + AddressNumberOrData5;
			}

			return s;
		}


		public string GetDisplayName(bool phonebookLastFirst)
		{
			// Commas and spaces left by missing parts are removed, so a missing last name with
			// first name "Ann" gives ", Ann" and then "Ann".
			string name = (phonebookLastFirst ? LastName + ", " + FirstName : FirstName + " " + LastName).Trim().Trim(',').Trim();

			// When both names are missing the company is returned, which may itself be empty or
			// null.
			if (string.IsNullOrEmpty(name))
				return Company;

			return name;
		}

		/// <summary>
		/// Used for deserialization. It sets no field and does not call PrepareContact, so the
		/// caches stay empty.
		/// </summary>
		public Contact()
		{
		}
		

		/// <summary>
		/// The numbers in these ProtoMember attributes identify the fields on the wire. Changing
		/// one breaks the exchange with existing clients, while renaming a property does not.
		/// </summary>
		[ProtoMember(1, IsRequired = true, Name = @"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public int? Id
		{
			get => _Id;
			set => _Id = value;
		}


		[ProtoMember(2, IsRequired = false, Name = @"FirstName", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string FirstName
		{
			get => _FirstName;
			set => _FirstName = value;
		}


		[ProtoMember(3, IsRequired = false, Name = @"LastName", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string LastName
		{
			get => _LastName;
			set => _LastName = value;
		}


		[ProtoMember(4, IsRequired = false, Name = @"Number", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string Number
		{
			get => _Number;
			set => _Number = value;
		}
		

		[ProtoMember(5, IsRequired = false, Name = @"ExtensionNumber", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string ExtensionNumber
		{
			get => _ExtensionNumber;
			set => _ExtensionNumber = value;
		}


		[ProtoMember(6, IsRequired = false, Name = @"ContactType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement), DefaultValue(null)]
		public ContactType? ContactType
		{
			get => _ContactType;
			set => _ContactType = value;
		}


		[ProtoMember(7, IsRequired = false, Name = @"Company", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string Company
		{
			get => _Company;
			set => _Company = value;
		}


		[ProtoMember(8, IsRequired = false, Name = @"AddressNumberOrData0", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData0
		{
			get => _AddressNumberOrData0;
			set => _AddressNumberOrData0 = value;
		}


		[ProtoMember(9, IsRequired = false, Name = @"AddressNumberOrData1", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData1
		{
			get => _AddressNumberOrData1;
			set => _AddressNumberOrData1 = value;
		}
		
		[ProtoMember(10, IsRequired = false, Name = @"AddressNumberOrData2", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData2
		{
			get => _AddressNumberOrData2;
			set => _AddressNumberOrData2 = value;
		}


		[ProtoMember(11, IsRequired = false, Name = @"AddressNumberOrData3", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData3
		{
			get => _AddressNumberOrData3;
			set => _AddressNumberOrData3 = value;
		}


		[ProtoMember(12, IsRequired = false, Name = @"AddressNumberOrData4", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData4
		{
			get => _AddressNumberOrData4;
			set => _AddressNumberOrData4 = value;
		}


		[ProtoMember(13, IsRequired = false, Name = @"AddressNumberOrData5", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData5
		{
			get => _AddressNumberOrData5;
			set => _AddressNumberOrData5 = value;
		}

		[ProtoMember(14, IsRequired = false, Name = @"AddressNumberOrData6", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData6
		{
			get => _AddressNumberOrData6;
			set => _AddressNumberOrData6 = value;
		}

		[ProtoMember(15, IsRequired = false, Name = @"AddressNumberOrData7", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData7
		{
			get => _AddressNumberOrData7;
			set => _AddressNumberOrData7 = value;
		}


		[ProtoMember(16, IsRequired = false, Name = @"AddressNumberOrData8", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData8
		{
			get => _AddressNumberOrData8;
			set => _AddressNumberOrData8 = value;
		}

		[ProtoMember(17, IsRequired = false, Name = @"AddressNumberOrData9", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string AddressNumberOrData9
		{
			get => _AddressNumberOrData9;
			set => _AddressNumberOrData9 = value;
		}

		/// <summary>
		/// Like Id, Action is marked required, so it is always written to the wire. Every
		/// constructor shown sets it to FullUpdate.
		/// </summary>
		[ProtoMember(18, IsRequired = true, Name = @"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
		public ActionType? Action
		{
			get => _Action;
			set => _Action = value;
		}


		[ProtoMember(19, IsRequired = false, Name = @"ContactImage", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string ContactImage
		{
			get => _ContactImage;
			set => _ContactImage = value;
		}


		[ProtoMember(20, IsRequired = false, Name = @"IsEditable", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public bool? IsEditable
		{
			get => _IsEditable;
			set => _IsEditable = value;
		}

		[ProtoMember(22, IsRequired = false, Name = @"CrmContactData", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string CrmContactData
		{
			get => _CrmContactData;
			set => _CrmContactData = value;
		}

		[ProtoMember(23, IsRequired = false, Name = @"AddedBy", DataFormat = global::ProtoBuf.DataFormat.TwosComplement), DefaultValue(null)]
		public ContactAddedByEnum? AddedBy
		{
			get => _AddedBy;
			set => _AddedBy = value;
		}


		[ProtoMember(24, IsRequired = false, Name = @"DnType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement), DefaultValue(null)]
		public DnType? DnType
		{
			get => _DnType;
			set => _DnType = value;
		}


		[ProtoMember(25, IsRequired = false, Name = @"OpenLink", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public string OpenLink
		{
			get => _OpenLink;
			set => _OpenLink = value;
		}


		[ProtoMember(26, IsRequired = false, Name = @"AvailableForTransfer", DataFormat = global::ProtoBuf.DataFormat.Default), DefaultValue(null)]
		public bool? AvailableForTransfer
		{
			get => _AvailableForTransfer; 
			set => _AvailableForTransfer = value;
		}

		/// <summary>
		/// Lets protobuf-net create or reuse the store for unknown fields.
		/// </summary>
		IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
			=> global::ProtoBuf.Extensible.GetExtensionObject(ref extensibleFields, createIfMissing);
	}
}
