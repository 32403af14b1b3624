/*
 * An exception type of its own, so callers can catch it apart from other exceptions. Its
 * constructors only pass the message and inner exception to Exception.
 */
using System;

namespace ConfigurationManagementModel.Exceptions
{
	public class UserWarningException : Exception
	{
		public UserWarningException(string message) : base(message)
		{ }

		public UserWarningException()
		{
		}

		public UserWarningException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
