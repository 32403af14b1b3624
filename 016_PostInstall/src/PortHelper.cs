/*
 * Checks through IPortFreeChecker whether a network port is free. For port 80 on Linux, it first
 * tries to free the port by disabling the default nginx site. It also offers static helpers that
 * format port ranges and find the range containing a port.
 */
using Microsoft.Extensions.Logging;
using PostInstall.Services.PortFreeChecking;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace PostInstall
{
    public class PortHelper
    {
        /// <summary>
        /// DefaultSiteStopped tells the caller that the disable script was run, even when the port
        /// is still busy afterwards.
        /// </summary>
        public class PortValidationResult
        {
            public bool IsFree { get; set; }
            public bool DefaultSiteStopped { get; set; }
        }

        private readonly IPortFreeChecker _portFreeChecker;

        private readonly ILogger<PortHelper> logger;

        public PortHelper(
            IPortFreeChecker portFreeChecker,
            ILogger<PortHelper> logger)
        {
            _portFreeChecker = portFreeChecker;
            this.logger = logger;
        }

        public static string PortRangesToString(IEnumerable<PortRange> ranges)
        {
            // Joins each range's ToString output with ", ".
            return string.Join(", ", ranges.Select(p => p.ToString()));
        }

        /// <summary>
        /// Returns the first range whose inclusive bounds contain the port; for example, 5060
        /// matches a range with MinPort 5000 and MaxPort 5060. Returns null when none matches,
        /// including for an empty array.
        /// </summary>
        public static PortRange? FindIntersectedPortRange(PortRange[] portRanges, ushort port)
        {
            foreach (var range in portRanges)
            {
                if (port >= range.MinPort && port <= range.MaxPort)
                    return range;
            }

            return null;
        }

        /// <summary>
        /// Validate port and release port (on default linux site case).
        /// </summary>
        public PortValidationResult CheckOrReleasePort(ushort port)
        {
            var portFree = _portFreeChecker.IsFree(port);
            if (portFree)
            {
                return new PortValidationResult { IsFree = true, DefaultSiteStopped = false };
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && port == 80)
            {
                // try stop default site and check port again
                StopNginxDefaultSite();
                // Only port 80 on Linux gets this second check, made after the default-site script
                // has run; on other platforms or ports a busy result is final.
                portFree = _portFreeChecker.IsFree(port);
                return new PortValidationResult { IsFree = portFree, DefaultSiteStopped = true };
            }
            else
            {
                return new PortValidationResult { IsFree = false, DefaultSiteStopped = false };
            }
        }

        public void StopNginxDefaultSite()
        {
            try
            {
                logger.LogInformation("StopNginxDefaultSite");
                // Runs the fixed script under /usr/sbin and waits for it to exit with no timeout;
                // its exit code is not checked. A failure to start is only logged, and
                // CheckOrReleasePort still rechecks the port afterwards.
                using var process = Process.Start("/usr/sbin/BRIVOLIADisableNginxDefault");

                logger.LogInformation("Waiting stopping process to exit");
                process.WaitForExit();
                logger.LogInformation("Process exited");
            }
            catch (Exception ex)
            {
                logger.LogInformation(ex, "Error stopping default site");
            }
        }        
    }
}
