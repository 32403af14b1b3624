namespace ExtensionUtils
{
    /// <summary>Encapsulates server hardware information</summary>
    public interface ISystemInformation
    {
        /// <summary>
        /// Gets whether system info library is initialized.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// Returns a value indicating current system CPU usage.
        /// </summary>
        double GetCurrentCpuUsage();

        /// <summary>
        /// Gets disk usage for path.
        /// </summary>
        /// <param name="path">Disk path.</param>
        /// <param name="info">Variable to be filled with result.</param>
        int GetCurrentDiskUsage([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string path, ref DiskInfo info);

        /// <summary>
        /// Gets memory usage information.
        /// </summary>
        /// <param name="info">Variable to be filled with result.</param>
        int GetMemoryInfo(ref MemoryInfo info);
    }
}
