/*
 * Holds per-app settings that serialize as GeneralSettingsForApps: custom status names, branding
 * images and URL, an auto-scheduler block, and optional feature switches. Attributes constrain
 * string lengths and URL form before the values are used.
 */
using System;
using System.Runtime.Serialization;
using _BRIVOLIA.ExtensionUtils.Models;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace XAPI.Models
{
	[DataContract(Name = "GeneralSettingsForApps")]
	public class XGeneralSettingsForApps
	{
		[DataMember]
		public XAutoSchedulerSettings AutoSchedulerSettings { get; set; }

		[DataMember]
		[LongString]
		public string NameOfCustomAvailableStatus { get; set; }

		[DataMember]
		[LongString]
		public string NameOfCustomOutOfOfficeStatus { get; set; }

		/// <summary>
		/// MaxLength only limits the character count of the string. A null value passes this check.
		/// </summary>
		[DataMember]
		[MaxLength(1398101)]
		public string BrandLogoImage { get; set; }

		[DataMember]
		[MaxLength(2796202)]
		public string BrandMainImage { get; set; }

		[DataMember]
		[LongString]
		[AbsoluteHttpURL]
		public string BrandUrl { get; set; }

		/// <summary>
		/// These flags are nullable, so a payload can leave a switch unset (null), which is kept
		/// distinct from an explicit false.
		/// </summary>
		[DataMember]
		public Nullable<bool> EnableChat { get; set; }

		[DataMember]
		public Nullable<bool> AllowChangePassword { get; set; }

		[DataMember]
		public Nullable<bool> HideCRMContacts { get; set; }

		[DataMember]
		public Nullable<bool> HideSystemExtensions { get; set; }

		[DataMember]
		public Nullable<bool> HideInteractionHistory { get; set; }

		[DataMember]
		public Nullable<bool> HideAbandonedQueueCalls { get; set; }

		/// <summary>
		/// A nullable enum, so null means no avatar style was supplied rather than the enum's
		/// default member.
		/// </summary>
		[DataMember]
		public Nullable<XAvatarStyle> AvatarStyle { get; set; }
	}
}
