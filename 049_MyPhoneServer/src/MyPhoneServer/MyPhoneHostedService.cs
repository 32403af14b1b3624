/*
 * Hosted service that hands shared services from dependency injection to static code, then starts
 * and stops client handling with the host. The host builds the service before it calls StartAsync,
 * so the constructor's assignments to the static InjectionVariables members are already in place
 * when ClientManager.Start runs. Static code such as ObjectModel reads those members, for example
 * to create its logger.
 */
using _BRIVOLIA.Push;
using _BRIVOLIA.UserData;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MyPhoneServer.Common;
using Npgsql;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using SOLLAVEX.Configuration;

namespace MyPhoneServer
{
    public class MyPhoneHostedService : IHostedService
    {
        public MyPhoneHostedService(
            IPushTransport pushTransport,
            ILogger<MyPhoneHostedService> logger,
            IHttpClientFactory httpClientFactory,
            MyPhoneMetrics myPhoneMetrics,
            IHotelService extensionFuncs,
            IBlackListManager blackListManager,
            ILastLoginService lastLoginService,
            IPhoneSystem phoneSystem,
            NpgsqlDataSource dataSource,
            ILoggerFactory loggerFactory,
            _BRIVOLIA.Mail.IMailSenderService mailSenderService,
            _BRIVOLIA.QualityMonitor.ICallMonitor callMonitor)
        {
            // These assignments must happen before ObjectModel is first used: its static Log field
            // is created from InjectionVariables.LoggerFactory when the type initializes, and a
            // null factory at that moment would make type initialization fail.
            InjectionVariables.PhoneSystem = phoneSystem;
            InjectionVariables.Metrics = myPhoneMetrics;
            InjectionVariables.DataSource = dataSource;
            InjectionVariables.HttpClientFactory = httpClientFactory;
            InjectionVariables.MailSenderService = mailSenderService;
            InjectionVariables.BlackListManager = blackListManager;
            InjectionVariables.HotelService = extensionFuncs;
            InjectionVariables.LoggerFactory = loggerFactory;
            InjectionVariables.LastLoginService = lastLoginService;
            InjectionVariables.CallMonitor = callMonitor;
            InjectionVariables.PushTransport = pushTransport;
            this.logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Starting");
            // Start runs synchronously and the cancellation token is not observed, so host startup
            // waits until it returns.
            ClientManager.Start();
            logger.LogInformation("Started");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Stopping");
            // Stop also runs synchronously, and the returned task is already complete when it
            // returns.
            ClientManager.Stop();
            logger.LogInformation("Stopped");
            return Task.CompletedTask;
        }

        private readonly ILogger<MyPhoneHostedService> logger;
    }
}
