/*
 * Starts, stops and queries the state of a firewall check, and returns the last result as a
 * nullable boolean.
 */
using XAPI.Models;

namespace XAPI.Services
{
	public interface IFirewallService
	{
		public XFirewallState Start();
		public XFirewallState Stop();
		public XFirewallState State();
		public bool? GetLastResult();
	}
}
