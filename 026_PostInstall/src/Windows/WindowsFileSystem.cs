/*
 * File system places of a Windows machine: the hosts file under the system folder.
 */
namespace PostInstall;

public class WindowsFileSystem : IFileSystem
{
    public string HostsFilePath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
}
