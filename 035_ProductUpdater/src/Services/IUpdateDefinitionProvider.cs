/*
 * Contract for downloading an update definition as a string, given a base address, relative name,
 * Accept header and cancellation token.
 */
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Services
{
    public interface IUpdateDefinitionProvider
    {
        Task<string> Download(Uri baseAddress, string relativeName, MediaTypeWithQualityHeaderValue acceptHeader, CancellationToken cancellationToken);
    }
}
