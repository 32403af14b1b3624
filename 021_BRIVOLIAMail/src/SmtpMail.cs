/*
 * Sends one message per call over SMTP. The message is converted to MIME, then a fresh client from
 * the injected factory connects, optionally upgrades with STARTTLS, logs in, sends and always
 * disconnects. Connect, send and disconnect each get their own timeout, linked to the caller's
 * token and to a static stop token shared by every instance. Refused sockets, timed-out sockets
 * and any cancellation surface as SendEmailException carrying a message key and the port.
 */
using System.Net.Sockets;
using System.Security.Authentication;

using _BRIVOLIA.Mail.Exceptions;

using ExtensionUtils;

using MailKit.Security;

using MimeKit;

namespace _BRIVOLIA.Mail;

using MailKit.Net.Smtp;
using SOLLAVEX.Configuration;

public class SmtpMail
{
    private readonly IPhoneSystem phoneSystem;
    private readonly Func<ISmtpClient> _smtpClientFactory;
    public string? SMTPServer { get; set; }
    public int SMTPPort { get; set; }
    public string? SMTPUsername { get; set; }
    public string? SMTPPassword { get; set; }
    public bool SMTPSSL { get; set; }
    public string? MailFrom { get; set; }
    public TimeSpan SendingTimeout { get; } = TimeSpan.FromMinutes(2);
    public TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Shared by all instances, so cancelling it aborts every send in progress. Because a cancelled
    /// source stays cancelled, every later send also fails at once.
    /// </summary>
    public static readonly CancellationTokenSource StopSource = new CancellationTokenSource();

    public SmtpMail(MailSettings ms, IPhoneSystem phoneSystem, Func<ISmtpClient> smtpClientFactory)
    {
        this.phoneSystem = phoneSystem;
        _smtpClientFactory = smtpClientFactory;

        SMTPServer = ms.Host;
        SMTPPort = ms.Port;
        SMTPUsername = ms.User;
        SMTPPassword = ms.Password;
        MailFrom = ms.FromAddress;
        SMTPSSL = ms.UseTls;

        // Phone-system parameters, in whole seconds, override the defaults. A missing or
        // non-numeric value keeps 15 s and 2 min, while "30" gives a 30 s connect timeout.
        if( int.TryParse( phoneSystem.GetParameterValue( "SMTP_CONNECT_TIMEOUT" ), out var timeoutValue ) )
        {
            ConnectTimeout = TimeSpan.FromSeconds( timeoutValue );
        }

        if( int.TryParse( phoneSystem.GetParameterValue( "SMTP_SEND_TIMEOUT" ), out timeoutValue ) )
        {
            SendingTimeout = TimeSpan.FromSeconds( timeoutValue );
        }
    }

    private async Task SmtpConnect( ISmtpClient smtpClient, CancellationToken cancellationToken )
    {
        // Connecting and logging in share this one budget, so a slow login counts against the
        // connect timeout.
        using var timeout = new CancellationTokenSource( ConnectTimeout );
        using var connectTokenSource = CancellationTokenSource.CreateLinkedTokenSource( timeout.Token, cancellationToken );
        smtpClient.CheckCertificateRevocation = phoneSystem.GetCertificateRevocationEnabled();
        if( SMTPSSL )
        {
            smtpClient.SslProtocols = SslProtocols.Tls12;
            await smtpClient.ConnectAsync( SMTPServer, SMTPPort, SecureSocketOptions.StartTls, connectTokenSource.Token );
        }
        else
        {
            await smtpClient.ConnectAsync( SMTPServer, SMTPPort, SecureSocketOptions.None, connectTokenSource.Token );
        }

        if( !string.IsNullOrEmpty( SMTPUsername ) )
        {
            // Dropping XOAUTH2 keeps the client from choosing token login for a username and
            // password pair.
            smtpClient.AuthenticationMechanisms.Remove( "XOAUTH2" );
            await smtpClient.AuthenticateAsync( SMTPUsername, SMTPPassword, connectTokenSource.Token );
        }
    }

    public async Task SendAsync( SollavexMessage message, CancellationToken cancellationToken )
    {
        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, StopSource.Token );
        using var sollavexMessageConverter = new SollavexMessageConverter();
        sollavexMessageConverter.Convert( message, MailFrom! );
        using var smtpClient = _smtpClientFactory();
        try
        {
            await SmtpConnect( smtpClient, linkedTokenSource.Token );
            try
            {
                using var timeout = new CancellationTokenSource( SendingTimeout );
                using var sendTokenSource = CancellationTokenSource.CreateLinkedTokenSource( timeout.Token, linkedTokenSource.Token );
                await smtpClient.SendAsync( sollavexMessageConverter.Email, sendTokenSource.Token );
            }
            finally
            {
                // Disconnect gets a fresh budget of connect length, so a send that used up its own
                // timeout can still quit.
                using var timeout = new CancellationTokenSource( ConnectTimeout );
                using var disconnectTokenSource = CancellationTokenSource.CreateLinkedTokenSource( timeout.Token, linkedTokenSource.Token );
                await smtpClient.DisconnectAsync( true, disconnectTokenSource.Token );
            }
        }
        catch( SocketException x )
        {
            // Only refused and timed-out sockets are mapped to message keys; other socket errors
            // propagate unchanged.
            if( x.SocketErrorCode == SocketError.ConnectionRefused )
            {
                throw new SendEmailException( "SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_REFUSED", (ushort)SMTPPort );
            }

            if( x.SocketErrorCode == SocketError.TimedOut )
            {
                throw new SendEmailException( "SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_TIMEDOUT", (ushort)SMTPPort );
            }

            throw;
        }
        catch( OperationCanceledException )
        {
            // Any cancellation, whether from a timeout, the caller or the stop token, is reported
            // as a timeout.
            throw new SendEmailException( "SETTINGS.NETWORK.MAIL_SERVER.CONNECTION_TIMEDOUT", (ushort)SMTPPort );
        }
    }
}
