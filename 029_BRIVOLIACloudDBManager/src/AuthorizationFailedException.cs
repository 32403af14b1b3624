/*
 * An exception type carrying no message, inner exception or extra data.
 */
using System;

namespace _BRIVOLIACloudDBManager
{
    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException()
        {
        }
    }
}
