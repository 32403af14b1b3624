/*
 * Sealed exception thrown by update items for bad version formats, invalid XML and paths outside a
 * target directory; its message-only constructor is internal.
 */
using System;

namespace ProductUpdater.Exceptions
{
    public sealed class UpdateException : Exception
    {
        internal UpdateException(string message) : base(message) { }
        
        public UpdateException() { }
        
        public UpdateException(string message, Exception innerException) : base(message, innerException) { }

    }
}
