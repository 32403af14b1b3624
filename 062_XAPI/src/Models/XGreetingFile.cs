/*
 * Names a greeting file. Filename is required and serves as the key.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace XAPI.Models
{
	[DataContract(Name = "GreetingFile")]
	public record XGreetingFile
	{
		/// <summary>
		/// Being a record, two instances are equal when Filename and DisplayName match.
		/// </summary>
		[DataMember]
		[Required]
		[Key]
		public required string Filename { get; set; }

		[DataMember]
		public string DisplayName { get; set; }
	}
}
