/*
 * Same contract as the Google sender, but the user name may be null.
 */
namespace _BRIVOLIA.Mail;

public interface IGraphMailSender
{
    Task SendAsync( string? userName, SollavexMessage message, CancellationToken cancellationToken );
}
