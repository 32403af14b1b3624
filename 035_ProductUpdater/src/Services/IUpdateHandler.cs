/*
 * Contract for loading named files in three forms: text with a chosen Accept header, a parsed
 * XDocument, or binary data saved to a target. It also exposes the base address and the
 * directories the handler uses.
 */
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ProductUpdater.Services
{
    public interface IUpdateHandler
    {
        System.Uri BaseAddress { get; }
        string LocalTemplateDir { get; }
        string HttpDir { get; }
        Task<string> LoadFileAsync(string relativeName, MediaTypeWithQualityHeaderValue acceptHeader, CancellationToken cancellationToken);
        Task<XDocument> LoadXmlAsync(string relativeName, CancellationToken cancellationToken);
        /// <summary>
        /// md5hash defaults to null and chunk to 65536 (64 × 1024), so callers may leave out both.
        /// </summary>
        Task LoadBinaryFileAsync(string relativeName, string target, CancellationToken cancellationToken, string md5hash = null, int chunk = 65536);
    }
}
