/*
 * Helpers for HTTP requests: a random GUID drawn from one shared cryptographic generator, the user
 * and remote IP recorded for audits, and detection of a dry-run request header.
 */
using System;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using SOLLAVEX.Configuration;
using ConfigurationManagementModel.Extensions;
using _BRIVOLIA.Authorization.Extensions;

namespace XAPI.Services
{
	public static class HttpContextExtensions
	{
		private static readonly RandomNumberGenerator CryptoRandom = RandomNumberGenerator.Create();


		public static string GenerateRandomGuid()
		{
			Span<byte> randomGuid = stackalloc byte[16];
			CryptoRandom.GetBytes(randomGuid);
			return new Guid(randomGuid).ToString();
		}
		/// <summary>
		/// Get the audit info data.
		/// </summary>
		public static (string User, string IpAddress) GetAuditInfo(this HttpContext context, IPhoneSystem phoneSystem = null)
		{
			// A missing identity name becomes an empty string. When a phone system is given and
			// the name matches an extension number, the name is replaced by that extension's
			// Stringify text; the looked-up DN is disposed either way.
			var username = context.User.Identity?.Name ?? string.Empty;

			if (username != "" && phoneSystem != null)
			{
				using (var dn = phoneSystem.GetDNByNumber(username))
				{
					if (dn is Extension dnext)
						username = dnext.Stringify();
				}
			}
							
			var remoteAddress = context.GetRemoteIp();						
			return (username, remoteAddress);
		}
		/// <summary>
		/// Check if it is a dry run
		/// </summary>
		public static bool HasDryRunHeader(this IHeaderDictionary headerDictionary)
		{
			// Any non-empty value counts, so a header of "false" also reports a dry run.
			return !string.IsNullOrEmpty(headerDictionary["X-Dry-Run"]);
		}
	}
}
