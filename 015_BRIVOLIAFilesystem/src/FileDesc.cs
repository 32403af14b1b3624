/*
 * Records describing a listed file and optional byte-range settings for downloads.
 */
using System.Net.Http.Headers;

namespace _BRIVOLIA.Filesystem
{
    public record DownloadOptions(RangeHeaderValue? Range = null);
    public record FileDesc(string Filename, DateTimeOffset CreatedDateTime, long Size, string? DirectDownloadLink = null);
}
