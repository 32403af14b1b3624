/*
 * Entry point for sending, with blocking and asynchronous variants.
 */
namespace _BRIVOLIA.Mail;

public interface IMailSenderService
{
    void SendMail( SollavexMessage sollavexMessage );

    Task SendMailAsync( SollavexMessage message, CancellationToken cancellationToken = default );
}
