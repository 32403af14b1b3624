/*
 * File system places of a Linux machine: the hosts file.
 */
namespace PostInstall;

public class LinuxFileSystem : IFileSystem
{
    public string HostsFilePath => "/etc/hosts";
}
