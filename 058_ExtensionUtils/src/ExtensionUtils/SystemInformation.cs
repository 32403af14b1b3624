/*
 * Wraps native calls that report CPU usage, disk usage for a path and memory figures; each
 * instance initializes the native side once, when it is constructed.
 */
using System.Runtime.InteropServices;
namespace ExtensionUtils;

/// <summary>
/// Provides access to selected system information
/// calculated and returned by the native
/// 3cxsysteminformation.dll library
/// </summary>
public class SystemInformation : ISystemInformation
{
    public bool Initialized { get; } = false;

    /// <summary>
    /// Initialized is true when native initialization returns nonzero. The other methods call the
    /// native code whether or not initialization succeeded.
    /// </summary>
    public SystemInformation() { Initialized = SystemInformationNative.Initialize() != 0; }

    public double GetCurrentCpuUsage() => SystemInformationNative.GetCurrentCpuUsage();

    /// <summary>
    /// The native call fills info in place, and its int result is passed back unchanged.
    /// </summary>
    public int GetCurrentDiskUsage([MarshalAs(UnmanagedType.LPWStr)] string path, ref DiskInfo info)
    {
        return SystemInformationNative.GetCurrentDiskUsage(path, ref info);
    }

    public int GetMemoryInfo(ref MemoryInfo info) => SystemInformationNative.GetMemoryInfo(ref info);
}
