/*
 * Mutable settings for a service watcher: database host, port, name and credentials, plus local
 * and external domains and an installation-mode string. Unset strings are null and the port is 0.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager
{
    public struct ServiceWatcherCofiguration
    {
        [ConfigurationScriptValue]
        public string DBHost { get; set; }
        [ConfigurationScriptValue]
        public int DBPort { get; set; }
        [ConfigurationScriptValue]
        public string DBName { get; set; }
        [ConfigurationScriptValue]
        public string DBUser { get; set; }
        [ConfigurationScriptValue]
        public string DBPass { get; set; }
        [ConfigurationScriptValue]
        public string LocalDomain { get; set; }
        [ConfigurationScriptValue]
        public string ExternalDomain { get; set; }
        [ConfigurationScriptValue]
        public string InstallationMode { get; set; }
    }
}
