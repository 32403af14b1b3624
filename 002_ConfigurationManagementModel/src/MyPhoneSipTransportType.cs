/*
 * SIP transport choices: UDP (zero), TCP and TLS.
 */
namespace ConfigurationManagementModel
{
	public enum MyPhoneSipTransportType
	{
		UDP = 0,
		TCP = 1,
		TLS = 2,
		Udp = UDP,
	}
}
