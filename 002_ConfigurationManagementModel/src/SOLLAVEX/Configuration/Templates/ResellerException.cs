/*
 * Exception subtype whose only added state is a readonly HttpStatusCode field.
 */
using System;
using System.Net;

namespace SOLLAVEX.Configuration.Templates
{
	public class ResellerException : Exception
	{
		public readonly HttpStatusCode ErpErrorCode;
	}
}
