/*
 * Provisions trunks through the provider's REST API (the Twilio package): lists the account's
 * numbers; creates an elastic SIP trunk, moves the chosen numbers onto it, and makes the phone
 * system's line for it (host the trunk's domain, the numbers as DIDs). The API's address is the
 * package's own unless the TWILIO_URL_OVERRIDE parameter names another.
 */
using SOLLAVEX.Configuration;
using Twilio.Clients;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Rest.Trunking.V1;

namespace _BRIVOLIA.Integration.Trunks.Twilio;

public class TwilioTrunkService(IPhoneSystem phoneSystem) : ITwilioTrunkService
{
    private TwilioRestClient Client(string accountSid, string apiKey)
    {
        var overrideUrl = phoneSystem.GetParameterValue("TWILIO_URL_OVERRIDE");
        var http = string.IsNullOrEmpty(overrideUrl)
            ? new System.Net.Http.HttpClient()
            : new System.Net.Http.HttpClient(new RedirectHandler(new Uri(overrideUrl)));
        return new TwilioRestClient(accountSid, apiKey, accountSid, httpClient: new global::Twilio.Http.SystemNetHttpClient(http));
    }

    public async Task<IEnumerable<IncomingPhoneNumberResource>> GetPhoneNumbers(string accountSid, string apiKey)
    {
        return await IncomingPhoneNumberResource.ReadAsync(client: Client(accountSid, apiKey));
    }

    public async Task<CreatedTrunk> CreateTrunk(string trunkNumber, string accountSid, string apiKey, string name, TrunkNumberType[] numbers)
    {
        var client = Client(accountSid, apiKey);
        var trunk = await TrunkResource.CreateAsync(friendlyName: name, client: client);
        var dids = new List<string>();
        foreach (var number in numbers)
        {
            var attached = await global::Twilio.Rest.Trunking.V1.Trunk.PhoneNumberResource.CreateAsync(trunk.Sid, number.Sid, client: client);
            dids.Add($"{attached.PhoneNumber}");
        }

        using var tenant = phoneSystem.GetTenant();
        var provider = phoneSystem.CreateVoipProvider();
        provider.Host = trunk.DomainName;
        var line = tenant.CreateExternalLine(provider, trunkNumber);
        line.DIDNumbers = string.Join(":", dids);
        return new CreatedTrunk(line);
    }

    /// <summary>Sends the package's requests to another address, path and query kept.</summary>
    private sealed class RedirectHandler(Uri baseUri) : System.Net.Http.DelegatingHandler(new System.Net.Http.HttpClientHandler())
    {
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(baseUri, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
