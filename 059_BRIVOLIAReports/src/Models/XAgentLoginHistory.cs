/*
 * Describes one agent login session in a queue. Per-session, per-day and total figures for
 * logged-in and talking time are carried on the same row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;


[Table("agent_login_history")]
public class XAgentLoginHistory
{

	/// <summary>
	/// The three [Key] columns are ignored because the context declares this type keyless, so
	/// repeated agent and queue pairs are accepted.
	/// </summary>
	[Key]
	[Column("queue_number")]
	public string? QueueNo { get; set; }

	[Key]
	[Column("agent_number")]
	public string? AgentNo { get; set; }

	[Key]
	[Column("agent")]
	public string? Agent { get; set; }

	[Column("logged_day")]
	public DateTime? Day { get; set; }

	[Column("logged_in_dt")]
	public DateTime? loggedInDt { get; set; }

	[Column("logged_out_dt")]
	public DateTime? LoggedOutDt { get; set; }

	[Column("logged_in_interval")]
	public TimeSpan? LoggedInInterval { get; set; }

	[Column("logged_in_day_interval")]
	public TimeSpan? LoggedInDayInterval { get; set; }

	[Column("logged_in_total_interval")]
	public TimeSpan? LoggedInTotalInterval { get; set; }

	[Column("talking_interval")]
	public TimeSpan? TalkingInterval { get; set; }

	[Column("talking_day_interval")]
	public TimeSpan? TalkingDayInterval { get; set; }

	[Column("talking_total_interval")]
	public TimeSpan? TalkingTotalInterval { get; set; }
}
