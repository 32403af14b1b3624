/*
 * Base request description read by the queue: method, command type, target URL, attempt limit (0
 * means unlimited) and base retry delay in seconds. Subclasses set these and override GetContent
 * to supply the body.
 */
using System;
using System.Net.Http;

namespace McuRouter
{
	public class ApiCommand
	{
		public System.Net.Http.HttpMethod RequestMethod { get; protected set; }
		public ApiCommandType Command { get; protected set; }
		public Uri Url { get; protected set; }
		public int Attempts { get; protected set; }
		public int Delay { get; protected set; }

		public ApiCommand()
		{
		}

		public virtual HttpContent GetContent()
		{
			throw new NotImplementedException();
		}
	}
}
