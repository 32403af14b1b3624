/*
 * Queues addresses for reporting to a remote reputation endpoint and sends each one as a form POST
 * in the background. PostForBlacklist picks the address and optional user agent out of an event's
 * parameters and hands them to a private method. That method posts a BlackListItem into a bounded
 * ActionBlock, whose delegate builds a fresh client for each item and sends it. Callers never wait
 * on the network and never see send failures.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks.Dataflow;
using GenericUtilsNet;

namespace _torreLin.RED;

public record BlackListItem(string Ip, string Ua);

internal class BlacklistNotifier
{
    /// <summary>
    /// Holds at most 100 waiting items, and up to five sends run at once. When the block is full,
    /// Post returns false and the item is dropped.
    /// </summary>
    private readonly ActionBlock<BlackListItem> Queue;

    public BlacklistNotifier(IHttpClientFactory httpClientFactory)
    {

        Queue = new ActionBlock<BlackListItem>(
            async item =>
            {
                // Any exception ends only the current item, so the block keeps processing later
                // posts.
                try
                {
                    // DONT STORE IT IN A FIELD. IT WILL KEEP THE OLD DNS ENTRY UNTIL OUR SERVICE STOPS
                    using var client = httpClientFactory.CreateClient();
                    // The client's default agent is cleared so that only the product header set on
                    // the request goes out.
                    client.DefaultRequestHeaders.UserAgent.Clear();

                    using var request = new HttpRequestMessage(HttpMethod.Post, "https://pbxservices.example/v1/red");
                    request.Headers.UserAgent.Add(new ProductInfoHeaderValue("BRIVOLIA-RED", StaticVersion.FileVersion.ToString()));

                    var data = new Dictionary<string, string> { { "ip", item.Ip } };

                    // The ua field is left out for a null or empty agent and is cut to 255
                    // characters otherwise.
                    if (!string.IsNullOrEmpty(item.Ua))
                        data.Add("ua", Utilities.MaxLen(item.Ua, 255));

                    request.Content = new FormUrlEncodedContent(data);

                    using var response = await client.SendAsync(request);
                }
                catch (Exception)
                {
                }
            },
            new ExecutionDataflowBlockOptions
            {
                BoundedCapacity = 100, // somewhat useless but nonetheless, we want to cap the queue size we accept
                MaxDegreeOfParallelism = 5 // limit the amont of concurrent executions ongoing
            });
    }


    void ErrorEventNotifier_BlackListed(string ip, string? userAgent)
    {
        this.Queue.Post(new BlackListItem(ip, userAgent));
    } // func              


    public void PostForBlacklist(int evtId, string[] prms)
    {
        // Event 12290 carries the agent at index 4 and 12292 at index 2, and shorter arrays report
        // no agent. In both cases prms[0] must exist.
        if (evtId == 12290)
        {
            var ip = prms[0];
            var ua = prms.Length > 4 ? prms[4] : null;
            ErrorEventNotifier_BlackListed(ip, ua);
        }
        else if (evtId == 12292)
        {
            var ip = prms[0];
            var ua = prms.Length > 2 ? prms[2] : null;
            ErrorEventNotifier_BlackListed(ip, ua);
        } // if  
    } // proc      
} // class
