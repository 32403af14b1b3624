/*
 * Quartz job that compares free disk space against the MIN_FREE_MB parameter and reacts when it
 * falls below. Each run reads the disk figures and raises a warning log event when space is short.
 * Only if the PBXERRORCODES list contains 2013 does it go on to write HD_STOP_RECORDINGS and
 * HD_STOP_VM, letting UpdateGlobalParam recompute STOP_RECORDINGS and STOP_VM. When space is short
 * it also lowers logging verbosity and mails the administrators a template whose placeholders are
 * filled from the same disk figures.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using _BRIVOLIA.Mail;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;

namespace _torreLin
{
    /// <summary>
    /// check whether hard disk capacity meet the requirement
    /// </summary>
    internal class HdCapacityChecker : IJob
    {
        private IMailSenderService mailSenderService;
        private IPhoneSystem phoneSystem;
        private ILogger<HdCapacityChecker> logger;
        private ISystemInformation systemInformation;
        public HdCapacityChecker(
            IMailSenderService mailSenderService,
            IPhoneSystem phoneSystem,
            ILogger<HdCapacityChecker> logger,
            ISystemInformation systemInformation
        ) {
            this.mailSenderService = mailSenderService;
            this.phoneSystem = phoneSystem;
            this.logger = logger;
            this.systemInformation = systemInformation;
        }

        /// <summary>
        /// True only when PBXERRORCODES is set and one of its comma-separated, trimmed entries
        /// equals "2013". For example "2010, 2013" passes, while "20130" does not.
        /// </summary>
        bool Enabled
        {
            get
            {
                var val = this.phoneSystem.GetParameterValue("PBXERRORCODES");
                if (val == null)
                {
                    return false;
                }
                return val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(x => x.Trim() == "2013");
            }
        }

        public async Task Execute(IJobExecutionContext context)
        {

            this.logger.LogInformation("CheckHdCapacity task is triggered.");

            // Without an initialised information source the run ends after logging instead of
            // failing the job.
            if (!this.systemInformation.Initialized)
            {
                this.logger.LogError("Can't initialize system information service");
                return;
            }

            var info = new MemoryInfo();
            // A zero return is treated as failure and reaches Quartz as an exception.
            if (this.systemInformation.GetMemoryInfo(ref info) == 0)
            {
                throw new Exception("Can't get memory info");
            }

            // Falls back to 500 when the parameter is missing. A non-numeric or negative value
            // makes ulong.Parse throw.
            var minFreeStr = this.phoneSystem.GetParameterValue("MIN_FREE_MB") ?? "500";
            // Shifting left by 20 multiplies by 1,048,576, so the default 500 becomes 524,288,000
            // bytes.
            var minFree = ulong.Parse(minFreeStr) << 20; // Size in MB

            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("MIN_FREE_MB = {A}, FreeDiskSpace={B}", GetSizeString(minFree), GetSizeString(info.FreeDiskSpace));
            }

            if (info.FreeDiskSpace < minFree)
            {
                this.logger.LogInformation("Minimal disk capacity reached.");
                // This log event is raised on every run while space stays low, whatever the
                // Enabled setting.
                this.phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Warning, "System Manager",
                        (int)PhoneSystem.LogEventTemplate.TooLittleDiskSpace, new[] { "" });
            }

            // try to update monitor log and email
            if (this.Enabled)
            {
                // Both flags are written on every enabled run, so they return to "0" once free
                // space recovers.
                this.SetHdStopParam("STOP_RECORDINGS", info.FreeDiskSpace < minFree);
                // SetHdStopParam always returns true, so this branch runs exactly when free space
                // is below the minimum.
                if (this.SetHdStopParam("STOP_VM", info.FreeDiskSpace < minFree) && info.FreeDiskSpace < minFree)
                {
                    this.phoneSystem.SetParameter("SYSTEMLOGGINGLEVEL", "0"); // Turn off logging verbosity to reduce diskspace usage
                    this.phoneSystem.SetParameter("CMLOG_VERBOSITY", "1"); // Turn off logging verbosity to reduce diskspace usage
                    // The verbosity parameters have already been lowered when an empty admin
                    // address ends the run below.
                    var mailto = MailTemplateFuncs.GetAdminEmails(this.phoneSystem);
                    if (string.IsNullOrEmpty(mailto))
                    {
                        this.logger.LogWarning("Admin email is not specified");
                        return;
                    }
                    var document = MailTemplateFuncs.LoadMailTemplate(this.phoneSystem, "MINFREESIZE");
                    this.logger.LogInformation("Email will be sent to {Value}", mailto);
                    try
                    {
                        // Mail failures are logged and swallowed, so the job run still completes.
                        await this.mailSenderService.SendMailAsync(document, PT, mailto);
                    }
                    catch (Exception e)
                    {
                        LoggerNet.Log.Exception(e);
                    }
                }
            }
            else
            {
                this.logger.LogInformation("Notification about HD capacity is disabled");
            }

            // Replacement callback passed with the template. Each known placeholder maps to a live
            // value and any other token becomes an empty string. MIN_FREE_MB is shown as the raw
            // configured text, not as the byte figure.
            string PT(string x)
            {
                return x switch
                {
                    "%%TOTALSIZE%%"   => GetSizeString(info.TotalDiskSpace),
                    "%%FREESIZE%%"    => GetSizeString(info.FreeDiskSpace),
                    "%%MIN_FREE_MB%%" => minFreeStr,
                    "%%SIPDOMAIN%%"   => this.phoneSystem.GetParameterValue("SIPDOMAIN"),
                    _                 => "",
                };
            }
        }

        /// <summary>
        /// Writes "1" or "0" to the HD_-prefixed parameter, then recomputes the global flag of the
        /// plain name from it.
        /// </summary>
        private bool SetHdStopParam(string name, bool needStop)
        {
            this.phoneSystem.GetParameterValue("HD_" + name);
            var val = needStop ? "1" : "0";
            this.phoneSystem.SetParameter("HD_" + name, val);
            this.phoneSystem.UpdateGlobalParam(name);
            return true;
        }

        /// <summary>
        /// Picks the largest unit that the size strictly exceeds and formats with one decimal in
        /// the current culture. For example 524,288,000 gives "500.0 Mb". Exactly 1,073,741,824 is
        /// not above the GB threshold, so it gives "1,024.0 Mb".
        /// </summary>
        private static string GetSizeString(ulong size)
        {
            var gb = 1024ul * 1024ul * 1024ul;
            var mb = 1024ul * 1024ul;
            var kb = 1024ul;
            if (size > gb)
            {
                return ((double)size / gb).ToString("N1") + " Gb";
            }

            if (size > mb)
            {
                return ((double)size / mb).ToString("N1") + " Mb";
            }

            if (size > kb)
            {
                return ((double)size / kb).ToString("N1") + " Kb";
            }
            return size + " bytes";
        }
    }
}
