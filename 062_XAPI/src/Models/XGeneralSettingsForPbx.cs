/*
 * Holds phone-system-wide settings that serialize as GeneralSettingsForPbx: an operator extension
 * that must already exist, optional call-handling switches, and optional times. Every value except
 * the operator extension is nullable, so a payload can leave it unset.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace XAPI.Models
{
	[DataContract(Name = "GeneralSettingsForPbx")]
	public class XGeneralSettingsForPbx
	{
		[DataMember]
		[ExistingExtensionNumber]
		public string OperatorExtension { get; set; }

		[DataMember]
		public Nullable<bool> AllowFwdToExternal { get; set; }

		[DataMember]
		public Nullable<bool> PlayBusy { get; set; }

		[DataMember]
		public Nullable<bool> LimitCallPickup { get; set; }

		[DataMember]
		public Nullable<bool> EnableVMenuOutboundCalls { get; set; }

		[DataMember]
		public Nullable<bool> DisableOutboundCallsOutOfficeHours { get; set; }

		[DataMember]
		public Nullable<bool> BusyMonitor { get; set; }

		/// <summary>
		/// Allowed values run from 20 to 3600 inclusive. For example, 15 fails validation and 20
		/// passes, while null skips the check.
		/// </summary>
		[DataMember]
		[Range(20, 3600)]
		public Nullable<int> BusyMonitorTimeout { get; set; }

		/// <summary>
		/// The validator is named in full because the simple name TimeSpan would clash with
		/// System.TimeSpan.
		/// </summary>
		[DataMember]
		[XAPI.Validators.TimeSpan]
		public Nullable<System.TimeSpan> ScheduledReportGenerationTime { get; set; }

		[DataMember]
		public Nullable<bool> HDAutoLogoutEnabled { get; set; }

		[DataMember]
		[XAPI.Validators.TimeSpan]
		public Nullable<System.TimeSpan> HDAutoLogoutTime { get; set; }
	}
}
