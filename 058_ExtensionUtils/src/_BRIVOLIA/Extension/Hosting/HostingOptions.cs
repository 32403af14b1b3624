/*
 * Start-up settings of a back-end program: the name it runs under as a service and its log file.
 */
namespace _BRIVOLIA.Extension.Hosting;

public class HostingOptions
{
    /// <summary>Service name where the operating system runs the program as a service.</summary>
    public string WindowsServiceName { get; set; }

    /// <summary>Log file name, in the log folder of the phone system's configuration.</summary>
    public string LogFilename { get; set; }
}
