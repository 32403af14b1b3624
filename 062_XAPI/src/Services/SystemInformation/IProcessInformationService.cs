/*
 * Returns snapshots of per-process figures as a struct laid out sequentially for interop
 * marshalling.
 */
using System.Runtime.InteropServices;

namespace XAPI.Services.SystemInformation
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcInfoSample
    {
        /// <summary>
        /// Marshalled as an inline buffer of 64 characters that includes the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ProcessName;
        public uint CpuUsage;
        public ulong MemoryUsage;
        public uint ThreadCount;
        public uint HandleCount;
    }

    public interface IProcessInformationService
    {
        ProcInfoSample[] GetProcessInformationSample();
    }
}
