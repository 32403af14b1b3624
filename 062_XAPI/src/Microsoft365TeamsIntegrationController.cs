/*
 * Serves the admin endpoints that read and update the Teams direct-routing parameters kept by the
 * phone system, and builds PowerShell scripts from them. Every read goes through GetSavedSettings,
 * which rebuilds the whole model from phone-system parameters and, for a non-native SBC FQDN, from
 * the certificate and key files in the SECURESIPPATH folder. Patch takes that snapshot first and
 * validates the delta. It writes the certificate and key files only when they or the FQDN changed
 * and the FQDN differs from the SIP local domain. It then sets each supplied parameter and audits
 * the before and after snapshots.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.AuditLog;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Org.BouncyCastle.X509;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Models.Microsoft365;
using XAPI.Services.Microsoft365;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using Org.BouncyCastle.OpenSsl;

namespace XAPI
{
    /// <summary>
    /// The three Authorize attributes are combined, so a caller must satisfy every listed policy,
    /// not just one of them.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    [Authorize(Policy = "Enterprise")]
    [Authorize(Policy = "SingleCompany")]
    public sealed class Microsoft365TeamsIntegrationController : ODataController
    {
        private readonly IMicrosoft365TeamsService _teamsService;
        private readonly IPhoneSystem _phoneSystem;
        private readonly IRequestAudit _auditLog;
        /// <summary>
        /// Audit category used for every update recorded by Patch.
        /// </summary>
        private static System.Enum AuditType => CfgItemType.MICROSOFT_365_TEAMS;

        public Microsoft365TeamsIntegrationController(IMicrosoft365TeamsService _teamsService, IPhoneSystem _phoneSystem, IRequestAudit _auditLog)
        {
            this._teamsService = _teamsService;
            this._phoneSystem = _phoneSystem;
            this._auditLog = _auditLog;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // Asks for the concealed form of the certificate and key, unlike the unconcealed
            // snapshots that Patch and GetDialPlanScript use internally.
            return Ok(GetSavedSettings(concealSecuredData: true));
        }

        [HttpPost]
        public IActionResult Patch([FromBody][Required] Delta<XMicrosoft365TeamsIntegration> delta)
        {
            // The snapshot is taken unconcealed and before any write, so the comparisons below see
            // the real file contents and the audit gets the pre-change state.
            var oldModel = GetSavedSettings(concealSecuredData: false);
            // Properties the delta did not carry keep their defaults, so null here means "not
            // supplied" and the code below falls back to the saved values.
            var model = delta.GetInstance();
            if (!TryValidateModel(model))
            {
                return BadRequest(ModelState);
            }

            var oldSbcFqdn = GetSbcFQDN();
            // A null FQDN keeps the saved one, but an empty string is taken as supplied and skips
            // the file handling below.
            var changedSbcFQDN = model.SbcFQDN ?? oldSbcFqdn;
            var oldSbcCertificate = oldModel.SbcCertificate.Contents;
            var oldSbcPrivateKey = oldModel.SbcPrivateKey.Contents;
            // If only a new key is sent, the certificate falls back to the saved contents, so the
            // pair is still validated together against the FQDN.
            var changedSbcCertificate = model.SbcCertificate?.Contents ?? oldSbcCertificate;
            var changedSbcPrivateKey = model.SbcPrivateKey?.Contents ?? oldSbcPrivateKey;

            // When nothing relevant changed, validation is skipped entirely, even if the saved
            // certificate has since expired.
            if (changedSbcCertificate != oldSbcCertificate ||
                changedSbcPrivateKey != oldSbcPrivateKey ||
                changedSbcFQDN != oldSbcFqdn)
            {
                if (!string.IsNullOrEmpty(changedSbcFQDN))
                {
                    var directSIPLocalDomain = CustomProperties.GetDirectSIPLocalDomain(_phoneSystem);
                    // An FQDN equal to the SIP local domain, ignoring case, counts as native; no
                    // per-FQDN files are validated or written for it.
                    var nativeFqdn = IsNativeFqdn(changedSbcFQDN, directSIPLocalDomain);
                    if (!nativeFqdn)
                    {
                        // Validation errors are already in ModelState, and the early return comes
                        // before any parameter is set, so a rejected request changes nothing.
                        if (!ValidateCertificateAndPrivateKey(changedSbcFQDN, changedSbcCertificate, changedSbcPrivateKey))
                        {
                            return BadRequest(ModelState);
                        }

                        // File names derive from the lowercased FQDN, so "SBC.Example.com" and
                        // "sbc.example.com" share one pair of files; the out flags report whether
                        // the stored contents changed.
                        SecureSIPExtensions.SetSecureSipFileContents(_phoneSystem,
                            GetSbcCertificateFileName(changedSbcFQDN),
                            changedSbcCertificate, out var updatedCertificate);
                        SecureSIPExtensions.SetSecureSipFileContents(_phoneSystem,
                            GetSbcPrivateKeyFileName(changedSbcFQDN),
                            changedSbcPrivateKey, out var updatedPrivateKey);
                        // The certificate update notice goes out only when at least one file
                        // actually changed.
                        if (updatedCertificate || updatedPrivateKey)
                        {
                            _phoneSystem.NotifyParameterUpdate("UPDATE_CERTIFICATES", null);
                        }
                    }
                }
            }

            // Each supplied field is written by its own SetParameter call, with no batch; a null
            // field leaves its parameter unchanged.
            if (model.Enabled.HasValue)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.Microsoft365TeamsEnabled, model.Enabled.Value);
            }

            if (model.DialPlanCode != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.Microsoft365TeamsDialPlan, model.DialPlanCode);
            }

            if (model.SbcFQDN != null)
            {
                // Stored lowercase so the saved FQDN matches the lowercased certificate and key
                // file names.
                _phoneSystem.SetParameter(ParameterDefinitions.Microsoft365TeamsSbcFqdn, model.SbcFQDN.ToLowerInvariant());
            }

            if (model.AreaCode != null)
            {
                _phoneSystem.SetParameter(ParameterDefinitions.Microsoft365TeamsAreaCode, model.AreaCode);
            }

            // Re-read after the writes, so the audit records what was actually stored, such as the
            // lowercased FQDN.
            var newSavedSettings = GetSavedSettings(concealSecuredData: false);
            _auditLog.AuditUpdate(AuditType, null, oldModel, newSavedSettings);
            return NoContent();
        }

        [HttpGet]
        public async Task<IActionResult> CheckFqdnRecord([FromODataUri] string fqdn, CancellationToken token)
        {
            var hasRecord = await _teamsService.CheckFqdnRecord(fqdn, token);
            return Ok(hasRecord);
        }
        
        [HttpGet]
        [AllowTokenInQuery]
        public IActionResult GetDialPlanScript()
        {
            var settings = GetSavedSettings(concealSecuredData: false);
            // A native FQDN uses SIP port + 1 as computed in GetSavedSettings; otherwise the Teams
            // TLS port parameter is used.
            var tlsPort = settings.IsNativeFQDN == true
                ? settings.TlsPortForNativeFQDN
                : settings.TlsPortForNonNativeFQDN;
            var script = _teamsService.GetDialPlanScript(settings.DialPlanCode, settings.SbcFQDN, tlsPort, settings.AreaCode);
            // A null script from the service becomes 404.
            if (script is null)
                return NotFound();

            // ASCII encoding turns any non-ASCII character in the script into '?'.
            return File(Encoding.ASCII.GetBytes(script), "text/plain", "teams_dial_plan.ps1");
        }

        [HttpGet]
        [AllowTokenInQuery]
        public IActionResult GetMapUsersScript()
        {
            var azureUsersProperties = _teamsService.GetAzureUsersProperties();
            // The script is offered only when at least one user is ControlledByOnSBC; otherwise
            // the request gets 400 with a warning key.
            if(!azureUsersProperties.Any(properties => properties.isDynamic))
                return BadRequest("WARNINGS.XAPI.NO_USERS_IN_TEAMS");
            
            var script = Microsoft365TeamsService.GetMapUsersScript(azureUsersProperties);

            return File(Encoding.ASCII.GetBytes(script), "text/plain", "map_users.ps1");
        }
        
        [HttpGet]
        public IActionResult CheckMapUsersScript()
        {
            var azureUsersProperties = _teamsService.GetAzureUsersProperties();
            // Returns the same condition GetMapUsersScript checks, so a client can tell beforehand
            // whether the download will succeed.
            return Ok(azureUsersProperties.Any(properties => properties.isDynamic));
        }

        /// <summary>
        /// Accepts both inputs empty, and rejects one without the other as required. It then checks
        /// format, FQDN match, current validity and key match in that order, stopping at the first
        /// failure with a single ModelState error.
        /// </summary>
        private bool ValidateCertificateAndPrivateKey(string sbcFqdn, string sbcCertificateFile, string sbcPrivateKeyFile)
        {
            if (string.IsNullOrEmpty(sbcCertificateFile))
            {
                if (string.IsNullOrEmpty(sbcPrivateKeyFile))
                {
                    return true;
                }

                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcCertificate), "WARNINGS.XAPI.REQUIRED");
                return false;
            }

            if (string.IsNullOrEmpty(sbcPrivateKeyFile))
            {
                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcPrivateKey), "WARNINGS.XAPI.REQUIRED");
                return false;
            }

            object privateKeyObject;
            if (!SecureSIPExtensions.TryReadCertificate(sbcCertificateFile, out var certificate))
            {
                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcCertificate), "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
                return false;
            }

            try
            {
                // The key text is turned into ASCII bytes and read back as UTF-8, which gives the
                // same text for ASCII PEM content; any parse exception is reported as a format
                // error.
                var bytes = Encoding.ASCII.GetBytes(sbcPrivateKeyFile);
                using var stream = new System.IO.MemoryStream(bytes);
                using var reader = new System.IO.StreamReader(stream, Encoding.UTF8);
                var pemReader = new PemReader(reader);
                privateKeyObject = pemReader.ReadObject();
            }
            catch (Exception)
            {
                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcPrivateKey), "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
                return false;
            }

            if (!CertificateChecks.IsMatchesFQDN(certificate, sbcFqdn))
            {
                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcCertificate), "WARNINGS.XAPI.SBC_CERT_FQDN_MISMATCH");
                return false;
            }

            if (!certificate.IsValidNow)
            {
                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcCertificate), "WARNINGS.XAPI.SBC_CERT_EXPIRED");
                return false;
            }

            if (!CertificateChecks.IsMatchesKey(certificate, privateKeyObject))
            {
                ModelState.AddModelError(nameof(XMicrosoft365TeamsIntegration.SbcPrivateKey), "WARNINGS.XAPI.SBC_KEY_CERT_MISMATCH");
                return false;
            }

            return true;
        }

        private string GetSbcFQDN()
        {
            return _phoneSystem.GetParameter(ParameterDefinitions.Microsoft365TeamsSbcFqdn);
        }

        /// <summary>
        /// Returns null when the name is empty, SECURESIPPATH is unset or the file is absent;
        /// otherwise returns the whole file text.
        /// </summary>
        private string GetSecureSipFileContents(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            var secureSipPath = _phoneSystem.GetParameterValue("SECURESIPPATH");
            if (string.IsNullOrEmpty(secureSipPath))
            {
                return null;
            }

            var filePath = System.IO.Path.Combine(secureSipPath, fileName);
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }

            return System.IO.File.ReadAllText(filePath);
        }

        /// <summary>
        /// The file-based fields are filled only for a non-empty, non-native FQDN; otherwise the
        /// contents stay null and the expiration date is empty.
        /// </summary>
        private XMicrosoft365TeamsIntegration GetSavedSettings(bool concealSecuredData)
        {
            var sbcFqdn = GetSbcFQDN();
            var sipDomain = CustomProperties.GetDirectSIPLocalDomain(_phoneSystem);
            var nativeFqdn = IsNativeFqdn(sbcFqdn, sipDomain);
            string sbcCertificateFile = null;
            string sbcPrivateKeyFile = null;
            string sbcCertificateFileContents = null;
            string sbcPrivatekeyFileContents = null;
            if (!string.IsNullOrEmpty(sbcFqdn) && !nativeFqdn)
            {
                sbcCertificateFile = GetSbcCertificateFileName(sbcFqdn);
                sbcPrivateKeyFile = GetSbcPrivateKeyFileName(sbcFqdn);
                sbcCertificateFileContents = GetSecureSipFileContents(sbcCertificateFile);
                sbcPrivatekeyFileContents = GetSecureSipFileContents(sbcPrivateKeyFile);
            }

            // The native TLS port is the SIP port + 1, so a SIP port of 5060 gives 5061;
            // IsDynamicIP is the inverse of the static-IP check.
            return new XMicrosoft365TeamsIntegration()
            {
                Enabled = _phoneSystem.GetParameter(ParameterDefinitions.Microsoft365TeamsEnabled),
                DialPlanCode = _phoneSystem.GetParameter(ParameterDefinitions.Microsoft365TeamsDialPlan),
                IsDynamicIP = !CustomProperties.IsStaticIP(_phoneSystem),
                IsNativeFQDN = nativeFqdn,
                AreaCode = _phoneSystem.GetParameter(ParameterDefinitions.Microsoft365TeamsAreaCode),
                TlsPortForNativeFQDN = _phoneSystem.GetParameter(ParameterDefinitions.SipPort) + 1,
                TlsPortForNonNativeFQDN = _phoneSystem.GetParameter(ParameterDefinitions.Microsoft365TeamsTlsPort),
                SbcFQDN = sbcFqdn,
                SbcCertificate = XConcealedDataFile.Create(sbcCertificateFile, sbcCertificateFileContents, concealSecuredData),
                SbcPrivateKey = XConcealedDataFile.Create(sbcPrivateKeyFile, sbcPrivatekeyFileContents, concealSecuredData),
                SbcCertificateExpirationDate = GetCertificateExpirationDate(sbcCertificateFileContents),
                SipDomain = sipDomain,
                SecureSipEnabled = NetworkUtils.GetCertificateInfo(_phoneSystem).Enabled
            };
        }

        /// <summary>
        /// An empty FQDN yields a null name, which GetSecureSipFileContents turns into null
        /// contents.
        /// </summary>
        private static string GetSbcCertificateFileName(string sbcFqdn) => string.IsNullOrEmpty(sbcFqdn)
            ? default
            : NetworkUtils.GetDomainCertName(sbcFqdn.ToLowerInvariant());

        private static string GetSbcPrivateKeyFileName(string sbcFqdn) => string.IsNullOrEmpty(sbcFqdn)
            ? default
            : NetworkUtils.GetDomainPrivateKeyName(sbcFqdn.ToLowerInvariant());

        /// <summary>
        /// Returns NotAfter in round-trip "o" format, or an empty string when the contents are
        /// missing or unparseable, so one bad file does not make Get fail.
        /// </summary>
        private static string GetCertificateExpirationDate(string certificateContents)
        {
            if (string.IsNullOrEmpty(certificateContents))
            {
                return string.Empty;
            }

            try
            {
                var certificateParser = new X509CertificateParser();
                var bytes = Encoding.ASCII.GetBytes(certificateContents);
                var certificate = certificateParser.ReadCertificate(bytes);
                return certificate.NotAfter.ToString("o");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An empty FQDN is never native, even when the SIP domain is empty too.
        /// </summary>
        private static bool IsNativeFqdn(string sbcFqdn, string sipDomain)
        {
            return !string.IsNullOrEmpty(sbcFqdn) &&
                   string.Equals(sbcFqdn, sipDomain, StringComparison.OrdinalIgnoreCase);
        }
    }
}
