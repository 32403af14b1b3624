/*
 * Reports a mail failure as a message key plus the SMTP port.
 */
namespace _BRIVOLIA.Mail.Exceptions;

public class SendEmailException : Exception
{
    public SendEmailException( string message, ushort port )
        : base( message )
    {
        Port = port;
    }

    public ushort Port { get; }
}
