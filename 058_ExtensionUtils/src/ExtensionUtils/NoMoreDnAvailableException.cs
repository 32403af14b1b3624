/*
 * Raised when no free number is left; it carries a fixed WARNINGS message and an optional cause.
 */
using System;

namespace ExtensionUtils
{
    public class NoMoreDnAvailableException : Exception
    {
        public NoMoreDnAvailableException(Exception innerException = null) : base("WARNINGS.NO_MORE_NUMBERS_AVAILABLE", innerException)
        {
        }
    }
}
