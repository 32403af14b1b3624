/*
 * Exception subtype whose only added state is a readonly HttpStatusCode field: the status the
 * licence service answered a reseller request with.
 */
using System;
using System.Net;

namespace SOLLAVEX.Configuration.Templates
{
	public class ResellerException : Exception
	{
		public readonly HttpStatusCode ErpErrorCode;

		/// <summary>The reseller request was answered with <paramref name="erpErrorCode"/>.</summary>
		public ResellerException(HttpStatusCode erpErrorCode)
			: base($"The reseller request was refused ({(int)erpErrorCode} {erpErrorCode}).")
		{
			ErpErrorCode = erpErrorCode;
		}
	}
}
