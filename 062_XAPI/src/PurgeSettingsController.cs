/*
 * Provides global-admin actions that delete stored call records, chat messages and log files. The
 * call and chat actions check the requested period themselves, then run the purge synchronously in
 * PurgeDbRecordsService and turn its user warnings into 400 responses. The log action hands
 * EraseAllBackupLogs to the long-running operation runner and returns at once. The erase therefore
 * runs in the background and ends by asking the Quartz scheduler to run the log space job.
 */
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Quartz;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using XAPI.Models;
using XAPI.Services;

namespace XAPI
{
    [Route("xapi/v1")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.GlobalAdmin")]
    public partial class PurgeSettingsController : ODataController
    {
        private PurgeDbRecordsService _purgeDbRecordsService;
        private PurgeBinaryLogsService _purgeBinaryLogsService;
        /// <summary>
        /// Used only to trigger the log space job after logs are erased.
        /// </summary>
        private readonly IScheduler _scheduler;

        public PurgeSettingsController(PurgeDbRecordsService purgeDbRecordsService, PurgeBinaryLogsService purgeBinLogsService, IScheduler scheduler)
        {
            _purgeDbRecordsService = purgeDbRecordsService;
            _purgeBinaryLogsService = purgeBinLogsService;
            _scheduler = scheduler;
        }

        [HttpPost("PurgeCalls")]
        public IActionResult PurgeCalls([Required][FromODataBody] XPurgeSettings period)
        {
            // Custom rules replace attribute validation because the required fields depend on All.
            if (!TryCustomValidateModel(period))
            {
                return BadRequest(ModelState);
            }
            try
            {
                _purgeDbRecordsService.PurgeCalls(period);
            }
            catch (ConfigurationManagementModel.Exceptions.UserWarningException ex)
            {
                // A user warning's message becomes the 400 body; any other exception propagates.
                return BadRequest(ex.Message);
            }
            return NoContent();
        }

        [HttpPost("PurgeChats")]
        public IActionResult PurgeChats([Required][FromODataBody] XPurgeSettings period)
        {
            if (!TryCustomValidateModel(period))
            {
                return BadRequest(ModelState);
            }
            try
            {
                _purgeDbRecordsService.PurgeChatMessages(period);
            }
            catch (ConfigurationManagementModel.Exceptions.UserWarningException ex)
            {
                return BadRequest(ex.Message);
            }

            return NoContent();
        }

        /// <summary>
        /// If All is false or missing, Stop is required and Start is optional; if All is true,
        /// neither Start nor Stop may be sent. For example, {All: true, Start: X} adds errors to
        /// both fields and returns false, while {Stop: X} passes.
        /// </summary>
        private bool TryCustomValidateModel(XPurgeSettings model)
        {

            if (!model.All.GetValueOrDefault())
            {
                if (!model.Stop.HasValue)
                {
                    ModelState.AddModelError(nameof(model.Stop), "WARNINGS.XAPI.REQUIRED");
                    return false;
                }
            }
            else if (model.Start.HasValue || model.Stop.HasValue)
            {
                ModelState.AddModelError(nameof(model.Start), "WARNINGS.XAPI.INVALID");
                ModelState.AddModelError(nameof(model.Stop), "WARNINGS.XAPI.INVALID");
                return false;
            }
            return true;
        }

        [HttpPost("PurgeAllLogs")]
        public ActionResult PurgeAllLogs([FromServices] ILongRunningOperations operations)
        {
            // The result of TryStart is not checked, so the response is 204 whether or not the
            // operation started.
            operations.TryStart(nameof(PurgeAllLogs), EraseAllBackupLogs);

            return NoContent();
        }

        private async Task EraseAllBackupLogs()
        {
            _purgeBinaryLogsService.Purge();
            var logsPath = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs");
            // Capture files are removed only directly in the instance Logs folder, not in its
            // subfolders.
            Utilities.EraseFiles(logsPath, "*.pcap", recursive: false);
            //instance logs
            EraseLogs(Path.Combine(logsPath, "Backup"));
            //global logs
            EraseLogs(Path.Combine(PathUtils.GetAppDataPath(), "Data", "Logs", "Backup"));
            // Runs after all erasing, so the job measures space with the files already gone.
            await _scheduler.TriggerJob(new JobKey("LOGS_USED_SPACE"));
        }

        /// <summary>
        /// Removes .log files throughout the tree, then the subdirectories themselves.
        /// </summary>
        private static void EraseLogs(string path)
        {
            Utilities.EraseFiles(path, "*.log", recursive: true);
            Utilities.EraseSubdirs(path);
        }
    }
}
