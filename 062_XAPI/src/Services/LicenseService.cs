/*
 * Keeps one shared License for the current key and exposes its edition, modules, features, expiry
 * and review status, guarding every use of it with one lock. The key is stored in PBX_LICKEY, and
 * an update or delete of LICENSE_NOTIFY reloads the shared licence from it. Activation,
 * reactivation, reseller linking and key replacement each use a short-lived License. Only after
 * success do they refresh the shared one, store the key and raise LICENSE_NOTIFY. Reseller lookup
 * and unlinking are HTTP calls to an external activation service.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Exceptions;
using Microsoft.Extensions.Logging;
using ProductUpdater.Services;
using System.Text;
using System.Text.Json;
using QuareZa;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Services;

// ReSharper disable InconsistentlySynchronizedField

namespace XAPI.Services
{
	public sealed class LicenseService : ILicenseServiceEx, IDisposable, IUpdatesRestrictionProvider
	{
		private readonly License _license;
		private readonly ILogger<LicenseService> _logger;

		private readonly IPhoneSystem _phoneSystem;
		/// <summary>
		/// Running product version in the licence library's Version type, with Revision carried as
		/// SP; every query and activation request sends it.
		/// </summary>
		private readonly QuareZa.Version pbxVersion;
		private readonly IHttpClientFactory _httpClientFactory;
		/// <summary>
		/// Guards every read and reload of _license, since change notifications can reload it while
		/// requests are reading it.
		/// </summary>
		private readonly object _sync = new object();
		
		public LicenseService(IVersionService versionService, ILogger<LicenseService> logger, IPhoneSystem phoneSystem, IHttpClientFactory httpClientFactory)
		{
			_phoneSystem = phoneSystem;
			_httpClientFactory = httpClientFactory;
			var licenseVersion = versionService.Version;
			pbxVersion = new QuareZa.Version()
			{
				Major = (ushort)licenseVersion.Major,
				Minor = (ushort)licenseVersion.Minor,
				Build = (ushort)licenseVersion.Build,
				SP = (ushort)licenseVersion.Revision
			};
			_logger = logger;
			_license = new License(_phoneSystem);
			_license.LoadLicense();

			// Updates and deletes are both watched; Dispose and ReplaceLicenseKey detach these
			// same handlers.
			_phoneSystem.Updated += OnParameterChanged;
			_phoneSystem.Deleted += OnParameterChanged;
		}

		public ResponseInfo GetCachedLicenseInfo()
		{
			return Response;
		}

		private void OnParameterChanged(object? sender, NotificationEventArgs e)
		{
			if (e.ConfObject is Parameter param && param.Name == "LICENSE_NOTIFY")
			{
				ReloadLicense();
			}
		}

		private void ReloadLicense()
		{
			lock (_sync)
			{
				// The key is re-read from PBX_LICKEY on each reload, so the shared licence follows
				// whatever key is stored at that moment.
				_license.LicenseKey = GetLicenseKey();
				_license.LoadLicense();
			}
		}

		public string GetLicenseKey()
		{
			return _phoneSystem.GetParameterValue("PBX_LICKEY");
		}

		/// <summary>
		/// Asks the licence library about a key through a throwaway License, so neither the shared
		/// one nor _sync is touched. A null key falls back to the stored key, then to an empty
		/// string; the out values are copied whatever the result.
		/// </summary>
		public bool TryLoadLicenseInfoFromERP(out ResponseInfo response, out string error, string? licenseKey = null)
		{
			licenseKey ??= GetLicenseKey();
			using (var license = new License(_phoneSystem))
			{
				license.Request = new RequestInfo
				{
					Version = pbxVersion
				};
				var trustedStorage = _phoneSystem.GetParameterValue("TRUSTED_STORAGE");
				var result = license.QueryLicenseKeyInfo(licenseKey ?? "", trustedStorage);
				response = license.Response;
				error = license.Error;
				return result;
			}
		}

		/// <summary>
		/// Re-submits the stored key with the contact details the library reports for it, leaving
		/// ResellerId null. A failed lookup becomes a plain Exception carrying the library's error
		/// text.
		/// </summary>
		public Task Reactivate(CancellationToken cancellationToken)
		{
			var key = GetLicenseKey();
			if (!TryLoadLicenseInfoFromERP(out var answer, out var error, key))
			{
				throw new Exception(error);
			}

			var vm = new LicenseInfoVm
			{
				Key = key,
				CompanyName = answer.CompanyName,
				ContactName = answer.ContactName,
				Email = answer.EMail,
				Phone = answer.Telephone,
				Country = answer.CountryID,
				AdminEmail = answer.AdminEMail,
			};
			return Activate(vm, cancellationToken);
		}

		public bool IsRefreshRegistrationAllowed()
		{
			return IsFunctionalityEnabled(Functionality.REFRESH_REGISTRATION);
		}

		/// <summary>
		/// Same flow as Reactivate, but the request also carries resellerId so the activation links
		/// the key to that reseller.
		/// </summary>
		public Task LinkReseller(string resellerId, CancellationToken cancellationToken)
		{
			var key = GetLicenseKey();
			if (!TryLoadLicenseInfoFromERP(out var answer, out var error, key))
			{
				throw new Exception(error);
			}

			var vm = new LicenseInfoVm
			{
				Key = key,
				ResellerId = resellerId,
				AdminEmail = answer.AdminEMail,
				CompanyName = answer.CompanyName,
				ContactName = answer.ContactName,
				Country = answer.CountryID,
				Email = answer.EMail,
				Phone = answer.Telephone
			};
			return Activate(vm, cancellationToken);
		}

		/// <summary>The activation service's address; the ACTIVATION_URL_OVERRIDE parameter replaces it.</summary>
		private string ActivationUrl => _phoneSystem.GetParameterValue("ACTIVATION_URL_OVERRIDE") is { Length: > 0 } url ? url.TrimEnd('/') + "/" : "https://activate.example/";

		/// <summary>
		/// Deserialize uses default options, so JSON property names must match Id and Name exactly
		/// in case. A successful null body raises UserWarningException and any non-success status
		/// raises ResellerException. Id is always taken from the argument, not from the response.
		/// </summary>
		public async Task<ResellerInfo> GetResellerInfo(string resellerId, CancellationToken cancellationToken)
		{
			using var client = _httpClientFactory.CreateClient();
			var response = await client.GetAsync(ActivationUrl + "api/key/ResellerInfo?resellerId=" + resellerId, cancellationToken);
			var data = await response.Content.ReadAsStringAsync(cancellationToken);

			if (response.IsSuccessStatusCode)
			{
				var resellerInfo = JsonSerializer.Deserialize<ResellerInfo>(data);
				
				if (resellerInfo == null)
					throw new UserWarningException("Invalid response");
					
				resellerInfo.Id = resellerId;
				return resellerInfo;
			}

			throw new ResellerException(response.StatusCode);
		}
		
		/// <summary>
		/// Posts the stored key as a licenseKey JSON field. Only on success is the key reactivated,
		/// using CancellationToken.None so the reactivation is not cut short once the unlink has
		/// gone through.
		/// </summary>
		public async Task UnlinkReseller(CancellationToken cancellationToken)
		{
			using var client = _httpClientFactory.CreateClient();
			var licenseKeyObj = new { licenseKey = GetLicenseKey() };
			var content = new StringContent(JsonSerializer.Serialize(licenseKeyObj), Encoding.UTF8,
				"application/json");
			var response = await client.PostAsync(ActivationUrl + "api/key/UnlinkReseller", content, cancellationToken);

			if (!response.IsSuccessStatusCode)
				throw new ResellerException(response.StatusCode);

			await Reactivate(CancellationToken.None);
		}

		public bool IsUpdatesAllowed()
		{
			// Updates are refused while the review status is suspended, under review or caution;
			// any other status allows them.
			return !IsForbiddenReviewStatus();
		}

		public ModuleInfo GetModuleInfo(ModuleId mod_id)
		{
			lock (_sync)
			{
				return _license.GetModuleInfo(mod_id);
			}
		}

		public int GetLicensedFeatureAmount(LicenseFeature licenseFeature)
		{
			lock (_sync)
			{
				return _license.GetLicensedFeatureAmount(licenseFeature);
			}
		}

		public bool IsFunctionalityEnabled(Functionality feat)
		{
			lock (_sync)
			{
				return _license.IsFunctionalityEnabled(feat);
			}
		}

		private bool IsForbiddenReviewStatus()
		{
			lock (_sync)
			{
				return _license.Response.ReviewStatus == ReviewStatusEnum.REVIEW_SUSPENDED ||
					_license.Response.ReviewStatus == ReviewStatusEnum.REVIEWING ||
					_license.Response.ReviewStatus == ReviewStatusEnum.REVIEW_CAUTION;
			}
		}

		public void Dispose()
		{
			_phoneSystem.Updated -= OnParameterChanged;
			_phoneSystem.Deleted -= OnParameterChanged;
			lock (_sync)
			{
				_license.Dispose();
			}
		}

		public bool IsValid
		{
			get
			{
				lock (_sync)
				{
					return _license.IsValid;
				}
			}
		}

		public ResponseInfo Response
		{
			get
			{
				lock (_sync)
				{
					return _license.Response;
				}
			}
		}

		public string FacilityId
		{
			get
			{
				lock (_sync)
				{
					return _license.Response.FacilityId;
				}
			}
		}

		public string ApiToken
		{
			get
			{
				lock (_sync)
				{
					return _license.Response.ApiToken;
				}
			}
		}

		public bool IsLicenseExpired
		{
			get
			{
				lock (_sync)
				{
					// A missing expiration date becomes default(DateTimeOffset), the earliest
					// possible value, so a licence without a date reports as expired.
					return DateTimeOffset.Now > (_license.Response.ExpirationDate ?? default(DateTimeOffset));
				}
			}
		}

		public string ProductCode
		{
			get
			{
				lock (_sync)
				{
					return _license.Response.ProductCode ?? string.Empty;
				}
			}
		}

		public string CountryCode
		{
			get
			{
				lock (_sync)
				{
					return _license.Response.CountryID ?? string.Empty;
				}
			}
		}

		public bool IsProfessional
		{
			get
			{
				lock (_sync)
				{
					return _license.IsProfessional();
				}
			}
		}

		public bool IsEnterprise
		{
			get
			{
				lock (_sync)
				{
					return _license.IsEnterprise();
				}
			}
		}

		/// <summary>
		/// Throws exceptions if we try to set a new key that is either invalid or not in the same license family
		/// </summary>
		private ResponseInfo? ThrowIfNewKeyIsInvalid(string newKey)
		{
			// The check applies only when the current licence is valid, has the fixed product code
			// tested here, and the new key differs; otherwise null is returned without a query.
			// The lock is released before the query runs.
			lock (_sync)
			{
				if (!_license.IsValid || _license.Response.ProductCode != "3CXPSPBX" || newKey == _license.LicenseKey)
					return null;
			}

			if (!TryLoadLicenseInfoFromERP(out var answer, out var error, newKey))
				throw new Exception(error);

			// Another key with that same product code is refused, so an active licence of that
			// edition cannot be swapped for a second one through Activate.
			if (answer.ProductCode == "3CXPSPBX")
				throw new Exception("PhoneSystemEditionAlreadyActivated");

			return answer;
		}

		public Task Activate(LicenseInfoVm vm, CancellationToken cancellationToken)
		{
			ThrowIfNewKeyIsInvalid(vm.Key);

			var request = new RequestInfo()
			{
				AdminEMail = vm.AdminEmail,
				CompanyName = vm.CompanyName,
				ContactName = vm.ContactName,
				Country = vm.Country,
				EMail = vm.Email,
				Telephone = vm.Phone,
				ResellerId = vm.ResellerId,
				InstallationMode = InstallationMode.INS_NEW_KEY,
				Version = pbxVersion,
			};
			// Activation runs on a temporary License with INS_NEW_KEY. On failure its error is
			// thrown, and the shared licence and PBX_LICKEY stay unchanged.
			using (var license = new License(_phoneSystem))
			{
				license.LicenseKey = vm.Key;
				license.Request = request;
				if (!license.Activate())
					throw new Exception(license.Error);
			}

			// Only after success is the shared licence reloaded, its key written to PBX_LICKEY and
			// LICENSE_NOTIFY raised so listeners reload too.
			lock (_sync)
			{
				_license.LoadLicense();
			}

			_phoneSystem.SetParameter("PBX_LICKEY", _license.LicenseKey);
			_phoneSystem.NotifyParameterUpdate("LICENSE_NOTIFY", null);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Returns a result code plus an optional message for the UI. Keys that differ only in
		/// letter case count as equal, and in that case nothing is done.
		/// </summary>
		public (ReplaceLicenseKeyResult, string?) ReplaceLicenseKey(string newLicenseKey)
		{
			if (string.Equals(GetLicenseKey(), newLicenseKey, StringComparison.OrdinalIgnoreCase))
				return (ReplaceLicenseKeyResult.NewLicenseKeyIsEqualToOldLicenseKey, null);

			bool isActivated = false;
			string? errorMessage = null;
			ErrorType lastError = ErrorType.NONE;

			// Handlers are detached so the LICENSE_NOTIFY raised during the swap does not start a
			// second reload; finally reattaches them even when the library throws.
			_phoneSystem.Updated -= OnParameterChanged;
			_phoneSystem.Deleted -= OnParameterChanged;
			try
			{
				// The replacement runs on a fresh License loaded from stored settings, so a
				// failure leaves _license untouched.
				using var newLicense = new License(_phoneSystem);
				newLicense.LoadLicense();
				
				isActivated = newLicense.ReplaceAndActivateLicenseKey(newLicenseKey);
				if (isActivated)
				{
					lock (_sync)
					{
						_license.LicenseKey = newLicense.LicenseKey;
						_license.LoadLicense();
					}
					
					_phoneSystem.SetParameter("PBX_LICKEY", newLicense.LicenseKey);
					_phoneSystem.NotifyParameterUpdate("LICENSE_NOTIFY", null);
				}
				else
				{
					lastError = newLicense.LastError;
					errorMessage = newLicense.Error;
				}
			}
			finally
			{
                _phoneSystem.Updated += OnParameterChanged;
                _phoneSystem.Deleted += OnParameterChanged;
            }

            if (isActivated)
                return (ReplaceLicenseKeyResult.Success, null);

            _logger.LogError("License replace error. Error type: {ErrorType}, message = {ErrorMessage}", lastError, errorMessage);
			//Map ErrorTypes to a specific UI message
			switch (lastError)
			{
				case ErrorType.NEW_LICENSEKEY_IS_NOTFOUND:
					return (ReplaceLicenseKeyResult.NewLicenseKeyIsNotFound, errorMessage);
				case ErrorType.NEW_LKEY_ISNOT_ENABLED:
					return (ReplaceLicenseKeyResult.NewKeyIsNotEnabled, errorMessage);
				case ErrorType.NEW_LKEY_MAINT_EXP:
					return (ReplaceLicenseKeyResult.NewKeyMaintenanceIsExpired, errorMessage);
				case ErrorType.NEW_LKEY_EXPIRED:
					return (ReplaceLicenseKeyResult.NewKeyIsExpired, errorMessage);
				case ErrorType.ERR_KEY_BOUNDTO_FQDN:
					return (ReplaceLicenseKeyResult.NewKeyIsBoundToFqdn, errorMessage);
				case ErrorType.NEW_LKEY_IS_FREE:
					return (ReplaceLicenseKeyResult.NewKeyIsFree, errorMessage);
				// Deprecated product type and deprecated phone count both map to
				// ProductTypeIsDeprecated.
				case ErrorType.NEW_LKEY_DEPRECATED_PRODTYPE:
					return (ReplaceLicenseKeyResult.ProductTypeIsDeprecated, errorMessage);
				case ErrorType.NEW_LKEY_DEPRECATED_ACTPHONE_COUNT:
					return (ReplaceLicenseKeyResult.ProductTypeIsDeprecated, errorMessage);
				default:
					// For an unmapped error with no message, the error type's name is returned.
					if (string.IsNullOrEmpty(errorMessage))
						return (ReplaceLicenseKeyResult.OtherError, lastError.ToString());

					// The match ignores case, and the error type's name is returned instead of the
					// message.
					if (errorMessage.Equals("CannotReplaceKeyToNfrKey", StringComparison.OrdinalIgnoreCase))
						return (ReplaceLicenseKeyResult.CannotReplaceKeyToNfrKey, lastError.ToString());

					// Only the first line of the message is kept, and it is returned only when no
					// error type is set. For example, "Key rejected" followed by a line break and
					// "Details" gives "Key rejected" under NONE, while any other type gives its
					// enum name.
					var newLineIndex = errorMessage.IndexOfAny(new[] { '\r', '\n' });
					var nonEmptyErrorMessage = newLineIndex < 0 ? errorMessage : errorMessage.Substring(0, newLineIndex);
					return (ReplaceLicenseKeyResult.OtherError, lastError == ErrorType.NONE ? nonEmptyErrorMessage : lastError.ToString());
			}
		}
	}
}
