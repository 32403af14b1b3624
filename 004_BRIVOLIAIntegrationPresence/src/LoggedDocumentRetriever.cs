/*
 * Fetches a document over HTTP with a factory-made HttpClient, handing the request to
 * HttpDocumentRetriever.
 */
using Microsoft.IdentityModel.Protocols;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.Integration.Presence;

class LoggedDocumentRetriever(System.Net.Http.IHttpClientFactory httpClientFactory) : IDocumentRetriever
{
    public async Task<string> GetDocumentAsync(string address, CancellationToken cancel)
    {
        // Each fetch gets its own client, which is disposed when the fetch ends.
        using var client = httpClientFactory.CreateClient();
        return await new HttpDocumentRetriever(client).GetDocumentAsync(address, cancel);
    }
}
