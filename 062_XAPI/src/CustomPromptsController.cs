/*
 * Manages a tenant's custom audio prompts, which are .wav files in the tenant's prompts folder,
 * together with read-only playlist entries. Get lists both kinds and builds download links whose
 * key is the file path protected for one hour. Download accepts those keys anonymously using a
 * protector with the same purpose string, so the key itself grants access. Upload and
 * MakeCallRecordCustomPrompt apply the same per-group limit on the number of prompts before
 * writing a file or starting a recording call. The static helpers check the file name, the WAV
 * header and the target extension.
 */
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.OData.Formatter;

namespace XAPI
{
    [ElectronCorsPolicy]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CustomPromptsController : ODataController
    {
        /// <summary>
        /// Used to resolve the prompts folder and playlists and to place the recording call.
        /// </summary>
        private readonly IPhoneSystem phoneSystem;

        public CustomPromptsController(IPhoneSystem _phoneSystem)
        {
            phoneSystem = _phoneSystem;
        }

        [Authorize(Policy = "CustomPromptsRead")]
        [EnableQuery]
        public async Task<IActionResult> Get([FromServices] IDataProtectionProvider provider, [FromServices] ITenant tenant, [FromServices] IAuthorizationService authorization)
        {
            // This purpose string must match the one in Download, otherwise the keys issued here
            // cannot be unprotected there.
            var protector = provider.CreateProtector("XAPI.V1.CustomPrompts").ToTimeLimitedDataProtector();
            var promptsPath = tenant.GetPromptsPath(phoneSystem);
            IEnumerable<XCustomPrompt> result;
            // Evaluated once per request and reused for every file to decide both the download
            // link and the delete flag.
            var canDownload = (await authorization.AuthorizeAsync(this.User, "CustomPromptsRead")).Succeeded;
            // A missing folder yields no files, but playlists are still listed.
            if (!System.IO.Directory.Exists(promptsPath))
            {
                result = Enumerable.Empty<XCustomPrompt>();
            }
            else
            {
                // Lists only top-level .wav files. The query is deferred, so the folder is read
                // when the final Union result is enumerated while the response is written.
                result = from @file in Directory.EnumerateFiles(promptsPath, "*.wav")
                         let filename = Path.GetFileName(file)
                         select new XCustomPrompt
                         {
                             PromptType = XPromptType.File,
                             CanBeDeleted = canDownload && (!tenant.IsGlobal() || !Constants.SystemPromptsDisallowDelete.Contains(filename)),
                             FileLink = canDownload ? $"{HttpContext.Request.Path}/Download/{protector.Protect(file, TimeSpan.FromHours(1))}" : null,
                             DisplayName = filename,
                             Filename = filename,
                             Fullpath = file.Replace('\\', '/')
                         };
            }
            // ToArray materializes the playlist entries before the disposer runs at the end of the
            // method. Only the Union with the file query stays deferred.
            using var playlists = phoneSystem.GetAllPlaylists(tenant).GetDisposer();
            result = (from playlist in playlists
                      select new XCustomPrompt
                      {
                          PromptType = XPromptType.Playlist,
                          CanBeDeleted = false,
                          DisplayName = "[" + playlist.Source + "]",
                          Filename = @"\\.\pipe\" + playlist.Name,
                          Fullpath = @"\\.\pipe\" + playlist.Name
                      }).ToArray().Union(result);
            return Ok(result);
        }

        [AllowAnonymous]
        [HttpGet("xapi/v1/CustomPrompts/Download/{key}")]
        [ODataIgnored]
        public IActionResult Download([Required][FromRoute] string key, [FromServices] IDataProtectionProvider provider)
        {
            var protector = provider.CreateProtector("XAPI.V1.CustomPrompts").ToTimeLimitedDataProtector();
            try
            {
                // Unprotect throws on a tampered, foreign or expired key, and the catch below
                // turns every failure into 400.
                var filepath = protector.Unprotect(key);
                if (!System.IO.File.Exists(filepath))
                {
                    return NotFound();
                }

                // The file name becomes the download name, and the content type is always
                // audio/x-wav.
                return PhysicalFile(filepath, "audio/x-wav", Path.GetFileName(filepath));
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch
#pragma warning restore CA1031 // Do not catch general exception types
            {
                return StatusCode(400);
            }
        }

        /// <summary>
        /// The multipart body is capped at 10 * 1024 * 1024 = 10485760 bytes.
        /// </summary>
        [RequestFormLimits(MultipartBodyLengthLimit = 10 * 1024 * 1024)]
        [Authorize(Policy = "CustomPromptsRead")]
        [ODataIgnored]
        [HttpPost("xapi/v1/CustomPrompts")]
        public IActionResult Upload([Required] IFormFile file, [FromServices] ITenant tenant)
        {
            // A bad name or an unsupported WAV header is reported as 415 Unsupported Media Type
            // before anything touches the folder.
            if (!IsValidMediaFile(file))
            {
                return StatusCode(415);
            }
            var promptsPath = tenant.GetPromptsPath(phoneSystem);
            if (promptsPath == null)
            {
                return BadRequest("Prompts path is not defined");
            }
            Directory.CreateDirectory(promptsPath);
            // The client's file name is used as given; IsValidMediaFile has already checked it as
            // a sub-path.
            var fullpath = Path.Combine(promptsPath, file.FileName);

            var group = tenant.MyGroup;
            // -1 means no limit. Overwriting an existing file skips the count, and .wav files in
            // subfolders also count. Example: with a limit of 10 and 10 files present, a new name
            // is rejected but re-uploading an existing name is allowed.
            if (group?.GetPromptsMaxCount() is int maxCount)
            {
                if (maxCount != -1
                    && !System.IO.File.Exists(fullpath)
                    && (from file1 in Directory.EnumerateFiles(promptsPath, "*.wav", SearchOption.AllDirectories)
                        select file1).Count() >= maxCount)
                {
                    return BadRequest("WARNINGS.XAPI.TOO_MANY_PROMPTS");
                }
            }
            Stream source = file.OpenReadStream();
            using (source)
            {
                // File.Create truncates an existing prompt of the same name, which is why
                // overwrites are exempt from the limit.
                using var target = System.IO.File.Create(fullpath);
                source.CopyTo(target);
                return NoContent();
            }
        }

        [HttpPost]
        [Authorize(Policy = "CustomPromptsRead")]
        public IActionResult MakeCallRecordCustomPrompt([Required][FromODataBody][ValidFilename] string filename, [FromODataBody][Required][ShortString] string dn, [FromServices] ITenant tenant)
        {
            // Rejects a bad name or a number that is not an extension before any path is built.
            if (!TryParseMakeCallParams(filename, dn, tenant, ModelState))
            {
                return BadRequest(ModelState);
            }
            var promptsPath = tenant.GetPromptsPath(phoneSystem);
            if (promptsPath == null)
            {
                return BadRequest("Prompts path is not defined");
            }
            var group = tenant.MyGroup;
            var fullpath = Path.Combine(promptsPath, filename);
            // The folder is created before the count and the call, so the recording has a place
            // to be written.
            Directory.CreateDirectory(promptsPath);

            // Applies the same limit rule as Upload to the recording's target file.
            if (group?.GetPromptsMaxCount() is int maxCount)
            {
                if (maxCount != -1
                    && !System.IO.File.Exists(fullpath)
                    && (from file1 in Directory.EnumerateFiles(promptsPath, "*.wav", SearchOption.AllDirectories)
                        select file1).Count() >= maxCount)
                {
                    return BadRequest("WARNINGS.XAPI.TOO_MANY_PROMPTS");
                }
            }
            // The number is trimmed before it is passed as the extension to call for recording.
            var args = new Dictionary<string, string>
            {
                {"extension", dn.Trim()},
                {"filename", fullpath }
            };
            phoneSystem.MakeCall("RecordFile", args);
            return NoContent();
        }
        [Authorize(Policy = "CustomPromptsRead")]
        public IActionResult Delete([Required] string key, [FromServices] ITenant tenant)
        {
            // The key must pass the sub-path check before it is combined with the prompts folder.
            if (!Utilities.IsValidSubPathForDelete(key))
            {
                ModelState.AddModelError("key", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            // The global tenant's protected system prompts are refused even if the file exists.
            if (tenant.IsGlobal() && Constants.SystemPromptsDisallowDelete.Contains(key))
            {
                return Forbid();
            }

            var promptsPath = tenant.GetPromptsPath(phoneSystem);
            if (promptsPath == null)
            {
                return NotFound();
            }

            var fullname = Path.Combine(promptsPath, key);
            if (!System.IO.File.Exists(fullname))
            {
                return NotFound();
            }

            System.IO.File.Delete(fullname);
            return NoContent();
        }

        /// <summary>
        /// Checks run from cheapest to most costly: sub-path, a case-sensitive ".wav" ending (so
        /// ".WAV" fails), a length of at most 50 characters, and only then the header read. Upload
        /// opens the stream again later to copy the content.
        /// </summary>
        public static bool IsValidMediaFile(IFormFile file)
        {
            if (!file.FileName.IsValidSubPath()
                || !file.FileName.EndsWith(".wav", StringComparison.Ordinal)
                || file.FileName.Length > 50)
                return false;

            using (Stream source = file.OpenReadStream())
            {
                var headerData = WavHeader.TryRead(source);
                // A header that cannot be read (null) and an unsupported audio format both return
                // false.
                return headerData?.IsSupportedAudio(SupportedAudioCheckReason.CallIn) == true;
            }
        }

        public static bool TryParseMakeCallParams(string fileName, string dnNumber, ITenant tenant, Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary modelState)
        {
            // Applies the same name rules as upload, but uses the filename check instead of the
            // sub-path check.
            if (!Utilities.IsValidFilename(fileName) || !fileName.EndsWith(".wav", StringComparison.Ordinal) || fileName.Length > 50)
            {
                modelState.AddModelError("filename", "WARNINGS.XAPI.INVALID");
                return false;
            }
            // The peer is disposed on return and must exist as an extension; any other peer type
            // is rejected.
            using var dn = tenant.GetPeerByNumber(dnNumber);
            if (dn == null || dn.TypeOfPeer() != XPeerType.Extension)
            {
                modelState.AddModelError("dn", "WARNINGS.XAPI.INVALID");
                return false;
            }
            return true;
        }

    }
}
