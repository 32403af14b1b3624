/*
 * Moves the charset parameter to the front of the response Content-Type, adding utf-8 when none is
 * given. It also swaps the response body for an OptionalLengthStream for the rest of the pipeline.
 * The header change is registered with OnStarting, so it runs just before headers are sent, after
 * later components have set them.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using ManagementConsoleJS.MyPhone;

namespace ManagementConsoleJS.Middleware
{
    public class FixODataMiddlewareForNginx
    {
        private RequestDelegate _next;

        public FixODataMiddlewareForNginx(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            context.Response.OnStarting(() =>
            {
                var contentType = context.Response.GetTypedHeaders().ContentType;
                // A content type with no parameters is left alone, so a bare application/json gets
                // no charset added.
                if (contentType != null && contentType.Parameters.Count > 0)
                {
                    NameValueHeaderValue charset = contentType.Parameters.FirstOrDefault(param => param.Name == "charset");
                    if (charset != null)
                    {
                        int index = contentType.Parameters.IndexOf(charset);
                        if (index == 0)
                            return Task.CompletedTask;
                        // For example, text/plain; a=1; charset=x becomes text/plain; charset=x;
                        // a=1.
                        contentType.Parameters.RemoveAt(index);
                    }

                    contentType.Parameters.Insert(0, charset ?? new NameValueHeaderValue("charset", "utf-8"));
                    context.Response.Headers["Content-Type"] = contentType.ToString();
                }
                return Task.CompletedTask;
            });

            var originalBodyFeature = context.Features.Get<IHttpResponseBodyFeature>();
            using var compressionBody = new OptionalLengthStream(context, originalBodyFeature);
            context.Features.Set<IHttpResponseBodyFeature>(compressionBody);

            try
            {
                await _next(context);
                // FinishAsync runs only when the rest of the pipeline completes; on an exception
                // the finally block still puts back the original body feature.
                await compressionBody.FinishAsync();
            }
            finally
            {
                context.Features.Set(originalBodyFeature);
            }
        }
    }
}
