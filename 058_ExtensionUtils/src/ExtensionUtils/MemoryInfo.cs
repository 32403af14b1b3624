/*
 * Holds the memory and disk figures that GetMemoryInfo fills through a ref argument. Sequential
 * layout keeps the eight UInt64 fields in declared order for the native side, so don't reorder
 * them.
 */
using System;
using System.Runtime.InteropServices;

namespace ExtensionUtils
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryInfo
    {
        public UInt64 TotalVirtualMemory;
        public UInt64 FreeVirtualMemory;
        public UInt64 ProcessUsedVirtualMemory;
        public UInt64 TotalPhysicalMemory;
        public UInt64 FreePhysicalMemory;
        public UInt64 ProcessUsedPhysicalMemory;
        public UInt64 TotalDiskSpace;
        public UInt64 FreeDiskSpace;
    }
}
