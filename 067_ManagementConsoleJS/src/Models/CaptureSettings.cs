/*
 * Capture state sent to the console: the local interface, the available interfaces, and whether
 * capture is running or applicable.
 */
namespace ManagementConsoleJS.Models;

public class CaptureSettings
{
    public string LocalInterface { get; set; }

    public string[] Interfaces { get; set; }

    public bool IsCaptureOngoing { get; set; }

    public bool IsCaptureApplicable { get; set; }
}
