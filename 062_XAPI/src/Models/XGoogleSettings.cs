/*
 * Carries Google sign-in and user sync settings, which serialize as GoogleSettings. The user sync
 * options sit in a nested object.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
	[DataContract(Name = "GoogleSettings")]
	public class XGoogleSettings
	{
		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public bool? IsExtensionSignInEnabled { get; set; }

		[DataMember]
		[LongString]
		public string ClientId { get; set; }

		[DataMember]
		[LongString]
		public string ProjectId { get; set; }

		[DataMember]
		public XGoogleUserSync UserSync { get; set; }

		/// <summary>
		/// The client secret is held as a ConcealedPassword rather than a plain string.
		/// </summary>
		[DataMember]
		public ConcealedPassword ClientSecret { get; set; }

		[DataMember]
		public bool? ReCaptchaEnabled { get; set; }

		[DataMember]
		public string ProvisionUrl { get; set; }
	}
}
