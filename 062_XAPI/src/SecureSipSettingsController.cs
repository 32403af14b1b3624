/*
 * Reads and replaces the phone system's secure SIP certificate and private key, for administrators
 * only. Both parts are read through NetworkUtils and wrapped as XConcealedDataFile: concealed for
 * GET, in clear for internal use. A PATCH fills any part the delta leaves out with the stored
 * value, then parses and cross-checks the pair. It stores the pair under the SIP domain, signals
 * UPDATE_CERTIFICATES and audits old against new settings.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Passwords;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.IO;
using SOLLAVEX.Configuration;
using XAPI.Models;
using _BRIVOLIA.AuditLog;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class SecureSipSettingsController : ODataController
    {
        private readonly IPhoneSystem _phoneSystem;
        public SecureSipSettingsController(IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
        }
        /// <summary>
        /// File names come from the interface in the stored certificate info. concealSecuredData is
        /// passed unchanged to XConcealedDataFile.Create for both parts.
        /// </summary>
        private XSecureSipSettings ToXAPI(bool concealSecuredData)
        {
            var cert = NetworkUtils.GetCertificateInfo(_phoneSystem);
            var xresult = new XSecureSipSettings
            {
                PrivateKey = XConcealedDataFile.Create(NetworkUtils.GetDomainPrivateKeyName(cert.Interface), cert.PrivateKey, concealSecuredData),
                Certificate = XConcealedDataFile.Create(NetworkUtils.GetDomainCertName(cert.Interface), cert.Certificate, concealSecuredData)
            };
            return xresult;
        }
        /// <summary>
        /// Returns false on the first failure and records it in ModelState under the matching
        /// property. A null or empty string skips its own parse. The key-match check runs only when
        /// both parts were supplied and parsed.
        /// </summary>
        private bool ValidateCertificateAndPrivateKey(string certificateString, string privateKeyString)
        {
            X509Certificate cert = null;
            object privateKey = null;
            if (!string.IsNullOrEmpty(certificateString))
            {
                try
                {
                    // First() throws when the text holds no certificate. That lands in the catch
                    // and reports the certificate as invalid.
                    cert = new X509CertificateParser().ReadCertificates(Encoding.UTF8.GetBytes(certificateString)).First();
                }
                catch (Exception)
                {
                    ModelState.AddModelError(nameof(XSecureSipSettings.Certificate), "WARNINGS.XAPI.INVALID");
                    return false;
                }
            }
            if (!string.IsNullOrEmpty(privateKeyString))
            {
                try
                {
                    // If ReadObject yields null, the text holds no PEM block. That lands in the
                    // catch and reports the private key as invalid.
                    privateKey = new PemReader(new StringReader(privateKeyString)).ReadObject() ?? throw new FormatException();
                }
                catch (Exception)
                {
                    ModelState.AddModelError(nameof(XSecureSipSettings.PrivateKey), "WARNINGS.XAPI.INVALID");
                    return false;
                }
            }
            if (cert != null && privateKey != null && !CertificateChecks.IsMatchesKey(cert, privateKey))
            {
                ModelState.AddModelError(nameof(XSecureSipSettings.PrivateKey), "WARNINGS.XAPI.INVALID");
                return false;
            }
            return true;
        }
        [HttpGet]
        public IActionResult Get()
        {
            return Ok(ToXAPI(true));
        }
        public IActionResult Patch([FromBody][Required] Delta<XSecureSipSettings> delta, [FromServices] IRequestAudit auditLog)
        {
            var incomingSettings = delta.GetInstance();
            if (!TryValidateModel(incomingSettings))
            {
                return BadRequest(ModelState);
            }
            // Loaded unconcealed because its real contents fill in whichever part the delta omits.
            // For example, a delta carrying only a new certificate is checked against the key
            // already stored.
            var oldSettings = ToXAPI(false);
            var newCertificate = incomingSettings.Certificate?.Contents ?? oldSettings.Certificate.Contents;
            var newPrivateKey = incomingSettings.PrivateKey?.Contents ?? oldSettings.PrivateKey.Contents;
            if (!ValidateCertificateAndPrivateKey(newCertificate, newPrivateKey))
            {
                return BadRequest(ModelState);
            }
            // Interface is taken from the SipDomain parameter, not from the interface in the
            // stored certificate info.
            NetworkUtils.SetCertificateInfo(_phoneSystem, new CertificateInfo
            {
                Interface = _phoneSystem.GetParameter<string>(GenericUtilsNet.ParameterDefinitions.SipDomain),
                PrivateKey = newPrivateKey,
                Certificate = newCertificate
            });
            // Sent only after the new pair has been stored.
            _phoneSystem.NotifyParameterUpdate("UPDATE_CERTIFICATES");
            // Names are kept from the old settings, and both sides are built unconcealed, so the
            // audit compares actual contents.
            var newSettings = new XSecureSipSettings
            {
                PrivateKey = XConcealedDataFile.Create(oldSettings.PrivateKey.Name, newPrivateKey, false),
                Certificate = XConcealedDataFile.Create(oldSettings.Certificate.Name, newCertificate, false)
            };
            auditLog.AuditUpdate(ExtensionUtils.CfgItemType.SecureSipSettings, null, oldSettings, newSettings);
            return NoContent();
        }
    }
}
