/*
 * Builds a JSON request for a public domain name and certificate, posts it to the activation
 * service with up to five tries, then polls the service with the returned request id and key until
 * it reports COMPLETED or ERROR, or the allowed time runs out. Callers normally use
 * FqdnCreationRequest, which chains PostCreateFqdnRequest and WaitForFqdnCreation and turns every
 * FqdnGenerationException into a failed FqdnCreationResult. The port properties are shared state
 * read while the request body is built, so set them before posting. Transport, parsing, status and
 * cancellation failures are converted into FqdnGenerationException so one catch can handle them.
 */
using IniParser.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IpUpdater
{
    public class ErpService
    {
        private readonly ILogger _logger;
        private readonly IHttpClientFactory _httpClientFactory;

        public ErpService(ILogger logger, IHttpClientFactory httpClientFactory)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            // These defaults apply when the caller sets no ports; HttpPort and HttpsPort stay null
            // and are then written into the request as JSON nulls unless skipPorts is set.
            SipUdpPort = 5060;
            SipTcpPort = 5060;
            TunnelTcpPort = 5090;
        }

        public ushort SipUdpPort { get; set; }
        public ushort SipTcpPort { get; set; }
        public ushort TunnelTcpPort { get; set; }

        /// <summary>
        /// Always one above SipTcpPort and not settable on its own, so with the default 5060 the
        /// request carries 5061.
        /// </summary>
        public ushort TlsTcpPort => (ushort)(SipTcpPort + 1);
        public ushort? HttpPort { get; set; }
        public ushort? HttpsPort { get; set; }

        /// <summary>
        /// Turns a host name into one label without dots. With three or more labels it joins the
        /// first two, otherwise it drops every dot: "pbx.example.com" gives "pbxexample", "a.b.c.d"
        /// gives "ab" and "example.com" gives "examplecom". Empty parts from doubled dots are
        /// removed first, and a null input throws.
        /// </summary>
        private string GetFqdnName(string sourceDomainName)
        {
            string[] parts = sourceDomainName.Split('.', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                return sourceDomainName.Replace(".", string.Empty);
            }

            return parts[0] + parts[1];
        }

        /// <summary>
        /// Sends one prepared JSON body, and passive failover mode switches to the Failover
        /// endpoint. Any reply other than 200 OK comes back as FqdnGenerationException of type
        /// OtherError. Transport, parse and cancellation errors are converted the same way, so the
        /// public overload's retry loop treats them all alike.
        /// </summary>
        private async Task<PostCreateFqdnResponse> PostCreateFqdnRequest(string requestBody, bool passiveFailoverMode)
        {
            var uri = new Uri("https://activate.pbxvendor.example/apiv2/FQDN");
            if (passiveFailoverMode)
            {
                uri = new Uri("https://activate.pbxvendor.example/apiv2/FQDN/Failover");
            }

            try
            {
                using HttpClient httpClient = _httpClientFactory.CreateClient();
                var sc = new StringContent(requestBody, Encoding.UTF8);
                // Replaces the text/plain type that StringContent sets by default, so the body is
                // sent as application/json.
                sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var response = await httpClient.PostAsync(uri, sc);

                // The body is read before the status check, but it is only deserialized on 200 OK.
                var responseString = await response.Content.ReadAsStringAsync();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new FqdnGenerationException(FqdnCreationResultType.OtherError, $"ERP return error status {response.StatusCode}");
                }

                return JsonConvert.DeserializeObject<PostCreateFqdnResponse>(responseString);
            }
            catch (HttpRequestException e)
            {
                _logger.LogInformation(e, "Error receiving FQDN Creation request");
                throw new FqdnGenerationException(FqdnCreationResultType.OtherError, e.Message, e);
            }
            catch (AggregateException e) when (e.InnerException is HttpRequestException ex)
            {
                _logger.LogInformation(ex, "Error receiving FQDN Creation request");
                throw new FqdnGenerationException(FqdnCreationResultType.OtherError, ex.Message, e);
            }
            catch (JsonReaderException e)
            {
                _logger.LogInformation(e, "Error parsing ERP response");
                throw new FqdnGenerationException(FqdnCreationResultType.OtherError, e.Message, e);
            }
            catch (AggregateException e) when (e.InnerException is JsonReaderException ex)
            {
                _logger.LogInformation(ex, "Error parsing ERP response");
                throw new FqdnGenerationException(FqdnCreationResultType.OtherError, ex.Message, e);
            }
            catch (TaskCanceledException e)
            {
                _logger.LogInformation(e, "Task was cancelled.");
                throw new FqdnGenerationException(FqdnCreationResultType.OtherError, e.Message, e);
            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException ex)
            {
                _logger.LogInformation(e, "Task was cancelled.");
                throw new FqdnGenerationException(FqdnCreationResultType.OtherError, ex.Message, e);
            }
        }

        /// <summary>
        /// Builds the request body once and posts it until it succeeds or five attempts have
        /// failed. The returned response carries the request id, key and timing that
        /// WaitForFqdnCreation needs next.
        /// </summary>
        public async Task<PostCreateFqdnResponse> PostCreateFqdnRequest(
            string externalFqdn,
            string fqdnDomainCode,
            string publicIp,
            string licenseKey,
            byte[] certificateSignedRequest,
            string customFqdn,
            bool skipPorts,
            bool passiveFailoverMode,
            bool enableDnsHelper,
            Action<string, TimeSpan> errorCallback,
            Action retryCallback)
        {
            // A null or empty domain code falls back to "eu".
            if (string.IsNullOrEmpty(fqdnDomainCode))
            {
                fqdnDomainCode = "eu";
            }

            externalFqdn = GetFqdnName(externalFqdn);
            int tries;
            PostCreateFqdnResponse getCreateFqdnResponse;

            JObject requestJson = new JObject();
            requestJson["name"] = externalFqdn;
            requestJson["domaincode"] = fqdnDomainCode;
            requestJson["custom_fqdn"] = customFqdn;

            // In passive failover mode the public IPv4 is never sent, and a null IP is left out as
            // well.
            if (!passiveFailoverMode && publicIp != null)
            {
                requestJson["ext_ipv4"] = publicIp;
            }
            if (!string.IsNullOrEmpty(licenseKey))
            {
                requestJson["licensekey"] = licenseKey;
            }

            requestJson["async"] = false;

            // With skipPorts set, none of the six port fields is written, so the service sees them
            // as absent rather than null.
            if (!skipPorts)
            {
                requestJson["sip_udp_port"] = SipUdpPort;
                requestJson["sip_tcp_port"] = SipTcpPort;
                requestJson["tunnel_tcp_port"] = TunnelTcpPort;
                requestJson["tls_tcp_port"] = TlsTcpPort;
                requestJson["http_port"] = HttpPort;
                requestJson["https_port"] = HttpsPort;
            }

            requestJson["Revision"] = "3";

            // Only the first local IPv6 address is sent, and ext_ipv6 is still present, as null,
            // when there is none or the address list is null.
            var ipService = new IpService(_logger);
            var ipResult = ipService.GetIpAddresses();

            requestJson["ext_ipv6"] = ipResult.IpAddresses?.FirstOrDefault(ips => ips.IsIpv6)?.IpAddress.ToString();
            if (enableDnsHelper)
            {
                // With the DNS helper on, every local IPv4 address is listed, and a null address
                // list becomes an empty array.
                requestJson["int_ipv4"] = new JArray(ipResult.IpAddresses?.Where(ip => !ip.IsIpv6).Select(ip => ip.IpAddress.ToString()).ToArray() ?? Array.Empty<string>());
            }

            if (certificateSignedRequest != null)
            {
                // The CSR bytes are decoded as ASCII and sent as a string field.
                requestJson["CSR"] = Encoding.ASCII.GetString(certificateSignedRequest);
            }

            // Serialized once, so every retry posts exactly the same body.
            string stringRequest = requestJson.ToString();

            // tries counts posts. After failures one to four, errorCallback gets the message and
            // the 30-second wait, then the loop waits and calls retryCallback. The fifth failure
            // is rethrown. The worst case is five posts and four waits, about two minutes plus
            // request time. Only FqdnGenerationException is retried, and any other exception
            // leaves at once.
            tries = 0;
            var retryTimeSpan = TimeSpan.FromSeconds(30);
            while (true)
            {
                tries++;

                try
                {
                    getCreateFqdnResponse = await PostCreateFqdnRequest(stringRequest, passiveFailoverMode);
                    break;
                }
                catch (FqdnGenerationException e)
                {
                    _logger.LogInformation(e, "Error calling ERP");

                    if (tries >= 5)
                    {
                        _logger.LogInformation("Count of tries more than {Value}. Rethrow exception.", 5);
                        throw;
                    }

                    errorCallback?.Invoke(e.Message, retryTimeSpan);
                }

                // Reached only after a failure, because success breaks out first; retryCallback
                // fires just before the next attempt.
                await Task.Delay(retryTimeSpan);
                retryCallback?.Invoke();
            }

            return getCreateFqdnResponse;
        }

        /// <summary>
        /// Polls the request by id and key. Each pass waits first, so the first check comes one
        /// interval after the call. It returns a successful result on COMPLETED. It throws
        /// FqdnGenerationException on ERROR, a 404, unreadable JSON, token cancellation during a
        /// request, or when the deadline passes.
        /// </summary>
        public async Task<FqdnCreationResult> WaitForFqdnCreation(PostCreateFqdnResponse parameters, Action<string, string> changeStatusCallback, CancellationToken token = default)
        {
            // A non-positive interval becomes 5 seconds. For example, TotalTimeFQDN 60 with an
            // interval of 10 gives about six checks before the deadline ends the loop.
            int timeBeforeChecksInSeconds = parameters.ClientCheckStatusIntervalInSeconds;
            if (timeBeforeChecksInSeconds <= 0)
            {
                timeBeforeChecksInSeconds = 5;
            }

            // The deadline is tested only at the top of the loop, so a pass that starts just
            // before it still waits and checks once more.
            DateTime endWaitTime = DateTime.Now.AddSeconds(parameters.TotalTimeFQDN);
            string status = null;

            while (DateTime.Now <= endWaitTime)
            {
                // The delay sits outside the try, so cancelling the token here ends the method
                // with the delay's own cancellation exception, which the catches below never see.
                await Task.Delay(timeBeforeChecksInSeconds * 1000, token);

                try
                {
                    using HttpClient httpClient = _httpClientFactory.CreateClient();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    var uri = new Uri($"https://activate.pbxvendor.example/apiv2/FQDN?requestId={parameters.RequestId}&requestKey={parameters.RequestKey}");
                    var response = await httpClient.GetAsync(uri, token);
                    var responseString = await response.Content.ReadAsStringAsync(token);
                    // A 404 means the service does not know this id and key. The throw ends
                    // polling, because none of the catches below handles FqdnGenerationException.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        string message = $"FQDN creation request with ID = {parameters.RequestId} and key = {parameters.RequestKey} is not found";
                        _logger.LogInformation("{Message}", message);
                        throw new FqdnGenerationException(FqdnCreationResultType.OtherError, message);
                    }

                    // Other non-success statuses are logged and skipped, and the next pass checks
                    // again after the usual interval.
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation("ERP returned not success status code = {Value}", response.StatusCode);
                        continue;
                    }

                    var jo = JObject.Parse(responseString);
                    var newStatus = jo.Value<string>("Status");
                    // The callback fires only when the status changes, with the previous status
                    // first, which is null on the first response. The comparison is ordinal, so a
                    // change only in case counts, while the ERROR and COMPLETED tests below ignore
                    // case.
                    if (!string.Equals(status, newStatus, StringComparison.Ordinal))
                    {
                        changeStatusCallback?.Invoke(status, newStatus);
                    }

                    status = newStatus;
                    if (string.Equals(status, "ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        string error = jo.Value<string>("Error");
                        string errorCode = jo.Value<string>("ErrorCode");
                        _logger.LogInformation("Error creating FQDN: status = {Status}, ErrorCode = {Code}, Error = {Error}", status, errorCode, error);
                        // Known error codes map to specific result types, with
                        // LicenseKeyAlreadyBound mapped to LicenseKeyAndFqdnNameMismatch; any
                        // other or missing code stays OtherError.
                        var resultType = FqdnCreationResultType.OtherError;
                        switch (errorCode)
                        {
                            case "FqdnNameInUse":
                                resultType = FqdnCreationResultType.FqdnNameInUse;
                                break;
                            case "LicenseKeyAlreadyBound":
                                resultType = FqdnCreationResultType.LicenseKeyAndFqdnNameMismatch;
                                break;
                            case "LicenseKeyNotFound":
                                resultType = FqdnCreationResultType.InvalidLicenseKey;
                                break;
                            case "TooManyCertificatesIssuedToThisDomain":
                                resultType = FqdnCreationResultType.TooManyCertificatesIssuedToThisDomain;
                                break;
                            case "DomainZoneExhausted":
                                resultType = FqdnCreationResultType.DomainZoneExhausted;
                                break;
                            case "InternalLetsEncryptError":
                                resultType = FqdnCreationResultType.InternalLetsEncryptError;
                                break;
                            case "KeyIsHosted":
                                resultType = FqdnCreationResultType.KeyIsHosted;
                                break;
                        }

                        throw new FqdnGenerationException(resultType, $"Error creating FQDN: {error}");
                    }

                    // Any status other than ERROR or COMPLETED falls through, and the loop polls
                    // again.
                    if (string.Equals(status, "COMPLETED", StringComparison.OrdinalIgnoreCase))
                    {
                        string webMeetingFqdn = jo.Value<string>("WebmeetingFQDN");
                        _logger.LogInformation("FQDN created. webMeetingFqdn = {Value}", webMeetingFqdn);
                        string pem = jo.Value<string>("PEM");
                        string der = jo.Value<string>("DER");
                        // The PEM and DER text is turned into ASCII bytes, and a missing or empty
                        // value becomes null in the result.
                        byte[] pemArray = string.IsNullOrEmpty(pem) ? null : Encoding.ASCII.GetBytes(pem);
                        byte[] derArray = string.IsNullOrEmpty(der) ? null : Encoding.ASCII.GetBytes(der);
                        // The renewal threshold defaults to 25 days. A missing, non-numeric or
                        // negative value gives 25, "0" is kept as 0, and "40" gives 40.
                        int regenerateCertificateExpiredInDays = 25;
                        string regenerateCertificateExpiredInDaysValue = jo.Value<string>("RegenerateCertificateExpiredInDays");
                        if (!string.IsNullOrEmpty(regenerateCertificateExpiredInDaysValue))
                        {
                            if (!int.TryParse(regenerateCertificateExpiredInDaysValue, out regenerateCertificateExpiredInDays))
                            {
                                regenerateCertificateExpiredInDays = 25;
                            }

                            if (regenerateCertificateExpiredInDays < 0)
                            {
                                regenerateCertificateExpiredInDays = 25;
                            }
                        }

                        return new FqdnCreationResult(webMeetingFqdn, pemArray, derArray, regenerateCertificateExpiredInDays);
                    }
                }
                catch (HttpRequestException e)
                {
                    // Network errors are only logged, and polling continues until the deadline.
                    _logger.LogInformation(e, "Error receiving FQDN creation state");
                }
                catch (AggregateException e) when (e.InnerException is HttpRequestException ex)
                {
                    _logger.LogInformation(ex, "Error receiving FQDN creation state");
                }
                catch (JsonReaderException e)
                {
                    // A malformed response ends polling at once as OtherError rather than being
                    // retried.
                    _logger.LogInformation(e, "Error parsing FQDN creation state");
                    throw new FqdnGenerationException(FqdnCreationResultType.OtherError, e.Message, e);
                }
                catch (AggregateException e) when (e.InnerException is JsonReaderException ex)
                {
                    _logger.LogInformation(ex, "Error parsing FQDN creation state");
                    throw new FqdnGenerationException(FqdnCreationResultType.OtherError, ex.Message, e);
                }
                catch (TaskCanceledException ex)
                {
                    // If the caller's token reports cancellation, polling ends as OtherError.
                    // Otherwise, as with an HTTP timeout, the exception is logged and polling goes
                    // on.
                    _logger.LogInformation(ex, "Task was cancelled.");
                    if (token.IsCancellationRequested)
                    {
                        throw new FqdnGenerationException(FqdnCreationResultType.OtherError, ex.Message, ex);
                    }
                }
                catch (AggregateException ex) when (ex.InnerException is TaskCanceledException taskCancelException)
                {
                    _logger.LogInformation(ex, "Task was cancelled.");
                    if (token.IsCancellationRequested)
                    {
                        throw new FqdnGenerationException(FqdnCreationResultType.OtherError, taskCancelException.Message, ex);
                    }
                }
            }

            // Reached when the deadline passes without a final status; the message gives the
            // configured total in seconds.
            _logger.LogInformation("Timeout when creating FQDN");
            throw new FqdnGenerationException(FqdnCreationResultType.OtherError, $"Can not create FQDN in {parameters.TotalTimeFQDN} seconds");
        }

        /// <summary>
        /// The usual entry point. It reads the DNS helper flag, posts without callbacks, then waits
        /// for completion. FqdnGenerationException failures come back as a failed
        /// FqdnCreationResult, while other exceptions still propagate.
        /// </summary>
        public async Task<FqdnCreationResult> FqdnCreationRequest(
            string externalFqdn,
            string fqdnDomainCode,
            string publicIp,
            string licenseKey,
            byte[] certificateSignedRequest,
            string customFqdn,
            bool passiveFailoverMode,
            bool skipPorts,
            CancellationToken token = default)
        {
            try
            {
                // The DNS helper is on only when the phone system parameter ENABLE_DNS_HELPER
                // equals "1"; any other value leaves it off.
                bool enableDnsHelper = string.Equals(SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("ENABLE_DNS_HELPER"), "1", StringComparison.OrdinalIgnoreCase);
                // skipPorts and passiveFailoverMode appear in opposite orders in the two
                // signatures, so keep the named order when editing either call.
                var createFqdnResponse = await PostCreateFqdnRequest(externalFqdn, fqdnDomainCode, publicIp, licenseKey, certificateSignedRequest, customFqdn, skipPorts, passiveFailoverMode, enableDnsHelper, null, null);
                return await WaitForFqdnCreation(createFqdnResponse, null, token);
            }
            catch (FqdnGenerationException e)
            {
                _logger.LogInformation(e, "Error creating FQDN");
                return new FqdnCreationResult(e.FqdnCreationResultType, e.Message);
            }
            catch (AggregateException e) when (e.InnerException is FqdnGenerationException ex)
            {
                _logger.LogInformation(ex, "Error creating FQDN");
                return new FqdnCreationResult(ex.FqdnCreationResultType, ex.Message);
            }
        }
    }
}
