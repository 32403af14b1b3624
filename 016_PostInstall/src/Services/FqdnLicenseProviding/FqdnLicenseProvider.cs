/*
 * Posts a license key and the product's file version as JSON to the license info endpoint and
 * turns the reply into an FqdnLicenseInfo. Network failures are retried up to RetryCount attempts
 * and are then reported as NetworkError. An HTTP error status returns at once, with a status
 * chosen from the code and the body. A success reply is read for contact details and product-code
 * flags, and its Domains.PBX name is split into hostname and domain suffix.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using GenericUtilsNet;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PostInstall.Services.FqdnLicenseProviding
{
    internal sealed class FqdnLicenseProvider : IFqdnLicenseProvider
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IOptions<Options> _options;
        private readonly ILogger<FqdnLicenseProvider> _logger;
        public FqdnLicenseProvider(
            IHttpClientFactory httpClientFactory,
            IOptions<Options> options,
            ILogger<FqdnLicenseProvider> logger
            )
        {
            _httpClientFactory = httpClientFactory;
            _options = options;
            _logger = logger;
        }

        private Uri LicenseInfoUrl => _options.Value.LicenseInfoUrl;
        private int RetryCount => _options.Value.RetryCount;

        public async Task<FqdnLicenseInfo?> GetAsync(string license, bool retry)
        {
            var version = StaticVersion.FileVersion;
            // The version fields are sent as text in the invariant culture, with Version.Revision
            // sent as ProductBuild and Version.Build as ProductServicePack.
            var requestObject = new JObject
            {
                ["LicenseKey"] = license,
                ["ProductMajorVer"] = version.Major.ToString(CultureInfo.InvariantCulture),
                ["ProductMinorVer"] = version.Minor.ToString(CultureInfo.InvariantCulture),
                ["ProductBuild"] = version.Revision.ToString(CultureInfo.InvariantCulture),
                ["ProductServicePack"] = version.Build.ToString(CultureInfo.InvariantCulture),
            };

            var stringRequest = requestObject.ToString();

            var url = LicenseInfoUrl;
            string? strResponse = null;
            var tryNumber = 0;
            // The loop ends with a returned result or a successful read of the body. If the read
            // throws, strResponse stays null and the attempt counts as a failure.
            while (strResponse == null)
            {
                try
                {
                    using (var httpClient = _httpClientFactory.CreateClient())
                    using (var request = new StringContent(stringRequest, Encoding.UTF8))
                    {
                        request.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        httpClient.DefaultRequestHeaders.Accept.Add(new("application/json"));

                        var response = await httpClient.PostAsync(url, request);
                        // The body is read before the status check, so an error reply can carry it
                        // as ErrorMessage.
                        strResponse = await response.Content.ReadAsStringAsync();

                        if (!response.IsSuccessStatusCode)
                        {
                            var licenseResponse = new FqdnLicenseInfo { ErrorMessage = strResponse };
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.Unauthorized:
                                    // The body checks run in order and ignore case, so a body
                                    // naming both MacLimitReached and KeyNotEnabled is reported as
                                    // MacLimitReached.
                                    if (strResponse.Contains("MacLimitReached", StringComparison.OrdinalIgnoreCase))
                                    {
                                        licenseResponse.Status = LicenseInfoReceivingStatus.MacLimitReached;
                                    }
                                    else if (strResponse.Contains("KeyNotEnabled", StringComparison.OrdinalIgnoreCase))
                                    {
                                        licenseResponse.Status = LicenseInfoReceivingStatus.KeyNotEnabled;
                                    }
                                    else if (strResponse.Contains("VersionMismatch", StringComparison.OrdinalIgnoreCase))
                                    {
                                        licenseResponse.Status = LicenseInfoReceivingStatus.VersionMismatch;
                                    }
                                    else
                                    {
                                        licenseResponse.Status = LicenseInfoReceivingStatus.OtherError;
                                    }
                                    break;

                                case HttpStatusCode.NotFound: //not found
                                    // Only 404 maps to KeyNotFound. Every status other than 401
                                    // and 404 becomes OtherError.
                                    licenseResponse.Status = LicenseInfoReceivingStatus.KeyNotFound;
                                    break;

                                default:
                                    licenseResponse.Status = LicenseInfoReceivingStatus.OtherError;
                                    break;
                            }
                            _logger.LogInformation("ERP return error: {Status}", licenseResponse.Status);
                            // The error result is returned without a retry, whatever its status.
                            return licenseResponse;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogInformation(ex, "GetLicenseFqdnInfo exception");
                    tryNumber++;
                    _logger.LogInformation("Retry count {Count} / {Total}", tryNumber, RetryCount);
                    // This is the scenario where we have no internet 
                    if (!retry || tryNumber >= RetryCount)
                    {
                        return new FqdnLicenseInfo { ErrorMessage = ex.Message, Status = LicenseInfoReceivingStatus.NetworkError };
                    }
                }
            }


            try
            {
                // Invalid JSON raises a JsonException and returns NoFqdnInfo. Any other failure
                // while reading fields returns OtherError with the exception message.
                var jo = JObject.Parse(strResponse);
                var productCode = jo["ProductCode"]?.ToString();

                // The product-code flags compare without regard to case. The edition flag needs an
                // exact code, the enterprise flag needs only a prefix, and a missing code leaves
                // both false.
                var licenseDetail = new FqdnLicenseInfo
                {
                    IsPbxEditionLicenseKey = string.Equals(productCode, "3CXPSPBX", StringComparison.OrdinalIgnoreCase),
                    ResellerName = jo["ResellerName"]?.Value<string>(),
                    ContactName = jo["ContactName"]?.Value<string>(),
                    CompanyName = jo["CompanyName"]?.Value<string>(),
                    Email = jo["Email"]?.Value<string>(),
                    Phone = jo["Telephone"]?.Value<string>(),
                    LicenseCountryCode = jo["CountryID"]?.Value<string>(),

                    IsEnterpriseLicenseKey = productCode != null && productCode.StartsWith("3CXPSPROFENT", StringComparison.OrdinalIgnoreCase),
                };

                // The restricted flag covers the edition code plus two further exact codes.
                licenseDetail.IsRestrictedLicenseKey = licenseDetail.IsPbxEditionLicenseKey ||
                    string.Equals(productCode, "3CXPS", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(productCode, "3CXPSSPLA", StringComparison.OrdinalIgnoreCase);

                var domains = jo["Domains"];
                // Each NoFqdnInfo exit below still returns the contact and product details already
                // filled in.
                if (domains == null || !domains.HasValues)
                {
                    licenseDetail.Status = LicenseInfoReceivingStatus.NoFqdnInfo;
                    return licenseDetail;
                }

                string? fqdn = domains["PBX"]?.Value<string>();
                if (string.IsNullOrEmpty(fqdn))
                {
                    licenseDetail.Status = LicenseInfoReceivingStatus.NoFqdnInfo;
                    return licenseDetail;
                }

                // For 'host.sub.example', the hostname is 'host' and the suffix is 'sub.example'.
                // A name without a dot gives one part and NoFqdnInfo.
                var parts = fqdn.Split('.');
                if (parts.Length <= 1)
                {
                    licenseDetail.Status = LicenseInfoReceivingStatus.NoFqdnInfo;
                    return licenseDetail;
                }

                var hostname = parts[0];
                var domain = string.Join(".", parts.Skip(1));

                // KnownCustomFqdn is true only for the text 'true' in any case. A missing or
                // different value gives false.
                bool byCustomFqdnKeywordParam = string.Equals(domains["KnownCustomFqdn"]?.Value<string>(), "true", StringComparison.OrdinalIgnoreCase);
                licenseDetail.CustomFqdn = domains["Custom"]?.Value<string>();
                licenseDetail.DomainSuffixName = domain;
                licenseDetail.DomainCode = domains["PBXDomainCode"]?.Value<string>();
                licenseDetail.KnownCustomFqdn = byCustomFqdnKeywordParam;
                licenseDetail.Hostname = hostname;
                licenseDetail.Status = LicenseInfoReceivingStatus.Success;

                return licenseDetail;
            }
            catch (JsonException ex)
            {
                _logger.LogInformation(ex, "GetLicenseFqdnInfo: can't parse result JSON");
                return new FqdnLicenseInfo { Status = LicenseInfoReceivingStatus.NoFqdnInfo };
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "GetLicenseFqdnInfo: exception");
                return new FqdnLicenseInfo { Status = LicenseInfoReceivingStatus.OtherError, ErrorMessage = ex.Message };
            }
        }
    }
}
