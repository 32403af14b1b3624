/*
 * Sets or removes the signed-in user's profile picture. Both actions resolve the caller's DN from
 * the identity name and change the image through the user image service. They then save the DN so
 * the change is stored.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using XAPI;
using XAPI.Filters;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(GroupName = "web")]
    [Authorize(Policy = "MyUser")]
    [Route("webclient/api/[controller]")]
    [ElectronCorsPolicy]
    public class ProfileImageController : Controller
    {
        private readonly IPhoneSystem phonesystem;
        private readonly IUserImageService profileImageService;

        public ProfileImageController(IPhoneSystem phoneSystem, IUserImageService profileImageService)
        {
            phonesystem = phoneSystem;
            this.profileImageService = profileImageService;
        }

        [HttpPost]
        [RequestFormLimits(MultipartBodyLengthLimit = 1048576L)]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> Upload([Required] IFormFile fileInput)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            var user = HttpContext.User;
            string number = user.Identity?.Name;
            if (string.IsNullOrEmpty(number))
                return BadRequest();

            using (var dn = phonesystem.GetDNByNumber(number))
            {
                if (dn == null)
                    return Forbid();

                // The whole upload is buffered in memory so the image service gets a byte array,
                // and the 1 MiB form limit bounds this buffer.
                using (var stream = fileInput.OpenReadStream())
                using (var ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    // SetImage returns false for content it does not accept, which gives 400 and
                    // leaves the DN unsaved.
                    if (!profileImageService.SetImage(dn, ms.ToArray()))
                        return BadRequest("Only .png and .jpg format is supported");

                    // The DN is saved only after the image has been accepted.
                    dn.Save();
                    return NoContent();
                }
            }
        }

        [HttpDelete]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        public IActionResult DeleteImage()
        {
            var user = HttpContext.User;
            string number = user.Identity?.Name;
            if (string.IsNullOrEmpty(number))
                return BadRequest();
            using (var dn = phonesystem.GetDNByNumber(number))
            {
                if (dn == null)
                    return Forbid();

                // Unlike Upload, the DN only needs to exist and need not be an Extension; the
                // removal is stored by the Save that follows.
                profileImageService.DeleteImage(dn);
                dn.Save();
                return NoContent();
            }
        }
    }
}
