/*
 * RTP mode choices, from Normal (zero) through OnlySecure.
 */
namespace ConfigurationManagementModel
{
	public enum MyPhoneRtpModeType
	{
		Normal = 0,
		AllowSecure = 1,
		OnlySecure = 2
	}
}
