/*
 * The process id of a Windows service, read with QueryServiceStatusEx on the controller's handle;
 * -1 when the query fails.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace _BRIVOLIA.ServiceManager;

[SupportedOSPlatform( "windows" )]
internal static class ServiceControllerExtensions
{
    public static int GetServiceProcessId( this ServiceController controller )
    {
        var status = new ServiceStatusProcess();
        return QueryServiceStatusEx( controller.ServiceHandle, 0, ref status, Marshal.SizeOf<ServiceStatusProcess>(), out _ ) ? status.ProcessId : -1;
    }

    [StructLayout( LayoutKind.Sequential )]
    private struct ServiceStatusProcess
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    // InfoLevel 0 is SC_STATUS_PROCESS_INFO.
    [DllImport( "advapi32.dll", SetLastError = true )]
    private static extern bool QueryServiceStatusEx( SafeHandle service, int infoLevel, ref ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded );
}
