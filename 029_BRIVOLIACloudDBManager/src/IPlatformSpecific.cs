/*
 * Contract for operating-system specific work: notifying the media server, default template and
 * provisioning folders, INI file access, starting, stopping and querying services and the instance
 * web site, and editing the hosts file. Service names come from GetServiceNames for an instance id
 * and are passed in bulk to the status, start, stop and start-type calls, which report back as
 * strings or dictionaries.
 */
using System.Collections.Generic;
using System.Text;

namespace _BRIVOLIACloudDBManager
{
    public interface IPlatformSpecific
    {
        void NotifyMediaServer();
        string DefaultTemplatesFolder { get; }
        string DefaultProvisioningFolder { get; }

        int IniFileGetString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        long IniFileWriteString(string section, string key, string val, string filePath);

        IEnumerable<string> GetServiceNames(string instanceid);
        string CfgServiceName { get; }
        IDictionary<string, string> GetServiceStatuses(IEnumerable<string> serviceNames);
        IDictionary<string, string> GetWebStatuses(string instanceid);
        string StopServices(IEnumerable<string> serviceNames);
        string StartServices(IEnumerable<string> serviceNames);
        string SetStartType(IEnumerable<string> serviceNames, string serviceStartMode);
        string StopWebSite(string instanceid, bool clearBinding);
        string StartWebSite(string instanceid, string userfqdn = null, string httpPort = null, string httpsPort = null);
        string StartWebSiteInitialSingleInstance(string instanceid, string userfqdn);

        void UpdateHostsFile(string UserWebPathLocal, string UserWebPathExternal);
        void RemoveFromHostsFile(string UserWebPathLocal, string UserWebPathExternal);
    }
}
