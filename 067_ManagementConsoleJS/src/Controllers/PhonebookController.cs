/*
 * Lets the signed-in user import a phonebook file or clear phonebook entries, either their own or
 * the company's. Both actions find the caller's DN by the identity name and require it to be an
 * Extension. Rights over the company book are checked through the extension's group memberships.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SOLLAVEX.Configuration;
using XAPI;
using XAPI.Filters;
using XAPI.Services.ImportExport;
using DN = SOLLAVEX.Configuration.DN;
using System.Security.Claims;
using System.Linq;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(GroupName = "web")]
    [Route("webclient/api/[controller]")]
    [Authorize(Policy = "MyUser")]
    [ElectronCorsPolicy]
    public class PhonebookController : Controller
    {
        private IPhoneSystem phonesystem;

        public PhonebookController(IPhoneSystem phoneSystem)
        {
            phonesystem = phoneSystem;
        }

        [HttpPost("import")]
        [Produces("application/json")]
        [ProducesResponseType(200, Type = typeof(ImportResult))]
        [ProducesResponseType(403)]
        [ProducesResponseType(401)]
        public async Task<IActionResult> Import([Required] IFormFile fileInput, [FromQuery] bool toCompanyPhonebook)
        {
            // The identity name is used as the user's number for the DN lookup; without it the
            // request gets 400.
            var user = HttpContext.User;
            string number = user.Identity?.Name;
            if (string.IsNullOrEmpty(number))
                return BadRequest();

            // The DN is disposed when the using block ends, which is after the import has
            // finished.
            using (var dn = phonesystem.GetDNByNumber(number))
            {
                if (!(dn is Extension extension))
                    return Forbid();

                // A personal import needs no extra rights. A company import needs manage rights
                // and otherwise answers 401, while Clear answers 403 in the same case.
                if (!toCompanyPhonebook)
                {
                    var result = await PhoneBookImportExport.ImportAsyncPersonal(phonesystem, fileInput.OpenReadStream(), extension);
                    return Ok(result);
                }

                if (CanManageCompanyPhonebook(extension))
                {
                    var result = await PhoneBookImportExport.ImportAsync(phonesystem, fileInput.OpenReadStream());
                    return Ok(result);
                }
                else
                    return Unauthorized();
            }
        }
        
        [HttpPost("clear")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        public IActionResult Clear(bool companyPhonebook, [FromServices] IUserImageService contactImageService)
        {
            var user = HttpContext.User;
            string number = user.Identity?.Name;
            if (string.IsNullOrEmpty(number))
                return BadRequest();

            using (var dn = phonesystem.GetDNByNumber(number))
            {
                if (!(dn is Extension extension))
                    return Forbid();
                
                PhoneBookEntry[] result;
                if (!companyPhonebook)
                    result = dn.GetPhoneBookEntries();
                else if (CanManageCompanyPhonebook(extension))
                {
                    using (var tenant = phonesystem.GetTenant())
                        result = tenant.GetPhoneBookEntries();
                }
                else
                    return Forbid();

                if (result != null)
                {
                    foreach (var entry in result)
                    {
                        // Only entries with an empty Tag are removed, each entry's image first and
                        // then the entry itself; tagged entries are left untouched.
                        if (string.IsNullOrEmpty(entry.Tag))
                        {
                            contactImageService.DeleteImage(entry);
                            
                            entry.Delete();   
                        }
                    }
                }

                return NoContent();
            }
        }
        
        /// <summary>
        /// True when any group the extension belongs to has allowToManageCompanyBook set to true in
        /// its cumulative rights. A null or false value in every group gives false, and so does an
        /// extension with no groups.
        /// </summary>
        private static bool CanManageCompanyPhonebook(Extension ext)
        {
            return ext.GroupMembership.Any(x =>
            {
                var rights = x.CumulativeRights;
                return rights.allowToManageCompanyBook == true;
            });
        }
    }
}
