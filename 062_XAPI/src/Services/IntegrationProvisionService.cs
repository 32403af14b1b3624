/*
 * Builds the link an administrator follows to the integrations portal. GetProvisionAccessToken
 * reissues the caller's claims as a new access token whose only role is the requested provisioning
 * role. The caller then passes that token string to GetProvisionURL. It packs the token into the
 * query string of a URL under the integration base address, along with the external web root,
 * product version, licence edition, remote-storage flag and single- or multi-company mode.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.Authorization;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Exceptions;
using QuareZa;

namespace XAPI.Services
{
	class IntegrationProvisionService : IIntegrationProvisionService
	{
		private readonly IVersionService _versionService;
		private readonly IServiceProvider _services;
		private readonly ILicenseService _licenseService;
		private readonly IPhoneSystem _phoneSystem;
		private readonly IJwtTokenService _jwtTokenService;

		public IntegrationProvisionService(IVersionService versionService, IServiceProvider services, ILicenseService licenseService, IPhoneSystem phoneSystem, IJwtTokenService jwtTokenService)
		{
			_versionService = versionService;
			_services = services;
			_licenseService = licenseService;
			_phoneSystem = phoneSystem;
			_jwtTokenService = jwtTokenService;
		}

		public async Task<string?> GetProvisionAccessToken(string provisionRole, ClaimsPrincipal user, CancellationToken cancellationToken)
		{
			// All of the user's role claims are dropped and the one provisioning role is added, so
			// the token keeps the identity claims but carries exactly one role.
			var claims = user.Claims.Where(claim => claim.Type != ClaimTypes.Role).Union(new[] { new Claim(ClaimTypes.Role, provisionRole) }).ToArray();
			var token = await _jwtTokenService.BuildAccessToken(_services, claims, cancellationToken: cancellationToken);
			return token.Token;
		}

		public string GetProvisionURL(string? provisionAccessToken, bool hasConfiguredRemoteStorageYet, string? applicationId,
			string path)
		{
			// Each value is percent-escaped so characters such as '&' or '=' cannot split the
			// query; mode is one of two fixed literals and needs no escaping.
			var query = $"pbx={Uri.EscapeDataString(_phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC"))}&" +
				$"access_token={Uri.EscapeDataString(provisionAccessToken!)}&" +
				$"version={Uri.EscapeDataString(_versionService.Version.ToString())}&" +
				$"isProfessional={Uri.EscapeDataString(_licenseService.IsProfessional.ToString())}&" +
				$"hasConfiguredRemoteStorageYet={Uri.EscapeDataString(hasConfiguredRemoteStorageYet.ToString())}&" +
				$"mode={(_phoneSystem.IsMultiCompanyMode() ? "mcm" : "standard")}";

			// app_id is appended only when an application id is given; null or empty leaves it
			// out.
			if (!string.IsNullOrEmpty(applicationId))
				query += "&app_id=" + Uri.EscapeDataString(applicationId);

			// Setting Query on the UriBuilder replaces any query already present in the combined
			// base address and path.
			var uri = new UriBuilder(_phoneSystem.GetIntegrationUrl() + path)
			{
				Query = query
			}.ToString();

			return uri;
		}
	}
}
