/*
 * Exception for QR code failures, with an optional inner exception.
 */
namespace Google.Authenticator;
using System;

public class QRException : Exception
{
    public QRException(string message) : base(message)
    {
    }
    public QRException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
