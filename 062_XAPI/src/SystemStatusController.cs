/*
 * Serves the administrator status endpoints: gathers licence, network, trunk, extension, disk,
 * recording-quota and update data from the phone system and its services into one status object,
 * and also reports database counts, system extensions and system health. A few POST actions change
 * single phone-system parameters (chat logging, multi-tenant mode, database maintenance start),
 * and each passes or writes an audit entry for the change. Support requests go either to the ERP
 * client as a ticket, or to a built access link. The health action both computes the health state
 * and writes it back to parameters, so reading health can change stored values. All services
 * arrive through the constructor, and only the remote storage service is resolved there rather
 * than stored as given.
 */
using CsvHelper;
using CsvHelper.Configuration;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using ProductUpdater.Schedule;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using System.ComponentModel.DataAnnotations;
using System.Data;
using _BRIVOLIA.AuditLog;
using XAPI.ErpLicenseService;
using XAPI.Extensions;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.Services;

namespace XAPI
{
    /// <summary>
    /// Every action needs the X.Admin policy, and the controller is hidden from API explorer
    /// listings; APIToken and SetMultiCompanyMode add the stricter X.GlobalAdmin policy on top of
    /// this.
    /// </summary>
    [ElectronCorsPolicy]
    [Microsoft.AspNetCore.Authorization.Authorize(Policy = "X.Admin")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public sealed class SystemStatusController : Microsoft.AspNetCore.OData.Routing.Controllers.ODataController
    {
        private readonly SOLLAVEX.Configuration.IPhoneSystem _phoneSystem;
        private readonly ILicenseServiceEx _licenseService;
        private readonly ConfigurationManagementModel.IVersionService _versionService;
        private readonly ExtensionUtils.IInterfaceList _interfaceList;
        private readonly XAPI.Services.ProcessService _procService;
        private readonly IBackupService _backupService;
        private readonly _BRIVOLIA.AuditLog.IAuditLogService _auditLogService;
        private readonly _BRIVOLIA.SBC.ISbcService _sbcService;
        private readonly ConfigurationManagementModel.ISystemInformationService _systemInformationService;
        private readonly XAPI.Services.PhoneSystemListener.PhoneSystemListenerService _phoneSystemListener;
        private readonly XAPI.Services.SystemInformation.IDbInformationService _dbInformationService;
        private readonly XAPI.Services.ISupportInfoService _supportInfoService;
        private readonly ProductUpdater.Services.IVersionTypeService _versionTypeService;
        private readonly ProductUpdater.Schedule.IUpdateScheduleRepository _scheduleRepository;
        private readonly _BRIVOLIA.Filesystem.IRemoteStorageService _remoteStorage;

        public SystemStatusController(SOLLAVEX.Configuration.IPhoneSystem _phoneSystem,
                                      ILicenseServiceEx _licenseService,
                                      ConfigurationManagementModel.IVersionService _versionService,
                                      ExtensionUtils.IInterfaceList _interfaceList,
                                      XAPI.Services.ProcessService _procService,
                                      IBackupService _backupService,
                                      _BRIVOLIA.AuditLog.IAuditLogService _auditLogService,
                                      _BRIVOLIA.SBC.ISbcService _sbcService,
                                      ConfigurationManagementModel.ISystemInformationService _systemInformationService,
                                      XAPI.Services.PhoneSystemListener.PhoneSystemListenerService _phoneSystemListener, 
                                      XAPI.Services.SystemInformation.IDbInformationService _dbInformationService,
                                      XAPI.Services.ISupportInfoService _supportInfoService,
                                      ProductUpdater.Services.IVersionTypeService _versionTypeService,
                                      ProductUpdater.Schedule.IUpdateScheduleRepository _scheduleRepository,
                                      Func<_BRIVOLIA.Filesystem.RemoteStorageSubsystem, _BRIVOLIA.Filesystem.IRemoteStorageService> remoteStorageFactory)
        {
            this._phoneSystem = _phoneSystem;
            this._licenseService = _licenseService;
            this._versionService = _versionService;
            this._interfaceList = _interfaceList;
            this._procService = _procService;
            this._backupService = _backupService;
            this._auditLogService = _auditLogService;
            this._sbcService = _sbcService;
            this._systemInformationService = _systemInformationService;
            this._phoneSystemListener = _phoneSystemListener;
            this._dbInformationService = _dbInformationService;
            this._supportInfoService = _supportInfoService;
            this._versionTypeService = _versionTypeService;
            this._scheduleRepository = _scheduleRepository;
            // The factory is called once per controller instance and always for the Archive
            // subsystem, so both remote-storage flags in the status refer to archive storage.
            this._remoteStorage = remoteStorageFactory.Invoke(_BRIVOLIA.Filesystem.RemoteStorageSubsystem.REC);
        }

        /// <summary>
        /// Builds the full status snapshot in one call. Most values are read fresh from the phone
        /// system and its services on each request, with no caching here.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet, Microsoft.AspNetCore.OData.Query.EnableQuery]
        public IActionResult Get()
        {
            var memoryInfo = _systemInformationService.GetMemoryInfo();
            _systemInformationService.GetCurrentCpuUsage();
            var sbcList = _sbcService.Entries.ToList();

            string fqdn = _phoneSystem.GetProperty<string>(ParameterDefinitions.PbxPublicIp);
            string publicIp = _phoneSystem.GetProperty<string>(ParameterDefinitions.DefaultConfiguredPublicIP);
            var stun_ip = _phoneSystem.GetProperty<string>(ParameterDefinitions.StunResolvedPublicIP);
            var localIp = _phoneSystem.GetParameterValue(ParameterDefinitions.DefLocalPbxIp.Name);
            var localIps = _interfaceList.GetAvailableIpAddresses(false);
            var backup = _phoneSystem.GetBackupSchedule();

            XAPI.Models.XSystemStatus result;
            // Takes the first schedule option in the PBX updates category; when there is none,
            // scheduledUpdate stays null and AutoUpdateEnabled later falls back to false.
            var scheduledUpdate = _scheduleRepository.ReadSchedule().Options.FirstOrDefault(p => p.Key == ScheduleCategory.UpdatesPbx)?.Value;
            DateTimeOffset lastCheckForUpdates;
            // Both update timestamps are stored as strings; a missing or unparsable value leaves
            // the parse flag false, and the result field is then set to null rather than a default
            // date.
            bool lastCheckForUpdatesParse = DateTimeOffset.TryParse(_phoneSystem.GetProperty<string>(ParameterDefinitions.LastCheckForUpdates), out lastCheckForUpdates);
            DateTimeOffset lastSuccessfulUpdate;
            bool lastSuccessfulUpdateParse = DateTimeOffset.TryParse(_phoneSystem.GetProperty<string>(ParameterDefinitions.LastSuccessfulUpdate), out lastSuccessfulUpdate);

            int maxSimCalls = 0;
            DateTimeOffset? maintenanceExpirationDate = null;
            DateTimeOffset? expirationDate = null;
            // Licence limits and dates are filled only for a valid, unexpired licence; otherwise
            // MaxSimCalls stays 0 and both expiry dates stay null.
            if (_licenseService.IsValid && !_licenseService.IsLicenseExpired)
            {
                var response = _licenseService.Response;
                maxSimCalls = response.MaxSimCalls;
                maintenanceExpirationDate = response.MaintenanceExpirationDate;
                expirationDate = response.ExpirationDate;
            }
            var recordingsUsedSpace = _phoneSystem.GetRecordingsUsedSpace();
            // The quota is kept in gigabytes and converted to bytes. The cast to ulong comes
            // before the multiplications so they run in 64 bits; for example, a quota of 5 gives 5
            // × 1024³ = 5,368,709,120 bytes.
            var recordingsQuota = ((ulong)_phoneSystem.GetRecordingsQuota()) * 1024 * 1024 * 1024;
            // A zero quota is treated as no fixed limit, so the total size of the disk holding the
            // recording path is reported instead. If reading that disk fails, the quota stays 0.
            if (recordingsQuota == 0)
            {
                try
                {
                    recordingsQuota = _systemInformationService.GetDiskInfo(_phoneSystem.GetRecordingPath()).TotalDiskSpace;
                }
                catch
                {
                    recordingsQuota = 0;
                }
            }
            var chatsUsedSpace = _phoneSystem.GetChatsUsedSpace();
            var logsUsedSpace = _phoneSystem.GetLogsUsedSpace();

            result = new XAPI.Models.XSystemStatus
            {
                FQDN = fqdn,
                Version = _versionService.Version.ToString(),
                Activated = _licenseService.IsValid,
                MaxSimCalls = maxSimCalls,
                ExtensionsRegistered = _phoneSystemListener.ExtensionsUp
            };

            // Static addresses show the configured public IP with " Static" appended. Dynamic ones
            // show the STUN-resolved IP with " Dynamic" appended, or the word "detecting" while
            // that value is still an empty string.
            result.Ip = _phoneSystem.IsStaticIP()
                                    ? publicIp + " Static"
                                    : (stun_ip == "" ?
                                        "detecting" :
                                        stun_ip + " Dynamic");

            result.IpV4 = _phoneSystem.IsStaticIP() ? publicIp : stun_ip;
            result.IpV6 = _interfaceList.GetFirstIpV6Address();
            // Flags whether the configured local PBX IP is one of the addresses currently reported
            // by the interface list; the full list is also returned as a comma-separated string.
            result.LocalIpValid = localIps.Contains(localIp);
            result.CurrentLocalIp = localIp;
            result.AvailableLocalIps = String.Join(", ", localIps);
            result.ExtensionsTotal = _phoneSystemListener.Extensions;
            // True whenever any system extension is not up, because the count of system extensions
            // differs from the count that are up.
            result.HasUnregisteredSystemExtensions = _phoneSystemListener.SystemExtensions - _phoneSystemListener.SystemExtensionsUp != 0;
            result.HasNotRunningServices = _procService.Services.Any(x => x.Status != _BRIVOLIA.ServiceManager.ServiceStatus.Running);
            // SBC entries count as trunks: every entry adds to the total, and entries with a live
            // connection add to the registered count.
            result.TrunksRegistered = _phoneSystemListener.TrunksUp + sbcList.Count(x => x.HasConnection);
            result.TrunksTotal = _phoneSystemListener.Trunks + sbcList.Count();
            result.CallsActive = _phoneSystem.CallStorage.CallCount;
            // Percentage of disk used, truncated by the int cast. For example, 30 free of 120
            // total gives 100 − 25 = 75, and 1 free of 3 gives 66.67, reported as 66.
            result.DiskUsage = (int)(100d - ((memoryInfo.FreeDiskSpace) * 100d / memoryInfo.TotalDiskSpace));
            result.FreeDiskSpace = memoryInfo.FreeDiskSpace;
            result.TotalDiskSpace = memoryInfo.TotalDiskSpace;
            result.MaintenanceExpiresAt = maintenanceExpirationDate;
            result.Support = !_licenseService.IsLicenseExpired;
            result.LicenseActive = !_licenseService.IsLicenseExpired;
            result.ExpirationDate = expirationDate;
            result.OutboundRules = _phoneSystemListener.OutboundRules;
            // A backup counts as scheduled only when the schedule string is non-null and not just
            // whitespace.
            result.BackupScheduled = backup != null && backup.Trim() != "";
            result.LastBackupDateTime = _backupService.GetLastBackupTime();
            result.ResellerName = _licenseService.Response.ResellerName;
            result.LicenseKey = _licenseService.GetLicenseKey();
            result.ProductCode = _licenseService.Response.ProductCode;
            result.IsAuditLogEnabled = _auditLogService.IsEnabled();
            result.IsChatLogEnabled = (_phoneSystem.GetProperty<bool>(ParameterDefinitions.EnableChatLogs));
            result.RecordingUsedSpace = recordingsUsedSpace;
            result.RecordingQuota = recordingsQuota;
            // The stop flags are stored as integers, and only the value 1 means stopped.
            result.RecordingStopped = _phoneSystem.GetParameter<int>(ParameterDefinitions.StopRecordings) == 1;
            result.VoicemailStopped = _phoneSystem.GetParameter<int>(ParameterDefinitions.StopVMRecordings) == 1;
            // These three flags are read by raw parameter name and compared as strings; any value
            // other than "1", including a missing one, reads as false. StartDBMaintenance uses the
            // same maintenance state parameter.
            result.DBMaintenanceInProgress = _phoneSystem.GetParameterValue("DBMAINTENANCE_STATE") == "1";
            result.RecordingQuotaReached = _phoneSystem.GetParameterValue("QUOTA_STOP_RECORDINGS") == "1";
            result.VoicemailQuotaReached = _phoneSystem.GetParameterValue("QUOTA_STOP_VM") == "1";
            result.IsRecordingArchiveEnabled = _remoteStorage.IsConfigured();
            result.OS = OperatingSystem.IsLinux() ? XOperatingSystemType.Linux : OperatingSystem.IsWindows() ? XOperatingSystemType.Windows : XOperatingSystemType.Unknown;
            result.AutoUpdateEnabled = scheduledUpdate?.Enabled ?? false;
            result.LastCheckForUpdates = lastCheckForUpdatesParse ? lastCheckForUpdates : null;
            result.LastSuccessfulUpdate = lastSuccessfulUpdateParse ? lastSuccessfulUpdate : null;
            result.RemoteStorageEnabled = _remoteStorage.Enabled;
            result.RemoteConfigurationRequired = _phoneSystem.GetParameter<bool>(ParameterDefinitions.RemoteConfigurationRequired);
            result.ChatUsedSpace = chatsUsedSpace;
            result.LogUsedSpace = logsUsedSpace;

            return this.Ok(result);
        }

        /// <summary>
        /// The answer is output-cached under the FeatureCheck policy, so repeated calls can return
        /// a cached result without asking the feature check service again.
        /// </summary>
        [HttpGet]
        [Microsoft.AspNetCore.OutputCaching.OutputCache(PolicyName = "FeatureCheck")]
        public async Task<IActionResult> IsRequestHelpEnabled([Microsoft.AspNetCore.Mvc.FromServices] XAPI.Helpers.FeatureCheckService featureCheckService, CancellationToken cancellationToken)
        {
            var result = await featureCheckService.IsFeatureEnabled("3cxrequesthelp.txt", cancellationToken);
            return Ok(result);
        }

        /// <summary>
        /// Lists only system extensions, sorted by number with DnNumberComparer rather than by
        /// plain string order.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet, Microsoft.AspNetCore.OData.Query.EnableQuery]
        public ActionResult<IEnumerable<XAPI.Models.XSystemExtensionStatus>> SystemExtensions()
        {
            var comparer = new DnNumberComparer();

            var queryable = _phoneSystem.GetDN()
                .Where(y => y.IsSystemExtension()).OrderBy(e => e.Number, comparer).Select(x => new XAPI.Models.XSystemExtensionStatus
                {
                    Type = x.GetType().ToString().Split('.').Last(),
                    IsRegistered = x is SOLLAVEX.Configuration.RingGroup || x.IsRegistered,
                    Number = x.Number,
                    Name = x.ToName()
                });
            return queryable.ToList();
        }

        /// <summary>
        /// Opens one pooled connection and runs the four count queries on it one after another.
        /// They must run one at a time because a single Npgsql connection cannot run commands
        /// concurrently. The connection is disposed when the method returns.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public async Task<ActionResult<XSystemDatabaseInformation>> SystemDatabaseInformation(
            [Microsoft.AspNetCore.Mvc.FromServices] NpgsqlDataSource dataSource, CancellationToken cancellationToken)
        {
            try
            {
                await using var conn = await dataSource.OpenConnectionAsync(cancellationToken);
                return new XSystemDatabaseInformation
                {
                    CallHistoryCount = await _dbInformationService.GetCallsCount(conn, cancellationToken),
                    ChatMessagesCount = await _dbInformationService.GetMessagesCount(conn, cancellationToken),
                    ChatFilesCount = await _dbInformationService.GetChatFilesCount(conn, cancellationToken),
                    TodayOutboundCallsCount = await _dbInformationService.GetTodayOutboundCallsCount(conn, cancellationToken)
                };
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }

        /// <summary>
        /// Wraps the version type lookup; any exception, including cancellation, becomes a problem
        /// response with the exception message.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public async Task<ActionResult<XVersionUpdateType>> GetVersionType(CancellationToken cancellationToken)
        {
            try
            {
                var result = new XVersionUpdateType
                {
                    Type = await _versionTypeService.GetPhoneSystemVersionType(cancellationToken)
                };

                return Ok(result);
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult SetChatLogStatus(
            [System.ComponentModel.DataAnnotations.Required][Microsoft.AspNetCore.OData.Formatter.FromODataBody] bool enable,
            [Microsoft.AspNetCore.Mvc.FromServices] IRequestAudit auditLog)
        {
            // The audit object is passed into SetParameter, so the parameter change is recorded
            // together with the requesting user's audit context.
            _phoneSystem.SetParameter(ParameterDefinitions.EnableChatLogs, enable, auditLog);
            return this.NoContent();
        }

        /// <summary>
        /// Requests maintenance by setting the start flag to "1". The flag is left alone when
        /// maintenance is already running or already requested, so repeated calls write and audit
        /// nothing further. The response is 204 either way.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult StartDBMaintenance([Microsoft.AspNetCore.Mvc.FromServices] IRequestAudit auditLog)
        {
            var state = _phoneSystem.GetParameterValue("DBMAINTENANCE_STATE");
            var start = _phoneSystem.GetParameterValue("DBMAINTENANCE_START");
            if (state != "1" && start != "1")
            {
                _phoneSystem.SetParameter("DBMAINTENANCE_START", "1");
                // The audit entry records the previous start value as the old value and "1" as the
                // new one.
                auditLog.AuditUpdate(AuditGenericType.DB_MAINTENANCE, "DBMAINTENANCE_START", start, "1");
            }
            return this.NoContent();
        }

        /// <summary>
        /// Although this is a GET, it stores the freshly computed health in phone-system parameters
        /// whenever it differs from the stored state. The order matters: the value returned is the
        /// same one that was compared and stored.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public ActionResult<XSystemHealthStatus> SystemHealthStatus()
        {
            try
            {
                var health = CreateHealthStatus();
                SaveHealthStatus(health);
                return health;
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }

        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "X.GlobalAdmin")]
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public IActionResult APIToken()
        {
            // A portal token is issued only in multi-company mode. Otherwise the caller gets a 400
            // carrying a translation key rather than readable text.
            if (!_phoneSystem.IsMultiCompanyMode())
            {
                return BadRequest("WARNINGS.XAPI.MCM_MODE_REQUIRED");
            }

            return Ok(ExtensionUtils.Passwords.CustomerPortalSecurity.Generate(_phoneSystem));
        }

        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "X.GlobalAdmin")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public IActionResult SetMultiCompanyMode(
            [System.ComponentModel.DataAnnotations.Required][Microsoft.AspNetCore.OData.Formatter.FromODataBody] bool enable,
            [Microsoft.AspNetCore.Mvc.FromServices] IRequestAudit auditLog)
        {
            _phoneSystem.SetParameter(ParameterDefinitions.MultiCompanyMode, enable, auditLog);
            return this.NoContent();
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        public async Task<IActionResult> RequestHelp(
            [System.ComponentModel.DataAnnotations.Required][Microsoft.AspNetCore.OData.Formatter.FromODataBody] XRequestHelp description,
            [Microsoft.AspNetCore.Mvc.FromServices] IRequestAudit auditor,
            [Microsoft.AspNetCore.Mvc.FromServices] QuareZa.ILicenseService licenseService,
            [Microsoft.AspNetCore.Mvc.FromServices] XAPI.Services.IRequestHelpService requestHelpService,
            [Microsoft.AspNetCore.Mvc.FromServices] IErpLicenseClient erpClient,
            CancellationToken cancellationToken)
        {
            try
            {
                var user = User.Identity?.Name;
                if (user is null)
                {
                    return BadRequest("Username required");
                }

                // Tickets can be opened only when the support module info exists and is explicitly
                // not expired. A null module or an expired one goes to the else branch.
                var supportModuleInfo = licenseService.GetModuleInfo(QuareZa.ModuleId.UCMM3128);

                if (supportModuleInfo?.Expired == false)
                {
                    try
                    {
                        await erpClient.CreateSupportTicketAsync(licenseService.FacilityId, requestHelpService.CreateSubject(), requestHelpService.CreateBody(user, description), new[] { description.ReplyEmail }, Array.Empty<FileParameter>(), cancellationToken);
                    }
                    catch (ApiException<ExtendedProblemDetails> ex)
                    {
                        // Maps ERP error codes to translation-key 400 responses for the client.
                        // For example, a 429 from the ERP becomes BadRequest with
                        // WARNINGS.LIMIT_REACHED. A 400 becomes a licence warning only for the
                        // commercial-keys-only error code; other 400s pass their detail through as
                        // a problem response.
                        IActionResult result = ex.StatusCode switch
                        {
                            400 => ex.Result.ErrorCode == "SupportAvailableForCommercialKeysOnly" ? BadRequest("WARNINGS.LICENSE_NOT_FOUND") : Problem(ex.Result.Detail),
                            404 => BadRequest("WARNINGS.LICENSE_NOT_FOUND"),
                            429 => BadRequest("WARNINGS.LIMIT_REACHED"),
                            500 => BadRequest("WARNINGS.ERP_SERVER_ERROR"),
                            _ => Problem($"Unexpected status code {ex.StatusCode}")
                        };
                        return result;
                    }
                }
                else
                {
                    // Without an active support module, the rejection is reported as a model error
                    // keyed on the SupportEmail property name, and no ticket is created.
                    ModelState.AddModelError("SupportEmail", "WARNINGS.XAPI.REQUIRED");
                    return BadRequest(ModelState);
                }

                // Reached only after a ticket was created; every early return above skips this
                // audit entry.
                auditor.Audit(_BRIVOLIA.AuditLog.AuditActionType.Other, _BRIVOLIA.AuditLog.AuditGenericType.XAPI_SUPPORT_REQUEST);
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }

            return NoContent();
        }

        [Microsoft.AspNetCore.Mvc.HttpGet]
        public IActionResult GetRequestHelpLink([System.ComponentModel.DataAnnotations.Required][Range(1, 10)] int grantPeriodDays,
            [Microsoft.AspNetCore.Mvc.FromServices] IRequestAudit auditor,
            [Microsoft.AspNetCore.Mvc.FromServices] XAPI.Services.IRequestHelpService requestHelpService)
        {
            var user = User.Identity?.Name;
            if (user is null)
            {
                return BadRequest("Username required");
            }

            // The audit entry is written before the link is built, and it uses the same audit type
            // as RequestHelp.
            auditor.Audit(_BRIVOLIA.AuditLog.AuditActionType.Other, _BRIVOLIA.AuditLog.AuditGenericType.XAPI_SUPPORT_REQUEST);
            return Ok(requestHelpService.BuildLink(user, grantPeriodDays));
        }

        /// <summary>
        /// Phones count as healthy only when there are zero custom templates and zero unsupported
        /// firmwares. For example, 2 templates and 0 firmwares gives Phones false, while both
        /// counts are still returned for display.
        /// </summary>
        private XSystemHealthStatus CreateHealthStatus()
        {
            var customTemplatesCount = _supportInfoService.CustomPhoneTemplatesCount();
            var customTemplates = customTemplatesCount > 0;

            var unsupportedFirmwaresCount = _supportInfoService.UnsupportedFirmwaresCount();

            var unsupportedFirmwares = unsupportedFirmwaresCount > 0;

            return new XSystemHealthStatus
            {
                Firewall = _phoneSystem.GetParameter<bool>(ParameterDefinitions.FirewallCheckResult),
                Trunks = !_supportInfoService.HasUnsupportedTrunks(),
                Phones = !customTemplates && !unsupportedFirmwares,
                CustomTemplatesCount = customTemplatesCount,
                UnsupportedFirmwaresCount = unsupportedFirmwaresCount
            };
        }

        /// <summary>
        /// The stored SiHasUnsupportedTrunks flag holds the inverse of Trunks, so it is compared
        /// against !Trunks, while SiPhoneStatus is compared directly against Phones. When either
        /// differs, both parameters are rewritten and CheckHealth is called with the two problem
        /// flags (unsupported trunks, phone problems). For example, stored false with Trunks now
        /// false gives true ≠ false, which triggers the update; when nothing has changed, nothing
        /// is written.
        /// </summary>
        private void SaveHealthStatus(XSystemHealthStatus systemHealthStatus)
        {
            var trunksChanged = _phoneSystem.GetParameterWithoutDefault<bool>(ParameterDefinitions.SiHasUnsupportedTrunks) != !systemHealthStatus.Trunks;
            var phonesChanged = _phoneSystem.GetParameterWithoutDefault<bool>(ParameterDefinitions.SiPhoneStatus) != systemHealthStatus.Phones;
            if (trunksChanged || phonesChanged == true)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.SiHasUnsupportedTrunks, !systemHealthStatus.Trunks);
                _phoneSystem.SetParameter(ParameterDefinitions.SiPhoneStatus, systemHealthStatus.Phones);
                _phoneSystem.CheckHealth(!systemHealthStatus.Trunks, !systemHealthStatus.Phones);
            }
        }
    }
}
