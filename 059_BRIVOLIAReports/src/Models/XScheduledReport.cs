/*
 * Holds one saved scheduled report: its owner DN, name, report type, schedule, filter text, link,
 * serialized parameters and e-mail recipients. It is stored in scheduled_reports and serialized
 * under the contract name ScheduledReport. The validation attributes check values before they are
 * saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.ExtensionUtils.Validators;
using _BRIVOLIA.Reports.Enums;

namespace _BRIVOLIA.Reports.Models
{
	[DataContract(Name = "ScheduledReport")]
	[Table("scheduled_reports")]
	public class XScheduledReport
	{
		[DataMember]
		[AuditIgnore]
		[Key]
		[Column("id")]
		public int? Id { get; set; }

		[DataMember]
		[Required]
		[Column("dn")]
		public string? DN { get; set; }

		[DataMember]
		[Required]
		[Printable(50)]
		[Column("name")]
		public string? Name { get; set; }

		[DataMember]
		[Required]
		[Column("type")]
		public XScheduledReportType? ReportType { get; set; }

		[DataMember]
		[Required]
		[Column("schedule_type")]
		public ReportScheduleType? ScheduleType { get; set; }

		[DataMember]
		[Required]
		[MaxLength(2048)]
		[Column("filter_description")]
		public string? FilterDescription { get; set; }

		[DataMember]
		[Required]
		[Printable(2048)]
		[Column("report_link")]
		public string? ReportLink { get; set; }

		[DataMember]
		[Required]
		[Column("report_params")]
		public string? ReportParams { get; set; }

		/// <summary>
		/// Because of AllowEmptyStrings, an empty recipient list is accepted, while null still
		/// fails the Required check.
		/// </summary>
		[DataMember]
		[Required(AllowEmptyStrings = true)]
		[Printable(2048)]
		[Column("email_addresses")]
		public string? EmailAddresses { get; set; }

	    /// <summary>
	    /// MemberwiseClone makes a shallow copy. Every member is a string, a nullable number or a
	    /// nullable enum, so changing the copy never changes the original.
	    /// </summary>
	    public XScheduledReport Clone()
	    {
	        return (XScheduledReport)this.MemberwiseClone();
	    }
	}
}
