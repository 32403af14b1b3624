/*
 * Fetches three things from the vendor's online services in the background: the domain suffix
 * list, the public IP address and the voice prompt sets. Each fetch is a task started by a Start
 * method and stored in a field. Callers poll the completion flags, then read the result
 * properties, which block on the task and rethrow its failure; reading before the matching Start
 * call finds the field null. Creating the public domain name and waiting for it are delegated to a
 * new IpUpdater.ErpService per call. All three fetches share one retry loop driven by the config's
 * retry count and delay.
 */
using IpUpdater;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Linq;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PostInstall;

public class ErpService(IHttpClientFactory httpClientFactory, IInstallConfig config, ILogger<ErpService> logger) : IErpService
{
    private Task<FqdnDomain[]> _fqdnRequestTask;
    private Task<IPAddress> _externalIpTask;
    private Task<Promptset[]> _prompsetsTask;

    /// <summary>
    /// Task.Result blocks until the fetch finishes and wraps any failure in AggregateException.
    /// </summary>
    public FqdnDomain[] DnsSuffixes => _fqdnRequestTask.Result;
    public Promptset[] Promptsets => _prompsetsTask.Result;

    public IPAddress ExternalIp
    {
        get
        {
            // Only cancellation, such as an HTTP client timeout, is turned into
            // ExternalIpReceivingException, whether it arrives directly or wrapped by Result.
            // Other failures, including an unparsable reply, surface as AggregateException.
            try
            {
                return _externalIpTask.Result;
            }
            catch (TaskCanceledException e)
            {
                logger.LogInformation(e, "Error receiving external IP");
                throw new ExternalIpReceivingException(e.Message, e);
            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException)
            {
                logger.LogInformation(e, "Error receiving external IP");
                throw new ExternalIpReceivingException(e.Message, e);
            }
        }
    }

    public bool FqdnRequestCompleted => _fqdnRequestTask.IsCompleted;
    public bool ExternalIpRecived => _externalIpTask.IsCompleted;
    public bool PrompsetsRequestCompleted => _prompsetsTask.IsCompleted;

    /// <summary>
    /// Calling again replaces the stored task, so later reads see only the newest request while an
    /// earlier one keeps running unobserved.
    /// </summary>
    public void StartFqdnNamesRequest(bool retry)
    {
        _fqdnRequestTask = StartFqdnNamesRequestInternal(retry);
    }

    public void StartExternalIpRequest(bool retry)
    {
        _externalIpTask = StartExternalIpRequestInternal(retry);
    }

    public void StartPromptsetsRequest(bool retry)
    {
        _prompsetsTask = StartPromptsetsRequestInternal(retry);
    }

    /// <summary>
    /// All three requests run concurrently; none of them awaits the others.
    /// </summary>
    public void StartRequests(bool retry)
    {
        StartFqdnNamesRequest(retry);
        StartExternalIpRequest(retry);
        StartPromptsetsRequest(retry);
    }

    public async Task<PostCreateFqdnResponse> PostCreateFqdnRequest(
        string externalFqdn,
        FqdnDomain fqdnDomain,
        IPAddress publicIp,
        string licenseKey,
        bool skipPorts,
        byte[] certificateSignedRequest,
        bool isPassiveFailoverMode,
        string customFqdn,
        ushort sipPort,
        ushort tunnelPort,
        ushort? httpPort,
        ushort? httpsPort,
        bool enableDnsHelper,
        Action<string, TimeSpan> errorCallback,
        Action retryCallback)
    {
        var service = new IpUpdater.ErpService(logger, httpClientFactory);
        // When skipPorts is set, the port properties stay unset and the flag is also passed on
        // with the request.
        if (skipPorts is false)
        {
            service.SipUdpPort = sipPort;
            service.SipTcpPort = sipPort;
            service.TunnelTcpPort = tunnelPort;
            service.HttpPort = httpPort;
            service.HttpsPort = httpsPort;
        }

        // A null domain falls back to the default domain's code. A null public IP is passed as
        // null rather than as a string.
        var fqdnDomainCode = fqdnDomain?.Code ?? config.DefaultFqdnDomain.Code;

        return await service.PostCreateFqdnRequest(
            externalFqdn,
            fqdnDomainCode,
            publicIp?.ToString(),
            licenseKey,
            certificateSignedRequest,
            customFqdn,
            skipPorts,
            isPassiveFailoverMode,
            enableDnsHelper,
            errorCallback,
            retryCallback);
    }

    public async Task<FqdnCreationResult> WaitForFqdnCreation(PostCreateFqdnResponse parameters, Action<string, string> changeStatusCallback)
    {
        // A new service instance per call shares no state with PostCreateFqdnRequest beyond the
        // response passed in.
        var service = new IpUpdater.ErpService(logger, httpClientFactory);
        return await service.WaitForFqdnCreation(parameters, changeStatusCallback);
    }

    private async Task<Promptset[]> StartPromptsetsRequestInternal(bool retry)
    {
        try
        {
            string response = null;
            var tryNumber = 0;
            // A null response means nothing has been fetched yet. Each pass creates a client, and
            // any failure lands in the outer catch, which counts it.
            while (response == null)
            {
                try
                {
                    using var httpClient = httpClientFactory.CreateClient();
                    try
                    {
                        response = await httpClient.GetStringAsync(config.PrompsetsDownloadsUri);
                    }
                    catch (HttpRequestException e)
                    {
                        logger.LogInformation(e, "Promptsets receiving: exception");
                        throw new PrompsetsReceivingException(e.Message, e);
                    }
                    catch (TaskCanceledException e)
                    {
                        logger.LogInformation("Promptsets receiving: TaskCanceledException");
                        throw new PrompsetsReceivingException(e.Message, e);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogInformation(ex, "Promptsets receiving: exception");
                    tryNumber++;
                    logger.LogInformation("Retry count {Count} / {Total}", tryNumber, config.CallErpRetryCount);
                    // Without retry the first failure is rethrown. With retry the count climbs to
                    // CallErpRetryCount + 1 before the last exception escapes, with
                    // CallErpRetryTimeout waited between attempts.
                    if (!retry || tryNumber > config.CallErpRetryCount)
                        throw;
                    else await Task.Delay(config.CallErpRetryTimeout);
                }
            }

            try
            {
                // Each child of the root element becomes one prompt set, with its element name as
                // Code, its text as Name and its languageid attribute as Id. An element without
                // languageid throws from .Value and reaches the outer handler.
                var result = SafeXDocument.Parse(response).Root.Elements()
                    .Select(e => new Promptset { Code = e.Name.LocalName, Name = e.Value, Id = e.Attribute("languageid").Value })
                    .ToArray();
                return result;
            }
            catch (System.Xml.XmlException e)
            {
                logger.LogInformation(e, "Promptsets receiving: parsing exception");
                throw new PrompsetsReceivingException(e.Message, e);
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Promptsets receiving: general exception");
            throw;
        }
    }

    private async Task<FqdnDomain[]> StartFqdnNamesRequestInternal(bool retry)
    {
        string response = null;
        var tryNumber = 0;
        while (response == null)
        {
            try
            {
                using var httpClient = httpClientFactory.CreateClient();
                logger.LogInformation("FQDN domain names: request from url: `{Url}`", config.FqdnDnsNamesUrl);
                // Asks for JSON explicitly, since the body is read below as a JSON array of domain
                // objects.
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                try
                {
                    response = await httpClient.GetStringAsync(config.FqdnDnsNamesUrl);
                }
                catch (HttpRequestException e)
                {
                    logger.LogInformation(e, "FQDN domain names: receiving exception");
                    throw new FqdnDnsSuffixesRecivingException(e.Message, e);
                }
                catch (TaskCanceledException e)
                {
                    logger.LogInformation("FQDN domain names: TaskCanceledException");
                    throw new FqdnDnsSuffixesRecivingException(e.Message, e);
                }
            }
            catch (Exception ex)
            {
                logger.LogInformation(ex, "FQDN domain names: receiving exception");
                tryNumber++;
                logger.LogInformation("Retry count {Count} / {Total}", tryNumber, config.CallErpRetryCount);
                if (!retry || tryNumber > config.CallErpRetryCount)
                    throw;
                else await Task.Delay(config.CallErpRetryTimeout);
            }
        }

        JArray data;
        try
        {
            // Only malformed JSON is mapped here, and the cast requires the top level to be an
            // array.
            data = (JArray)JsonConvert.DeserializeObject(response);
        }
        catch (JsonReaderException e)
        {
            logger.LogInformation(e, "FQDN domain names: parsing exception");
            throw new FqdnDnsSuffixesRecivingException(string.Format(CultureInfo.InvariantCulture, Strings.Get("ERROR_RECIVING_DNS_SUFFIXES"),
                Strings.Get("UNEXPECTED_SERVER_RESPONSE")), e);
        }

        var items = new List<FqdnDomain>();
        foreach (JToken o in data)
        {
            // The domain field is the one required value, so a missing or empty one rejects the
            // whole list. The other fields are taken as given: {"domain":"x","code":"eu"} yields a
            // domain with a null title and group.
            var name = o.Value<string>("domain");
            if (string.IsNullOrEmpty(name))
            {
                logger.LogInformation("FQDN domain names: invalid name `{Name}` in `{Response}`", name, response);
                throw new FqdnDnsSuffixesRecivingException(string.Format(CultureInfo.InvariantCulture, Strings.Get("ERROR_RECIVING_DNS_SUFFIXES") ,
                    Strings.Get("UNEXPECTED_SERVER_RESPONSE")));
            }
            var code = o.Value<string>("code");
            var title = o.Value<string>("name");
            var group = o.Value<string>("group");
            var allowedToNewRegistrations = o.Value<bool>("allowedToNewRegistrations");
            items.Add(new FqdnDomain(code, title, name, group, allowedToNewRegistrations));
        }

        return items.ToArray();
    }

    private async Task<IPAddress> StartExternalIpRequestInternal(bool retry)
    {
        string response = null;
        var tryNumber = 0;
        while (response == null)
        {
            try
            {
                // This loop has no separate cancellation handler, so a timeout reaches the outer
                // catch and is retried the same way.
                using var httpClient = httpClientFactory.CreateClient();
                logger.LogInformation("ExternalIpRequest: request from URL: `{Url}`", config.ExternalIpUrl.ToString());
                try
                {
                    response = await httpClient.GetStringAsync(config.ExternalIpUrl);
                }
                catch (HttpRequestException e)
                {
                    logger.LogInformation(e, "ExternalIpRequest: exception");
                    throw new ExternalIpReceivingException(e.Message, e);
                }
            }
            catch (Exception ex)
            {
                logger.LogInformation(ex, "ExternalIpRequest: exception");
                tryNumber++;
                logger.LogInformation("Retry count {Count} / {Total}", tryNumber, config.CallErpRetryCount);
                if (!retry || tryNumber > config.CallErpRetryCount)
                    throw;
                else await Task.Delay(config.CallErpRetryTimeout);
            }
        }

        logger.LogInformation("ExternalIpRequest: received: `{Response}`", response);
        if (IPAddress.TryParse(response, out var ip))
        {
            return ip;
        }
        logger.LogInformation("ExternalIpRequest: can't parsing response to IPAddress`");
        {
            throw new ExternalIpReceivingException(string.Format(CultureInfo.InvariantCulture, Strings.Get("INVALID_EXTERNAL_IP_ADDRESS"), response), null); ;
        }
    }
}

/// <summary>
/// Thrown for a failed public-IP fetch or an unparsable reply; the ExternalIp getter also wraps
/// cancellations in it.
/// </summary>
public class ExternalIpReceivingException : Exception
{
    public ExternalIpReceivingException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public class FqdnDnsSuffixesRecivingException : Exception
{
    public FqdnDnsSuffixesRecivingException(string message) : base(message)
    {
    }

    public FqdnDnsSuffixesRecivingException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public class GetResellerException : Exception
{
    public GetResellerException(string message) : base(message)
    {
    }

    public GetResellerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public class PrompsetsReceivingException : Exception
{
    public PrompsetsReceivingException(string message) : base(message)
    {
    }

    public PrompsetsReceivingException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
