/*
 * Sends a message on behalf of the named user, asynchronously.
 */
namespace _BRIVOLIA.Mail;

public interface IGoogleWorkspaceMailSender
{
    Task SendAsync( string userName, SollavexMessage message, CancellationToken cancellationToken );
}
