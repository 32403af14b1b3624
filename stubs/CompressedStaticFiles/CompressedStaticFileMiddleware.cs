/*
 * Stand-in for the compressed static files library (not served on NuGet): serves the static files
 * of the web root, and where the client accepts it and a pre-compressed copy lies beside a file
 * (file.br for Brotli, file.gz for gzip), that copy with its Content-Encoding, the content type
 * staying the original file's.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CompressedStaticFiles;

public class CompressedStaticFileMiddleware
{
    private static readonly (string Encoding, string Extension)[] Encodings = [("br", ".br"), ("gzip", ".gz")];

    private readonly StaticFileMiddleware staticFiles;
    private readonly StaticFileOptions options;
    private readonly IWebHostEnvironment environment;

    public CompressedStaticFileMiddleware(RequestDelegate next, IWebHostEnvironment environment, IOptions<StaticFileOptions> options, ILoggerFactory loggerFactory)
    {
        this.environment = environment;
        this.options = options.Value;
        var contentTypes = this.options.ContentTypeProvider ?? new FileExtensionContentTypeProvider();
        var onPrepare = this.options.OnPrepareResponse;
        // The compressed copy keeps the content type of the file asked for.
        var inner = new StaticFileOptions
        {
            RequestPath = this.options.RequestPath,
            FileProvider = this.options.FileProvider,
            ServeUnknownFileTypes = this.options.ServeUnknownFileTypes,
            DefaultContentType = this.options.DefaultContentType,
            ContentTypeProvider = contentTypes,
            OnPrepareResponse = context =>
            {
                if (context.Context.Items.TryGetValue(typeof(CompressedStaticFileMiddleware), out var original))
                {
                    context.Context.Response.Headers.ContentEncoding = (string)original!;
                    if (contentTypes.TryGetContentType((string)context.Context.Items["OriginalPath"]!, out var type))
                        context.Context.Response.ContentType = type;
                }
                onPrepare?.Invoke(context);
            },
        };
        staticFiles = new StaticFileMiddleware(next, environment, Options.Create(inner), loggerFactory);
    }

    public Task Invoke(HttpContext context)
    {
        var files = options.FileProvider ?? environment.WebRootFileProvider;
        var path = context.Request.Path.Value;
        var accepted = context.Request.Headers.AcceptEncoding.ToString();
        if (files != null && !string.IsNullOrEmpty(path) && files.GetFileInfo(path).Exists)
        {
            foreach (var (encoding, extension) in Encodings)
            {
                if (accepted.Contains(encoding, StringComparison.OrdinalIgnoreCase) && files.GetFileInfo(path + extension).Exists)
                {
                    context.Items[typeof(CompressedStaticFileMiddleware)] = encoding;
                    context.Items["OriginalPath"] = path;
                    context.Request.Path = path + extension;
                    context.Response.Headers.Vary = "Accept-Encoding";
                    break;
                }
            }
        }

        return staticFiles.Invoke(context);
    }
}
