/*
 * Links a greeting profile type to a validated audio filename and a display name.
 */
using System.Runtime.Serialization;
using ConfigurationManagementModel;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace XAPI.Models
{
	[DataContract(Name = "Greeting")]
	public class XGreeting
	{
		/// <summary>
		/// With required and init, Type must be set when the object is created and cannot change
		/// afterwards. Key marks it as the identity.
		/// </summary>
		[DataMember]
		[Required]
		[Key]
		public required ProfileType Type { get; init; }

		[DataMember]
		[ValidFilename]
		public string Filename { get; set; }

		[DataMember]
		[LongString]
		public string DisplayName { get; set; }
	}
}
