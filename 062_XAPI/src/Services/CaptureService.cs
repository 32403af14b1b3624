/*
 * Runs a packet capture by launching dumpcap on Windows, or tcpdump through sudo elsewhere, and
 * writes it to one pcap file in the log folder. StartCapture asks GetInterfaceList for the
 * interfaces and builds the -i arguments for the chosen interface or for all of them. It then caps
 * the packet count and keeps the started process in a field that IsCaptureOngoing and StopCapture
 * read. A semaphore lets only one start run at a time, and the caller's cancellation token later
 * stops the capture.
 */
using ConfigurationManagementModel.Exceptions;
using ExtensionUtils;
using GenericUtilsNet;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using SOLLAVEX.Configuration;
using System;
using System.Threading;

namespace XAPI.Services
{
    internal class CaptureService : ICaptureService, IDisposable
    {
        private ApplicationConfiguration m_AppConfig;
        private IPhoneSystem m_PhoneSystem;
        /// <summary>
        /// Capture filter that matches only packets whose source and destination both lie outside
        /// the private ranges 10/8, 172.16/12 and 192.168/16. It is appended only when the phone
        /// system's hosted check returns true.
        /// </summary>
        private const string LocalFilter = @"not (src net (10 or 172.16/12 or 192.168/16) or dst net (10 or 172.16/12 or 192.168/16))";

        public CaptureService(ApplicationConfiguration _appConfig, IPhoneSystem _phoneSystem)
        {
            m_AppConfig = _appConfig;
            m_PhoneSystem = _phoneSystem;
            _captureSemaphore = new(1);
        }

        public string GetFilename()
        {
            // Every capture writes to this same path, so a new capture replaces the previous dump.
            return Path.Combine(m_AppConfig.LogFolder, "dump.pcap");
        }

        private static string GetWiresharkPath()
        {
            string winshark;
            winshark = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Wireshark", "dumpcap.exe");
            // On Windows, both StartCapture and GetInterfaceList fail here with this warning key
            // when dumpcap is absent.
            if (!File.Exists(winshark))
                throw new UserWarningException("WARNINGS.WIRESHARK_NOT_FOUND");
            return winshark;
        }

        /// <summary>
        /// On non-Windows systems capture is reported as possible without any check, because
        /// tcpdump is run through sudo. On Windows this repeats the GetWiresharkPath check but
        /// returns false instead of throwing.
        /// </summary>
        public bool IsCaptureApplicable()
        {
            // checking wireshark
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return true;
            string winshark;
            winshark = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Wireshark", "dumpcap.exe");
            return File.Exists(winshark);
        }

        public bool IsCaptureOngoing()
        {
            // False before the first start, and after the process has exited on its own or been
            // stopped.
            return _captureProcess != null && !_captureProcess.HasExited;
        }

        private static bool IsAnyInterface(string iface)
        {
            return iface == "*";
        }

        private Process _captureProcess;
        private readonly SemaphoreSlim _captureSemaphore;

        public async Task<Process> StartCapture(string iface, CancellationToken cancellationToken)
        {
            // A zero timeout makes this non-blocking: a second concurrent call gets null at once
            // instead of waiting.
            if (!await _captureSemaphore.WaitAsync(0, cancellationToken))
            {
                return null;
            }

            try
            {
                // Also returns null while an earlier capture process is still running, so only one
                // capture exists at a time.
                if (IsCaptureOngoing())
                {
                    return null;
                }

                List<string> ifacesList = await GetInterfaceList(cancellationToken);
                StringBuilder sb = new StringBuilder();
                foreach (string interface1 in ifacesList)
                {
                    // With "*" every listed interface gets its own -i switch. Otherwise only a
                    // case-insensitive name match is added, so an unknown name adds no -i switch.
                    if (IsAnyInterface(iface) || interface1.Equals(iface, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append($" -i \"{interface1}\"");
                    }
                }

                int maxPcap = Utilities.StringToInt(m_PhoneSystem.GetParameterValue("MAX_PCAP"));
                // Example: a MAX_PCAP read as 0 or as int.MaxValue becomes 2,000,000, which -c
                // uses as the number of packets after which the tool stops.
                if (maxPcap is 0 or int.MaxValue)
                {
                    maxPcap = 1000_000 * 2;
                }

                ProcessStartInfo processInfo;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string arguments = $"-c {maxPcap} -w \"{GetFilename()}\"{sb}";
                    if (m_PhoneSystem.IsHosted3CX())
                    {
                        arguments += $" -f \"{LocalFilter}\"";
                    }

                    processInfo = new ProcessStartInfo(GetWiresharkPath(), arguments);
                }
                else
                {
                    if (IsAnyInterface(iface))
                    {
                        // On this path "*" uses tcpdump's any pseudo-interface instead of the
                        // per-interface list. The -U flag below writes each packet to the file as
                        // it arrives.
                        sb.Clear();
                        sb.Append(" -i any");
                    }
                    string arguments = $"tcpdump -c {maxPcap} -U -w \"{GetFilename()}\"{sb}";
                    if (m_PhoneSystem.IsHosted3CX())
                    {
                        arguments += $" -n \"{LocalFilter}\"";
                    }
                    processInfo = new ProcessStartInfo("/usr/bin/sudo", arguments);
                }
                _captureProcess?.Dispose();
                _captureProcess = Process.Start(processInfo);
                // This ties the capture's lifetime to the token: cancelling it later ends the
                // process through StopCapture.
                cancellationToken.Register(() =>
                {
                    StopCapture();
                });
                return _captureProcess;
            }
            finally
            {
                // Released on every path, including the early null returns.
                _captureSemaphore.Release();
            }
        }

        public Process StopCapture()
        {
            // Returns without acting when no capture was started (null is not equal to false) or
            // when the process has already exited.
            if (_captureProcess?.HasExited != false) return _captureProcess;
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _captureProcess.Kill();
                }
                else
                {
                    // The capture runs under sudo, so tcpdump is ended by name with killall
                    // instead of through the held process handle.
                    using var killProcess = Process.Start("/usr/bin/sudo", "killall tcpdump -s 2");
                    killProcess.WaitForExit();
                }
            }
            catch
            {
            }
            return _captureProcess;
        }

        /// <summary>
        /// Runs the tool's -D listing and passes each stdout line to a platform-specific parser,
        /// which appends usable interface names to the result.
        /// </summary>
        public async Task<List<string>> GetInterfaceList(CancellationToken cancellationToken)
        {
            ProcessStartInfo processInfo;
            Action<string, List<string>> asc;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                processInfo = new ProcessStartInfo(GetWiresharkPath(), "-D");
                asc = (string line, List<string> list) =>
                {
                    // Takes the text from the first '(' up to the character before the last one;
                    // for a line ending in "(Ethernet)" this yields Ethernet.
                    var ctx = line?.IndexOf('(') ?? -1;
                    if (ctx >= 0)
                        list.Add(line.Substring(ctx + 1, line.Length - ctx - 2));
                };

            }
            else
            {
                processInfo = new ProcessStartInfo("/usr/bin/sudo", "tcpdump -D");
                asc = (line, list) =>
                 {
                     //200.tun0 [Up, Running, Loopback, Multicast] (none)
                     //196.eth0 [Up, Running, Wireless, Associated, Authenticated] (none)

                     if (line?.IndexOf("up", StringComparison.OrdinalIgnoreCase) >= 0 && line?.IndexOf("running", StringComparison.OrdinalIgnoreCase) >= 0)
                     {
                         // Example: "196.eth0 [Up, Running, ...] (none)" loses everything through
                         // the first '.', then everything from '[', leaving eth0. Lines lacking
                         // either Up or Running are skipped.
                         int pos = line.IndexOf('.');
                         line = line.Substring(pos + 1);
                         pos = line.IndexOf('[');
                         line = line.Substring(0, pos).Trim();
                         // The any pseudo-interface is left out because StartCapture adds it
                         // itself for "*".
                         if (!line.StartsWith("any", StringComparison.OrdinalIgnoreCase))
                         {
                             list.Add(line);
                         }
                     }
                 };
            }
            processInfo.RedirectStandardOutput = true;
            processInfo.StandardOutputEncoding = Encoding.UTF8;
            processInfo.UseShellExecute = false;
            using var process = Process.Start(processInfo);
            var result = new List<string>();
            // All output is read before waiting for exit, so a full stdout pipe cannot stall the
            // process.
            while (!process.StandardOutput.EndOfStream)
            {
                var line = process.StandardOutput.ReadLine();
                asc(line, result);
            }
            await process.WaitForExitAsync(cancellationToken);
            return result;
        }

        public void Dispose()
        {
            _captureSemaphore.Dispose();
        }
    }
}
