/*
 * Holds hotel services settings as the HotelServices data contract: whether the service is
 * enabled, the address, port and integration type, and where unanswered calls go after the
 * timeout. Every value is nullable, and only attribute checks apply, with no cross-field
 * validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using ConfigurationManagementModel;
using XAPI.Models;
using XAPI.Validators;
namespace XAPI.Models
{
	/// <summary>
	///	Represents hotel services configuration, including service enablement and integration settings.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute(Name="HotelServices", IsReference=false)]
	public record XHotelServices
	{
		[System.Runtime.Serialization.DataMemberAttribute]
		public bool? Enabled { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[XAPI.Validators.IpAddressAttribute()]
		public string IpAddress { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[XAPI.Validators.PortAttribute()]
		public int? Port { get; set; }
		
		/// <summary>
		/// Accepts 0 to 1,000,000,000, which fits in an int. Null passes because the field is not
		/// marked required.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute]
		[System.ComponentModel.DataAnnotations.RangeAttribute(0, 1000000000)]
		public int? NoAnswerTimeout { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		public PmsIntegrationType? IntegrationType { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		public XDestination NoAnswerDestination { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute]
		[XAPI.Validators.StringListAttribute(100, 255)]
		public string[] HotelGroups { get; set; }
	}
}
