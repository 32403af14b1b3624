/*
 * Exception with no message or data of its own; callers tell it apart only by its type.
 */
using System;

namespace Integration.Crm.Storing
{
    public class AlphaNumericNameAllowedException : Exception
    {
        public AlphaNumericNameAllowedException()
        {
        }
    }

}
