/*
 * Supplies HTTP clients for scenario requests, given a settable processing context.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Integration.Crm.Engine
{
    internal interface IHttpClientProvider
    {
        ProcessingContext Context { get; set; }

        Task<HttpClient> Create(CancellationToken token);
    }
}
