/*
 * Reads a remote feature flag by fetching templates/{featureFile} from the phone system's
 * downloads address. The flag is on only when the request succeeds and the body is exactly "1".
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace XAPI.Helpers
{
    public class FeatureCheckService
    {
        private readonly IPhoneSystem phoneSystem;
        private readonly IHttpClientFactory httpClientFactory;

        public FeatureCheckService(IPhoneSystem _phoneSystem, IHttpClientFactory httpClientFactory)
        {
            phoneSystem = _phoneSystem;
            this.httpClientFactory = httpClientFactory;
        }

        public async Task<bool> IsFeatureEnabled(string featureFile, CancellationToken cancellationToken)
        {
            using var client = httpClientFactory.CreateClient();
            client.BaseAddress = new Uri(phoneSystem.DownloadsUrl());

            // Any failure inside this block, including network errors and cancellation, yields
            // false. The base address is set before the try, so an exception while building it
            // still propagates.
            try
            {
                using var response = await client.GetAsync($"templates/{featureFile}", cancellationToken);
                if (!response.IsSuccessStatusCode)
                    return false;

                var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                // A body such as "1\n" or " 1" counts as off.
                return responseString == "1";
            }
            catch
            {
                return false;
            }
        }
    }
}
