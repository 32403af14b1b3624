/*
 * Logs a trace entry when a request starts and an information entry when it ends. Each entry holds
 * the client IP, method, URL, content type and length; the end entry adds status and elapsed time.
 * Before logging, query values named in MangledParams are cut to half and those in HiddenParams
 * are replaced, and paths under SensitivePath are cut to their prefix. A static counter tracks
 * requests in flight across all instances and is kept even when Information logging is off.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Web;
using _BRIVOLIA.Authorization.Extensions;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;

namespace ManagementConsoleJS.Middleware
{
    /// <summary>
    /// Logs the request Method, Url, Timestamp and response Status and time of execution 
    /// </summary>
    public class RequestLoggingMiddleware
    {
        private readonly RequestDelegate next;
        private readonly ILogger logger;
        private const string EmptyEntry = "-";
        private readonly string[] HiddenParams;
        private readonly string[] MangledParams;
        private readonly string[] SensitivePath;
        /// <summary>
        /// Shared by every instance and changed only through Interlocked. The logged value is the
        /// count right after this request's increment or decrement.
        /// </summary>
        private static int activeRequests;

        public RequestLoggingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            this.next = next;
            logger = loggerFactory.CreateLogger("_BRIVOLIA.Http");
            // Matched case-insensitively against query names; the value is logged as the word
            // hidden.
            HiddenParams = new[] { "access_token", "pass", "token", "state", "inst" };
            // Matched case-insensitively; only the first half of the value is kept.
            MangledParams = new[] { "sessionId" };
            // Matched by whole path segments, case-insensitively, so /p covers /p/x but not
            // /phone.
            SensitivePath = new[] { "/provisioning", "/p", "/p1", "/sbc", "/rps", 
                "/MyPhone/downloadchatfile", "/MyPhone/uploadchatfile" };
        }

        /// <summary>
        /// Spaces become + so the value stays one token in the log line; null or empty gives the -
        /// marker.
        /// </summary>
        internal static string EscapedValueOrEmptyMarker(string? potentialValue) => potentialValue?.Length > 0 ? potentialValue.Replace(' ', '+') : EmptyEntry;

        /// <summary>
        /// Formats with the invariant culture, so numbers look the same on every host; null gives
        /// the - marker.
        /// </summary>
        internal static string ValueOrEmptyMarker<T>(T? potentialValue) where T : struct, IFormattable => potentialValue?.ToString(null, CultureInfo.InvariantCulture) ?? EmptyEntry;

        public async Task Invoke(HttpContext context)
        {
            // Fast path if the logger can't show the information anyway
            if (!logger.IsEnabled(LogLevel.Information))
            {
                Interlocked.Increment(ref activeRequests);
                try
                {
                    await this.next(context);
                }
                finally
                {
                    Interlocked.Decrement(ref activeRequests);
                }
                return;
            }


            string QueryToOutput(in HttpRequest request)
            {
                var builder = new QueryBuilder();
                bool mangled = false;

                foreach (var (queryName, queryValues) in context.Request.Query)
                {
                    if (MangledParams.Contains(queryName, StringComparer.OrdinalIgnoreCase))
                    {
                        var queryValue = queryValues.ToString();
                        // For example, sessionId=abcdef is logged as abc***. For a five-character
                        // value, 5/2 keeps two characters, and a one-character value leaves only
                        // ***. Several values are first joined by ToString.
                        builder.Add(queryName, HttpUtility.UrlDecode(queryValue[..(queryValue.Length / 2)] + "***"));
                        mangled = true;
                    }
                    else if (HiddenParams.Contains(queryName, StringComparer.OrdinalIgnoreCase))
                    {
                        builder.Add(queryName, "hidden");
                        mangled = true;
                    }
                    else // Skip encoding of new lines/escape sequences added by remote party
                    {
                        builder.Add(queryName, HttpUtility.UrlDecode(queryValues));
                    }
                }
                // The query is rebuilt only when something was masked. Otherwise the raw query
                // string is logged unchanged, with its original encoding.
                return mangled ? builder.ToQueryString().Value : request.QueryString.Value;
            }

            string RequestPathToOutput(HttpRequest request)
            {
                var sensitiveMatch = SensitivePath.FirstOrDefault(path => request.Path.StartsWithSegments(path, StringComparison.OrdinalIgnoreCase));
                return sensitiveMatch != null
                    ? sensitiveMatch + "/***"
                    : request.Path.Value;
            }

            var request = context.Request;
            var logQuery = QueryToOutput(request);
            var requestPath = RequestPathToOutput(request);
            var ip = context.GetRemoteIp();


            // Without attempts at making this faster we will log
            // The request Url and Method with its start timestamp
            // The status and execution time of execution
            // A Request id is per request so its easier to match them
            // 123|127.0.0.1 GET https://localhost:8801/mgmt 122  11/09/2006 15:27:08
            // Response version
            // 123|127.0.0.1 200 -  11/09/2006 15:27:20 11764.4555ms
            var start = Stopwatch.GetTimestamp();
            // The increment is an argument, so it runs whether or not Trace is enabled. This keeps
            // it paired with the decrement in the finally block.
            logger.LogTrace("[{Requests}]+{Ip} {Method} {Scheme}://{Host}{PathBase}{Path}{QueryString} - {ContentType} {ContentLength}",
                Interlocked.Increment(ref activeRequests),
                ip,
                request.Method,
                request.Scheme,
                request.Host,
                request.PathBase,
                requestPath,
                logQuery,
                EscapedValueOrEmptyMarker(request.ContentType),
                ValueOrEmptyMarker(request.ContentLength));

            try
            {
                await this.next(context);
            }
            finally
            {
                var reply = context.Response;

                // Measured in finally, so requests that throw still get an end entry and the
                // counter is always decremented.
                var elapsedMs = Stopwatch.GetElapsedTime(start, Stopwatch.GetTimestamp());
                logger.LogInformation("[{Requests}]-{Ip} {Method} {Scheme}://{Host}{PathBase}{Path}{QueryString} - {StatusCode} {ContentLength} {ContentType)} {Elapsed}ms",
                    Interlocked.Decrement(ref activeRequests),
                    ip, request.Method, request.Scheme, request.Host, request.PathBase, requestPath, logQuery,
                    reply.StatusCode.ToString(CultureInfo.InvariantCulture), ValueOrEmptyMarker(reply.ContentLength), EscapedValueOrEmptyMarker(reply.ContentType),
                    elapsedMs.TotalMilliseconds.ToString("0.0000", CultureInfo.InvariantCulture));
            }
        }
    }
}
