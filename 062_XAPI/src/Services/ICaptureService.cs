/*
 * Controls packet capture: checks whether capture applies here and whether one is running, lists
 * interfaces, and starts a capture process on one interface or stops it, returning the Process;
 * GetFilename gives the capture file name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace XAPI.Services
{
    public interface ICaptureService
    {
        string GetFilename();

        bool IsCaptureApplicable();

        bool IsCaptureOngoing();

        Task<List<string>> GetInterfaceList(CancellationToken cancellationToken);

        Task<Process> StartCapture(string iface, CancellationToken cancellationToken);

        Process StopCapture();
    }
}
