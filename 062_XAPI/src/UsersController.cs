/*
 * Exposes HTTP endpoints that read and change phone-system user extensions. These cover duplicate
 * e-mail checks, number allocation, password regeneration, CSV import and export, desk phone
 * lookup, reboot, reprovision and upgrade, greeting files, bulk and multi-user edits, guarded
 * deletion, click-to-call and call monitoring. Almost every action loads extensions through the
 * injected tenant, treats a null lookup as "not found", and disposes what it loaded through a
 * using scope. Writes that touch several users go into one phone-system batch that is committed
 * once, after which the users cache is invalidated and a single audit entry is written. CSV
 * parsing is serialized by a static semaphore, while saving the parsed import runs in the
 * background after the response has been sent.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Authorization.Extensions;
using _BRIVOLIA.QualityMonitor;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ConfigurationManagementModel.Phones;
using GenericUtilsNet;
using System.Linq;
using StringEnumConverter = Newtonsoft.Json.Converters.StringEnumConverter;
using System.Net;
using Microsoft.OData.Edm;
using Newtonsoft.Json;
using Microsoft.Net.Http.Headers;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using XAPI.Filters;
using XAPI.Extensions;
using _BRIVOLIA.Authorization;
using XAPI.Wizards;
using ExtensionUtils;
using ExtensionUtils.Parameters;
using ExtensionUtils.Tenants;
using System.ComponentModel.DataAnnotations;
using XAPI.Services.ImportExport;
using _BRIVOLIA.Firmwares;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using SOLLAVEX.PBXAPI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Users")]
    public class UsersController : BaseDNController<Extension, XUser>
    {
        /// <summary>
        /// Services below are used across many actions; every extension, DN and device lookup goes
        /// through _tenant, so an ID outside its scope comes back null and ends in NotFound or is
        /// silently skipped.
        /// </summary>
        private ILogger<UsersController> _logger;
        private IProvisionService _phoneProvService;
        private IPhoneSystem _phoneSystem;
        private ITenant _tenant;
        private IRegenerateExtensionService _regenerateExtensionService;
        private ConfigurationManagementModel.Phones.ICfgNetworkDevicesProvider _cfgNetworkDeviceProvider;
        private _BRIVOLIA.Firmwares.IFirmwareRepository _firmwareRepository;
        private EmergencyGeoLocationsService _emergencyGeoLocation;
        private IRequestAudit _audit;

        public UsersController(ILogger<UsersController> logger, IProvisionService phoneProvService, IPhoneSystem phoneSystem, ITenant tenant,
            IRegenerateExtensionService regenerateExtensionService, ConfigurationManagementModel.Phones.ICfgNetworkDevicesProvider cfgNetworkDeviceProvider,
            _BRIVOLIA.Firmwares.IFirmwareRepository firmwareRepository, EmergencyGeoLocationsService emergencyGeoLocation, IRequestAudit audit)
            : base(DNType.Extension, tenant.CreateExtension)
        {
            _logger = logger;
            _phoneProvService = phoneProvService;
            _phoneSystem = phoneSystem;
            _tenant = tenant;
            _regenerateExtensionService = regenerateExtensionService;
            _cfgNetworkDeviceProvider = cfgNetworkDeviceProvider;
            _firmwareRepository = firmwareRepository;
            _emergencyGeoLocation = emergencyGeoLocation;
            _audit = audit;
        }

        [HttpGet]
        public IActionResult HasDuplicatedEmail([Required] int key, [FromServices] IExtensionEmailUniqueService uniqueService, [FromServices] ITenant tenant)
        {
            // Looks the extension up in the tenant passed to this action rather than the _tenant
            // field; the object is disposed when the method returns.
            using var om = tenant.GetByID<Extension>(key);
            if (om is null)
            {
                return NotFound();
            }

            // Both the address and the extension's own number are handed to the unique-check
            // service, and its answer is returned as the response body.
            return Ok(uniqueService.Has(om.EmailAddress, om.Number));
        }

        [HttpPost]
        public IActionResult GetDuplicatedEmails([Required][FromODataBody] IEnumerable<string> emails,
            [FromServices] IExtensionEmailUniqueService uniqueService)
        {
            var result = new HashSet<string>(
                emails.Select(uniqueService.GetEmailDuplicated).SelectMany(x=>x).Select(x=>x.EmailAddress), StringComparer.OrdinalIgnoreCase);

            return Ok(result);
        }

        [HttpGet]
        public IActionResult GetFirstAvailableExtensionNumber([FromServices] IDNCreateService dnCreateService)
        {
            // The ModelStack wraps ModelState, so any error the allocator records ends up in the
            // 400 response body.
            if (!dnCreateService.TryAllocate(new(ModelState), DNType.Extension, out var allocatedNumber))
                return BadRequest(ModelState);

            return Ok(new XFirstAvailableNumber{Number = allocatedNumber});
        }

        [HttpGet]
        [Authorize(Policy = "X.Admin")]
        public IActionResult GetFirstAvailableHotdeskingNumber([FromServices] IPhoneSystem phoneSystem)
        {
            // Restricted by the admin policy above; the number comes straight from the phone
            // system and no model-state checks are made.
            return Ok(new XFirstAvailableNumber{Number = phoneSystem.AllocateHotdeskingNumber()});
        }

        [HttpPost]
        public IActionResult SendWelcomeEmail([Required] int key)
        {
            using var om = _tenant.GetByID<Extension>(key);
            if (om is null)
            {
                return NotFound();
            }

            // Saves only when setting the welcome-email flag reports a change, so repeated calls
            // do not write again, but the Send audit entry is recorded either way.
            if (om.SetRequiredWelcomeEmail())
            {
                om.Save();
            }

            _audit.AuditAction(AuditActionType.Send, AuditType, om.Stringify());
            return NoContent();
        }

        [EnableQuery]
        public IActionResult GetGroups([Required] int key)
        {
            // Select comes from the base controller; a null collection becomes an empty array so
            // EnableQuery always has something to query.
            return Select(key, item => item.Groups ?? Array.Empty<XUserGroup>());
        }

        [EnableQuery]
        public IActionResult GetForwardingProfiles([Required] int key)
        {
            return Select(key, item => item.ForwardingProfiles ?? Array.Empty<XForwardingProfile>());
        }

        [HttpGet]
        public IActionResult GetPhoneSecret([Required] int key)
        {
            using var om = _tenant.GetByID<Extension>(key);
            if (om is null)
                return NotFound();

            // Returns the key read from the loaded extension; lookup failure is the only error
            // path.
            return Ok(om.GetRpsAccessKey());
        }

        [HttpPost]
        public async Task<IActionResult> Regenerate([Required] int key, [Required][FromODataBody] RegenerateOptions opts, CancellationToken token)
        {
            using var om = _tenant.GetByID<Extension>(key);
            if (om == null)
            {
                return NotFound();
            }

            // The caller's remote IP is passed along with the options, and the returned extension
            // (not the one loaded here) is the one described in the audit entry.
            var updated = await _regenerateExtensionService.Regenerate(om, opts, HttpContext.GetRemoteIp(), token);

            _audit.AuditAction(
                AuditActionType.PasswordRegenerate,
                AuditType,
                updated.Stringify(),
                null,
                opts);

            return NoContent();
        }

        [HttpPost]
        public async Task<IActionResult> RegeneratePasswords(
            [Required][FromODataBody] RegenerateOptions opts,
            [Required][FromODataBody] IEnumerable<int> Ids,
            CancellationToken token)
        {
            // IDs that do not resolve in the tenant are dropped by OfType, so a list of unknown
            // IDs yields an empty array and a 400; the disposer releases every loaded extension
            // when the method exits.
            using var extensions = Ids.Select(_tenant.GetByID<Extension>).OfType<Extension>().ToArray().GetDisposer();
            if (extensions.Length < 1)
            {
                ModelState.AddModelError("ids", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            // Regeneration runs one extension at a time, awaiting each; an exception from one
            // stops the loop, leaving earlier ones regenerated and skipping the audit.
            foreach (var ext in extensions)
            {
                await _regenerateExtensionService.Regenerate(ext, opts, HttpContext.GetRemoteIp(), token);
            }

            // One audit entry covers the whole request, with each user's description joined by
            // commas.
            string modifiedUsers = string.Join(',', extensions.Select(ext => ext.Stringify()));
            _audit.AuditAction(
                AuditActionType.PasswordRegenerate,
                AuditType,
                modifiedUsers,
                null,
                opts);

            return NoContent();
        }

        /// <summary>
        /// Form binding is disabled so the multipart body can be streamed; the 300 × 1048576 limit
        /// equals the 314572800 bytes passed to the CSV parser below.
        /// </summary>
        [HttpPost("xapi/v1/Users/Import")]
        [DisableFormValueModelBinding]
        [ODataIgnored]
        [RequestSizeLimit(300u * 1048576)]
        public async Task<IActionResult> ImportExtensions(
            [FromServices] IExtensionsImportExportService import,
            [FromServices] IPhoneTemplates templateService,
            [FromServices] FriendlySlimCsvColumns csvColumns)
        {
            // When the multipart handler yields null, the request answers 204 with no body;
            // BadRequest is passed as the handler's failure response.
            return await MultipartContentHandler.Handle<IActionResult>(HttpContext.Request, async (filename, section) =>
            {
                // Only a file name ending in ".csv", checked case-insensitively, is accepted; a
                // missing name is rejected the same way.
                if (string.IsNullOrEmpty(filename) || !filename.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
                }

                // ImportSync is static, so only one parse runs at a time across all requests; the
                // slot is released in finally even if parsing throws.
                await ImportSync.WaitAsync();
                try
                {
                    // The context is owned by whichever path finishes with it: the background save
                    // disposes it when there are updates, the no-change branch disposes it at once,
                    // and the catch below disposes it when parsing throws.
                    var context = new ExtensionsImportContext(_tenant, templateService, _phoneSystem, csvColumns);

                    try
                    {
                        var result = new ImportResult();
                        // The parser fills result with warnings and returns the pending update;
                        // nothing is saved at this point.
                        var update = await import.ParseCsvAsync(section.Body, 314572800, context, result, ParsingOptions.WcAdmin());

                        if (update.HasUpdates)
                        {
                            // importCount is the number of parsed updates, not of saved ones,
                            // because saving has not happened yet when the response is sent.
                            result.importCount = update.UpdatesCount;
                            // The save is started without awaiting it and after ImportSync has
                            // been released, so the client gets its answer at once and a save
                            // failure is only logged, never returned.
                            _ = Task.Run(() => SaveImport(_audit, context, update));
                        }
                        else
                        {
                            result.WarningLines.Add(new ImportWarning("No changes have been applied"));
                            context.Dispose();
                        }
                        return Ok(result);
                    }
                    catch (Exception e)
                    {
                        context.Dispose();
                        // The exception message becomes the problem detail of the response.
                        return Problem(e.Message);
                    }
                }
                finally
                {
                    ImportSync.Release();
                }
            }, BadRequest) ?? NoContent();
        }

        /// <summary>
        /// Audit entries written by this controller and its base are classified as user changes.
        /// </summary>
        protected override Enum AuditType => CfgItemType.User;

        /// <summary>
        /// Runs on a background thread after an import has been parsed; it returns true only when
        /// the batch update saved, and in every case disposes the import context in finally.
        /// </summary>
        private bool SaveImport(IRequestAudit audit, ExtensionsImportContext context, IExtensionBulkUpdate update)
        {
            // The user list is built before saving so the audit entry describes the extensions
            // that were part of the update.
            string modifiedUsers = string.Join(',', update.Extensions.Select(x => x.Stringify()));

            try
            {
                // A fresh result collects save errors; it is never returned to any client, so a
                // failure surfaces only through the warning log below.
                var result = new ImportResult();
                if (update.Save(result))
                {
                    audit.AuditAction(AuditActionType.Import, AuditType, modifiedUsers);

                    return true;
                }

                if (result.Exception != null)
                {
                    // The save reported failure and captured an exception, which is logged instead
                    // of thrown.
                    _logger.LogWarning("Exception in SaveImport: {Message}", result.Exception);
                }
            }
            catch(Exception e)
            {
                _logger.LogWarning("Exception in SaveImport unhandled: {Message}", e.Message);
            }
            finally
            {
                context.Dispose();
            }

            return false;
        }

        [HttpGet]
        [EnableQuery]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult ExportExtensions(
            ODataQueryOptions<XUser> queryOptions,
            [FromServices] IExtensionsImportExportService extensionsImportExport,
            [FromServices] FriendlySlimCsvColumns csvColumns)
        {
            // The OData filter, order and paging are applied to the reader's user models and
            // reduced to IDs; the query is only enumerated when the callback below writes the
            // file.
            var query = queryOptions.ApplyTo(Reader.Get(queryOptions).AsQueryable()).OfType<XUser>().Select(user => user.Id.Value);

            return new FileCallbackResult(
                async (outputStream, _) =>
                {
                    // Each ID is reloaded as a full extension so the export service gets
                    // phone-system objects; IDs that no longer resolve are dropped.
                    using var all = query
                        .Select(_tenant.GetByID<Extension>)
                        .OfType<Extension>()
                        .ToArray()
                        .GetDisposer();

                    // Rows are written ordered by extension number, whatever order the OData query
                    // produced.
                    var exts = all.OrderBy(x => x.Number);
                    await extensionsImportExport.Export(exts, outputStream, csvColumns);
                    // The audit entry always reads "All Users", even when the query narrowed the
                    // set.
                    Auditor.AuditAction(AuditActionType.Export, CfgItemType.User, "All Users");
                },
                new MediaTypeHeaderValue("text/csv"),
                "extensions.csv");
        }

        /// <summary>
        /// Takes form-posted IDs and a token in the query string, so a browser can post a form
        /// straight to this URL and receive a file download.
        /// </summary>
        [HttpPost("xapi/v1/Users/ExportSelectedExtensions")]
        [AllowTokenInQuery("access_token", true)]
        [ODataIgnored]
        public IActionResult ExportSelectedExtensions(
            [Required][FromForm] int[] ids,
            [FromServices] IExtensionsImportExportService extensionsImportExport,
            [FromServices] FriendlySlimCsvColumns csvColumns)
        {
            // An empty list is rejected before any streaming starts; unknown IDs in a non-empty
            // list are dropped quietly, and the result may then be a CSV with only headers.
            if (ids.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }

            return new FileCallbackResult(
                async (outputStream, _) =>
                {
                    using var all = ids
                        .Select(_tenant.GetByID<Extension>)
                        .OfType<Extension>()
                        .ToArray()
                        .GetDisposer();

                    await extensionsImportExport.Export(all.OrderBy(x => x.Number), outputStream, csvColumns);
                    // Unlike the full export, the audit names each exported user.
                    string modifiedUsers = string.Join(',', all.Select(x => x.Stringify()));
                    Auditor.AuditAction(AuditActionType.Export, CfgItemType.User, modifiedUsers);
                },
                new MediaTypeHeaderValue("text/csv"),
                "extensions.csv");
        }

        [HttpGet]
        public IActionResult GetPhoneRegistrar([Required][MacAddress] string mac)
        {
            // The MAC format is checked by the attribute before the action runs.
            var phone = _cfgNetworkDeviceProvider.GetDeviceByMac(mac);

            // A device whose owning DN is not visible in this tenant returns the same 404 as an
            // unknown MAC.
            if (phone is null || !HasAccessToDeviceDn(phone))
            {
                return NotFound();
            }

            // The multi-firmware parameter is read on each request and passed into the registrar
            // model.
            var phoneAllowMultiFirmwares = _phoneSystem.GetParameter<bool>(CustomProperties.PhoneAllowMultiFirmwares);
            return Ok(new XPhoneRegistrar(phone, _firmwareRepository, phoneAllowMultiFirmwares));
        }

        [HttpPost]
        public IActionResult BulkUpdate(
            [Required][FromODataBody] XUser user,
            [FromODataBody] IEnumerable<int> ids,
            [FromServices] UsersCache usersCache)
        {
            // A null ids value means no filter: every extension in the tenant is considered.
            var searchIds = ids?.ToHashSet();
            // All extensions are loaded and then filtered here, and every one is disposed when the
            // method exits.
            using var exts = _tenant.GetAll<Extension>().GetDisposer();

            using var batch = _phoneSystem.CreateBatch("BulkUpdate");
            var batchIds = new List<int>();
            foreach (var ext in exts)
            {
                if (searchIds != null && !searchIds.Contains(ext.ID))
                    continue;

                bool dirty = false;

                // Only flags the request actually sets (non-null) are applied, and only when they
                // differ from the current value; with Require2FA = true and GoogleSignInEnabled =
                // null, only users without 2FA are changed.
                if (user.Require2FA is { } new2FA && ext.Is2FARequired() != new2FA)
                {
                    ext.Set2FARequired(new2FA);
                    dirty = true;
                }
                if(user.GoogleSignInEnabled is { } googleSSO && ext.IsGoogleSSOEnabled() != googleSSO)
                {
                    ext.SetGoogleSSOEnabled(googleSSO);
                    dirty = true;
                }


                // Unchanged extensions are left out of the batch and out of the cache
                // invalidation.
                if (dirty)
                {
                    batchIds.Add(ext.ID);
                    batch.AppendUpdate(ext);
                }
            }
            // All changes are written in one commit; the commit result is disposed along with the
            // batch.
            using var result = batch.Commit();

            // Cached user models for the changed IDs are dropped so later reads reflect the new
            // flags.
            usersCache.RemoveFromCache(batchIds);

            return NoContent();
        }

        [HttpPost]
        public IActionResult GetPhoneRegistrars([Required][FromODataBody] IEnumerable<string> macs)
        {
            // Every MAC is checked against the same pattern the MacAddress attribute uses; a
            // single bad one rejects the whole request with 400.
            if (macs.Any(mac => !MacAddressAttribute.MacRegex().IsMatch(mac)))
            {
                ModelStack my = new(ModelState);
                my.AddModelError(nameof(macs), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            var phoneAllowMultiFirmwares = _phoneSystem.GetParameter<bool>(CustomProperties.PhoneAllowMultiFirmwares);
            // Only active phones matching the list are returned, and those whose owning DN is
            // outside this tenant are filtered out, not reported as errors.
            var phones = _cfgNetworkDeviceProvider.GetActivePhones(macs.ToArray(), null)
                        .Where(HasAccessToDeviceDn);

            return Ok(phones.Select(x => new XPhoneRegistrar(x, _firmwareRepository, phoneAllowMultiFirmwares)).ToArray());
        }

        [HttpPost]
        public async Task<IActionResult> RebootPhone(
            [Required]
            [FromODataBody]
            [MacAddress]
            string mac)
        {
            var phone = _cfgNetworkDeviceProvider.GetDeviceByMac(mac);

            if (phone is null || !HasAccessToDeviceDn(phone))
            {
                return NotFound();
            }

            // The provisioning service reports success as a boolean; false becomes a problem
            // response, not an exception.
            return await _phoneProvService.Reboot(phone) ? NoContent() : Problem("The phone could not be rebooted");
        }

        [HttpPost]
        public IActionResult ReprovisionPhone(
            [Required]
            [FromODataBody]
            [MacAddress]
            string mac)
        {
            var phone = _cfgNetworkDeviceProvider.GetDeviceByMac(mac);
            if (phone == null || !HasAccessToDeviceDn(phone))
            {
                return NotFound();
            }

            // Same lookup and access check as reboot; the reprovision call is synchronous.
            return _phoneProvService.Reprovision(phone) ? NoContent() : Problem("The phone could not be reprovisioned");
        }

        /// <summary>
        /// Reads the same phone-system parameter the registrar endpoints pass to XPhoneRegistrar.
        /// </summary>
        private bool IsPhoneAllowMultiFirmwares()
        {
            return _phoneSystem.GetParameter<bool>(CustomProperties.PhoneAllowMultiFirmwares);
        }

        [HttpPost]
        public IActionResult UpgradePhone(
            [Required]
            [FromODataBody]
            [MacAddress]
            string mac,
            [Required]
            [FromODataBody]
            [LongString]
            string version,
            [Required]
            [FromODataBody]
            [LongString]
            string useragent)
        {

            // The upgrade is refused with Forbid whenever the multi-firmware parameter is true,
            // before any device lookup.
            if(IsPhoneAllowMultiFirmwares())
            {
                return Forbid();
            }

            var phone = _cfgNetworkDeviceProvider.GetDeviceByMac(mac);

            if (phone == null || !HasAccessToDeviceDn(phone))
            {
                return NotFound();
            }

            // The firmware package is found from the phone's user agent; no local package means
            // 404.
            var localFirmware = _firmwareRepository.GetLocalFirmware(useragent);
            if (localFirmware == null)
            {
                return NotFound();
            }

            // The update is staged for this one MAC with the firmware entry chosen by version, and
            // the reprovision that follows passes true, which the non-upgrade calls do not.
            _firmwareRepository.PrepareUpdate(localFirmware, new[] { mac }, localFirmware.SelectByVersion(version));

            return _phoneProvService.Reprovision(phone, true) ? NoContent() : Problem("The phone could not be upgraded");
        }

        /// <summary>
        /// Access is decided only by whether the device's extension ID resolves to a DN in the
        /// current tenant.
        /// </summary>
        private bool HasAccessToDeviceDn(SIPDevice phone)
        {
            using var dn = _tenant.GetByID<DN>(phone.ExtensionId);
            return dn is not null;
        }

        [HttpGet]
        public IActionResult GenerateProvLink([Required] int key, [FromServices] IOneTimeProvisionService oneTimeProvisionService)
        {
            using var ext = _tenant.GetByID<Extension>(key);
            if (ext is null)
            {
                return NotFound();
            }
            // Passes the extension number and true to the one-time provisioning service and
            // returns its link as the body.
            var tokenProvisionLink = oneTimeProvisionService.GenerateUserSecretLink(ext.Number, true);
            return Ok(tokenProvisionLink);
        }

        /// <summary>
        /// Adds two guards before the base delete: the configured operator extension and the
        /// caller's own extension cannot be removed.
        /// </summary>
        public override IActionResult Delete([FromServices] ITenant tenant, [Required] int key)
        {
            using var ext = _tenant.GetByID<Extension>(key);

            if (ext is not null)
            {
                var operatorNumber = _phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.OperatorExt);
                var userIdentity = User.Identity?.Name;

                // Number and identity name are compared as exact, case-sensitive strings; a
                // missing extension skips both guards and is left to the base delete.
                if (ext.Number == operatorNumber)
                {
                    return BadRequest("WARNINGS.OPERATOR_CANNOT_BE_DELETED");
                }

                if(ext.Number == userIdentity)
                {
                    return BadRequest("WARNINGS.USER_EXTENSION_CANNOT_BE_DELETED");
                }
            }

            return base.Delete(tenant, key);
        }

        #region Greetings Methods
        [EnableQuery]
        public IActionResult GetGreetings([Required] int key, [FromServices] IGreetingsService greetingsService)
        {
            var ext = _tenant.GetByID<Extension>(key);
            // Greetings are listed by extension number, not by ID, and the result can be shaped
            // with OData query options.
            return ext is not null
                ? Ok(greetingsService.ListGreetingsByExtNumber(ext.Number))
                : NotFound();
        }

        /// <summary>
        /// Uses an explicit route with user_id so the multipart body, limited to 10485760 bytes, is
        /// read raw by the greetings service from the request.
        /// </summary>
        [ODataIgnored]
        [RequestFormLimits(MultipartBodyLengthLimit = 10485760)]
        [DisableFormValueModelBinding]
        [HttpPost("xapi/v1/Users({user_id})/UploadGreeting")]
        public async Task<IActionResult> UploadGreeting([Required][FromRoute] int user_id, [FromServices] IGreetingsService greetingsService)
        {
            var ext = _tenant.GetByID<Extension>(user_id);
            if (ext is null) return NotFound();

            // The service's HTTP status is passed straight through as the response code.
            var status = await greetingsService.UploadGreetingByExtNumber(Request, ext.Number);
            return StatusCode((int)status);
        }

        [HttpPost]
        public IActionResult MakeCallUserRecordGreeting(
            [Required] int key,
            [Required]
            [ValidFilename]
            [FromODataBody]
            string filename,
            [Required]
            [ShortString]
            [FromODataBody]
            string dn)
        {
            using var ext = _tenant.GetByID<Extension>(key);
            if (ext == null)
                return NotFound();

            // Filename and target DN are checked by the shared prompts helper, which records its
            // errors in ModelState.
            if (!CustomPromptsController.TryParseMakeCallParams(filename, dn, _tenant, ModelState))
            {
                return BadRequest(ModelState);
            }
            // An empty greetings path also ends in 400.
            var path = CustomProperties.GetGreetingsPath(_phoneSystem, ext.Number);
            if (string.IsNullOrEmpty(path))
            {
                return BadRequest(ModelState);
            }

            // The folder is created before the call so the phone system can write the recorded
            // file into it; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(path);
            var fullFilename = Path.Combine(path, filename);
            var parameters = new Dictionary<string, string>
            {
                ["extension"] = dn.Trim(),
                ["filename"] = fullFilename
            };

            // Starts a "RecordFile" call to the trimmed DN; recording into the full path then
            // happens on the phone system.
            _phoneSystem.MakeCall("RecordFile", parameters);
            return NoContent();
        }

        /// <summary>
        /// The access token may come from the query string so the file can be fetched by a plain
        /// link, for example from an audio element.
        /// </summary>
        [HttpGet]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadGreeting([Required] int userId, [Required] string fileName, [FromServices] IGreetingsService greetingsService)
        {
            var ext = _tenant.GetByID<Extension>(userId);
            if (ext == null)
                return NotFound();

            var (status, file) = greetingsService.DownloadGreetingByExtNumber(ext.Number, fileName);
            using var openedFile = file;
            if (file != null)
            {
                // The service returns the file's full path in Name; the client sees only its last
                // segment as the download name, served as WAV audio.
                return PhysicalFile(file.Name, "audio/x-wav", Path.GetFileName(file.Name));
            }
            else
            {
                return StatusCode((int)status);
            }
        }

        [ODataIgnored]
        [HttpDelete("xapi/v1/Users({user_id})/DeleteGreeting/{file_name}")]
        public IActionResult DeleteGreeting([Required][FromRoute] int user_id, [Required][FromRoute] string file_name, [FromServices] IGreetingsService greetingsService)
        {
            var ext = _tenant.GetByID<Extension>(user_id);
            if (ext is null) return NotFound();

            // A false result from the service is reported as 404.
            return greetingsService.DeleteGreetingByExtNumber(ext.Number, file_name) ? NoContent() : NotFound();
        }
        #endregion Greetings Methods

        [HttpPost]
        public ActionResult<IEnumerable<UserDeleteError>> BatchDelete([FromServices] ITenant tenant, [Required][FromODataBody] IEnumerable<int> ids)
        {
            // The batch is opened before validation; if no IDs resolve, the method returns without
            // committing it.
            using var batch = _phoneSystem.CreateBatch("Delete");

            var operatorNumber = _phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.OperatorExt);
            // Operator and caller identity are read once and checked against every extension in
            // the loop.
            var userIdentity = User.Identity?.Name;
            using var exts = ids.Select(tenant.GetByID<Extension>).OfType<Extension>().ToArray().GetDisposer();

            if (exts.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            var modifiedUsers = new List<string>();
            var failedExtensions = new List<UserDeleteError>();
            foreach (var om in exts)
            {
                // Protected extensions are collected as errors and skipped, while the rest are
                // still deleted, so a request can partly succeed.
                if (om.Number == operatorNumber)
                {
                    failedExtensions.Add(new(om.Number, "WARNINGS.OPERATOR_CANNOT_BE_DELETED"));
                    continue;
                }

                if (om.Number == userIdentity)  {
                    failedExtensions.Add(new(om.Number, "WARNINGS.USER_EXTENSION_CANNOT_BE_DELETED"));
                    continue;
                }

                modifiedUsers.Add(ObjectName(om));
                // The base hook runs before each delete and receives the same batch, so anything
                // it appends is committed together with the deletes.
                OnBeforeDelete(batch, om);
                batch.AppendDelete(om);
            }

            // One commit deletes every accepted extension.
            using var result = batch.Commit();

            Auditor.AuditBatchDelete(AuditType, modifiedUsers);

            // A 200 response carries the skipped extensions with their reasons; an empty list
            // means all were deleted.
            return new ActionResult<IEnumerable<UserDeleteError>>(failedExtensions);
        }

        /// <summary>
        /// One entry of the BatchDelete response, naming the skipped extension and a warning key.
        /// </summary>
        public record UserDeleteError(string ExtensionNumber, string Error);

        #region Presence
        [HttpPost]
        public async Task<IActionResult> MakeCall(
            [Required]
            [FromODataBody]
            [LongString]
            string destination,
            [FromODataBody]
            [ShortString]
            string? dn)
        {
            var currentUser = HttpContext.User;
            var userIdentity = currentUser.Identity?.Name;

            // Only Administrators can specify other users to make the call
            if (!(dn is null))
            {
                // Only Admin or GlobalAdmin roles may place a call as another DN; for any other
                // caller a supplied dn is ignored and the call comes from the caller's own
                // extension.
                var isAdministrator = currentUser.IsInRole("Admin") || currentUser.IsInRole("GlobalAdmin");
                if (isAdministrator)
                {
                    userIdentity = dn;
                }
            }

            var my = new ModelStack(ModelState);
            if (string.IsNullOrEmpty(userIdentity))
            {
                my.AddModelError(nameof(dn), "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }
            // Length limits of 50 and 255 are checked here as well as by the attributes; the
            // caller's own identity is not covered by any attribute.
            if (userIdentity.Length > 50)
            {
                my.AddModelError(nameof(dn), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            if (destination.Length > 255)
            {
                my.AddModelError(nameof(destination), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            // The number must resolve to an extension; any other DN type is reported as not found.
            using var targetDn = _tenant.GetDNByNumber(userIdentity);
            if (targetDn is not Extension ext)
            {
                my.AddModelError(nameof(dn), "WARNINGS.XAPI.NOT_FOUND");
                return BadRequest(ModelState);
            }
            try
            {
                // Only the first registered device is used to place the call; an extension with no
                // registrations answers 404.
                using var devices = ext.GetRegistrarContactsEx().GetDisposer();
                if (devices.Length == 0)
                    return NotFound();

                // Any exception from the call-control API is turned into a problem response
                // holding its message.
                var result = await CallControlAPI.MakeCallAsync(devices[0], destination);
                return Ok(new CallControlResultResponse(result));
            }
            catch (Exception ex)
            {
                return Problem(ex.Message);
            }
        }
        #endregion
        [HttpGet]
        public IActionResult GetMonitorStatus([FromServices] ICallMonitor callMonitor)
        {
            // Returns whatever set of DNs the monitor currently watches.
            return Ok(callMonitor.GetMonitoredDNs());
        }

        [HttpPost]
        public IActionResult SetMonitorStatus([Required] int key, [Required][FromODataBody] int days, [FromServices] ICallMonitor callMonitor)
        {
            using var user = _tenant.GetByID<Extension>(key);
            if (user is null)
            {
                return NotFound();
            }
            // A positive day count turns monitoring on for that many days; zero or a negative
            // number turns it off. For example, days = 7 gives true and a seven-day span, while
            // days = 0 gives false and a zero span.
            callMonitor.MonitorDNs(new[] { user.Number }, days > 0, TimeSpan.FromDays(days));
            return NoContent();
        }

        /// <summary>
        /// The same description is used in batch-delete audits and anywhere the base controller
        /// names a user.
        /// </summary>
        protected override string ObjectName(Extension om) => om.Stringify();

        [HttpPost("xapi/v1/Users/GetMultiEditUserData")]
        [ODataIgnored]
        public IActionResult GetMultiEditUserData([FromForm] int[] ids, [FromServices] ITenant tenant)
        {
            // Posted as a form with an explicit route; unknown IDs are dropped, and if none remain
            // the request fails with 400.
            using var extensions = ids.Select(tenant.GetByID<Extension>)
                .OfType<Extension>()
                .ToArray()
                .GetDisposer();

            if (extensions.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            // Every selected user is converted with greetings, forwarding and groups expanded,
            // then merged into one model of shared values.
            var multiEditModel = UserMultiEditUtilities.AggregateMultiEditUserData(ToXAPIForMultiEdit(extensions));
            // The model is serialized to a string with custom settings, so the response body is
            // that JSON text and not the default output formatter's result.
            string data = ConvertToOdataJsonString(multiEditModel);

            return Ok(data);
        }

        [HttpPost]
        public IActionResult MultiUserUpdate(
            [Required]
            [FromODataBody]
            IEnumerable<int> ids,
            [Required]
            [FromODataBody]
            XMultiEditUserData user,
            [FromServices] ITenant tenant,
            [FromServices] UsersCache usersCache)
        {
            using var extensions = ids.Select(tenant.GetByID<Extension>)
                .OfType<Extension>()
                .ToArray()
                .GetDisposer();

            if (extensions.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            using var batch = _phoneSystem.CreateBatch("MultiUserUpdate");
            var updatedIds = new List<int>();
            var extNames = new List<string>();
            var stack = new ModelStack(ModelState);
            // Snapshots of every user are taken before any change and keyed by ID, so each user's
            // update is built from its own original values.
            var originalUsersById = ToXAPIForMultiEdit(extensions).ToDictionary(m => m.Id.Value);
            // Forwarding exceptions are aggregated across all originals once, before the loop, and
            // reused for every user.
            var (forwardingExceptions, ignoreForwardingExceptions) = UserMultiEditUtilities.AggregateMultiEditForwardingExceptions(originalUsersById.Values.ToArray());
            foreach (var ext in extensions)
            {
                // The merged model is written into the extension in memory; the ModelStack wraps
                // ModelState, so the validity check below sees errors it added.
                Writer.ToPhoneSystem(stack, ext, UserMultiEditUtilities.BuildMultiUpdateModel(originalUsersById[ext.ID], user, forwardingExceptions, ignoreForwardingExceptions));
                if (!ModelState.IsValid)
                {
                    // The first invalid user stops the request before Commit, so nothing in the
                    // batch is committed.
                    return BadRequest(ModelState);
                }
                updatedIds.Add(ext.ID);
                extNames.Add(ext.ToName());
                batch.AppendUpdate(ext);
            }
            // All users are committed together in one write, after every one has validated.
            using var result = batch.Commit();

            // Cached models for every updated user are invalidated once the commit has run.
            usersCache.RemoveFromCache(updatedIds);

            // The audit lists names joined with ", " and records the edit model that was applied.
            _audit.AuditUpdate(AuditType, string.Join(", ", extNames), null, user);
            return NoContent();
        }

        [HttpPost]
        public IActionResult ReprovisionAllPhones([Required][FromODataBody] IEnumerable<int> ids, [FromServices] ITenant tenant)
        {
            using var exts = ids.Select(tenant.GetByID<Extension>).OfType<Extension>().ToArray().GetDisposer();

            foreach (var ext in exts)
            {
                // Each MAC-bearing device of each extension is looked up and access-checked as in
                // the single-phone endpoints; devices without a MAC are skipped.
                foreach (var device in ext.PhoneDevices)
                {
                    if (!string.IsNullOrEmpty(device.MAC))
                    {
                        var phone = _cfgNetworkDeviceProvider.GetDeviceByMac(device.MAC);
                        if (phone is not null && HasAccessToDeviceDn(phone))
                        {
                            // The reprovision result is ignored, and the endpoint always answers
                            // 204, even for an empty or unknown ID list.
                            _phoneProvService.Reprovision(phone);
                        }
                    }
                }
            }

            return NoContent();
        }

        [HttpPost]
        public ActionResult<XGreetingFile[]> GetMultiEditGreetings([Required][FromODataBody] IEnumerable<int> ids, [FromServices] ITenant tenant, [FromServices] IGreetingsService greetingsService)
        {
            using var exts = ids.Select(tenant.GetByID<Extension>).OfType<Extension>().ToArray().GetDisposer();

            if (exts.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            // The first user's greetings seed the result, and each further user narrows it to the
            // entries found with Equals; for example, {g1, g2} followed by {g2} leaves {g2}.
            var foundGreetings = greetingsService.ListGreetingsByExtNumber(exts.First().Number).ToArray();

            foreach (var ext in exts.Skip(1))
            {
                // Once the intersection is empty no other user can add back to it, so the loop
                // stops early.
                if (foundGreetings.Length == 0)
                    break;

                var nextGreetings = greetingsService.ListGreetingsByExtNumber(ext.Number);
                foundGreetings = foundGreetings.Where(g => nextGreetings.Any(other => other.Equals(g))).ToArray();
            }

            return Ok(foundGreetings);
        }

        [HttpPost("xapi/v1/Users/MultiUploadGreeting")]
        [ODataIgnored]
        [RequestFormLimits(MultipartBodyLengthLimit = 10485760)]
        public IActionResult MultiUploadGreeting([Required][FromForm] int[] ids, [Required][FromForm] IFormFile file, [FromServices] ITenant tenant, [FromServices] IGreetingsService greetingsService)
        {
            if (ids.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }

            using var exts = ids.Select(tenant.GetByID<Extension>).OfType<Extension>().ToArray().GetDisposer();
            foreach (var ext in exts)
            {
                // The same uploaded file is stored for each user in turn; the first status other
                // than 204 is returned at once, and users already processed keep the upload.
                var status = greetingsService.UploadGreetingByExtNumber(ext.Number, file);
                if (status is not HttpStatusCode.NoContent)
                    return StatusCode((int)status);
            }

            return NoContent();
        }

        [HttpPost]
        public IActionResult MultiDeleteGreeting(
            [Required]
            [FromODataBody]
            IEnumerable<int> ids,
            [Required]
            [ValidFilename]
            [FromODataBody]
            string filename,
            [FromServices] ITenant tenant,
            [FromServices] IGreetingsService greetingsService)
        {
            using var exts = ids.Select(tenant.GetByID<Extension>).OfType<Extension>().ToArray().GetDisposer();

            if (exts.Length == 0)
            {
                ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            foreach (var ext in exts)
            {
                // Delete results are ignored, so a user without that file does not change the 204
                // answer.
                greetingsService.DeleteGreetingByExtNumber(ext.Number, filename);
            }

            return NoContent();
        }

        /// <summary>
        /// Converts extensions to the API model with the four expanded collections; the list of
        /// known emergency location IDs is fetched once and shared by every conversion.
        /// </summary>
        private XUser[] ToXAPIForMultiEdit(IEnumerable<Extension> extensions)
        {
            var validLocationIds = _emergencyGeoLocation.GetAllLocations().Select(l => l.Id).ToArray();
            // The reader is cast to UsersReaderService to reach its ToXAPI overload that takes
            // expand properties and location IDs.
            var reader = Reader as UsersReaderService;
            return extensions.Select(ext => reader.ToXAPI(ext, ExpandPropsForMultiEdit, true, false, validLocationIds)).ToArray();
        }

        private static string ConvertToOdataJsonString(XMultiEditUserData data)
        {
            // Enums are written as names, TimeOfDay values as text, and snapshot IDs are kept by
            // the resolver below.
            string output = JsonConvert.SerializeObject(data, new JsonSerializerSettings()
            {
                Converters = { new StringEnumConverter(), new TimeOfDayConverter() },
                ContractResolver = new IncludeXSnapshotIdContractResolver()
            });

            return output;
        }

        /// <summary>
        /// Serializes the Id property declared on XSnapshot even when the default resolver would
        /// mark it ignored, and leaves it out when null.
        /// </summary>
        private sealed class IncludeXSnapshotIdContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);

                foreach (var property in properties)
                {
                    // Matches on the declaring type's simple name, so it covers only properties
                    // declared directly on XSnapshot, including when inherited by other types.
                    if (property.DeclaringType?.Name == "XSnapshot" && property.PropertyName == "Id")
                    {
                        property.Ignored = false;
                        property.NullValueHandling = NullValueHandling.Ignore;
                    }
                }

                return properties;
            }
        }

        /// <summary>
        /// A write-only converter for nullable TimeOfDay: null becomes JSON null and any other
        /// value is written as its string form.
        /// </summary>
        private sealed class TimeOfDayConverter : JsonConverter<TimeOfDay?>
        {
            public override void WriteJson(JsonWriter writer, TimeOfDay? value, JsonSerializer serializer)
            {
                if (!value.HasValue)
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.WriteValue(value.ToString());
                }
            }

            public override bool CanWrite => true;
            /// <summary>
            /// CanRead is false, so the serializer never calls ReadJson and the throw there is
            /// never reached during deserialization.
            /// </summary>
            public override bool CanRead => false;

            public override TimeOfDay? ReadJson(JsonReader reader, Type objectType, TimeOfDay? existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// These are the navigation collections expanded when users are loaded for multi-edit, so
        /// greetings, forwarding data and groups are part of the merged model.
        /// </summary>
        private static readonly string[] ExpandPropsForMultiEdit = new[] { "Greetings", "ForwardingProfiles", "ForwardingExceptions", "Groups" };

        /// <summary>
        /// Static with a count of one, so it is shared by every request and lets a single CSV parse
        /// run at a time.
        /// </summary>
        private static readonly SemaphoreSlim ImportSync = new(1);
    }
}
