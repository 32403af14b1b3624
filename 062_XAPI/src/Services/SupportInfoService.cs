/*
 * Builds the zipped support package and the system health checks that go into it.
 * GenerateSupportInfo starts metric collectors, hands the backup utility lazy stream factories for
 * their output plus text writers from GetExtraLoggingDynamicActions, and returns a task that
 * completes when the backup raises Finished. The health writers rely on the public checks below:
 * generic-template trunks, devices on custom phone or FXS templates, and registered devices whose
 * firmware the local repository reports as outdated.
 */
using System.IO.Compression;
using SOLLAVEX.Configuration;
using ConfigurationManagementModel.Phones;
using ConfigurationManagementModel;
using _BRIVOLIA.ServiceManager;
using ProductUpdater.Items;
using _BRIVOLIA.Firmwares;
using Newtonsoft.Json;
using SOLLAVEX.Configuration.Templates;
using _BRIVOLIA.BackupRestore.Helpers;
using XAPI.Services.Metrics;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.Tasks;
using GenericUtilsNet;
using ExtensionUtils;
using XAPI.Models;
using Microsoft.Extensions.Logging;

namespace XAPI.Services;

public class SupportInfoService(
    ApplicationConfiguration _appConfig,
    ILogger<SupportInfoService> _logger,
    IPhoneSystem phoneSystem,
    IServiceWatcher serviceWatcher,
    IHttpClientFactory httpClientFactory,
    IDbOperationAsync db,
    IPhoneTemplates _templatesFactory,
    ICfgNetworkDevicesProvider _networkDevicesProvider,
    IFirmwareRepository _firmwareRepository,
    IMultiaccountDeviceRepository _multiAccountDeviceRepository,
    IFxsTemplates _fxsTemplates
    ) : ISupportInfoService
{
    private const string GenericVoIPProviderTemplateName = "GenericVoIPProvider.pv.xml";
    private const string GenericSIPTrunkTemplateName = "GenericSIPTrunk.pv.xml";

    /// <summary>
    /// The returned task only completes through the Finished handler or the catch block. Errors
    /// raised by individual backup tasks are logged but do not fault it.
    /// </summary>
    public Task GenerateSupportInfo(Stream stream)
    {
        var tcs = new TaskCompletionSource();
        try
        {
            
            var metricsCollectorsRunner = new CollectorsRunner(serviceWatcher, httpClientFactory);
            // The collectors run alongside the backup. Their result is read later inside the file
            // factories and the Finished handler.
            var metricsTask = metricsCollectorsRunner.Run(_logger);
            

            var folderPath = PathUtils.GetAppDataInstancePath();
            
            _logger.LogInformation("Creating SupportInfo");
            
            var extraFilesInMemory = new Dictionary<string, Func<Stream>>();

            foreach (var serviceName in metricsCollectorsRunner.AvailableServices)
            {
                
                // Only the service with this exact name produces a .txt file. Every other
                // service's output is packaged as .nettrace.
                var filename = serviceName == "BRIVOLIAPhoneSystemMC01" ? $"{serviceName}.txt" : $"{serviceName}.nettrace";
                extraFilesInMemory.Add(filename, () =>
                {
                    // The factory runs only when the backup opens the entry, and reading Result
                    // blocks until the collectors finish. A service with no recorded path yields a
                    // null stream.
                    if (metricsTask.Result.PathByServiceName.TryGetValue(serviceName, out var path))
                    {
                        return new FileStream(path, FileMode.Open);
                    }
                
                    return null;
                });
                
            }
            
            var _backup = new BackupRestoreUtils(phoneSystem).CreateSupportInfo(folderPath, db, _appConfig.LogFolder,
                GetExtraLoggingDynamicActions(), extraFilesInMemory, _logger
            );
            var errors = new List<Exception>();

            _backup.Tasks.ForEach(x =>
            {
                x.Error += (_, y) =>
                {
                    _logger.LogError(y, "Error");
                    errors.Add(y);
                };
            });

            // The result is set before the temporary metric files are deleted, so a caller
            // awaiting the task may resume while the deletions are still running.
            _backup.Finished += (sender, e) =>
            {
                _logger.LogInformation("SupportInfo created");
                _backup.Dispose();
                tcs.SetResult();

                foreach (var entry in metricsTask.Result.PathByServiceName)
                {
                    File.Delete(entry.Value);
                }
            };
            // Set before StartBackup so that it applies to this run.
            _backup.CloseStreamWhenFinish = true;

            _backup.StartBackup(stream);
        }
        catch (Exception exception)
        {
            tcs.SetException(exception);
            _logger.LogError(exception, "Failed SupportInfo creation");
        }
        return tcs.Task;
    }

    public Dictionary<string, Action<StreamWriter>> GetExtraLoggingDynamicActions()
    {
        return new Dictionary<string, Action<StreamWriter>>
        {
            {
                "Health", (x) => 
                {
                    // "1" reports OK and "0" reports Failed. A missing parameter, or any other
                    // value, reports Not checked.
                    var firewallStatus = phoneSystem.GetParameterValue("FIREWALL_CHECKER_RESULT") ?? "";
                    x.WriteLine("Firewall check: {0}", firewallStatus == "1" ? "OK" : firewallStatus == "0" ? "Failed" : "Not checked");
                    x.WriteLine("SIP trunks: {0}", HasUnsupportedTrunks() ? "unsupported trunks detected" : "OK");
                    // Phones report OK only when there are no devices on custom templates and no
                    // devices with outdated firmware.
                    x.WriteLine("Phone Templates: {0}", (!HasCustomPhoneTemplate() && !HasUnsupportedFirmwares()) ? "OK" : "unsupported phones detected");
                    x.WriteLine();
                }
            },
            {
                "customPhoneTemplates", (x) => 
                {
                    x.WriteLine("Custom Phone Templates:");
                    x.WriteLine(SerializeSystemHealthPhoneInfo(GetCustomTemplatesPhones()));
                    x.WriteLine();
                }
            },
            {
                "objectModelHealth", (x) =>
                {
                    x.WriteLine("Object model health report:");
                    foreach (var entry in phoneSystem.GetCacheHealthReport())
                        x.WriteLine(entry.Key + " = " + entry.Value);
                    x.WriteLine();
                }
            },
            {
                "unsupportedPhones", (x) =>
                {
                    x.WriteLine("Unsupported Phones:");
                    x.WriteLine(SerializeSystemHealthPhoneInfo(GetUnsupportedFirmwares().ToArray()));
                    x.WriteLine();
                }
            }
        };
    }

    public bool HasUnsupportedTrunks()
    {
        // A trunk counts as unsupported when its provider uses either of the two generic template
        // files.
        return phoneSystem.GetVoipProviders().Any(g => g.TemplateFilename == GenericSIPTrunkTemplateName || g.TemplateFilename == GenericVoIPProviderTemplateName);
    }

    private IEnumerable<PhoneDevice> GetCustomTemplateDevices(SOLLAVEX.Configuration.Extension extension)
    {
        // With no provisioning filename, the device's phone template decides, and a template that
        // is not found counts as not custom. Otherwise the device counts only when the
        // provisioning filename is exactly "1".
        return extension.PhoneDevices.Where(p => string.IsNullOrEmpty(p.ProvisioningFilename)
                ? _templatesFactory.GetPhoneTemplateOfDevice(p)?.IsCustom ?? false
                : p.ProvisioningFilename == "1");
    }

    private IEnumerable<(MultiaccountDevice, SOLLAVEX.Configuration.Templates.FxsTemplate fxsTemplate)> GetCustomTemplateMultiAccountDevices()
    {
        // Each multi-account device is paired with the FXS template for its brand and model.
        // Devices with no template are dropped.
        return _multiAccountDeviceRepository.GetAll()
                .Select(multiAccountDevice => (multiAccountDevice, fxsTemplate: _fxsTemplates.GetFxsTemplate(multiAccountDevice.Brand, multiAccountDevice.Model)))
                .Where(deviceWithTemplate => deviceWithTemplate.fxsTemplate?.IsCustom ?? false);
    }

    public int CustomPhoneTemplatesCount()
    {
        // The disposer releases the extension objects when the method returns, so the counting
        // must finish inside this scope.
        using var extensions = phoneSystem.GetExtensions().GetDisposer();

        return extensions.SelectMany(GetCustomTemplateDevices).Count() + GetCustomTemplateMultiAccountDevices().Count();
    }

    public bool HasCustomPhoneTemplate()
    {
        return CustomPhoneTemplatesCount() > 0;
    }

    public int UnsupportedFirmwaresCount()
    {
        return GetUnsupportedFirmwareDevices().Count();
    }

    public bool HasUnsupportedFirmwares()
    {
        return UnsupportedFirmwaresCount() > 0;
    }

    public XSystemHealthPhoneInfo[] GetCustomTemplatesPhones()
    {
        // This query is lazy. It runs only in the final ToArray, inside the extensions scope
        // below.
        var multiAccountDevicesInfo = GetCustomTemplateMultiAccountDevices()
        .Select(deviceWithTemplate =>
        {
            var device = _networkDevicesProvider.GetDeviceByMac(deviceWithTemplate.Item1.MacAddress);
            return new XSystemHealthPhoneInfo
            {
                Extension = string.Join(",", deviceWithTemplate.Item1.FxsLines
                        .Where(line => !string.IsNullOrWhiteSpace(line.Number))
                        .Select(line => line.Number)
                        .ToArray()),
                Model = deviceWithTemplate.Item1.Model,
                Firmware = device?.FirmwareVersion ?? "N/A",
                Mac = deviceWithTemplate.Item1.MacAddress,
                Template = deviceWithTemplate.fxsTemplate?.TemplateFilename ?? "N/A",
                IP = device?.Ip ?? "N/A"
            };
        });

        using var extensions = phoneSystem.GetExtensions().GetDisposer();

        // ToArray forces both queries to run before the extensions are disposed. Union drops
        // entries that compare equal under XSystemHealthPhoneInfo's equality. Unlike multi-account
        // devices, a phone device with no network record falls back to its Interface as the IP.
        return extensions.Select(extension => GetCustomTemplateDevices(extension).Select(phoneDevice =>
        {
            var device = _networkDevicesProvider.GetDeviceByMac(phoneDevice.MAC);

            return new XSystemHealthPhoneInfo
            {
                Extension = extension.Number,
                Model = phoneDevice.GetModel(),
                Firmware = device?.FirmwareVersion ?? "N/A",
                Mac = phoneDevice.MAC,
                Template = phoneDevice.TemplateFilename,
                IP = device?.Ip ?? phoneDevice.Interface
            };
        })).SelectMany(phoneDeviceList => phoneDeviceList).Union(multiAccountDevicesInfo).ToArray();
    }


    private static string SerializeSystemHealthPhoneInfo(XSystemHealthPhoneInfo[] systemHealthPhoneInfoArray)
    {
        return JsonConvert.SerializeObject(systemHealthPhoneInfoArray, Formatting.Indented);
    }

    private IEnumerable<SIPDevice> GetUnsupportedFirmwareDevices()
    {
        // Only devices currently registered are checked, so offline phones never appear in the
        // count or the list.
        return _networkDevicesProvider.RegisteredDevices.Where(IsFirmwareUnsupported);
    }

    public IEnumerable<XSystemHealthPhoneInfo> GetUnsupportedFirmwares()
    {
        return GetUnsupportedFirmwareDevices().Select(device =>
        {
            return new XSystemHealthPhoneInfo
            {
                Extension = device.ExtensionNumber,
                Model = device.Model,
                Firmware = device.FirmwareVersion,
                Mac = device.MacAddress,
                Template = device.TemplateName,
                IP = device.Ip
            };
        });
    }

    private bool IsFirmwareUnsupported(SIPDevice x)
    {
        // A device is flagged only when it has a user agent and the repository holds local
        // firmware for it. Otherwise it is treated as supported.
        if (!string.IsNullOrEmpty(x.UserAgent))
        {
            var firmware = _firmwareRepository.GetLocalFirmware(x.UserAgent);
            if (firmware == null)
                return false;

            return firmware.IsPhoneFirmwareOutdated(x.FirmwareVersion);
        }

        return false;
    }
}
