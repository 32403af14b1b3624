/*
 * Registers CompressedStaticFileMiddleware in the ASP.NET Core pipeline, either with options taken
 * from dependency injection or with a given StaticFileOptions instance. Both overloads reject a
 * null builder before registering anything.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;

namespace CompressedStaticFiles
{
    public static class CompressedStaticFileExtensions
    {
        public static IApplicationBuilder UseCompressedStaticFiles(this IApplicationBuilder app)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            return app.UseMiddleware<CompressedStaticFileMiddleware>();
        }

        public static IApplicationBuilder UseCompressedStaticFiles(this IApplicationBuilder app, StaticFileOptions options)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            // Options.Create wraps the given instance as IOptions<StaticFileOptions>, which is
            // passed to the middleware as an explicit constructor argument.
            return app.UseMiddleware<CompressedStaticFileMiddleware>(Options.Create(options));
        }
    }
}
