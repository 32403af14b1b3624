/*
 * Aggregated metrics for a named service: UpdateServiceList receives the current process array,
 * Sample takes a reading, and the properties give CPU, working set, threads and handles.
 */
using System.Diagnostics;

namespace XAPI.Services.SystemInformation
{
    internal interface IServiceInfo
    {
        double CpuUsage { get; }
        long WorkingSet { get; }
        long ThreadCount { get; }
        long HandleCount { get; }

        void UpdateServiceList(Process[] currentProcesses);
        void Sample();
        string ServiceName { get; }
    }
}
