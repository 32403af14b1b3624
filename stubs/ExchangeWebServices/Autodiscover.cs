/*
 * Stand-in for the Exchange web services client's autodiscover: asks the mail domain's
 * autodiscover addresses (https://<domain>/autodiscover/autodiscover.xml, then
 * https://autodiscover.<domain>/...) with a POX request for the mailbox and takes the EWS address of
 * the EXCH/EXPR protocol; a redirection is followed only when the caller's callback accepts it.
 */
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace Microsoft.Exchange.WebServices.Autodiscover;

public sealed class AutodiscoverLocalException : Exception
{
    public AutodiscoverLocalException(string message) : base(message)
    {
    }
}

public sealed class AutodiscoverService
{
    private static readonly XNamespace Request = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
    private static readonly XNamespace Response = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";
    private const int MaxRedirections = 10;
    private readonly ExchangeService service;

    public AutodiscoverService(ExchangeService service)
    {
        this.service = service;
    }

    public Uri GetEwsUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrl)
    {
        var domain = emailAddress?.Split('@').LastOrDefault();
        if (string.IsNullOrEmpty(domain) || !emailAddress.Contains('@'))
        {
            throw new AutodiscoverLocalException("The e-mail address holds no domain.");
        }
        // This stub tries only these two HTTPS addresses, each with a POX POST. The Exchange
        // client also tries an HTTP redirect lookup on autodiscover.<domain> and a DNS SRV record
        // before it gives up.
        foreach (var candidate in new[] { $"https://{domain}/autodiscover/autodiscover.xml", $"https://autodiscover.{domain}/autodiscover/autodiscover.xml" })
        {
            try
            {
                if (Ask(new Uri(candidate), emailAddress, validateRedirectionUrl) is { } url)
                {
                    return url;
                }
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException)
            {
            }
        }
        throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
    }

    private Uri Ask(Uri address, string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrl)
    {
        using var client = service.CreateHttpClient(TimeSpan.FromMilliseconds(service.Timeout));
        for (var i = 0; i < MaxRedirections; i++)
        {
            var body = new XElement(Request + "Autodiscover",
                new XElement(Request + "Request",
                    new XElement(Request + "EMailAddress", emailAddress),
                    new XElement(Request + "AcceptableResponseSchema", Response.NamespaceName)));
            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = new StringContent(body.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            using var response = client.SendAsync(request).GetAwaiter().GetResult();
            if (response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found or HttpStatusCode.MovedPermanently or HttpStatusCode.TemporaryRedirect)
            {
                var location = response.Headers.Location;
                if (location == null || validateRedirectionUrl == null || !validateRedirectionUrl(location.ToString()))
                {
                    return null;
                }
                address = location.IsAbsoluteUri ? location : new Uri(address, location);
                continue;
            }
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var answer = XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var account = answer.Descendants().FirstOrDefault(e => e.Name.LocalName == "Account");
            if (account?.Elements().FirstOrDefault(e => e.Name.LocalName == "Action")?.Value == "redirectUrl")
            {
                var redirect = account.Elements().First(e => e.Name.LocalName == "RedirectUrl").Value;
                if (validateRedirectionUrl == null || !validateRedirectionUrl(redirect))
                {
                    return null;
                }
                address = new Uri(redirect);
                continue;
            }
            var ews = account?.Elements().Where(e => e.Name.LocalName == "Protocol")
                .Where(p => p.Elements().Any(e => e.Name.LocalName == "Type" && e.Value is "EXCH" or "EXPR"))
                .SelectMany(p => p.Elements().Where(e => e.Name.LocalName == "EwsUrl"))
                .Select(e => e.Value)
                .FirstOrDefault();
            return ews == null ? null : new Uri(ews);
        }
        return null;
    }
}
