/*
 * Exception whose only content is the message passed to its constructor.
 */
using System;

namespace MyPhoneServer
{
	public class BadRequestException : Exception
	{
		public BadRequestException(string message) : base(message)
		{
		}
	}
}
