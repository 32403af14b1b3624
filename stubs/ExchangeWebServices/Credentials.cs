/*
 * Stand-in for the Exchange web services client: credentials and impersonation. WebCredentials
 * become the HTTP handler's network credentials (the server's challenge picks Basic or NTLM);
 * ImpersonatedUserId becomes the ExchangeImpersonation SOAP header.
 */
using System.Net;

namespace Microsoft.Exchange.WebServices.Data;

public abstract class ExchangeCredentials
{
    internal abstract ICredentials ToNetworkCredentials();
}

public sealed class WebCredentials : ExchangeCredentials
{
    private readonly NetworkCredential credential;

    public WebCredentials(string username, string password)
    {
        credential = new NetworkCredential(username, password);
    }

    internal override ICredentials ToNetworkCredentials() => credential;
}

public sealed class ImpersonatedUserId
{
    public ImpersonatedUserId(ConnectingIdType idType, string id)
    {
        IdType = idType;
        Id = id;
    }

    public ConnectingIdType IdType { get; }

    public string Id { get; }
}

public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
