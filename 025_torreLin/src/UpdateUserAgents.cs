/*
 * Quartz job that downloads the blocked user-agent list from the system's downloads location and
 * stores it, trimmed, in SEC_IGNORE_USER_AGENT.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;

namespace _torreLin
{
    class UpdateUserAgents : IJob
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<UpdateUserAgents> _logger;  

        public UpdateUserAgents(IPhoneSystem phoneSystem, IHttpClientFactory httpClientFactory, ILogger<UpdateUserAgents> logger)
        {
            _phoneSystem = phoneSystem;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
    }

        public async Task Execute(IJobExecutionContext context)
        {
            var url = new Uri(_phoneSystem.DownloadsUrl() + "templates/blockeduseragents.txt");
            _logger.LogInformation("Downloading latest user-agents from {Url}", url);

            using var httpClient = _httpClientFactory.CreateClient();
            // A failed download throws out of Execute, so the stored list stays as it was.
            var userAgents = (await httpClient.GetStringAsync(url)).Trim();
            
            // Writes only when the text differs, so a run with no change leaves the parameter
            // untouched.
            if (_phoneSystem.GetParameterValue("SEC_IGNORE_USER_AGENT") != userAgents)
            {
                _phoneSystem.SetParameter("SEC_IGNORE_USER_AGENT", userAgents);
                _logger.LogInformation("User-agents are updated");
            }
            else
            {
                _logger.LogInformation("No updates.");
            }
        }
    }
}
