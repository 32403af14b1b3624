/*
 * Per-process metrics: Sample takes a reading, and the properties report CPU, working set, thread
 * and handle figures for the process with the given Id.
 */
namespace XAPI.Services.SystemInformation
{
    internal interface IProcessInfo
    {
        void Sample();
        double CpuUsage { get; }
        long WorkingSet { get; }
        long ThreadCount { get; }
        long HandleCount { get; }
        int Id { get; }
    }
}
