/*
 * Finds SIP devices by registrar id or MAC address, builds a PNPDevice from device info, or lists
 * every registered device.
 */
using SOLLAVEX.Configuration;


namespace ConfigurationManagementModel.Phones
{
	public interface ICfgNetworkDevicesProvider
	{
		SIPDevice GetRegistrarById(int id);
		PNPDevice GetDeviceForPNP(SOLLAVEX.Configuration.DeviceInfo x);
		SIPDevice GetDeviceByMac(string mac);
		SIPDevice[] RegisteredDevices
		{
			get;
		}
	}
}
