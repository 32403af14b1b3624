/*
 * Gives the same sample contract as the managed sampler, but takes its data from a native library
 * named SystemInformation. Start opens a native sampling session and a 3-second timer; each tick
 * copies the native sample array into managed ProcInfoSample values and then frees the native
 * buffer. A tick that finds no read for over a minute stops the timer and ends the session, and
 * the next read starts both again.
 */
using System.Runtime.InteropServices;

namespace XAPI.Services.SystemInformation
{
    internal class PerfCounterProcessInformationService : IProcessInformationService, IDisposable
    {
        private const int DataAcquisitionIntervalMs = 3000;

        // INTEROP
        private static class NativeMethods
        {
            /// <summary>
            /// Only the result of GetProcessInformationSample is checked, where non-zero means a
            /// buffer was returned.
            /// </summary>
            [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
            public static extern int BeginProcessInformationSample();
            [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetProcessInformationSample(out IntPtr samples, out int count);
            [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
            public static extern int EndProcessInformationSample();
            [DllImport("SystemInformation", CallingConvention = CallingConvention.Cdecl)]
            public static extern int FreeProcessInformationSample(IntPtr samples);
        }

        private Timer? _timer;
        bool _isStarted;
        private readonly object _sync = new object();

        public PerfCounterProcessInformationService()
        {
            Start();
            if (_timer == null)
            {
                throw new Exception("Incorrect start procedure");
            }
        }

        private void Start()
        {
            if (_isStarted)
            {
                return;
            }

            _isStarted = true;
            // The session is opened before the timer, so the first tick samples inside it; unlike
            // the managed sampler, no sample is taken here, so a read right after Start can return
            // an empty array.
            NativeMethods.BeginProcessInformationSample();

            _timer = new Timer(SampleDataCallback, this, 0, DataAcquisitionIntervalMs);
        }

        private void Stop()
        {
            if (!_isStarted)
            {
                return;
            }

            _isStarted = false;

            managedSamples = Array.Empty<ProcInfoSample>();
            _timer?.Dispose();
            // Stop only runs under _sync, so no tick is mid-sample when the session ends.
            NativeMethods.EndProcessInformationSample();
        }

        private void SampleDataCallback(object? state) => SampleData();
        private void SampleData()
        {
            lock (_sync)
            {
                if (DateTime.UtcNow - lastAccessTime > TimeSpan.FromMinutes(1))
                {
                    Stop();
                    return;
                }

                if (NativeMethods.GetProcessInformationSample(out IntPtr samples, out int count) != 0)
                {
                    // Copies into managed memory before the native buffer is freed; reversing the
                    // two steps would read freed memory.
                    MarshalUnmananagedArray2Struct(samples, count, out managedSamples);
                    NativeMethods.FreeProcessInformationSample(samples);
                }
            }
        }

        private static void MarshalUnmananagedArray2Struct<T>(IntPtr unmanagedArray, int length, out T[] mangagedArray)
        {
            var size = Marshal.SizeOf(typeof(T));
            mangagedArray = new T[length];

            for (int i = 0; i < length; i++)
            {
                // Element i sits at base plus i times the struct size: with a 32-byte struct,
                // element 3 starts 96 bytes after the base.
                IntPtr ins = new IntPtr(unmanagedArray.ToInt64() + i * size);
                mangagedArray[i] = Marshal.PtrToStructure<T>(ins);
            }
        }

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

        public void Dispose()
        {
            lock (_sync)
            {
                Stop();
            }
        }

        private ProcInfoSample[] managedSamples = Array.Empty<ProcInfoSample>();
        private DateTime lastAccessTime = DateTime.UtcNow;
    }
}
