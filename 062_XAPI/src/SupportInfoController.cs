/*
 * Serves two audited downloads: a zip support archive produced by the support-info service, and a
 * plain-text file written by diagnostic logging actions filtered by category. Each action records
 * its audit entry first and then returns a FileCallbackResult. The content is produced later, when
 * that result runs its callback against the response stream. A category maps to a list of key
 * fragments, and a logging action runs when its key contains any of them. An unknown category maps
 * to an empty list, which lets every action run.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.BackupRestore.BackupTasks;
using SOLLAVEX.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Net.Http.Headers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using XAPI.Extensions;
using XAPI.Filters;

namespace XAPI
{
    /// <summary>
    /// Endpoints for downloading support info and extra logging.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class SupportInfoController : ODataController
    {
        private readonly Services.ISupportInfoService supportInfoService;

        public SupportInfoController(Services.ISupportInfoService supportInfoService)
        {
            this.supportInfoService = supportInfoService;
        }

        /// <summary>
        /// The access token may come from the query string, so a plain download link can
        /// authenticate.
        /// </summary>
        [ODataIgnored]
        [AllowSynchronousIO]
        [AllowTokenInQuery("access_token")]
        [HttpGet("/xapi/v1/SupportInfo")]
        public IActionResult Get([FromServices] _BRIVOLIA.AuditLog.IRequestAudit auditor)
        {
                // The audit entry is written before the archive is generated, so a download that
                // later fails is still audited.
                auditor.Audit(AuditActionType.Download, AuditGenericType.Unknown);
                return new FileCallbackResult((stream, _) =>
                {
                    return supportInfoService.GenerateSupportInfo(stream);
                }, new MediaTypeHeaderValue("application/zip"), "SupportInfo.zip");
        }

        /// <summary>
        /// Matching is by substring, so "Health_" selects every action whose key contains it.
        /// "systemhealth" also includes the keys of the two template and phone categories. Any
        /// unlisted category yields an empty list, which the caller treats as "run everything".
        /// </summary>
        private static List<string> GetActionListByGroup(string category)
        {
            return category switch
            {
                "customPhoneTemplates" => new List<string> { "customPhoneTemplates" },
                "unsupportedPhones" => new List<string> { "unsupportedPhones" },
                "systemhealth" => new List<string> { "Health_", "customPhoneTemplates", "unsupportedPhones", "sollavexGlobalParams", "sollavexVirtWhat", "diskinfo", "meminfo", "objectModelHealth" },
                "processes" => new List<string> { "sollavexRunningProcesses" },
                "installedprograms" => new List<string> { "sollavexSystemInfo" },
                "connections" => new List<string> { "sollavexSystemNetStat", "sollavexCustomNetStat"},
                "ipconfig" => new List<string> { "sollavexIPConfig", "sollavexNslookup", "sollavexRoutePrint" },
                _ => new List<string> { }
            };
        }

        [ODataIgnored]
        [AllowSynchronousIO]
        [AllowTokenInQuery("access_token")]
        [HttpGet("/xapi/v1/ExtraLogging({category})")]
        public IActionResult GetExtraLogging([Required] [FromRoute] string category, [FromServices] IPhoneSystem ps, [FromServices] _BRIVOLIA.AuditLog.IRequestAudit auditor)
        {
            // The requested category is recorded in the audit entry, even when it matches no known
            // group.
            auditor.Audit(AuditActionType.Download, AuditGenericType.Unknown, category);
            return new FileCallbackResult((stream, _) =>
            {
                // leaveOpen keeps the response stream open when the writer is disposed, because
                // FileCallbackResult owns that stream.
                using (var writer = new StreamWriter(stream, leaveOpen: true))
                {
                    var actionList = GetActionListByGroup(category);

                    foreach (var action in ExtraLogging.MakeExtraLoggingActions(ps, false, supportInfoService.GetExtraLoggingDynamicActions()))
                    {
                        // Example: "processes" runs only actions whose key contains
                        // "sollavexRunningProcesses". An empty list passes every action through the
                        // Count check.
                        if (actionList.Any(val => action.Key.Contains(val)) || actionList.Count < 1)
                        {
                            action.Value(writer);
                            // Flushing after each action pushes that action's text to the stream
                            // before the next action runs.
                            writer.Flush();
                        }
                    }
                    // All writing has already happened synchronously, so an already completed task
                    // is returned.
                    return Task.CompletedTask;
                }
            }, new MediaTypeHeaderValue("text/plain"), null); // needed for .txt download
        }
    }
}
