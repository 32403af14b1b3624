/*
 * Serves the signed-in user's own extension record over OData and handles the user's voice
 * greeting files and provisioning link. Profile reads and the patch find the caller through the
 * tenant's GetSelf and answer 404 unless it yields an Extension. Greeting actions instead take the
 * extension number from the identity name and leave the file handling to the greetings service.
 * Reads convert through the base class's Reader and return one part of the converted user, while
 * saving and audit naming go through the base's Saved, AuditType and ObjectName. Greeting upload,
 * download and delete use explicit routes outside OData routing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.OData.Routing.Attributes;

using SOLLAVEX.Configuration;
using XAPI.Models;
using ExtensionUtils;
using XAPI.Services;
using XAPI.Filters;
using _BRIVOLIA.Authorization;
using _BRIVOLIA.Authorization.Extensions;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "MyUser")]
    public class MyUserController(ITenant tenant) : BaseODataController<Extension, XUser>
    {
        private readonly ITenant tenant = tenant;

        protected override Enum AuditType => CfgItemType.User;

        [EnableQuery]
        public IActionResult Get()
        {
            return this.Select(item => item);
        }

        /// <summary>
        /// Converts the extension with Reader.ToXAPI and applies extract, so Get, GetGroups and
        /// GetForwardingProfiles share one lookup. A null self and a non-Extension object both give
        /// 404.
        /// </summary>
        private IActionResult Select(Func<XUser, object?> extract)
        {
            var om = tenant.GetSelf();
            if (om is not Extension ext)
                return NotFound();

            return Ok(extract(Reader.ToXAPI(ext)));
        }

        [EnableQuery]
        public IActionResult GetGroups()
        {
            return this.Select(item => item.Groups ?? Array.Empty<XUserGroup>());
        }

        [EnableQuery]
        public IActionResult GetForwardingProfiles()
        {
            return this.Select(item => item.ForwardingProfiles ?? Array.Empty<XForwardingProfile>());
        }

        public IActionResult Patch([FromBody] [Required()] Delta<XUser> delta)
        {
            var om = tenant.GetSelf();
            if (om is not Extension ext)
                return NotFound();

            // The caller is resolved first here, so a missing extension gets 404 even when the
            // delta touches a blocked field. Changes to Groups, first name, last name or email
            // address are refused with 403.
            var propNames = delta.GetChangedPropertyNames().ToArray();
            if (propNames.Contains(nameof(XUser.Groups)) || propNames.Contains(nameof(XUser.FirstName)) || 
                propNames.Contains(nameof(XUser.LastName)) || propNames.Contains(nameof(XUser.EmailAddress)))
                return this.Forbid();

            return Saved(ext, delta);
        }

        [EnableQuery]
        public IActionResult GetGreetings([FromServices] IGreetingsService greetingsService)
        {
            // The identity name is used directly as the extension number. With no identity or no
            // name, the request gets 403.
            string? extNumber = HttpContext.User?.Identity?.Name;
            if (extNumber == null)
                return Forbid();

            return Ok(greetingsService.ListGreetingsByExtNumber(extNumber));
        }

        /// <summary>
        /// The multipart body may be up to 10485760 bytes, which is 10 × 1024 × 1024.
        /// </summary>
        [RequestFormLimits(MultipartBodyLengthLimit = 10485760)]
        [HttpPost("xapi/v1/MyUser/UploadGreeting")]
        [ODataIgnored]
        public IActionResult UploadGreeting([Required] IFormFile file, [FromServices] IGreetingsService greetingsService)
        {
            string? extNumber = HttpContext.User?.Identity?.Name;
            if (extNumber == null)
                return Forbid();

            HttpStatusCode resultHttpStatus = greetingsService.UploadGreetingByExtNumber(extNumber, file);

            // The service decides the outcome, and its HttpStatusCode is returned as a bare status
            // code with no body.
            return StatusCode((int)resultHttpStatus);
        }

        [HttpGet("xapi/v1/MyUser/DownloadGreeting/{file_name}")]
        [ODataIgnored()]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult DownloadGreeting([Required][FromRoute] string file_name, [FromServices] IGreetingsService greetingsService)
        {
            string? extNumber = HttpContext.User?.Identity?.Name;
            if (extNumber == null)
                return Forbid();

            ( var resultHttpStatus, var resultFileStream) = greetingsService.DownloadGreetingByExtNumber(extNumber, file_name);

            // Without a stream, the service's status is passed on. With a stream, only its Name is
            // used, as the path of the file sent back.
            if (resultFileStream == null)
                return StatusCode((int)resultHttpStatus);

            using var openedFileStream = resultFileStream;

            // The file is served as audio/x-wav under its own file name, taken from that path.
            return PhysicalFile(
                physicalPath: resultFileStream.Name,
                contentType: "audio/x-wav",
                fileDownloadName: Path.GetFileName(resultFileStream.Name)
            );
        }

        [HttpDelete("xapi/v1/MyUser/DeleteGreeting/{file_name}")]
        [ODataIgnored()]
        public IActionResult DeleteGreeting([Required][FromRoute] string file_name, [FromServices] IGreetingsService greetingsService)
        {
            string? extNumber = HttpContext.User?.Identity?.Name;
            if (extNumber == null)
                return Forbid();

            var resultDeleted = greetingsService.DeleteGreetingByExtNumber(extNumber, file_name);

            // A false from the service is always reported as 404.
            if (resultDeleted)
                return NoContent();

            return NotFound();
        }

        protected override string ObjectName(Extension om)
        {
            return om.Stringify();
        }

        [HttpGet]
        public IActionResult GenerateProvLink([FromServices] IOneTimeProvisionService oneTimeProvisionService)
        {
            // Only a null check applies here, unlike Select, so any non-null self is accepted and
            // its Number goes to GenerateUserSecretLink with true.
            var self = tenant.GetSelf();

            if (self == null)
                return NotFound();
            
            return Ok(oneTimeProvisionService.GenerateUserSecretLink(self.Number, true));
        }
    }
}
