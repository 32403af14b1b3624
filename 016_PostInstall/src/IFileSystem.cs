/*
 * Exposes the system hosts file path as a read-only property.
 */
namespace PostInstall;

public interface IFileSystem {
	string HostsFilePath { get; }
}
