/*
 * Exposes the stored phone firmware files to administrators through listing, upload, deletion,
 * push and cleanup endpoints. Listing, upload and push read or change the firmware store through
 * the firmware manager. The cleanup service serves both the read-only state report and the real
 * cleanup. Upload, delete and push first check the phone-system parameter for multi-firmware
 * support and return Forbid when it is off. The listing, state and cleanup actions skip that
 * check.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Firmwares;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Phones;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.WebUtilities;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class FirmwaresController : ODataController
    {
        private readonly IPhoneSystem phoneSystem;
        private readonly IFirmwareManager repository;
        private readonly IFirmwareCleanupService cleanupService;

        public FirmwaresController(IPhoneSystem phoneSystem, IFirmwareManager repository, IFirmwareCleanupService cleanupService)
        {
            this.phoneSystem = phoneSystem;
            this.repository = repository;
            this.cleanupService = cleanupService;
        }

        /// <summary>
        /// Flattens each stored firmware into one row per alternative, keyed by the alternative key
        /// combined with the firmware's subdirectory. EnableQuery applies OData options such as
        /// filtering to this sequence.
        /// </summary>
        [HttpGet, EnableQuery]
        public IActionResult Get()
        {
            IEnumerable<XFirmware> Projection()
            {
                return repository.Firmwares
                    .SelectMany(frm => frm.GetFirmwares(), (frm, alt) => new XFirmware()
                    {
                        Id = alt.GetAlternativeKey(frm.Subdirectory),
                        Version = alt.Version,
                        Filename = alt.Filename,
                        Model = frm.Name,
                        Vendor = frm.Vendor
                    });
            }

            return Ok(Projection());
        }

        private bool IsPhoneAllowMultiFirmwares()
        {
            return this.phoneSystem.GetParameter<bool>(CustomProperties.PhoneAllowMultiFirmwares);
        }

        /// <summary>
        /// The setting check runs first, so a disabled system answers Forbid even for a malformed
        /// key. A key that fails the sub-path check gets NotFound and never reaches the repository.
        /// </summary>
        public IActionResult Delete([Required] string key)
        {
            if (!this.IsPhoneAllowMultiFirmwares())
            {
                return Forbid();
            }

            if (!Utilities.IsValidSubPath(key))
            {
                return NotFound();
            }

            repository.Delete(key);

            return NoContent();
        }

        /// <summary>
        /// 1073741824 bytes is 1 GiB. The same figure caps the saved section below, so both the
        /// request and the single file share one limit.
        /// </summary>
        [RequestSizeLimit(1073741824L), DisableFormValueModelBinding]
        [HttpPost("xapi/v1/Firmwares/{template}/UploadFirmware"), ODataIgnored]
        public async Task<IActionResult> UploadFirmware([Required, FromRoute, ShortString] string template, [Required, FromQuery, ShortString] string model, [FromServices] IPhoneTemplates phoneTemplates)
        {
            if (!this.IsPhoneAllowMultiFirmwares())
            {
                return Forbid();
            }
            
            // The callback returns an error result to stop, or null on success. In that case resut
            // stays null and the action answers NoContent.
            var resut = await MultipartContentHandler.Handle<IActionResult>(HttpContext.Request, async (filename, section) =>
            {
                if (!Utilities.IsValidFilename(filename))
                {
                    return this.BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
                }

                var phoneTemplate = phoneTemplates.GetPhoneTemplateByName(template, model);
                if (phoneTemplate == null)
                {
                    return this.NotFound();
                }

                // The lowercased vendor only picks the folder on disk. AddAlternative still
                // receives the vendor exactly as the template gives it.
                var vendor = phoneTemplate.Vendor.ToLowerInvariant();

                var fullFilePath = Path.Combine(repository.GetPathToNewFirmwareFolder(vendor), filename);
                // Refuses to overwrite, so uploading the same filename for one vendor twice gets
                // DUPLICATE.
                if (System.IO.File.Exists(fullFilePath))
                {
                    return this.BadRequest("WARNINGS.XAPI.DUPLICATE");
                }

                try
                {
                    // A false result means the section exceeded the limit and is reported as too
                    // large.
                    if (!await MultipartContentHandler.SaveAsync(section, fullFilePath, 1073741824))
                    {
                        return this.BadRequest("WARNINGS.XAPI.FILE_IS_TOO_LARGE"); 
                    }
                }
                catch
                {
                    // Removes a partly written file before rethrowing, so no truncated firmware is
                    // left behind.
                    System.IO.File.Delete(fullFilePath);
                    throw;
                }

                // Registers the alternative only after the file is fully saved.
                repository.AddAlternative(phoneTemplate.UserAgent, phoneTemplate.Vendor, filename);

                return null;
            }, filename => this.BadRequest(filename));

            return resut ?? NoContent();
        }

        [HttpPost]
        public IActionResult PushFirmwareForPhones([Required] string key, [FromServices] IProvisionService provisionService, [FromServices] IFirmwareRepository firmwares, [FromServices] ICfgNetworkDevicesProvider provider)
        {
            if (!this.IsPhoneAllowMultiFirmwares())
            {
                return Forbid();
            }
            
            if (!repository.TryFindAlternative(key, out var data))
            {
                return NotFound();
            }

            // A phone matches when its user agent equals the firmware's name. ToArray keeps one
            // snapshot for both the update and the reprovision loop.
            var relatedPhones = provider.RegisteredDevices.Where(dev => dev.UserAgent == data.Value.Firmware.Name).ToArray();
            // PrepareUpdate is called only when some phone matches. It receives those phones' MAC
            // addresses and the chosen alternative before any phone is reprovisioned.
            if (relatedPhones.Length != 0)
            {
                firmwares.PrepareUpdate(data.Value.Firmware, relatedPhones.Select(phone => phone.MacAddress).ToArray(), data.Value.Alternative);
            }

            foreach (var phone in relatedPhones)
            {
                provisionService.Reprovision(phone, force: true);
            }

            return NoContent();
        }

        [HttpGet]
        public IActionResult GetFirmwareState()
        {
            return Ok(this.ToXAPI());
        }

        [HttpPost("clean")]
        public IActionResult CleanUp([FromServices] IRequestAudit auditLog)
        {
            try
            {
                // The list cleanup runs before the file cleanup. The audit entry is written only
                // when both succeed. Any exception becomes a Problem response carrying its
                // message.
                this.cleanupService.CleanupFirmwareList();
                this.cleanupService.CleanupFirmwareFiles();

                auditLog.AuditAction(AuditActionType.RESTART, AuditGenericType.FIRMWARE);

                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                return this.Problem(ex.Message);
            }
        }

        private XFirmwareState ToXAPI()
        {
            // Uses the cleanup service's dry run and copies the count, total size and file names
            // it returns into the response.
            var (count, totalSize, fileNames) = cleanupService.CleanupFirmwareFiles(dryRun: true);
            return new XFirmwareState()
            {
                Count = count,
                TotalSize = totalSize,
                FileNames = fileNames
            };
        }
    }
}
