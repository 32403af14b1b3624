/*
 * Fetches a root certificate from the phone system's downloads location and replaces the local PEM
 * file only when its text has changed, then tells the phone system to reload certificates. The
 * download must load as a certificate before anything is written. Every failure, including HTTP
 * errors and cancellation, is logged as a warning and swallowed, so callers never see an
 * exception.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Utilities;

internal class TeamsCertificateUpdater : ITeamsCertificateUpdater
{
    private readonly ILogger<TeamsCertificateUpdater> _logger;
    private readonly IPhoneSystem _ps;
    private readonly IHttpClientFactory _httpClientFactory;

    private readonly string _filename;

    public TeamsCertificateUpdater(ILogger<TeamsCertificateUpdater> logger, IPhoneSystem ps, ISystemAccessor systemAccessor, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _ps = ps;
        _httpClientFactory = httpClientFactory;

        // The target file is fixed under the instance data folder and resolved once, at
        // construction.
        _filename = Path.Combine(systemAccessor.AppDataPath, "Bin", "Cert", "root_cert_teamsdirectrouting.pem");
    }

    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("About to update Teams root certificate");
            var downloadsUrl = _ps.DownloadsUrl();

            using var httpClient = _httpClientFactory.CreateClient();
            httpClient.BaseAddress = new Uri(downloadsUrl);

            var response = await httpClient.GetAsync("templates/teamscert/root_cert_teamsdirectrouting.pem", cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Certificate request returned error {response.StatusCode}");
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // Loading throws on content that is not a valid certificate, which skips both the
            // comparison and the write; the loaded object serves only as this check.
            using (var d = X509CertificateLoader.LoadCertificate(Encoding.ASCII.GetBytes(content)))
            {
                var actualCert = File.Exists(_filename) ? File.ReadAllText(_filename) : null;

                // The comparison is by exact text, so even a whitespace change triggers a rewrite
                // and a notification, and a missing file always counts as changed.
                if (content != actualCert)
                {
                    _logger.LogInformation("Teams root certificate was updated");
                    File.WriteAllText(_filename, content);
                    _ps.NotifyParameterUpdate("UPDATE_CERTIFICATES", null);
                }
                else
                {
                    _logger.LogTrace("Certificate is the same, no update required");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("{ErrorMessage}", ex.Message);
        }
    }
}
