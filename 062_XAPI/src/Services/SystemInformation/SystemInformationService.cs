/*
 * Keeps up to ten machine CPU readings, one taken at start and one every 3 seconds on a background
 * loop, and passes disk and memory queries through to ISystemInformation. A failed disk or memory
 * query becomes an exception. If the source is not initialized, nothing is collected,
 * GetCurrentCpuUsage returns 0 and the history is empty.
 */
using ConfigurationManagementModel;
using ExtensionUtils;

namespace XAPI.Services.SystemInformation
{
    public sealed class SystemInformationService : ISystemInformationService, IDisposable
    {
        private struct CpuUsageInfo
        {
            public DateTime Time;
            public double Value;
        }

        private static readonly TimeSpan CpuUsageTimeSpan = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Ten readings 3 seconds apart cover about 30 seconds.
        /// </summary>
        private const int MaxCpuUsageHistory = 10;

        private readonly List<CpuUsageInfo> _cpuUsageHistory = new List<CpuUsageInfo>();
        private readonly ISystemInformation systemInformation;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        public SystemInformationService(ISystemInformation systemInformation)
        {
            this.systemInformation = systemInformation;
            if (!systemInformation.Initialized)
            {
                return;
            }

            // collect cpu usage
            CollectCpuUsageData();

            _ = Task.Run(async () =>
            {
                // collect cpu usage
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Cancellation makes Task.Delay throw, which ends the loop; the task is not
                    // awaited, so that exception goes nowhere.
                    await Task.Delay(CpuUsageTimeSpan, _cancellationTokenSource.Token);
                    CollectCpuUsageData();
                }
            });
        }

        public void Dispose() => _cancellationTokenSource.Cancel();

        private void CollectCpuUsageData()
        {
            lock (_cpuUsageHistory)
            {
                _cpuUsageHistory.Add(new CpuUsageInfo()
                {
                    Time = DateTime.UtcNow,
                    Value = systemInformation.GetCurrentCpuUsage()
                });

                // Drops the oldest reading once the eleventh is added.
                if (_cpuUsageHistory.Count > MaxCpuUsageHistory)
                {
                    _cpuUsageHistory.RemoveAt(0);
                }
            }
        }

        public double GetCurrentCpuUsage()
        {
            lock (_cpuUsageHistory)
            {
                if (_cpuUsageHistory.Count == 0)
                {
                    return 0;
                }

                return _cpuUsageHistory[_cpuUsageHistory.Count - 1].Value;
            }
        }

        public object[] GetCpuUsageHistory()
        {
            lock (_cpuUsageHistory)
            {
                // Each entry becomes a two-item array of time and value.
                return _cpuUsageHistory.Select(x => new object[] { x.Time, x.Value }).ToArray();
            }
        }

        public DiskInfo GetDiskInfo(string path)
        {
            var diskInfo = new DiskInfo();
            // A zero result means the query failed.
            if (systemInformation.GetCurrentDiskUsage(path, ref diskInfo) == 0)
            {
                throw new Exception("Can't get disk info");
            }
            return diskInfo;
        }

        public MemoryInfo GetMemoryInfo()
        {
            var memInfo = new MemoryInfo();
            if (systemInformation.GetMemoryInfo(ref memInfo) == 0)
            {
                throw new Exception("Can't get memory info");
            }
            return memInfo;
        }
    }
}
