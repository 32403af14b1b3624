/*
 * Samples per-process CPU, memory, handle and thread use for a fixed set of watched services and
 * publishes the results as a ProcInfoSample array. ManagedProcessInformationService builds one
 * InternalServiceInfo per watched service, and each of those holds one InternalProcessInfo per
 * live process of that service. Every 3 seconds a timer, under a shared lock, finds each service's
 * current processes, reconciles the per-service lists, samples them and swaps in a new array.
 * Reading samples keeps this running; a tick that finds no read for over a minute stops the timer,
 * and the next read starts it again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace XAPI.Services.SystemInformation
{
    class InternalProcessInfo : IProcessInfo
    {
        private readonly Process MyProcess;
        private readonly Func<Process, long> _getWorkingSet;

        /// <summary>
        /// Baseline from the previous sample (or from construction), used to turn cumulative
        /// processor time into a rate.
        /// </summary>
        private DateTime LastMonitorTime;
        private TimeSpan LastTotalProcessorTime;

        /// <summary>
        /// Cleared the first time reading handle or thread counts throws; from then on the read is
        /// never retried and both counts stay 0.
        /// </summary>
        private bool _handleThreadInfoAvailable = true;

        public InternalProcessInfo(Process myProcess, Func<Process, long> getWorkingSet)
        {
            _getWorkingSet = getWorkingSet;
            MyProcess = myProcess;
            this.LastMonitorTime = DateTime.UtcNow;
            this.LastTotalProcessorTime = MyProcess.TotalProcessorTime;
        }

        public int Id => MyProcess.Id;
        public double CpuUsage { get; private set; }
        public long WorkingSet { get; private set; }
        public long ThreadCount { get; private set; }
        public long HandleCount { get; private set; }

        public void Sample()
        {
            // Refresh discards the values the Process object cached, so TotalProcessorTime and the
            // counts below are current.
            MyProcess.Refresh();
            var currentTime = DateTime.UtcNow;

            // Processor-time delta over wall-clock delta, as a fraction of one core: 1500 ms of
            // CPU over a 3000 ms interval gives 0.5, and a process busy on two cores for the whole
            // interval gives 2.0.
            CpuUsage = (MyProcess.TotalProcessorTime - LastTotalProcessorTime).TotalMilliseconds / (currentTime - LastMonitorTime).TotalMilliseconds;
            LastMonitorTime = currentTime;
            LastTotalProcessorTime = MyProcess.TotalProcessorTime;

            // The injected function picks how working set is measured on this platform.
            WorkingSet = _getWorkingSet(MyProcess);

            try
            {
                if (_handleThreadInfoAvailable)
                {
                    HandleCount = MyProcess.HandleCount;
                    ThreadCount = MyProcess.Threads.Count;
                }
            }
            catch
            {
                _handleThreadInfoAvailable = false;
                HandleCount = 0;
                ThreadCount = 0;
            }
        }
    }

    /// <summary>
    /// Sums the samples of every process that currently belongs to one service.
    /// </summary>
    class InternalServiceInfo : IServiceInfo
    {
        private readonly List<IProcessInfo> _serviceProcesses;
        private readonly Func<Process, IProcessInfo> _processFactory;

        public InternalServiceInfo(string serviceName, Func<Process, IProcessInfo> processFactory)
        {
            _serviceProcesses = new List<IProcessInfo>();
            _processFactory = processFactory;
            ServiceName = serviceName;
        }

        public void UpdateServiceList(Process[] currentProcesses)
        {
            // Drops entries whose process ids are gone, then adds entries only for new ids, so
            // surviving processes keep their CPU baseline: held {10, 11} with current {11, 12}
            // removes 10, keeps 11 and adds 12.
            var currentProcHash = new HashSet<int>(currentProcesses.Select(x => x.Id));
            foreach (var serviceProc in _serviceProcesses.Where(x => !currentProcHash.Contains(x.Id)).ToList())
                _serviceProcesses.Remove(serviceProc);

            HashSet<int> oldProcHash = new HashSet<int>(_serviceProcesses.Select(x => x.Id));
            foreach (Process proc in currentProcesses.Where(x => !oldProcHash.Contains(x.Id)).ToList())
                _serviceProcesses.Add(_processFactory(proc));
        }

        public void Sample()
        {
            // Iterates a copy because a failing process is removed from the list inside the loop;
            // if it still runs, the next UpdateServiceList adds it back.
            foreach (var proc in _serviceProcesses.ToList())
            {
                try
                {
                    proc.Sample();
                }
                catch
                {
                    _serviceProcesses.Remove(proc);
                }
            }
        }

        public string ServiceName { get; }
        /// <summary>
        /// The summed per-core fractions divided by the core count give a share of the whole
        /// machine: a sum of 2.0 on 8 cores is 0.25, reported later as 25.
        /// </summary>
        public double CpuUsage => (_serviceProcesses.Count == 0 ? 0 : _serviceProcesses.Sum(x => x.CpuUsage)) / Environment.ProcessorCount;
        public long WorkingSet => _serviceProcesses.Count == 0 ? 0 : _serviceProcesses.Sum(x => x.WorkingSet);
        public long ThreadCount => _serviceProcesses.Count == 0 ? 0 : _serviceProcesses.Sum(x => x.ThreadCount);
        public long HandleCount => _serviceProcesses.Count == 0 ? 0 : _serviceProcesses.Sum(x => x.HandleCount);
    }

    internal class ManagedProcessInformationService : IProcessInformationService, IDisposable
    {
        private const int DataAcquisitionIntervalMs = 3000;
        private readonly ILogger<ManagedProcessInformationService> logger;
        private readonly _BRIVOLIA.ServiceManager.IServiceWatcher _serviceWatcher;

        public ManagedProcessInformationService(_BRIVOLIA.ServiceManager.IServiceWatcher serviceWatcher, ILogger<ManagedProcessInformationService> logger)
        {
            Func<Process, long> getWorkingSet;
            // On Windows the working set comes straight from the Process object.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                getWorkingSet = p => p.WorkingSet64;
            }
            else
            {
                getWorkingSet =
                    p =>
                    {
                        // Reads /proc/<pid>/statm, where field 1 is resident pages and field 2 is
                        // shared pages; resident minus shared, at 4096 bytes a page, is the
                        // result. Resident 5000 and shared 1000 give 4000 * 4096 = 16,384,000
                        // bytes.
                        var statmParts = File.ReadAllText($"/proc/{p.Id}/statm").Split(' ');
                        return (long.Parse(statmParts[1]) - long.Parse(statmParts[2])) * 4096;
                    };
            }

            // Init service list
            _serviceWatcher = serviceWatcher;
            this.logger = logger;

            // The service set is fixed here from the watcher's list at construction.
            var services = _serviceWatcher.Services
                .Select(x => new InternalServiceInfo(x.ServiceName, proc => new InternalProcessInfo(proc, getWorkingSet))).ToArray();

            _services = services;

            // Start assigns _timer, so a null timer afterwards means Start returned early.
            Start();

            if (_timer == null)
            {
                throw new Exception("Incorrect start procedure");
            }
        }

        private Timer? _timer;
        private readonly IServiceInfo[] _services;
        bool _isStarted;
        private readonly object _sync = new object();

        private void Start()
        {
            if (_isStarted)
            {
                return;
            }
            _isStarted = true;

            // The first tick comes one interval later, and the direct SampleData call fills the
            // samples before Start returns. When Start is reached from
            // GetProcessInformationSample, which already holds _sync, that call re-enters the same
            // lock on that thread, so the caller reads fresh data.
            _timer = new Timer(SampleDataCallback, this, DataAcquisitionIntervalMs, DataAcquisitionIntervalMs);
            SampleData();
        }

        private void Stop()
        {
            if (!_isStarted)
            {
                return;
            }

            _isStarted = false;

            // Clears samples so nothing stale survives an idle stop.
            managedSamples = Array.Empty<ProcInfoSample>();
            _timer?.Dispose();
        }

        /// <summary>
        /// Ordinal prefix match, case-sensitive, so every process whose name starts with the given
        /// text counts toward the group.
        /// </summary>
        private static IEnumerable<Process> GetProcessGroupByName(string name) =>
            Process.GetProcesses().Where(x => x.ProcessName.StartsWith(name, StringComparison.Ordinal));

        private void SampleDataCallback(object? state) => SampleData();
        private void SampleData()
        {
            lock (_sync)
            {
                try
                {
                    // Idle check: no read for over a minute stops sampling until the next read.
                    if (DateTime.UtcNow - lastAccessTime > TimeSpan.FromMinutes(1))
                    {
                        Stop();
                        return;
                    }

                    var services = _serviceWatcher.Services;

                    foreach (var service in _services)
                    {
                        var initSnapshot = services.FirstOrDefault(x => x.ServiceName == service.ServiceName);
                        List<Process> listProc = new List<Process>();
                        // A ProcessId of -1 leaves the list empty, so UpdateServiceList drops
                        // every entry and the service reports zeros.
                        if (initSnapshot.ProcessId != -1)
                        {
                            try
                            {
                                // These two services run as several processes and are collected by
                                // name prefix; any other service is taken by its single process
                                // id.
                                if (initSnapshot.ServiceName == _BRIVOLIA.ServiceManager.ServiceInfo.Nginx.Name)
                                {
                                    listProc.AddRange(GetProcessGroupByName("nginx"));
                                }
                                else if (initSnapshot.ServiceName == _BRIVOLIA.ServiceManager.ServiceInfo.Database.Name)
                                {
                                    listProc.AddRange(GetProcessGroupByName("postgres"));
                                }
                                else
                                {
                                    listProc.Add(Process.GetProcessById(initSnapshot.ProcessId));
                                }
                            }
                            catch
                            {
                                // ignored
                            }
                        }

                        service.UpdateServiceList(listProc.ToArray());
                    }

                    foreach (var service in _services)
                    {
                        service.Sample();
                    }

                    // Builds a new array and assigns it in one step, so a reader gets either the
                    // previous complete array or the new one.
                    var samples = new ProcInfoSample[_services.Length];

                    for (int i = 0; i < _services.Length; i++)
                    {
                        var infoSample = _services[i];
                        samples[i] = new ProcInfoSample()
                        {
                            ProcessName = infoSample.ServiceName,
                            MemoryUsage = (ulong)infoSample.WorkingSet,
                            HandleCount = (uint)infoSample.HandleCount,
                            ThreadCount = (uint)infoSample.ThreadCount,
                            CpuUsage = (uint)(infoSample.CpuUsage * 100),
                        };
                    }

                    managedSamples = samples;
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the previous samples stay published.
                    logger.LogError("Failed: {ExceptionMessage}", ex.Message);
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                Stop();
            }
        }

        private ProcInfoSample[] managedSamples = Array.Empty<ProcInfoSample>();
        private DateTime lastAccessTime = DateTime.UtcNow;
        /// <summary>
        /// Each read records the access time that keeps the timer alive and restarts sampling after
        /// an idle stop.
        /// </summary>
        public ProcInfoSample[] GetProcessInformationSample()
        {
            lock (_sync)
            {
                lastAccessTime = DateTime.UtcNow;

                if (!_isStarted)
                {
                    Start();
                }

                return managedSamples;
            }
        }
    }
}
