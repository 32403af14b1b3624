/*
 * Serves the admin update pages: it reads and writes the automatic PBX update schedule, builds
 * update lists, installs chosen updates and checks and starts the OS upgrade. Schedule calls
 * translate between the stored ScheduleOptions, which keep a day list and an offset-shifted time,
 * and the XBackupSchedule shape the client edits. Each list request stores its filtered result in
 * the memory cache under a new GUID that is returned as Key. InstallUpdates takes only such a key
 * and GUIDs from that cached list, so a list must be fetched less than ten minutes before
 * installing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.OData.Edm;
using ProductUpdater;
using ProductUpdater.Categories;
using ProductUpdater.Exceptions;
using ProductUpdater.Items;
using ProductUpdater.Schedule;
using ProductUpdater.Services;
using ProductUpdater.Utilities;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using GenericUtilsNet;
using ExtensionUtils;
using XAPI.Models.Backups;
using XAPI.Models.Updates;
using XAPI.Services;
using XAPI.Validators;

namespace XAPI
{

    /// <summary>
    /// All actions route under xapi/v1, are hidden from API explorer output and need the Updates
    /// authorization policy.
    /// </summary>
    [Route("xapi/v1")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Updates")]
    public class UpdatesController : ODataController
    {
        private ILogger<UpdatesController> _logger;
        private readonly IUpdateScheduleRepository _scheduleRepository;
        private readonly IUpdateService _updateService;
        private readonly IPluginManager _templateFactory;
        private readonly IMemoryCache _memoryCache;
        private readonly IUpdatesRestrictionProvider _licenseService;
        private readonly IPhoneSystem _phoneSystem;
        /// <summary>
        /// Minutes a cached update list stays valid; it is applied with AddMinutes as an absolute
        /// expiry, so reading the key does not extend it.
        /// </summary>
        private const double UpdatesCacheTimeout = 10.0;
        #region Implementation of UpdatesController

        public UpdatesController(
            ILogger<UpdatesController> logger,
            IUpdateScheduleRepository scheduleRepository,
            IMemoryCache memoryCache,
            IUpdateService service,
            IPluginManager templateFactory,
            IPhoneSystem phoneSystem,
            IUpdatesRestrictionProvider licenseService)
        {
            this._logger = logger;
            _scheduleRepository = scheduleRepository;
            _updateService = service;
            _templateFactory = templateFactory;
            _memoryCache = memoryCache;
            _licenseService = licenseService;
            _phoneSystem = phoneSystem;
        }

        /// <summary>
        /// Converts a stored schedule into the client shape. The stored time has the current offset
        /// removed, so adding it back here undoes SaveScheduleOptions. Monthly keeps its type;
        /// otherwise exactly one day means Weekly and any other count, including zero or two to six
        /// days, is reported as Daily. For example, Days {Monday} gives Weekly on Monday, while
        /// Days {Monday, Wednesday} gives Daily. Day is the first stored day, or
        /// default(DayOfWeek), Sunday, when the list is empty.
        /// </summary>
        private static XBackupSchedule GetSchedule(ScheduleOptions option)
        {
            var currentOffset = ScheduledUpdateService.CurrentOffset();
            var converted = option.Time.ApplyOffset(currentOffset);
            // Seconds and milliseconds are dropped; only hour and minute reach the client.
            var time = new TimeOfDay((int)converted.Hour, (int)converted.Minute, 0, 0);
            var day = option.Days.FirstOrDefault();
            ConfigurationManagementModel.ScheduleType type;
            switch (option.ScheduleType)
            {
                case ProductUpdater.Schedule.ScheduleType.Monthly:
                    type = ConfigurationManagementModel.ScheduleType.Monthly;
                    break;
                default:
                    if (option.Days.Count == 1)
                    {
                        type = ConfigurationManagementModel.ScheduleType.Weekly;
                    }
                    else
                    {
                        type = ConfigurationManagementModel.ScheduleType.Daily;
                    }
                    break;
            }

            return new XBackupSchedule()
            {
                ScheduleType = type,
                Time = time,
                Day = day
            };

        }

        [HttpGet("GetUpdateSettings()")]
        public IActionResult GetUpdateSettings()
        {
            var pbx =
                _scheduleRepository.ReadSchedule().Options.FirstOrDefault(
                    p => p.Key == ScheduleCategory.UpdatesPbx)?.Value;
            // The schedule has no PbxUpdate entry, so there is nothing to report and a problem
            // response is returned.
            if (pbx == null)
            {
                return Problem("PBX Update is not found");
            }

            return Ok(new XUpdateSettings()
            {
                AutoUpdateEnabled = pbx.Enabled,
                Schedule = GetSchedule(pbx)
            });
        }

        /// <summary>
        /// Applies only the settings the client sent: a null AutoUpdateEnabled or Schedule leaves
        /// that part unchanged. Time is shifted by the negative current offset, the inverse of
        /// GetSchedule. Daily is stored as Weekly with all seven days, which GetSchedule reads back
        /// as Daily because the count is not one. The day list is edited in place. A schedule type
        /// outside the three cases still updates the time but leaves the days and stored type as
        /// they were.
        /// </summary>
        private static void SaveScheduleOptions(ScheduleOptions pbxUpdate,
            XUpdateSettings settings)
        {
            if (settings.AutoUpdateEnabled is bool enabled)
            {
                pbxUpdate.Enabled = enabled;
            }

            if (settings.Schedule is XBackupSchedule schedule)
            {
                var days = pbxUpdate.Days;
                var time = new Time((byte)schedule.Time.Hours, (byte)schedule.Time.Minutes)
                    .ApplyOffset(-ScheduledUpdateService.CurrentOffset());
                pbxUpdate.Time = time;
                switch (schedule.ScheduleType)
                {
                    case ConfigurationManagementModel.ScheduleType.Daily:
                        days.Clear();
                        // Enum.GetValues<DayOfWeek>() yields all seven days, so this fills a full
                        // week.
                        days.AddRange(Enum.GetValues<DayOfWeek>().Cast<DayOfWeek>());
                        pbxUpdate.ScheduleType = ProductUpdater.Schedule.ScheduleType.Weekly;
                        break;
                    case ConfigurationManagementModel.ScheduleType.Weekly:
                        days.Clear();
                        days.Add(schedule.Day);
                        pbxUpdate.ScheduleType = ProductUpdater.Schedule.ScheduleType.Weekly;
                        break;
                    case ConfigurationManagementModel.ScheduleType.Monthly:
                        days.Clear();
                        days.Add(schedule.Day);
                        pbxUpdate.ScheduleType = ProductUpdater.Schedule.ScheduleType.Monthly;
                        break;
                }
            }
        }

        [HttpPost("SetUpdateSettings")]
        public IActionResult SetUpdateSettings([Required][FromODataBody] XUpdateSettings settings,
            [FromServices] IRequestAudit audit)
        {
            // This copy is the one changed and written back, so every other schedule category is
            // saved exactly as it was read.
            var old = _scheduleRepository.ReadSchedule();
            var pbx =
                old.Options.FirstOrDefault(
                    p => p.Key == ScheduleCategory.UpdatesPbx)?.Value;
            if (pbx == null)
            {
                return Problem("PBX Update is not found");
            }
            // Read again through a separate ReadSchedule call and passed to the audit as the value
            // before the change, while pbx from old receives the edits.
            var current =
                _scheduleRepository.ReadSchedule().Options.FirstOrDefault(
                p => p.Key == ScheduleCategory.UpdatesPbx)?.Value;
            var validator = new ModelStack(this.ModelState);

            // Any AutoUpdateEnabled value, even false, is rejected when the phone system's hosted
            // check is true. The error goes into a ModelStack built on this controller's
            // ModelState, and that ModelState is what the BadRequest below returns.
            if (settings.AutoUpdateEnabled is bool enabled && _phoneSystem.IsHosted3CX())
            {
                validator.AddModelError(nameof(settings.AutoUpdateEnabled), "WARNINGS.XAPI.INVALID");
            }
            if (!TryValidateModel(settings))
            {
                return BadRequest(ModelState);
            }
            // Saving comes only after validation passes, so a rejected request leaves the stored
            // schedule untouched.
            SaveScheduleOptions(pbx, settings);
            _scheduleRepository.WriteSchedule(old);

            audit.AuditUpdate(CfgItemType.ServerUpdate, null, current, pbx);
            return NoContent();
        }

        /// <summary>
        /// Reports two flags: whether the OS update source has anything out of date, and whether a
        /// usable system owner exists. The injected _updateService parameter hides the field of the
        /// same name inside this method.
        /// </summary>
        [HttpGet("HasDebianUpgrade()")]
        public async Task<IActionResult> HasDebianUpgrade([FromServices] IDebianOSUpdate debianOSUpdate, 
            [FromServices] IUpdateService _updateService, 
            [FromServices] RightsCache rightsCache,
            CancellationToken cancellationToken)
        {
            var updates = await _updateService
            .BuildListForUpdateAsync(cancellationToken, debianOSUpdate);
            string _SO_ = "system_owners";
            // The using declaration disposes the extension wrapper when the method returns, and
            // both queries over Subject run inside that scope.
            using var disposer = _phoneSystem.GetExtensions().GetDisposer();
            // Counts extensions per email address, ignoring case; empty addresses are left out, so
            // they are never found by the lookup below.
            var emails = disposer.Subject
                .Where(ext => !string.IsNullOrEmpty(ext.EmailAddress))
                .GroupBy(ext => ext.EmailAddress, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, y => y.Count(), StringComparer.OrdinalIgnoreCase);
            // An extension counts as a system owner only if one of its group roles deserializes to
            // the system_owners role name and its email belongs to no other extension. If two
            // extensions share an address that differs only in case, the count is 2 and neither
            // qualifies.
            bool so = disposer.Subject.Any(ext => ext.GroupMembership.Any(member => rightsCache.Deserialize(member.RoleTag).RoleName == _SO_) 
                                                                        && ext.EmailAddress != null
                                                                        && emails.TryGetValue(ext.EmailAddress, out int count) 
                                                                        && count == 1);
            return Ok(new { HasSystemOwner = so, HasDebianUpgrade = updates.Any(item => item.OutOfDate) } );
        }

        [HttpPost("UpgradeDebian")]
        public IActionResult UpgradeDebian([FromServices] DebianUpgradeService debianUpgradeService)
        {
            // The call runs synchronously; 204 is sent only after UpgradeDebian returns.
            debianUpgradeService.UpgradeDebian();
            return NoContent();
        }

        /// <summary>
        /// Shared by all list endpoints. OS update items are filtered out, so they only ever come
        /// through HasDebianUpgrade. Each call caches its result under a fresh GUID, leaving
        /// earlier keys valid until they expire.
        /// </summary>
        private async Task<IActionResult> BuildListForUpdateInCache(CancellationToken cancellationToken,
            params IUpdateSource[] checkEntities)
        {
            try
            {
                var key = Guid.NewGuid();
                var updates = (await _updateService
                    .BuildListForUpdateAsync(cancellationToken, checkEntities)).Where(item => item is not IDebianOSUpdate); ;
                _memoryCache.Set(key, updates, DateTimeOffset.Now.AddMinutes(UpdatesCacheTimeout));
                // Records the check time in the round-trip "o" format.
                _phoneSystem.SetParameter(ParameterDefinitions.LastCheckForUpdates.Name, DateTimeOffset.Now.ToString("o"));
                // A missing or unparsable last-update value is sent as null instead of failing the
                // request.
                var hasLastUpdate = DateTimeOffset.TryParse(
                    _phoneSystem.GetProperty<string>(ParameterDefinitions.LastSuccessfulUpdate),
                    out var lastUpdate);
                return Ok(new XUpdateList()
                {
                    IsMaintananceExpired = !this._licenseService.IsUpdatesAllowed(),
                    Key = key,
                    LastSuccessfulUpdate = hasLastUpdate ? lastUpdate : null,
                    Entries = updates.Select(src => new XUpdateItem()
                    {
                        UpdateType = (src as IUpdateType)?.UpdateType,
                        Image = src.Image,
                        LocalVersion = src.LocalVersion,
                        ServerVersion = src.ServerVersion,
                        Description = src.Description,
                        DescriptionLink = src.DescriptionLink,
                        Category = src.Category,
                        Guid = src.Guid,
                        Ignore = src.Ignore,
                        Name = src.Name,
                        OutOfDate = src.OutOfDate,
                    }).ToArray()
                });
            }
            catch (Exception ex)
            {
                // Any failure, cancellation included, is logged with only its message, and the
                // client gets a fixed message key instead of the exception text.
                this._logger.LogWarning("Can't create update list: {Message}", ex.Message);
                return Problem("WARNINGS.UNABLE_REACH_UPDATES_SERVER");
            }
        }

        [HttpGet("GetUpdates()")]
        public Task<IActionResult> GetUpdates(CancellationToken cancellationToken)
        {
            // Passes no sources, so the set checked is whatever BuildListForUpdateAsync chooses
            // for an empty array.
            return BuildListForUpdateInCache(cancellationToken);
        }


        [HttpGet("GetPromptSetUpdates()")]
        public Task<IActionResult> GetPromptSetUpdates([FromServices] IPromptSetUpdateSource promptSetCategory,
            CancellationToken cancellationToken)
        {
            return BuildListForUpdateInCache(cancellationToken, promptSetCategory);
        }

        [HttpGet("GetClientCrmUpdates()")]
        public Task<IActionResult> GetClientCrmUpdates([FromServices] IIntegrationUpdateSource integrationCategory,
            CancellationToken cancellationToken)
        {
            return BuildListForUpdateInCache(cancellationToken, integrationCategory);
        }

        [HttpGet("GetServerCrmUpdates()")]
        public Task<IActionResult> GetServerCrmUpdates([FromServices] ICrmUpdateSource serverCrmCategory,
            CancellationToken cancellationToken)
        {
            return BuildListForUpdateInCache(cancellationToken, serverCrmCategory);
        }

        [HttpPost("InstallUpdates")]
        public async Task<IActionResult> InstallUpdates([Required][FromODataBody]
			XInstallUpdates install, [FromServices]
			IRequestAudit audit, CancellationToken cancellationToken)
        {
            // Checked before the cache lookup, so an expired license always returns a problem
            // without detail, even for a valid key.
            if (!this._licenseService.IsUpdatesAllowed())
            {
                return Problem();
            }
            // The key must come from a list request in the last ten minutes; an expired or unknown
            // key returns a problem.
            if (!_memoryCache.TryGetValue(install.Key, out IEnumerable<IUpdate> updates) || updates == null)
            {
                return Problem("Requested update not found");
            }
            var updatesDictionary =
                updates.ToDictionary(x => x.Guid);
            try
            {
                // ToList builds the whole selection before UpdateAsync is called, so one unknown
                // GUID throws while the list is built and no selected update is passed on.
                var appliedUpdates = await this._updateService.UpdateAsync(
                    install.Entries.Select(
                        x =>
                        {
                            if (!updatesDictionary.TryGetValue(x, out var item))
                            {
                                throw new UserWarningException("Requested update not found");
                            }
                            return item;
                        }
                    ).ToList(), cancellationToken);
                // One audit entry is written for each update UpdateAsync reports as applied, using
                // its name.
                if (audit.IsEnabled)
                {
                    foreach (var update in appliedUpdates)
                    {
                        audit.AuditAction(AuditActionType.Update, CfgItemType.ServerUpdate,
                            update.Name);
                    }
                }
                // Reached only when installation did not throw, so plugins are refreshed only
                // after a completed install.
                this._templateFactory.RefreshPlugins();
            }
            catch (UpdateException ex)
            {
                // Only UpdateException is turned into a problem with its message; other exceptions
                // are not caught here.
                return Problem(ex.Message);
            }
            return NoContent();
        }



        [HttpGet("GetUpdatesStats()")]
        public XUpdatesStats GetUpdatesStats(CancellationToken _)
        {   
            // The cancellation token is not used. PerPage is always empty, and SollavexUpdate holds the
            // service's current notifications as an array.
            return new XUpdatesStats()
            {
                SollavexUpdate = _updateService.GetNotification().ToArray(),
                PerPage = Array.Empty<CategoryUpdate>()
            };
        }

        #endregion
    }
}
