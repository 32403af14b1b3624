/*
 * Serves a file from the provider's trusted lookup for a given user and address. It reuses
 * ProvisioningActionResult.WriteContent to write the file and answers 404 when nothing is
 * returned.
 */
using _BRIVOLIA.Provisioning;
using Microsoft.AspNetCore.Mvc;

namespace ManagementConsoleJS.Results
{
    public class RpsActionResult(string? user, IProvisioning provisioning, string? ip) : IActionResult
    {
        private string? _user = user;
        private IProvisioning _provisioning = provisioning;
        private string? _ip = ip;

        public async Task ExecuteResultAsync(ActionContext actionContext)
        {
            var context = actionContext.HttpContext;

            context.Response.StatusCode = 404;

            var content = _provisioning.GetFileTrusted((string)context.Request.Path, _user, _ip);
            try
            {
                if (content != null)
                {
                    await ProvisioningActionResult.WriteContent(context.Request.Path, content, context.Response);
                }
            }
            finally
            {
                // Runs in finally, so the content is disposed even when writing the response
                // throws.
                content?.Dispose();
            }
        }
    }
}
