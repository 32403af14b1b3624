/*
 * Defines exception types the API and portal code throw, so a caller can tell failures apart by
 * their type. The four portal and license exceptions also set a fixed HResult, and the four API
 * exceptions carry only their message.
 */
using System;

namespace CustomMessages
{
    public class PortalNotFoundException : Exception
    {
        /// <summary>
        /// Replaces the base HResult with a value of its own for each type, so each of the four
        /// portal and license exceptions carries a different code.
        /// </summary>
        public PortalNotFoundException(string message)
            : base(message)
        {
            HResult = 90001;
        }
    }

    public class PortalCreationFailedException : Exception
    {
        public PortalCreationFailedException(string message)
            : base(message)
        {
            HResult = 90002;
        }
    }

    public class PortalTokenException : Exception
    {
        public PortalTokenException(string message)
            : base(message)
        {
            HResult = 90003;
        }
    }

    public class LicenseMismatchException : Exception
    {
        public LicenseMismatchException(string message)
            : base(message)
        {
            HResult = 80000;
        }
    }

    public class ApiAuthenticationException : Exception
    {
        /// <summary>
        /// ApiUser.Authenticate throws this for an empty key, a key longer than 64 characters, or a
        /// key whose hash does not match.
        /// </summary>
        public ApiAuthenticationException(string message) : base(message)
        {
        }
    }

    public class ApiInvalidParameterException : Exception
    {
        /// <summary>
        /// CreateAdHocController turns this exception, ApiRequiredParameterException and
        /// ApiMyPhoneException into a 400 reply whose error text is the message, so the message
        /// reaches API callers.
        /// </summary>
        public ApiInvalidParameterException(string message) : base(message)
        {
        }
    }

    public class ApiRequiredParameterException : Exception
    {
        public ApiRequiredParameterException(string message) : base(message)
        {
        }
    }

    public class ApiMyPhoneException : Exception
    {
        public ApiMyPhoneException(string message) : base(message)
        {
        }
    }

}
