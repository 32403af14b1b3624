/*
 * Contract for reading and writing system settings and paths, and for triggering system actions
 * such as pushing SBC data, writing prompts to the database and marking phone system installation.
 */
using System;
using System.Runtime.InteropServices;

namespace ProductUpdater.Utilities
{
    public interface ISystemAccessor
    {
        string AppDataPath { get; }
        Version PbxVersion { get; }
        Uri DefaultUri { get; }
        string SipDomain { get; }
        string PbxErrorMail { get; }
        /// <summary>
        /// AllowLatestVersion and HasMultiFirmwares are strings, not bools, so callers must parse
        /// their text; DownloadTimeout below is a string too.
        /// </summary>
        string AllowLatestVersion { get; }
        string HasMultiFirmwares { get; }
        void PushSBC(int sbcid, string data, bool update);
        string CrmIntDefault { get; set; }
        string DebianVersionMoniker { get; }
        string ProvisionigPath { get; }
        string UpdateNotificationList { get; set; }
        string MyPhoneVersion { get; set; }
        string WebclientVersion { get; set; }
        string UpdateNotificationData { get; set; }
        string NewUpdatesAvailableNotification { get; }
        string DownloadTimeout { get; }
        string PromptsPath { get; }
        string LinuxVersionCheckerScriptPath { get; }
        void WritePromptsToDb(string setInfoPath);
        /// <summary>
        /// Takes an OSPlatform value, so callers can branch between platform-specific settings such
        /// as the Linux script and log paths.
        /// </summary>
        bool IsOSPlatform(OSPlatform osPlatform);
        void StartPhonesystemInstalling();
        void StopPhonesystemInstalling();
        bool IsPhonesystemInstalling();
        string LinuxUpdateLogPath { get; }
        int Hotfix { get; set; }
        int HotfixInstalling { get; set; }
        string HttpFolder { get;  }

        void NotifySipSertificatesUpdate();
    }
} 
