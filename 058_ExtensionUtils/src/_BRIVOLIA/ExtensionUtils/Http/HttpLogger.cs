/*
 * Writes one information line when an HTTP request starts, one when it completes, and an error
 * entry with the exception when it fails. All entries share one logger category. Through
 * GetPathAndQuery, they replace the whole query with asterisks when it mentions certain credential
 * parameter names. No per-request state is kept, and the start method returns null as the context.
 */
using Microsoft.Extensions.Http.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;

namespace _BRIVOLIA.ExtensionUtils.Http
{
    /// <summary>
    /// Provides a minimal logger for HTTP requests and responses.
    /// Logs only essential details such as HTTP method, URL path (with the query masked when it carries credentials),
    /// and status codes at the information level, and logs exceptions at the error level.
    /// </summary>
    public class HttpLogger : IHttpClientLogger
    {
        private readonly ILogger logger;

        public HttpLogger(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger("_BRIVOLIA.HttpClient");
        }

        private static string GetPathAndQuery(HttpRequestMessage request)
        {
            var uri = request.RequestUri!;
            // The test is a case-insensitive substring search over the whole query, names and
            // values alike, so any occurrence masks it.
            if (uri.Query.Contains("api_key", StringComparison.OrdinalIgnoreCase)
                || uri.Query.Contains("api_secret", StringComparison.OrdinalIgnoreCase)
                || uri.Query.Contains("session_crd", StringComparison.OrdinalIgnoreCase))
            {
                // GetComponents returns the path without its leading slash, hence the added "/";
                // for /v1/calls?api_key=x the logged path is "/v1/calls?****".
                return "/" + uri.GetComponents(UriComponents.Path, UriFormat.Unescaped) + "?****";
            }

            // Queries without those names are logged as sent.
            return uri.PathAndQuery;
        }

        public object? LogRequestStart(HttpRequestMessage request)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Sending '{Request.Method}/{Request.Version}' to '{Request.Host}{Request.Path}'",
                    request.Method, request.Version, request.RequestUri?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped), GetPathAndQuery(request));
            }

            return null;
        }

        public void LogRequestStop(object? context, HttpRequestMessage request, HttpResponseMessage response, TimeSpan elapsed)
        {
            // Elapsed time is formatted with one decimal, so 12.345 ms is logged as "12.3". The
            // status is logged both as a number and as its enum name.
            logger.LogInformation("Received '{Response.StatusCodeInt} {Response.StatusCodeString}' after {Response.ElapsedMilliseconds}ms"
                , (int)response.StatusCode, response.StatusCode, elapsed.TotalMilliseconds.ToString("F1"));
        }

        public void LogRequestFailed(object? context, HttpRequestMessage request, HttpResponseMessage? response, Exception exception, TimeSpan elapsed)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(exception, "Request towards '{Request.Host}{Request.Path}' failed after {Response.ElapsedMilliseconds}ms",
                    request.RequestUri?.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped), GetPathAndQuery(request), elapsed.TotalMilliseconds.ToString("F1"));
            }
        }
    }
}
