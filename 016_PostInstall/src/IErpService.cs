/*
 * Contract for the ERP requests the wizard needs. The Start methods begin fetching domain
 * suffixes, the external IP and prompt sets, and the matching flags and properties expose their
 * state and results. Creating a domain posts the request details with callbacks for errors and
 * retries. The returned response is then passed to WaitForFqdnCreation, which reports status
 * changes until the domain is created.
 */
namespace PostInstall;

using IpUpdater;
using System;
using System.Net;
using System.Threading.Tasks;

public interface IErpService
{
    void StartRequests(bool retry);

    /// <summary>
    /// Starts getting the list of fqdn records
    /// </summary>
    void StartFqdnNamesRequest(bool retry);

    /// <summary>
    /// Starts getting the external IP address
    /// </summary>
    void StartExternalIpRequest(bool retry);

    /// <summary>
    /// Starts getting the promptsets
    /// </summary>
    void StartPromptsetsRequest(bool retry);

    bool FqdnRequestCompleted { get; }

    bool ExternalIpRecived { get; }

    bool PrompsetsRequestCompleted { get; }

    FqdnDomain[] DnsSuffixes { get; }

    IPAddress? ExternalIp { get; }

    Promptset[] Promptsets { get; }

    Task<PostCreateFqdnResponse> PostCreateFqdnRequest(
        string externalFqdn, 
        FqdnDomain fqdnDomain, 
        IPAddress publicIp, 
        string licenseKey, 
        bool skipPorts, 
        byte[]? certificateSignedRequest, 
        bool isPassiveFailoverMode, 
        string customFqdn, 
        UInt16 sipPort, 
        UInt16 tunnelPort, 
        UInt16? httpPort, 
        UInt16? httpsPort, 
        bool enableDnsHelper,
        Action<string, TimeSpan> errorCallback, 
        Action retryCallback);

    /// <summary>
    /// Waits until ERP sets the destination (BRIVOLIA SBC service) for the generated FQDN 
    /// </summary>
    /// <returns></returns>
    Task<FqdnCreationResult> WaitForFqdnCreation(PostCreateFqdnResponse parameters, Action<string, string> changeStatusCallback);
}
