/*
 * Adds a firewall rule under a given name for one port, which the ushort type keeps within 0 to
 * 65535.
 */
namespace PostInstall;

public interface IFirewall {
	public void AddFirewallRule(ushort port, string name);
}
