/*
 * Holds the live chat options that serialize as GeneralLiveChatSettings: nested greeting and
 * authentication objects plus plain booleans. Unlike nullable flags, these booleans stay false
 * when a payload omits them.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
	[DataContract(Name = "GeneralLiveChatSettings")]
	public class XGeneralLiveChatSettings
	{
		[DataMember]
		public XLiveChatGreeting Greeting { get; set; }

		[DataMember]
		public XLiveChatAuthentication Authentication { get; set; }

		[DataMember]
		public bool DisableOfflineMessages { get; set; }

		[DataMember]
		public bool GdprEnabled { get; set; }

		[DataMember]
		public bool EnableOnMobile { get; set; }

		[DataMember]
		public bool AllowSoundNotifications { get; set; }

		[DataMember]
		public bool EnableGA { get; set; }
	}
}
