/*
 * Sends a message through one of three transports chosen by the phone system's mail server type
 * parameter. The Microsoft 365 path goes to the Graph sender and the Google Workspace path goes to
 * the Google sender; each needs a configured user name. Every other type goes through an SMTP
 * sender built by the injected factory from freshly loaded settings. SMTP failures are logged,
 * turned into a phone system error event and rethrown. The static Instance builds an Autofac
 * container once and resolves the service from it.
 */
#region

using System.Net;
using _BRIVOLIA.ExtensionUtils.Http;
using _BRIVOLIA.Mail.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using GenericUtilsNet;
using Graph.Access;
using Integration.Google;
using Integration.Google.Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SOLLAVEX.Configuration;

#endregion

namespace _BRIVOLIA.Mail;

public class MailSenderService(
    ILogger<MailSenderService> logger,
    IGraphMailSender graphMailSender,
    IGoogleWorkspaceMailSender googleWorkspaceMailSender,
    IPhoneSystem phoneSystem,
    Func<MailSettings, SmtpMail> smtpMailFactory)
    : IMailSenderService
{
    /// <summary>
    /// Blocks on the async path with Wait, so any failure reaches the caller wrapped in an
    /// AggregateException.
    /// </summary>
    public void SendMail(SollavexMessage sollavexMessage) => SendMailAsync(sollavexMessage, CancellationToken.None).Wait();

    public async Task SendMailAsync(SollavexMessage message, CancellationToken cancellationToken)
    {
        // Settings are re-read on every send, so parameter changes take effect without rebuilding
        // the service.
        var config = new MailSettings(phoneSystem);
        var serverType = phoneSystem.GetParameterValue(ParameterDefinitions.MailServerType.Name);

        // The string match is case-sensitive, so a stored value of "ms365" falls through to the
        // SMTP path.
        if (serverType == MailServerTypes.MS365)
        {
            // The Graph sender needs a mailbox user and there is no fallback to another address.
            if (config.User == null)
                throw new Exception("User name must be specified");

            await graphMailSender.SendAsync(config.User, message, cancellationToken);
            return;
        }

        if (serverType == MailServerTypes.GoogleWorkspace)
        {
            if (config.User == null)
                throw new Exception("User name must be specified");

            await googleWorkspaceMailSender.SendAsync(config.User, message, cancellationToken);
            return;
        }

        // Every other type value, including Custom, the relay type and a null parameter, ends up
        // here with SMTP settings.
        var smtpMail = smtpMailFactory(config);
        try
        {
            await smtpMail.SendAsync(message, cancellationToken);
        }
        catch (Exception ex)
        {
            // Only the SMTP path is wrapped, so Graph and Google failures propagate without this
            // logging or event.
            logger.LogError("Send mail failed: {Message}", ex.Message);

            var errorMessage = ex.Message;
            // Two known message keys become readable text, and any other exception message is
            // reported unchanged.
            if (errorMessage == "SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_TIMEDOUT")
                errorMessage = "Connection timed out";
            if (errorMessage == "SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_REFUSED")
                errorMessage = "Connection refused";

            // Null subject and recipient become empty strings, so the event argument array never
            // contains null.
            phoneSystem.ReportLogEvent(
                PhoneSystem.LogEventEntryType.Error,
                "System Manager",
                50026,
                message.GroupNumber,
                [message.Subject ?? "", message.Recipient ?? "", errorMessage],
                false);
            // A bare throw keeps the original stack trace, and the caller still sees the failure
            // after it has been reported.
            throw;
        }
    }

    public static IMailSenderService Instance => lazy.Value;

    #region Singleton implementation

    /// <summary>
    /// Lazy uses its default thread-safe mode, so the container is built at most once, and an
    /// exception thrown by the factory is cached and rethrown on later access.
    /// </summary>
    private static readonly Lazy<IMailSenderService> lazy = new(() =>
    {
        var services = new ServiceCollection();
        // The default named client sends HTTP/2 requests with the product user agent. Handler
        // rotation is disabled and connections are recycled through the pooled connection
        // lifetime.
        services.AddHttpClient(Options.DefaultName, client =>
                {
                    client.DefaultRequestVersion = HttpVersion.Version20;
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(StaticVersion.UserAgent);
                })
                .UseSocketsHttpHandler((handler, _) => { handler.PooledConnectionLifetime = HttpUtils.PooledConnectionLifetime; })
                .SetHandlerLifetime(Timeout.InfiniteTimeSpan);

        services.AddGoogleAPISupport();
        // Every header value is redacted in HttpClient logging, which keeps credentials out of the
        // logs.
        services.Configure<HttpClientFactoryOptions>(options => options.ShouldRedactHeaderValue = _ => true);
        services.AddMemoryCache();

        var containerBuilder = new ContainerBuilder();
        // The service collection is copied into Autofac first, and then the phone system root and
        // the three modules are added before building.
        containerBuilder.Populate(services);
        containerBuilder.Register<IPhoneSystem>(_ => PhoneSystem.Root);
        containerBuilder.RegisterModule<GraphAccessModule>();
        containerBuilder.RegisterModule<SollavexMailModule>();
        containerBuilder.RegisterModule<IntegrationGoogleModule>();
        var container = containerBuilder.Build();

        return container.Resolve<IMailSenderService>();
    });

    #endregion
}
