/*
 * Classifies a network device; Unknown is zero, so it is the default value.
 */
namespace ConfigurationManagementModel.Phones
{
	public enum CfgNetworkDeviceType
	{
		Unknown,
		HardwarePhone,
		SOLLAVEXPhoneForMac,
		SOLLAVEXPhoneForAndroid,
		SOLLAVEXPhoneForWindows,
		SOLLAVEXPhoneForWindows8,
		SOLLAVEXPushService,
		SOLLAVEXDialer,
		iPad,
		AndroidPad,
		JabberClient = HardwarePhone,
		iPhone = SOLLAVEXPhoneForMac,
		AndroidPhone = SOLLAVEXPhoneForAndroid,
	}
}
