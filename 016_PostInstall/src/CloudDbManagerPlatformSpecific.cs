/*
 * Carries out platform tasks for the installer. It reads and writes INI values and lists, queries,
 * starts and stops services through the injected service manager and watcher. It also signals a
 * media server on Windows and adds or removes loopback entries for the web host names in the hosts
 * file. Most methods log their input, log and rethrow any exception, and return a text summary,
 * while the web-site methods do no work and return fixed text. UpdateHostsFile records in the
 * shared SetupSettings that the names were handled, and RemoveFromHostsFile takes such lines out
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using _BRIVOLIA.ServiceManager;
using _BRIVOLIACloudDBManager;
using IniParser;
using IniParser.Model;
using Microsoft.Extensions.Logging;

namespace PostInstall;

public class CloudDbManagerPlatformSpecific : IPlatformSpecific
{
    private readonly SetupSettings _settings;
    private readonly ILogger<CloudDbManagerPlatformSpecific> _logger;
    private readonly IInstallConfig _config;
    private readonly IServiceManager _serviceManager;
    private readonly IServiceWatcher _serviceWatcher;
    private readonly IFileSystem _fileSystem;

    public CloudDbManagerPlatformSpecific(
        SetupSettings settings,
        ILogger<CloudDbManagerPlatformSpecific> logger,
        IInstallConfig config,
        IServiceManager serviceManager,
        IServiceWatcher serviceWatcher,
        IFileSystem fileSystem)
    {
        _settings = settings;
        _logger = logger;
        _config = config;
        _serviceManager = serviceManager;
        _serviceWatcher = serviceWatcher;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Both folders sit under the settings' AppData, so they follow any change to it.
    /// </summary>
    public string DefaultProvisioningFolder => Path.Combine(_settings.AppData, _config.ProvsubDir);
    public string DefaultTemplatesFolder => Path.Combine(_settings.AppData, "Data", "Http", "Templates");
    public string CfgServiceName => ServiceInfo.CfgService.Name;

    public IEnumerable<string> GetServiceNames(string instanceid)
    {
        try
        {
            _logger.LogInformation("{Function}", nameof(CloudDbManagerPlatformSpecific));

            var result = ServiceManagerUtils.InstanceServices();

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{Function} result = `{Value}`", nameof(CloudDbManagerPlatformSpecific), string.Join(", ", result));
            }

            return result;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(CloudDbManagerPlatformSpecific));
            throw;
        }
    }

    public IDictionary<string, string> GetServiceStatuses(IEnumerable<string> serviceNames)
    {
        try
        {
            _logger.LogInformation("{Function}", nameof(GetServiceStatuses));
            Dictionary<string, string> srvStatuses = new Dictionary<string, string>();
            // The service array is read once up front, so every name is matched against the same
            // array.
            Service[] services = _serviceWatcher.Services;

            foreach (string srvName in serviceNames)
            {
                try
                {
                    // The match ignores case, and a name with no matching service maps to
                    // "NotFound" rather than being dropped.
                    var service = services.Where(s => string.Equals(srvName, s.ServiceName, StringComparison.OrdinalIgnoreCase)).ToArray();
                    string srvStatus = service.Length > 0 ? service[0].Status.ToString() : "NotFound";
                    srvStatuses[srvName] = srvStatus;
                }
                catch (Exception e)
                {
                    // A failed lookup maps the name to a fixed text; a repeated name simply
                    // overwrites its earlier entry.
                    _logger.LogInformation(e, "Error getting serice status");
                    srvStatuses[srvName] = "Unknown or not installed";
                }
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{Function} result = `{Value}`", nameof(GetServiceStatuses), string.Join(", ", srvStatuses));
            }

            return srvStatuses;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(GetServiceStatuses));
            throw;
        }
    }

    /// <summary>
    /// Returns an empty map every time; no web status is gathered here.
    /// </summary>
    public IDictionary<string, string> GetWebStatuses(string instanceid)
    {
        _logger.LogInformation("{Function}", nameof(GetWebStatuses));
        return new Dictionary<string, string>();
    }

    public int IniFileGetString(string sectionName, string key, string def, StringBuilder retVal, int size, string filePath)
    {
        try
        {
            _logger.LogInformation("{Function} sectionName= `{Section}`, key= `{Key}`, size= `{Value}`, filePath= `{Path}`",
                nameof(IniFileGetString), sectionName, key, size, filePath);

            string? iniValue = null;

            var parser = new StreamIniDataParser();
            IniData data;
            // The file is parsed again on every call, and a missing file makes OpenRead throw
            // FileNotFoundException, which is logged and rethrown.
            using (var fileStream = File.OpenRead(filePath))
            using (var streamReader = new StreamReader(fileStream))
            {
                data = parser.ReadData(streamReader);
            }

            // When the section or key is absent the value stays null, and appending a null string
            // adds nothing, so retVal comes back empty; the method returns 0 in every case that
            // does not throw.
            var section = data[sectionName];
            if (section != null)
            {
                iniValue = section[key];
            }

            // Clearing first means any text the caller left in the buffer is replaced, not added
            // to.
            retVal.Clear();
            retVal.Append(iniValue);

            _logger.LogInformation("{Function} result = `{Value}`", nameof(IniFileGetString), iniValue);
            return 0;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(IniFileGetString));
            throw;
        }
    }

    public long IniFileWriteString(string sectionName, string key, string val, string filePath)
    {
        try
        {
            _logger.LogInformation("{Function} sectionName= `{Section}`, key= `{Key}`, val= `{Value}`, filePath= `{Path}`",
                nameof(IniFileWriteString), sectionName, key, val, filePath);

            // A null read result starts from an empty INI model, which then receives only this key
            // before it is saved.
            var iniData = IpUpdater.IniExtensions.ReadIniData(filePath, _logger) ?? new IniData();
            IpUpdater.IniExtensions.SetValue(iniData, sectionName, key, val, _logger);
            IpUpdater.IniExtensions.Save(iniData, filePath, _logger);
            return 0;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(IniFileWriteString));
            throw;
        }
    }

    /// <summary>
    /// Opening an existing named event and setting it signals whatever waits on that name; a
    /// missing event is reported as false rather than thrown.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool TryNotifyMediaServer(string handleName)
    {
        _logger.LogInformation("{Method} with handle name = `{Handle}`", nameof(TryNotifyMediaServer), handleName);
        try
        {
            using (var eventWaitHandle = EventWaitHandle.OpenExisting(handleName))
            {
                eventWaitHandle.Set();
            }
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            _logger.LogInformation("Can't notify MediaServer using handle name = `{Handle}`", handleName);
            return false;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "NotifyMediaServer exception");
            return false;
        }
        _logger.LogInformation("MediaServier notified with handle name = `{Handle}`", handleName);
        return true;
    }

    public void NotifyMediaServer()
    {
        _logger.LogInformation("NotifyMediaServer started");
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The Global\ name is tried first so that an event created in another session is
            // found, and the plain name is the fallback for the current session. Off Windows
            // nothing is signalled.
            if (!TryNotifyMediaServer(@"Global\3CXTENANTLISTUPDATED"))
            {
                TryNotifyMediaServer("3CXTENANTLISTUPDATED");
            }
        }
    }

    public string SetStartType(IEnumerable<string> serviceNames, string serviceStartMode)
    {
        _logger.LogInformation("{Function}", nameof(SetStartType));

        foreach (string serviceName in serviceNames)
        {
            // The mode string must name a ServiceStartMode member, case-sensitively, though a
            // numeric string also parses. It is parsed once per name, so an empty list returns
            // without parsing, and a bad mode throws before any start mode is changed.
            if (!Enum.TryParse<ServiceStartMode>(serviceStartMode, out var startMode))
            {
                throw new ArgumentException("Invalid parameter serviceStartMode = " + serviceStartMode, nameof(serviceStartMode));
            }
            _serviceManager.SetStartMode(serviceName, startMode);
        }

        _logger.LogInformation("{Function} completed", nameof(SetStartType));
        return string.Empty;
    }

    public string StartServices(IEnumerable<string> serviceNames)
    {
        try
        {
            // The names are joined only when information logging is on, so only then is a lazy
            // sequence enumerated twice.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{Function}: `{Value}`", nameof(StartServices), string.Join(", ", serviceNames));
            }

            var services = _serviceManager.Start(serviceNames);

            var result = "Started services: " + string.Join(", ", services);
            _logger.LogInformation("{Message}", result);
            return result;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(StartServices));
            throw;
        }
    }

    public string StartWebSite(string instanceid, string? userfqdn = null, string? httpPort = null, string? httpsPort = null)
    {
        _logger.LogInformation("{Function}", nameof(StartWebSite));
        return "not supported";
    }

    public string StartWebSiteInitialSingleInstance(string instanceid, string userfqdn)
    {
        _logger.LogInformation("{Function}", nameof(StartWebSiteInitialSingleInstance));
        return "not supported";
    }

    public string StopServices(IEnumerable<string> serviceNames)
    {
        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{Function}: `{Value}`", nameof(StopServices), string.Join(", ", serviceNames));
            }

            var services = _serviceManager.Stop(serviceNames);

            var result = "Stopped services: " + string.Join(", ", services);
            _logger.LogInformation("{Message}", result);
            return result;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(StopServices));
            throw;
        }
    }

    public string StopWebSite(string instanceid, bool clearBinding)
    {
        _logger.LogInformation("{Function}", nameof(StopWebSite));
        return "not supported";
    }

    public void UpdateHostsFile(string UserWebPathLocal, string UserWebPathExternal)
    {
        // On Linux the hosts file is left untouched; every other platform continues.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return;
        }

        try
        {
            _logger.LogInformation("{Function}, UserWebPathLocal= `{Local}`, UserWebPathExternal= `{External}`",
                nameof(UpdateHostsFile), UserWebPathLocal, UserWebPathExternal);

            string hostsFile = _fileSystem.HostsFilePath;
            _logger.LogInformation("Hosts file path = `{Value}`", hostsFile);

            // A missing hosts file is treated as empty, and WriteAllText below creates it if names
            // are added.
            string hosts = "";
            if (File.Exists(hostsFile))
            {
                hosts = File.ReadAllText(hostsFile);
            }

            string[] lines = hosts.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            System.Net.IPAddress ip;
            List<string> names = new List<string>();

            // Only host names get entries. An external value that is blank or parses as an IP
            // address is skipped, and so is a local value that is blank, is an IP, or equals the
            // external name ignoring case.
            if (!string.IsNullOrWhiteSpace(UserWebPathExternal) &&
                !System.Net.IPAddress.TryParse(UserWebPathExternal, out ip))
            {
                names.Add(UserWebPathExternal);
            }

            if (!string.IsNullOrWhiteSpace(UserWebPathLocal) &&
                !UserWebPathLocal.Equals(UserWebPathExternal, StringComparison.OrdinalIgnoreCase) &&
                !System.Net.IPAddress.TryParse(UserWebPathLocal, out ip))
            {
                names.Add(UserWebPathLocal);
            }

            if (names.Count > 0)
            {
                foreach (string line in lines)
                {
                    // skip empty lines and commented lines
                    string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2 && tokens[0] == "127.0.0.1")
                    {
                        names.RemoveAll(n => n.Equals(tokens[1], StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (names.Count > 0)
                {
                    foreach (string s in names)
                    {
                        hosts += Environment.NewLine + "127.0.0.1 " + s;
                    }

                    File.WriteAllText(hostsFile, hosts);
                }
                // The flag is set whenever there was a name to map, even when every name was
                // already present and nothing was written.
                _settings.NetworkSettings.HostsFileUpdated = true;
            }
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(UpdateHostsFile));
            throw;
        }
    }

    public void RemoveFromHostsFile(string UserWebPathLocal, string UserWebPathExternal)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return;
        }
        try
        {
            _logger.LogInformation("{Function} UserWebPathLocal= `{Local}`, UserWebPathExternal= `{External}`",
                nameof(RemoveFromHostsFile), UserWebPathLocal, UserWebPathExternal);
            string hostsFile = _fileSystem.HostsFilePath;
            _logger.LogInformation("{Function} hostsFile path = `{Value}`", nameof(RemoveFromHostsFile), hostsFile);
            if (File.Exists(hostsFile))
            {
                // Lines are split on the platform newline, so a file with other line endings is
                // read as fewer, longer lines.
                string[] lines = File.ReadAllText(hostsFile).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

                var sb = new StringBuilder();
                bool skipLine;
                bool modified = false;

                foreach (var line in lines)
                {
                    skipLine = false;
                    string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2 && tokens[0] == "127.0.0.1")
                    {
                        if (tokens[1].Equals(UserWebPathExternal, StringComparison.OrdinalIgnoreCase) ||
                            tokens[1].Equals(UserWebPathLocal, StringComparison.OrdinalIgnoreCase))
                        {
                            modified = true;
                            skipLine = true;
                        }
                    }

                    if (!skipLine)
                    {
                        // AppendLine ends each kept line with the platform newline, so the
                        // rewritten file gains a trailing newline.
                        sb.AppendLine(line);
                    }
                }

                // The file is rewritten only when a line was dropped, so a hosts file without
                // matching lines is left as it was.
                if (modified)
                {
                    File.WriteAllText(hostsFile, sb.ToString());
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "{Function} error", nameof(RemoveFromHostsFile));
            throw;
        }
    }
}
