/*
 * Sets up the office-suite integration from a base64 PKCS#12 certificate. The certificate is
 * validated first, then used to fetch an access token whose roles must cover every requested
 * permission. Only after that check passes are the configuration rebuilt, the certificate and its
 * RSA private key saved, and the mail settings adjusted. Validate must run before anything else,
 * because it fills ModelState with errors and yields the certificate that both the token request
 * and the BouncyCastle conversion use.
 */
using ConfigurationManagementModel;
using Graph.Access;
using Graph.Access.Configuration;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ExtensionUtils;
using GenericUtilsNet;
using ManagementConsoleJS.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Security;
using SOLLAVEX.Configuration;
using QuareZa;

namespace ManagementConsoleJS.Controllers
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [EnableCors("ProvisionPolicy")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Microsoft365")]
    [Route("office365")]
    public class Microsoft365ProvisionController : Controller
    {
        private ILogger _logger;

        public Microsoft365ProvisionController(ILogger<Microsoft365ProvisionController> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns false when model binding has already failed or when the certificate cannot be
        /// decoded. On true, cert is non-null, as the NotNullWhen attribute tells callers.
        /// </summary>
        private bool Validate(Microsoft365ProvisionData provisionData, [NotNullWhen(true)] out X509Certificate2 cert)
        {
            cert = null;

            if (!ModelState.IsValid) return false;

            try
            {
                byte[] arr = Convert.FromBase64String(provisionData.Certificate);
                // The null password means the PKCS#12 blob must open without one. Exportable lets
                // the private key be read back through GetRSAPrivateKey for the BouncyCastle
                // conversion further down.
                cert = X509CertificateLoader.LoadPkcs12(arr, null, X509KeyStorageFlags.Exportable);
            }
            catch
            {
                // Bad base64 and an unreadable PKCS#12 both end up here and are reported under the
                // Certificate key, so BadRequest(ModelState) shows them.
                ModelState.AddModelError("Certificate", "Invalid value");

                return false;
            }

            return true;
        }

        // Microsoft Office Integration - Provision
        [HttpPost("provision")]
        public async Task<IActionResult> Provision([FromBody, Required] Microsoft365ProvisionData data,
                                                   [FromServices] IPhoneSystem phoneSystem,
                                                   [FromServices] ILicenseService licenseService,
                                                   [FromServices] IMicrosoft365AccessTokenManager accessTokenManager,
                                                   [FromServices] IMicrosoft365ConfigurationRepository configRepository,
                                                   CancellationToken cancellationToken)
        {
            if (!Validate(data, out X509Certificate2? cert))
                return BadRequest(ModelState);

            try
            {
                // make sure that the configuration is correct before enabling it
                string token = await accessTokenManager.GetAsync(data.ApplicationId, data.TenantId, cert, true, cancellationToken);

                string[] roles = token.GetRoles();

                // Every requested permission must appear among the token's roles, and the first
                // absent one is reported. For example, requesting Mail.Send and Contacts.Read with
                // a token holding only Contacts.Read returns "Missing Mail.Send", and nothing is
                // saved.
                string missing = data.Permissions.FirstOrDefault(requested => !roles.Contains(requested));
                if (missing != null)
                {

                    string message = $"Missing {missing}";
                    _logger.LogWarning("{Message}", message);
                    return BadRequest(message);
                }
            }
            catch (Exception ex)
            {
                // A failure to get the token ends the request before any configuration or
                // certificate is written.
                return BadRequest(ex.Message);
            }

            // Two separate reads give an untouched baseline to compare with the edited copy, so an
            // unchanged provision does not rewrite the configuration.
            Microsoft365Configuration currConfig = configRepository.ReadFreshConfig();
            Microsoft365Configuration newConfig = configRepository.ReadFreshConfig();

            newConfig.TenantId = data.TenantId;
            newConfig.Public.ApplicationId = data.ApplicationId;
            // Presence is written only when the permission is granted and event sync is off;
            // otherwise it is switched off.
            newConfig.Public.ADUsers.SetTeamsPresence = data.Permissions.Contains("Presence.ReadWrite.All") && !newConfig.Public.ADUsers.SyncEvents;

            // Either contact permission enables both personal contact sync and shared mailbox
            // sync, and having neither disables both.
            bool canSyncContacts = data.Permissions.Contains("Contacts.Read") || data.Permissions.Contains("Contacts.ReadWrite");
            newConfig.Public.ADUsers.SyncPersonalContacts = canSyncContacts;
            newConfig.Public.SharedMailboxesSync.IsEnabled = canSyncContacts;

            Org.BouncyCastle.X509.X509Certificate bouncyCastleCert = DotNetUtilities.FromX509Certificate(cert);
            Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair keyPair =
                DotNetUtilities.GetRsaKeyPair(cert.GetRSAPrivateKey());

            // The certificate is saved on every successful provision, whether or not the
            // configuration itself changed.
            Microsoft365AuthorizationToolkit.SaveAccessCertificate(phoneSystem, bouncyCastleCert, keyPair.Private);

            configRepository.NotifyCache();

            // An unchanged configuration is not written; NotifyConfig is called instead.
            if (!currConfig.Equals(newConfig))
            {
                configRepository.WriteConfig(newConfig);
            }
            else
            {
                configRepository.NotifyConfig();
            }

            // With Mail.Send granted, the mail server type becomes MS365 with the given user.
            // Without it, a system currently set to MS365 is switched to BRIVOLIA, and any other
            // server type is left as is.
            if (licenseService.IsProfessional)
            {
                if (data.Permissions.Contains("Mail.Send"))
                {
                    phoneSystem.SetParameter(ParameterDefinitions.MailServerType, "MS365");
                    phoneSystem.SetMailUser(data.Username);
                }
                else if (phoneSystem.GetParameter(ParameterDefinitions.MailServerType) == "MS365")
                {
                    phoneSystem.SetParameter(ParameterDefinitions.MailServerType, "BRIVOLIA");
                }
            }


            return NoContent();
        }
    }
}
