/*
 * Manages custom logo files kept on disk in a logo/customlogo folder under the phone system's
 * provisioning folder, rebuilding the same path in every action. Get lists each file there by its
 * file name and its name without extension. Upload checks the file name, finds a phone device
 * belonging to a given extension, and accepts only extensions allowed by that device's phone
 * template before writing the file. Download, which needs no authentication, and delete both take
 * a file name as the key, check it with IsValidFilename, and answer 404 when the file is absent.
 */
using ConfigurationManagementModel;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.WebUtilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Models;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Users")]
    public class PhoneLogosController : ODataController
    {
        private readonly IPhoneSystem _phoneSystem;

        public PhoneLogosController(IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
        }
        /// <summary>
        /// List all the phone logos
        /// <returns>Returns a list of phone logos </returns>
        /// </summary>
        [EnableQuery]
        public IActionResult Get()
        {
            // A missing folder yields an empty list rather than an error.
            var logos = new List<XPhoneLogo>();
            var dirPath = Path.Combine(_phoneSystem.GetProvisioningFolder(), "logo", "customlogo");
            if (Directory.Exists(dirPath))
            {
                // Only files directly in the folder are listed; subfolders are not searched.
                foreach (var f in Directory.GetFiles(dirPath))
                {
                    logos.Add(new XPhoneLogo
                    {
                        Filename = Path.GetFileName(f),
                        DisplayName = Path.GetFileNameWithoutExtension(f),
                    });
                }
            }
            return Ok(logos);
        }

        /// <summary>
        /// Uploads a logo image
        /// <para>POST xapi/v1/CustomCompanyLogo({key})/{id}</para>
        /// </summary>
        [HttpPost("xapi/v1/CustomCompanyLogo({key})/{id}")]
        [ODataIgnored]
        [Authorize(Policy = "Enterprise")]
        [Authorize(Policy = "X.Admin")]
        [RequestFormLimits(MultipartBodyLengthLimit = 5 * 1024 * 1024)]
        public IActionResult UploadCustomCompanyLogo([Required] IFormFile file, [Required, FromRoute] int key, [Required, FromRoute] int id, [FromServices] IPhoneTemplates templates)
        {
            string dirPath = Path.Combine(_phoneSystem.GetProvisioningFolder(), "logo", "customlogo");
            
            // Creates the folder if it is absent and does nothing if it exists, so the write at
            // the end has a target.
            Directory.CreateDirectory(dirPath);
            
            if (!Utilities.IsValidFilename(file.FileName))
            {
                return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
            }

            if (dirPath == null || string.IsNullOrEmpty(dirPath))
            {
                return NotFound();
            }
            // key is an extension ID and id must be one of that extension's phone devices; an
            // unknown extension, or a device belonging to another extension, returns 404.
            var device = _phoneSystem.GetByID<Extension>(key)?.PhoneDevices.FirstOrDefault(device => device.ID == id);
            if (device == null)
            {
                return NotFound();
            }
            var phoneTemplate = templates.GetPhoneTemplateOfDevice(device);
            var filename = file.FileName;
            var fileExtensionsAllowed = phoneTemplate?.ModelInformation?.LogoFileExtensionAllowed;
            // With no template or model information the list is null and the upload is rejected.
            // An empty list accepts any extension. Otherwise the name must end with one of the
            // listed extensions, ignoring case, so logo.PNG passes when .png is listed.
            if (fileExtensionsAllowed == null || fileExtensionsAllowed.Length != 0 && !fileExtensionsAllowed.Any(ext => filename.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            {
                return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
            }

            // File.Create overwrites any existing logo with the same name.
            var path = Path.Combine(dirPath, file.FileName);
            using var formFileStream = file.OpenReadStream();
            using var fs = System.IO.File.Create(path);
            formFileStream.CopyTo(fs);
            return NoContent();
        }

        /// <summary>
        /// Download a logo image by key
        /// <para>GET xapi/v1/CustomCompanyLogo/Download/key</para>
        /// </summary>
        [AllowAnonymous]
        [HttpGet("xapi/v1/CustomCompanyLogo/Download/{key}")]
        [ODataIgnored]
        public IActionResult DownloadCustomCompanyLogo([Required, FromRoute] string key)
        {
            // The key is checked before it is combined into a path.
            if (!Utilities.IsValidFilename(key))
            {
                return BadRequest("WARNINGS.XAPI.INVALID");
            }
            string dirPath = Path.Combine(_phoneSystem.GetProvisioningFolder(), "logo", "customlogo");
            if (dirPath == null || string.IsNullOrEmpty(dirPath))
            {
                return NotFound();
            }
            var path = Path.Combine(dirPath, key);
            if (!System.IO.File.Exists(path))
            {
                return NotFound();
            }
            // Always sent as a generic binary download named after the stored file.
            return PhysicalFile(path, "application/octet-stream", Path.GetFileName(path));
        }

        /// <summary>
        /// Delete a logo image by key
        /// </summary>
        [Authorize(Policy = "Enterprise")]
        [Authorize(Policy = "X.Admin")]
        public IActionResult Delete([Required] string key)
        {
            if (!Utilities.IsValidFilename(key))
            {
                ModelState.AddModelError("fileName", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            string dirPath = Path.Combine(_phoneSystem.GetProvisioningFolder(), "logo", "customlogo");
            if (dirPath == null || string.IsNullOrEmpty(dirPath))
            {
                return NotFound();
            }

            var path = Path.Combine(dirPath, key);
            // A file that is absent, for example one already deleted, gives 404 instead of an
            // exception from Delete.
            if (!System.IO.File.Exists(path))
            {
                return NotFound();
            }
            
            System.IO.File.Delete(path);
            return NoContent();
        }
    }
}
