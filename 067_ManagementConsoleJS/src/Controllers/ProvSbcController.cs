/*
 * Returns the plain-text configuration of an edge gateway selected by the path segment after
 * /sbc/. When the service knows no such id it answers with an empty 404 body. The route is
 * anonymous, so the identifier in the URL is the only thing that selects the config.
 */
using _BRIVOLIA.SBC;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;

namespace ManagementConsoleJS.Controllers
{
    [AllowAnonymous]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("sbc/{*catchall}")]
    public class ProvSbcController : Controller
    {
        private ISbcService sbcService;

        public ProvSbcController(ISbcService sbcService)
        {
            this.sbcService = sbcService;
        }

        [HttpGet]
        [Produces("text/plain")]
        public string Get()
        {
            var context = ControllerContext.HttpContext;
            // Every "/sbc/" occurrence is removed, so /sbc/abc gives "abc".
            var guid = context.Request.Path.ToString().Replace("/sbc/", "");
            var sbcData = sbcService.Get(guid);
            if (sbcData is null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return "";
            }

            var configSbc=sbcData.GenerateConfig(true);
            context.Response.ContentType = "text/plain";
            context.Response.ContentLength = System.Text.Encoding.UTF8.GetByteCount(configSbc);
            context.Response.StatusCode = 200;
            return configSbc;
        }
    }
}
