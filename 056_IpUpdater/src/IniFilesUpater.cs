/*
 * Writes two INI files under ConfigurationPath: one gets read-only database credentials, the other
 * the media server's address, NAT traversal, log and numeric settings. Callers set the path, IP
 * and flag properties first, because both update methods read them at call time and the
 * constructor fills only the log level, Add2833 and the four numeric defaults. The phone system
 * file is read, edited and saved, so its other keys remain, while the media server file is rebuilt
 * from empty data each time. IsDynamicIP chooses between an empty external address with a STUN
 * server list and the fixed PublicIP with STUN left empty.
 */
namespace IpUpdater
{
    using GenericUtilsNet;
    using IniParser;
    using IniParser.Model;
    using Microsoft.Extensions.Logging;
    using System.IO;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using SOLLAVEX.Configuration;

    public interface IIniFilesUpdater
    {
        string ConfigurationPath { get; set; }
        string LogDirectoryPath { get; set; }
        string LocalIP { get; set; }
        string PublicIP { get; set; }
        bool Multiinstance { get; set; }
        bool IsDynamicIP { get; set; }

        void UpdatePhoneSystemIni(string dbUser, string dbPassword);

        void UpdateMediaServerIni(IPhoneSystem ps);
    }

    public class IniFilesUpater : IIniFilesUpdater
    {
        private ILogger<IniFilesUpater> l;

        public IniFilesUpater(ILogger<IniFilesUpater> logger)
        {
            this.l = logger;

            // These defaults hold until a caller overrides the properties; they are appended to
            // INI values as text with no check that they parse as integers.
            LogLevel = "1";
            Add2833 = "1";
            FLP = "7000";
            LLP = "8499";
            FEP = "9000";
            LEP = "10499";
        }

        public string ConfigurationPath { get; set; }

        public string LogDirectoryPath { get; set; }

        public string LocalIP { get; set; }

        public string PublicIP { get; set; }

        public string LogLevel { get; set; }

        public string Add2833 { get; set; }

        public string FLP { get; set; }

        public string LLP { get; set; }

        public string FEP { get; set; }

        public string LEP { get; set; }

        public bool Multiinstance { get; set; }

        public bool IsDynamicIP { get; set; }

        /// <summary>
        /// IsStaticIP has no storage of its own and only inverts IsDynamicIP, so setting either one
        /// changes both.
        /// </summary>
        public bool IsStaticIP { get => !IsDynamicIP; set => IsDynamicIP = !value; }

        public void UpdatePhoneSystemIni(string dbUser, string dbPassword)
        {
            // Check if the file exists, and create or update it with the IP

            string phoneSystemIniPath = Path.Combine(ConfigurationPath, "BRIVOLIAPhoneSystem.ini");
            l.LogInformation("PhoneSystem.ini path = {Filename}", phoneSystemIniPath);

            // When ReadIniData yields null a fresh IniData is used, and the saved file then holds
            // only the two credential keys; otherwise existing sections survive and only these
            // keys are overwritten.
            IniData phoneSystemIni = IniExtensions.ReadIniData(phoneSystemIniPath, l) ?? new IniData();

            // create database read-only user
            phoneSystemIni.SetValue("DbAdminREADONLY", "User", dbUser, l);
            phoneSystemIni.SetValue("DbAdminREADONLY", "Password", dbPassword, l);

            // Save the iniFile
            phoneSystemIni.Save(phoneSystemIniPath, l);
        }

        /// <summary>
        /// Writes ExtAddress &amp; ExtIFAtartess &amp; Stuntout value in configuration files.
        /// </summary>
        /// <param name="ps">Instance of the class PhoneSystemClientClass</param>
        public void UpdateMediaServerIni(IPhoneSystem? ps)
        {
            // ConfigurationPath must be set before this call, since Path.Combine throws
            // ArgumentNullException for a null path.
            string mediaServerIniPath = Path.Combine(ConfigurationPath, "3cxmediaserver.ini");
            l.LogInformation("3cxmediaserver.ini path = {Value}", mediaServerIniPath);

            string localInterfaceAddress = LocalIP;
            string noStun;
            string extAddr;

            // With a dynamic IP, EXTADDR is written empty and MS_BLINDEXTPORTS 0, and the STUN
            // list is filled below. With a static IP, PublicIP goes into EXTADDR and
            // MS_BLINDEXTPORTS is 1.
            if (IsDynamicIP)
            {
                l.LogInformation("IP type dynamic, using STUN");
                extAddr = string.Empty;
                noStun = "0";
            }
            else
            {
                l.LogInformation("IP type static, NOT using STUN");
                extAddr = PublicIP;
                noStun = "1";
            }

            // Starts from empty data instead of reading the existing file, so any key not set
            // below is absent from what Save writes.
            IniData mediaServerIni = new IniData();
            // Each value is a type prefix, a comma, then the text. A static setup gives PT_STRING,
            // followed by PublicIP, and a dynamic one leaves just PT_STRING, with nothing after
            // the comma.
            mediaServerIni.SetValue("MSSettingsCache", "EXTADDR", "PT_STRING," + extAddr, l);
            // Setup Ip of the interface the media server should use
            mediaServerIni.SetValue("MSSettingsCache", "EXTIF", "PT_STRING," + localInterfaceAddress, l);
            // IP is static when using no stun
            mediaServerIni.SetValue("MSSettingsCache", "MS_BLINDEXTPORTS", "PT_INT32," + noStun, l);

            // Falls back to 3000 both when ps is null and when the lookup returns null; an empty
            // string is kept and written as PT_INT32, with no number.
            string? stuntimeout = ps?.GetParameterValue("STUNTOUT") ?? "3000";
            mediaServerIni.SetValue("MSSettingsCache", "STUNTOUT", "PT_INT32," + stuntimeout, l);

            if (IsDynamicIP)
            {
                string stunServers = string.Empty;

                if (ps != null)
                {
                    try
                    {
                        // Setup stun servers if any.
                        var stunsrv = ps.GetParameterValue("STUNSRV");
                        var stunsrvport = ps.GetParameterValue("STUNSRVPORT");
                        // A server is added only when both its host and its port are non-empty,
                        // and each entry ends with a comma. With STUNSRV s1 on port 3478 and
                        // STUNSRV2 s2 with no port, the list is s1:3478, only.
                        if (!string.IsNullOrEmpty(stunsrv) && !string.IsNullOrEmpty(stunsrvport))
                        {
                            stunServers += stunsrv + ":" + stunsrvport + ",";
                        }

                        var stunsrv2 = ps.GetParameterValue("STUNSRV2");
                        var stunsrv2port = ps.GetParameterValue("STUNSRV2PORT");
                        if (!string.IsNullOrEmpty(stunsrv2) && !string.IsNullOrEmpty(stunsrv2port))
                        {
                            stunServers += stunsrv2 + ":" + stunsrv2port + ",";
                        }

                        var stunsrv3 = ps.GetParameterValue("STUNSRV3");
                        var stunsrv3port = ps.GetParameterValue("STUNSRV3PORT");
                        if (!string.IsNullOrEmpty(stunsrv3) && !string.IsNullOrEmpty(stunsrv3port))
                        {
                            stunServers += stunsrv3 + ":" + stunsrv3port + ",";
                        }
                    }
                    catch (SOLLAVEX.Configuration.Exceptions.PhoneSystemException ex)
                    {
                        // Only PhoneSystemException is caught here. Entries gathered before the
                        // failure are kept, so a failure on the third lookup still leaves the
                        // first two servers.
                        l.LogInformation(ex, "Can't connect to media server"); //dll may be corrupted, failback...

                        l.LogInformation("Use default value for stun");
                    }
                }

                // When no host and port pair was added, a fixed list of three servers, each on
                // port 3478, replaces the empty string.
                if (string.IsNullOrEmpty(stunServers))
                {
                    stunServers = "stun.brivolia.com:3478,stun2.brivolia.com:3478,stun3.brivolia.com:3478,";
                }

                mediaServerIni.SetValue("MSSettingsCache", "STUN", "PT_STRINGARRAY," + stunServers, l);
            }
            else
            {
                // if no stuns are used setup STUN as empty
                mediaServerIni.SetValue("MSSettingsCache", "STUN", null, l);
            }

            mediaServerIni.SetValue("MSSettingsCache", "LOCALADDR", "PT_STRING,", l);
            mediaServerIni.SetValue("MSSettingsCache", "MS_ALLOWVIDEOANDIMAGEPROXY", "PT_INT32,1", l);
            mediaServerIni.SetValue("MSSettingsCache", "ANSP", "PT_INT32,0", l);
            mediaServerIni.SetValue("MSSettingsCache", "TOS", "PT_INT32,0", l);
            mediaServerIni.SetValue("MSSettingsCache", "CS", "PT_INT32,62914560", l);
            mediaServerIni.SetValue("MSSettingsCache", "MCFS", "PT_INT32,5242880", l);
            mediaServerIni.SetValue("MSSettingsCache", "MOH", "PT_STRING,\"\"", l);
            mediaServerIni.SetValue("MSSettingsCache", "USELINEIN", "PT_INT32,0", l);
            mediaServerIni.SetValue("MSSettingsCache", "LINEINGUID", "PT_STRING,", l);

            mediaServerIni.SetValue("MSSettingsCache", "allowExternalOn", "PT_STRING,0.0.0.0/0", l);
            mediaServerIni.SetValue("MSSettingsCache", "externalIPRange", "PT_STRING,", l);
            mediaServerIni.SetValue("MSSettingsCache", "allowSourceAsOutbound", "PT_INT32,1", l);
            mediaServerIni.SetValue("MSSettingsCache", "reportSourceConflicts", "PT_INT32,0", l);

            // Patch to update log file path
            string msLogFolder = LogDirectoryPath;
            // LogDirectoryPath is written as is; if it is null, the concatenation yields
            // PT_STRING, with nothing after the comma.
            mediaServerIni.SetValue("MSSettingsCache", "MS_LOGFOLDER", "PT_STRING," + msLogFolder, l);

            // These values come from the properties, so the constructor defaults apply unless a
            // caller changed them before this call.
            mediaServerIni.SetValue("MSSettingsCache", "ADD2833", "PT_INT32," + Add2833, l);
            mediaServerIni.SetValue("MSSettingsCache", "MS_LOGLEVEL", "PT_INT32," + LogLevel, l);
            mediaServerIni.SetValue("MSSettingsCache", "FLP", "PT_INT32," + FLP, l);
            mediaServerIni.SetValue("MSSettingsCache", "LLP", "PT_INT32," + LLP, l);
            mediaServerIni.SetValue("MSSettingsCache", "FEP", "PT_INT32," + FEP, l);
            mediaServerIni.SetValue("MSSettingsCache", "LEP", "PT_INT32," + LEP, l);

            // If anything above throws, Save is never reached and this method writes nothing.
            mediaServerIni.Save(mediaServerIniPath, l);
        }
    }
}
