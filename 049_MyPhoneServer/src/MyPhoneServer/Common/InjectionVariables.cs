/*
 * Holds service references as static properties that the server assigns and other classes read
 * directly. Each is null until set, so LoggerFactory, for example, must be assigned before
 * CallUpdater is first used, because its logger is created from it.
 */
using _BRIVOLIA.Mail;
using _BRIVOLIA.Push;
using _BRIVOLIA.QualityMonitor;
using _BRIVOLIA.UserData;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;

namespace MyPhoneServer.Common;

internal static class InjectionVariables
{
    public static IPhoneSystem PhoneSystem { get; set; }

    public static IHttpClientFactory HttpClientFactory { get; set; }
    public static IMailSenderService MailSenderService { get; set; }
    public static IBlackListManager BlackListManager { get; set; }

    public static IPushTransport PushTransport { get; set; }
    public static ICallMonitor CallMonitor { get; set; }
    public static NpgsqlDataSource DataSource { get; set; }
    public static MyPhoneMetrics Metrics { get; set; }
    public static ILoggerFactory LoggerFactory { get; set; }

    public static IHotelService HotelService { get; set; }
    public static ILastLoginService LastLoginService { get; set; }
}
