/*
 * Serves a requested provisioning file to a desk phone, or records the miss when the file is not
 * found. ExecuteResultAsync presets a 404 status. GetFileAsync then asks the provisioning service
 * for the file: if it gets one, WriteContent streams it and switches the status to 200; if not, it
 * logs the miss and may pass it to CountFailure. CountFailure keeps one table per process, guarded
 * by a lock, that maps each client address to the MAC-named links it recently failed to get. Once
 * an address has missed too many distinct links within the ban window, it is blocked.
 */
using _BRIVOLIA.Provisioning;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Results
{
    public class ProvisioningActionResult(ILogger<ProvisioningActionResult> logger, IPhoneSystem ps, IProvisioning provisioning, IBlackListManager blackList, string? remoteIp) : IActionResult
    {
        /// <summary>
        /// Content types are looked up by exact extension, and the dictionary uses the default
        /// case-sensitive comparer. Any other extension, such as ".PNG", is sent as
        /// application/octet-stream.
        /// </summary>
        internal static readonly Dictionary<string, string> _extMap = new()
        {
            { ".png", "image/png" },
            { ".bmp", "image/bmp" },
            { ".jpg", "image/jpeg" },
            { ".xml", "text/xml" },
            { ".3cxconfig", "text/xml" },
            { ".aspx", "text/xml" }
        };

        /// <summary>
        /// Every instance shares this table, which maps a client address to its missed links and
        /// the time each one expires. A link counts once no matter how often it is requested,
        /// because a repeat request only moves its expiry forward.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, DateTime>> _failedLinks = new();

        /// <summary>
        /// The empty string lets names with no extension, such as "/001122aabbcc", count as config
        /// files when they carry a MAC.
        /// </summary>
        private static readonly HashSet<string> ConfigExtensions = new() { "", ".cfg", ".cnf", ".txt", ".xml" };

        private ILogger<ProvisioningActionResult> _logger = logger;
        private IPhoneSystem _phoneSystem = ps;
        private IProvisioning _provisioning = provisioning;
        private IBlackListManager _blackList = blackList;
        private string? _remoteIp = remoteIp;

        /// <summary>
        /// Read from the phone system on every access. A missing or non-numeric value falls back to
        /// 500 distinct links.
        /// </summary>
        private int TooManyFailedLinks => int.TryParse(_phoneSystem.GetParameterValue("PRV_BAN_THRESHOLD"), out var value) ? value : 500;

        /// <summary>
        /// Minutes that a missed link stays counted; the same value is used as the block duration.
        /// Falls back to 15.
        /// </summary>
        private int BlackListPeriod => int.TryParse(_phoneSystem.GetParameterValue("PRV_BAN_MINUTES"), out var value) ? value : 15;

        public async Task ExecuteResultAsync(ActionContext actionContext)
        {
            var context = actionContext.HttpContext;

            // Preset so that a rejected path or a file the provider does not return leaves the
            // response at 404. Only WriteContent sets 200.
            context.Response.StatusCode = 404;

            await GetFileAsync(context);
        }

        private async Task GetFileAsync(HttpContext context)
        {
            // Decoded first, so the sub-path check and the provider both see the unescaped name.
            var file = Uri.UnescapeDataString((string)context.Request.Path);

            // Substring(1) drops the leading slash. A path that fails the check gets an empty 404.
            if (!Utilities.IsValidSubPath(file.Substring(1)))
            {
                return;
            }

            _logger.LogTrace("PRV: file={File}", file);

            var (content, countFailure, attachment) = _provisioning.GetFile(file, _remoteIp);

            if (content != null)
            {
                // The content is disposed once writing finishes, including when writing throws.
                using (content)
                {
                    if (attachment != null)
                    {
                        var disposition = new ContentDispositionHeaderValue("attachment");
                        // The whole requested path is used as the download file name.
                        disposition.SetHttpFileName(file);
                        context.Response.Headers[HeaderNames.ContentDisposition] = disposition.ToString();
                    }

                    await WriteContent(file, content, context.Response);
                }
            }
            else
            {
                // A missing config file named by MAC is reported as a log event with the address
                // and path, whether or not the provider asks for the failure to be counted.
                if (IsConfigFile(file))
                {
                    _phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Information, "Web Manager", 30040, new[] { _remoteIp, file }, false);
                }

                if (countFailure)
                {
                    CountFailure(context, _remoteIp, file);
                }
            }
        }

        private static bool IsConfigFile(string file)
        {
            return ConfigExtensions.Contains(Path.GetExtension(file)) && FilenameContainsMAC(file);
        }

        private void CountFailure(HttpContext httpContext, string? ip, string link)
        {
            _logger.LogInformation("PRV: error getting {Link} requested from {Ip}", link, ip);

            if (!FilenameContainsMAC(link))
            {
                return;
            }

            lock (_failedLinks)
            {
                var now = DateTime.UtcNow;

                if (!_failedLinks.TryGetValue(ip!, out var links))
                {
                    _failedLinks[ip!] = links = new Dictionary<string, DateTime>();
                }

                // Entries whose expiry has passed are dropped before counting, so only misses from
                // the last BlackListPeriod minutes remain.
                var expired = links.Where(x => x.Value < now).Select(x => x.Key).ToArray();
                foreach (var key in expired)
                {
                    links.Remove(key);
                }

                var period = TimeSpan.FromMinutes(BlackListPeriod);
                links[link] = now.Add(period);

                _logger.LogTrace("PRV: expired {Length}, remains {Count}", expired.Length, links.Count);

                // Worked example with the defaults: the 500th distinct MAC-named link missed
                // within 15 minutes blocks the address for 15 minutes. Every further distinct miss
                // while the count stays at 500 or more calls BlockIP again.
                if (links.Count >= TooManyFailedLinks)
                {
                    _logger.LogInformation("PRV: blacklisting {Ip} - too many invalid links requested", ip);
                    _blackList.BlockIP(ip, httpContext.Request.Headers.UserAgent.ToString(), "Blocked for too many invalid links requested", SOLLAVEXEventSource.Provisioning, period);
                }
            }
        }

        /// <summary>
        /// Worked example: "/cfg001122AABBCC.xml" is lowercased to "cfg001122aabbcc", and the "cfg"
        /// prefix is stripped to give "001122aabbcc". Those 12 characters are checked by
        /// IsValidMAC. Any text after the first 12 characters is ignored.
        /// </summary>
        private static bool FilenameContainsMAC(string link)
        {
            var name = Path.GetFileNameWithoutExtension(link).ToLowerInvariant();

            if (name.StartsWith("cfg", StringComparison.Ordinal))
            {
                name = name.Substring(3);
            }

            if (name.Length < 12)
            {
                return false;
            }

            return GenericValidators.IsValidMAC(name.Substring(0, 12));
        }

        public static async Task WriteContent(string file, ProvisioningContent content, HttpResponse response)
        {
            response.StatusCode = 200;

            response.ContentType = _extMap.TryGetValue(Path.GetExtension(file), out var contentType)
                ? contentType
                : "application/octet-stream";

            response.ContentLength = content.Length;

            // Empty content skips the copy, because CopyToAsync rejects a buffer size of zero.
            // Otherwise the buffer is capped at 64 KiB; for example, a 1000-byte file uses a
            // 1000-byte buffer.
            if (content.Length > 0L)
            {
                await content.Data.CopyToAsync(response.Body, (int)Math.Min(65536L, content.Length));
            }

            await response.Body.FlushAsync();
        }
    }
}
