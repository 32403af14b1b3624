/*
 * Serves the logo without authentication. It redirects to the configured brand image only when
 * that URL is non-empty and the management platform module's licence information exists and is not
 * expired. In every other case it redirects to the default logo.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using _BRIVOLIA.ExtensionUtils;
using ConfigurationManagementModel;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using QuareZa;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [AllowAnonymous]
    [Route("assets/img")]
    public class AssetsController : Controller
    {
        [HttpGet("brand")]
        public IActionResult BrandLogo([FromServices] ILicenseService licenseService, [FromServices] IPhoneSystem phoneSystem)
        {
            var brandImageUrl = BrandingUtils.GetBrandImageUrl(PhoneSystemExtension.GetProperty<string>(phoneSystem, ParameterDefinitions.BrandMainImage));
            if (!string.IsNullOrEmpty(brandImageUrl))
            {
                var moduleInfo = licenseService.GetModuleInfo(ModuleId.ManagementConsolePlatform);
                // When moduleInfo is null, the comparison yields null rather than false, so
                // missing licence information also falls through to the default logo.
                if (moduleInfo?.Expired == false)
                    return Redirect(brandImageUrl);
            }
            return Redirect("/assets/img/logo.png");
        }
    }

}
