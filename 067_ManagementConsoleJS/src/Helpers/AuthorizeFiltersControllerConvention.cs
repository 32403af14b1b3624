/*
 * At startup, attaches one shared authorize filter to every controller whose name does not contain
 * Metadata. The filter requires an authenticated user under the JWT bearer scheme. The name check
 * is case-sensitive, so only the exact casing Metadata, anywhere in the name, exempts a
 * controller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Authorization;

namespace ManagementConsoleJS.Helpers
{

    /// <summary>
    /// Require Authorization on all Controllers that aren't Metadata
    /// </summary>
    public class AuthorizeFiltersControllerConvention : IControllerModelConvention
    {
        private readonly AuthorizeFilter authorizeFilter;
        public AuthorizeFiltersControllerConvention()
        {
            var policy = new AuthorizationPolicyBuilder()
                .AddAuthenticationSchemes(Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme)
                .RequireAuthenticatedUser()
                .Build();
            this.authorizeFilter = new AuthorizeFilter(policy);
        }

        public void Apply(ControllerModel controller)
        {
            if (!controller.ControllerName.Contains("Metadata"))
            {
                controller.Filters.Add(authorizeFilter);
            }
        }
    }
}
