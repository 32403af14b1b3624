/*
 * Runs the licence-key step of the wizard. A key already in the settings is checked before any
 * prompt; otherwise the user is prompted for one. Either way the key goes to the online licence
 * service through CheckLicenseOnErp, which blocks on the async provider and copies the licence
 * owner's details into the hidden wizard settings. On success it also decides the external FQDN,
 * whether the vendor domain is needed, the certificate issuer and which later network questions
 * are skipped. Failures come back as Repeat results carrying a string key and are also sent to the
 * optional error callback.
 */
using Microsoft.Extensions.Logging;
using PostInstall.DataProviders;
using PostInstall.Services.FqdnLicenseProviding;

namespace PostInstall
{
    internal sealed class LicenseRequest : RequestBase
    {
        private IInstallConfig _config;
        private readonly StringProvider stringProvider;
        private IFqdnLicenseProvider _fqdnLicenseProvider;
        private readonly ILogger<MenuBuilder> _logger;

        /// <summary>
        /// Optional callback that receives the localised text of each failing licence status; it is
        /// always invoked with ?. so it may be null.
        /// </summary>
        private Action<string> _errorNotifier;

        public LicenseRequest(IDataProviderFactory dataProviderFactory, IInstallConfig config, IFqdnLicenseProvider fqdnLicenseProvider, ILogger<MenuBuilder> logger, Action<string> errorNotifier) : base("LicenseKey")
        {
            _config = config;
            _fqdnLicenseProvider = fqdnLicenseProvider;
            _logger = logger;
            _errorNotifier = errorNotifier;
            stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("LICENSE_KEY_REQUEST_CONSOLE"), Strings.Get("LICENSE_KEY_PROMPT"));
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            object? result = StdRequestResults.NotSkipRequest;

            // With no key yet, backup and config installs go on to the prompt, while any other
            // install gets an INVALID_LICENSE repeat at once.
            if (string.IsNullOrEmpty(settings.LicenseKey))
            {
                if (settings.InstallFromBackup || settings.InstallFromConfig)
                {
                    result = StdRequestResults.NotSkipRequest;
                }
                else
                {
                    result = new Repeat("INVALID_LICENSE", null);
                }
            }
            else
            {
                stringProvider.SuggestedValue = settings.LicenseKey;

                // validates the key in Erp and sets update info
                var ckleResult = CheckLicenseOnErp(settings.LicenseKey, settings);

                if (!string.IsNullOrEmpty(ckleResult.Error))
                {
                    _logger.LogInformation("Error validating license from backup");

                    // Clearing the key means a later pass through this step takes the empty-key
                    // branch above instead of checking the same rejected key again.
                    settings.LicenseKey = null;
                    // Return new Repeat here because in case of validation failure
                    // we don't want to install instance with unconfirmed license key
                    result = new Repeat(ckleResult.Error, ckleResult.Parameters);
                }
                else
                {
                    // no error - normal return
                    result = null;
                }
            }

            return result;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
        {
            // A blank answer is treated as undefined when the user cannot type one, either because
            // manual input is off or because the run is unattended.
            if (string.IsNullOrWhiteSpace(existingValue) && (!IsManualInputAllowed || settings.IsAutoInstallation))
            {
                return Repeat.UndefinedAnswer(RequestCode);
            }

            if (!IsManualInputAllowed && string.IsNullOrEmpty(existingValue))
            {
                return new Repeat("INVALID_LICENSE", null);
            }

            // The last lambda rejects blank input as undefined, while ProcessResult does the
            // format and online checks and stores the key.
            return stringProvider.RequestData(existingValue, value => ProcessResult(settings, value), value =>
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return Repeat.UndefinedAnswer(RequestCode);
                }

                return null;
            });
        }

        private Repeat? ProcessResult(SetupSettings settings, string value)
        {
            // Surrounding whitespace is trimmed before the regex test, so both the check and the
            // stored key use the trimmed form.
            value = value.Trim();
            if (!_config.LicenseKeyRegex.IsMatch(value))
            {
                return new Repeat("INVALID_LICENSE_KEY_FORMAT", null);
            }

            // Format is checked first, so a malformed key never reaches the online service.
            var checkLicenseResult = CheckLicenseOnErp(value, settings);

            if (!string.IsNullOrEmpty(checkLicenseResult.Error))
            {
                _logger.LogInformation("Error validating license");

                return new Repeat(checkLicenseResult.Error, checkLicenseResult.Parameters);
            }

            // Reached only after both checks pass, so a key rejected by the format test or by the
            // service is never stored from this prompt.
            settings.LicenseKey = value;
            return null;
        }

        private CheckLicenseResult CheckLicenseOnErp(string license, SetupSettings settings)
        {
            // Blocks on the async lookup with .Result, so an exception from it reaches the caller
            // wrapped in an AggregateException; the retry flag is passed through unchanged.
            var result = _fqdnLicenseProvider.GetAsync(license, settings.ShouldRetryCallsToErp).Result;

            // No answer from the service counts as success: nothing in the settings changes, no
            // error is returned and the key is accepted.
            if (result == null)
            {
                _logger.LogInformation("No license information found on ERP");

                return new CheckLicenseResult
                {
                    Error = null,
                    Parameters = null
                };
            }

            // determine license characteristics, to initialize some settings
            settings.IsRestrictedLicenseKey = result.IsRestrictedLicenseKey;
            settings.IsPbxEditionLicenseKey = result.IsPbxEditionLicenseKey;
            settings.IsEnterpriseLicenseKey = result.IsEnterpriseLicenseKey;

            // license information - place reseller name and company name to
            // hidden settings.
            settings.SetupConfig.ManagementConsoleWizardSettings.LicenseResellerName = result.ResellerName;
            settings.SetupConfig.ManagementConsoleWizardSettings.LicenseCompanyName = result.CompanyName;
            settings.SetupConfig.ManagementConsoleWizardSettings.LicenseContactName = result.ContactName;
            settings.SetupConfig.ManagementConsoleWizardSettings.LicenseCountry = result.LicenseCountryCode;
            settings.SetupConfig.ManagementConsoleWizardSettings.LicensePhone = result.Phone;
            settings.SetupConfig.ManagementConsoleWizardSettings.LicenseMail = result.Email;

            // The licence-type flags and owner fields above are written for every non-null result,
            // the failing statuses included; only Success touches the network and certificate
            // settings.
            switch (result.Status)
            {
                case LicenseInfoReceivingStatus.Success:
                    // All four skip flags are reset first, so the branches below only ever turn
                    // skips on.
                    settings.NetworkSettings.SkipNeed3cxFqdnSettings = false;
                    settings.NetworkSettings.Skip3cxFqdnSettings = false;
                    settings.NetworkSettings.SkipFqdnDnsNameSettings = false;
                    settings.NetworkSettings.SkipExternalFqdnSettings = false;

                    // This forced vendor domain can still be set back to false below when the
                    // licence carries its own FQDN.
                    if (!settings.AllowCustomFqdn)
                    {
                        // We force to set BRIVOLIA FQDN for easy PBX testing without Let's Encrypt certificates even if license has FQDN
                        settings.NetworkSettings.SkipNeed3cxFqdnSettings = true;
                        settings.NetworkSettings.Need3cxFqdn = true;
                    }

                    // The FQDN is rewritten unless this is an update that already has an external
                    // FQDN, does not need the vendor domain and has a licence reporting no known
                    // custom FQDN; only that combination keeps the existing value.
                    if (result.KnownCustomFqdn || settings.SetupType != SetupType.UpdateSetup ||
                        settings.NetworkSettings.Need3cxFqdn || string.IsNullOrEmpty(settings.NetworkSettings.ExternalFqdn))
                    {
                        if (!string.IsNullOrEmpty(result.CustomFqdn))
                        {
                            // license key contains own FQDN

                            //sets external FQDN to be equal to the FQDN of the license key
                            settings.NetworkSettings.ExternalFqdn = result.CustomFqdn;
                            
                            // This sets Need3cxFqdn back to false even when it was forced above,
                            // so FqdnDomain below stays null.
                            settings.NetworkSettings.Need3cxFqdn = false;

                            //NOTE: We need this because we need certificates in different dirs for different FQDN's
                            settings.CertificateSettings.CsrPem = null;

                            settings.CertificateSettings.CertificateIssuer = CertificateIssuer.CustomUserCertificate;
                        }
                        else
                        {
                            // license key contains brivolia FQDN.
                            settings.NetworkSettings.ExternalFqdn = result.Hostname;

                            // The licence's hostname becomes the external name and the vendor
                            // domain is required, which makes FqdnDomain below get built.
                            settings.NetworkSettings.Need3cxFqdn = true;

                            settings.CertificateSettings.CertificateIssuer = CertificateIssuer.SollavexCertificate;
                        }
                    }

                    // When the licence already fixes the FQDN choice, the user is not asked: a
                    // custom FQDN skips the external-FQDN question, otherwise the vendor-FQDN and
                    // DNS-name questions are skipped.
                    if (result.KnownCustomFqdn)
                    {
                        settings.NetworkSettings.SkipNeed3cxFqdnSettings = true;

                        // if license key contains own FQDN
                        if (!string.IsNullOrEmpty(result.CustomFqdn))
                        {
                            settings.NetworkSettings.SkipExternalFqdnSettings = true;
                        }
                        else
                        {
                            settings.NetworkSettings.Skip3cxFqdnSettings = true;
                            settings.NetworkSettings.SkipFqdnDnsNameSettings = true;
                        }
                    }

                    // Built from the licence's domain code and suffix only when the vendor domain
                    // is needed; otherwise it is cleared.
                    settings.NetworkSettings.FqdnDomain = settings.NetworkSettings.Need3cxFqdn ? new FqdnDomain(result.DomainCode, null, result.DomainSuffixName, null, true) : null;

                    // Read after ExternalFqdn and FqdnDomain are assigned, so the internal FQDN
                    // copies FullExternalFqdn as it stands after those changes.
                    settings.NetworkSettings.InternalFqdn = settings.NetworkSettings.FullExternalFqdn;

                    return new CheckLicenseResult
                    {
                        Error = null,
                        Parameters = null
                    };

                // NoFqdnInfo and OtherError are not failures: the key is accepted and no FQDN or
                // certificate setting is changed.
                case LicenseInfoReceivingStatus.NoFqdnInfo:
                    return new CheckLicenseResult
                    {
                        Error = null,
                        Parameters = null
                    };

                case LicenseInfoReceivingStatus.OtherError:
                    return new CheckLicenseResult
                    {
                        Error = null,
                        Parameters = null
                    };

                // Each failing status sends its localised message to the callback and returns its
                // string key for the caller's Repeat; a disabled key and an unknown key share
                // UNKNOWN_LICENSE_KEY.
                case LicenseInfoReceivingStatus.KeyNotEnabled:
                    var keyNotEnabledMessage = Strings.Get("UNKNOWN_LICENSE_KEY");
                    _errorNotifier?.Invoke(keyNotEnabledMessage);

                    return new CheckLicenseResult
                    {
                        Error = "UNKNOWN_LICENSE_KEY",
                        Parameters = null
                    };

                case LicenseInfoReceivingStatus.KeyNotFound:
                    var keyNotFoundMessage = Strings.Get("UNKNOWN_LICENSE_KEY");
                    _errorNotifier?.Invoke(keyNotFoundMessage);
                    return new CheckLicenseResult
                    {
                        Error = "UNKNOWN_LICENSE_KEY",
                        Parameters = null
                    };

                case LicenseInfoReceivingStatus.MacLimitReached:
                    var macLimitMessage = Strings.Get("LICENSE_MAC_LIMIT_REACHED");
                    _errorNotifier?.Invoke(macLimitMessage);
                    return new CheckLicenseResult
                    {
                        Error = "LICENSE_MAC_LIMIT_REACHED",
                        Parameters = null
                    };

                case LicenseInfoReceivingStatus.NetworkError:
                    var networkErrorMessage = Strings.Get("NETWORK_ERROR");
                    _errorNotifier?.Invoke(networkErrorMessage);
                    return new CheckLicenseResult
                    {
                        Error = "NETWORK_ERROR",
                        Parameters = null
                    };

                case LicenseInfoReceivingStatus.VersionMismatch:
                    // The key itself is passed as a formatting parameter, both to the message and
                    // to the Repeat, so the text shown can name it.
                    var versionMismatchMessage = Strings.Get("LICENSE_KEY_VERSION_MISMATCH", new { license });
                    _errorNotifier?.Invoke(versionMismatchMessage);

                    return new CheckLicenseResult
                    {
                        Error = "LICENSE_KEY_VERSION_MISMATCH",
                        Parameters = new { license },
                    };

                default:
                    // A status not listed above throws instead of being accepted or rejected.
                    throw new ArgumentException("Unknown LicenseInfoReceivingStatus " + result.Status);
            }
        }

        /// <summary>
        /// License checking result
        /// </summary>
        private class CheckLicenseResult
        {
            /// <summary>
            /// Error string which describes license checking error
            /// </summary>
            public string? Error { get; set; }

            /// <summary>
            /// Error parameters string which describes license checking error
            /// </summary>
            public object? Parameters { get; set; }
        }
    }
}
