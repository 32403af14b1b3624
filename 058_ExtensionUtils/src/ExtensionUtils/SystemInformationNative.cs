/*
 * Declares the cdecl entry points of the native SystemInformation library for CPU, disk and memory
 * readings. The struct arguments are passed by ref, so the native side writes into the caller's
 * instance.
 */
using System.Runtime.InteropServices;

namespace ExtensionUtils
{
    internal static class SystemInformationNative
    {
        [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialize();

        [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
        public static extern double GetCurrentCpuUsage();

        /// <summary>
        /// The path is marshalled as a UTF-16 wide string, and the DiskInfo is filled in place.
        /// </summary>
        [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCurrentDiskUsage([MarshalAs(UnmanagedType.LPWStr)] string path, ref DiskInfo info);

        [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMemoryInfo(ref MemoryInfo info);
    }
}
