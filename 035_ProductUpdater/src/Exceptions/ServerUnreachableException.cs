/*
 * A plain exception type with the three usual constructors that carries only a message and an
 * optional inner exception.
 */
using System;

namespace ProductUpdater.Exceptions
{
    public class ServerUnreachableException : Exception
    {
        public ServerUnreachableException()
        {
        }

        public ServerUnreachableException(string message) : base(message)
        {
        }

        public ServerUnreachableException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
