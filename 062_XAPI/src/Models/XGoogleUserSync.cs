/*
 * Describes how Google users sync into the system, serializing as GoogleUserSync. It covers the
 * scope of the sync, the starting extension number, and an explicit user selection.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
	[DataContract(Name = "GoogleUserSync")]
	public class XGoogleUserSync
	{
		[DataMember]
		public bool? IsEnabled { get; set; }

		/// <summary>
		/// ConverterIgnore excludes this member from the converter in XAPI.Serialization while
		/// keeping it as a data member.
		/// </summary>
		[DataMember]
		[ConverterIgnore]
		public XIntegrationSyncType SyncType { get; set; }

		[DataMember]
		public bool IsSyncDepartments { get; set; }

		[DataMember]
		public bool IsSyncPersonalContacts { get; set; }

		[DataMember]
		public bool IsSyncPhoto { get; set; }

		[DataMember]
		public bool UseCalendarEventsAsPresence { get; set; }

		[DataMember]
		[ENLNumber]
		public string StartingExtensionNumber { get; set; }

		/// <summary>
		/// Starts as an empty array, so it is never null unless it is assigned null.
		/// StringList(10000, 255) validates the list's entries.
		/// </summary>
		[DataMember]
		[ConverterIgnore]
		[StringList(10000, 255)]
		public string[] SelectedUsers { get; set; } = System.Array.Empty<string>();
	}
}
