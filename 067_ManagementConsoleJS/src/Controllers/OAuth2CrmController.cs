/*
 * Completes a CRM OAuth sign-in when the provider redirects back with a state value. The state
 * finds a pending entry in the memory cache that names the template variable and the redirect URI.
 * The selected CRM config and its template then build a processor, which runs that variable's
 * response scenario with the callback's query parameters. A non-empty scenario result is stored
 * through the integration service and a success page is shown. Failures return an HTML page with
 * either the debugger log or the exception message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using ManagementConsoleJS.Models;
using XAPI.Filters;
using XAPI.Models.CrmIntegration;
using XAPI.Services;
using XAPI.Wizards;
using ExtensionUtils;
using System.Net;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]")]
    [Authorize(Roles = "Admin")]
    public class OAuth2CrmController : Controller
    {
        /// <summary>
        /// Open to anonymous callers despite the class-level Admin role; only a state value found
        /// in the cache lets the call go further.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public async Task<ActionResult> OAuth([FromQuery][Required] string state, [FromServices] IPhoneSystem phoneSystem, [FromServices] CrmProcessorFactoryDelegate crmProcessorFactory, [FromServices] IMemoryCache cache, [FromServices] CrmIntegrationService crmIntegrationService, [FromServices] ICrmTemplateProvider crmTemplateProvider)
        {
            try
            {
                XOauthStateParam oauthState = cache.Get<XOauthStateParam>(state);
                if (oauthState == null)
                    return StatusCode(400);
                // The entry is removed right after it is read, so each state value works once and
                // a repeated callback with the same state gets 400.
                cache.Remove(state);

                var config = crmIntegrationService.GetSelectedConfig();
                if (config == null)
                    return StatusCode(404);

                var template = crmTemplateProvider.GetByName(config.TemplateName);
                if (template == null)
                    return StatusCode(404);

                // Single throws if no parameter, or more than one, has the variable's name, and
                // the outer catch turns that into an "Error occured" page.
                var accessVariable = template.Parameters.Single(p => p.Name == oauthState.Variable);
                OptionsStorage options = new OptionsStorage(phoneSystem, CrmIntegrationService.SerializeVarChoisesToObjectValue(config.VariableChoices, template));
                ICrmProcessor crmProcessor = crmProcessorFactory(template, options);
                var debugger = new LoggingCrmDebugger();
                crmProcessor.AttachDebugger(debugger);

                // Every query parameter is passed on with its value URL-decoded; a key given
                // several times becomes one comma-joined string through the StringValues-to-string
                // cast.
                IEnumerable<KeyValuePair<string, object>> parameters = Request.Query.Select(q => new KeyValuePair<string, object>(q.Key, (string)q.Value));

                // RedirectUri from the cached state is added to the parameters, and Union drops
                // any pair identical to one already present.
                parameters = parameters.Union(new[]
                    {
                        new KeyValuePair<string, object>("RedirectUri", oauthState.RedirectUri)
                    });

                try
                {
                    var result = await crmProcessor.ExecuteScenarioByName(accessVariable.ResponseScenario, parameters, true);
                    if (!string.IsNullOrEmpty(result))
                    {
                        // If the logo file is missing, png stays empty and the page's image tag
                        // gets an empty data URI.
                        var png = "";
                        var pngPath = Path.Combine(phoneSystem.GetProvisioningPath(), "logo", "logo.png");
                        if (System.IO.File.Exists(pngPath))
                        {
                            png = Convert.ToBase64String(System.IO.File.ReadAllBytes(pngPath));
                        }

                        // The scenario's result is saved as the value of the variable named in the
                        // cached state.
                        var statusCode = crmIntegrationService.SetOauth(oauthState.Variable, result);
                        StringBuilder successHtml = new StringBuilder("<html> " +
                                                                            "<head> " +
                                                                            "<title>BRIVOLIA CRM OAuth</title> " +
                                                                            "<style> " +
                                                                            "body { text-align: center; padding: 40px 0; background: #363535; } " +
                                                                            ".card { padding: 30px; border-radius: 10px; background-color: #2F2C2C; width: 500px; margin: auto; font-family: \"Arial\"; color: white; } " +
                                                                            "</style> " +
                                                                            "</head> " +
                                                                            "<body> " +
                                                                            "<div class=\"card\"> " +
                                                                            "<a href=\"https://www.brivolia.com/\" target=\"_blank\"> " +
                                                                            "<img src=\"data:image/png;charset=utf-8;base64, " + png + "\" width=\"140\" height=\"55\" alt=\"BRIVOLIA Logo\" data-retina_logo_url=\"\" class=\"fusion-standard-logo\"> " +
                                                                            "</a> " +
                                                                            "<h1>CRM Authorization Successful!</h1> " +
                                                                            "<p>You can now close this tab and return to the BRIVOLIA Webclient Admin Console Page</p> " +
                                                                            "</div> " +
                                                                            "</body></html>");

                        return Content(successHtml.ToString(), "text/html");
                    }
                    else throw new Exception("CRM call result is empty or null");
                }
                catch (Exception ex)
                {
                    // Scenario errors and an empty result are both recorded on the debugger, and
                    // its whole log is returned HTML-encoded with status 200.
                    debugger.ExceptionObtained(ex);
                    return Content($"<pre>Error occured while accessing CRM. Please check log provided.\r\n{WebUtility.HtmlEncode(debugger.ToString())}</pre>", "text/html");
                }
            }
            catch (Exception ex)
            {
                // Errors before the scenario runs, such as a failed parameter lookup or processor
                // creation, end here, and only the encoded message is shown.
                return Content("Error occured: " + WebUtility.HtmlEncode(ex.Message), "text/html");
            }
        }
    }
}
