/*
 * Represents one audit log entry. It has a primary key, so unlike the report rows it is a keyed,
 * change-tracked entity. The DataContract and DataMember attributes expose every column for
 * serialization under the name AuditLog.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;


namespace _BRIVOLIA.Reports.Models;


[DataContract(Name = "AuditLog")]
public class XAuditLog
{
	/// <summary>
	/// Non-nullable and the only key, so every row must carry an id.
	/// </summary>
	[DataMember]
	[Key]
	[Column("id")]
	public uint Id { get; set; }

	[DataMember]
	[Column("timestamp")]
	public DateTimeOffset? Timestamp { get; set; }

	[DataMember]
	[Column("source")]
	public int? Source { get; set; }

	[DataMember]
	[Column("ip")]
	public string? Ip { get; set; }

	[DataMember]
	[Column("action")]
	public int? Action { get; set; }

	[DataMember]
	[Column("object_type")]
	public int? ObjectType { get; set; }

	[DataMember]
	[Column("user_name")]
	public string? UserName { get; set; }

	[DataMember]
	[Column("object_name")]
	public string? ObjectName { get; set; }

	[DataMember]
	[Column("prev_data")]
	public string? PrevData { get; set; }

	[DataMember]
	[Column("new_data")]
	public string? NewData { get; set; }

}
