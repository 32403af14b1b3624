/*
 * Maps time_report_table rows to points of a time series, each one an X timestamp with two integer
 * Y values.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace _BRIVOLIA.Reports.Models
{
	[Table("time_report_table")]
	public class XTimeReportData
	{
		[Key]
		[Column("x_value")]
		public DateTime? XValue { get; set; }

		[Column("y_value1")]
		public int? YValue1 { get; set; }

		[Column("y_value2")]
		public int? YValue2 { get; set; }
	}
}
