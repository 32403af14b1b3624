/*
 * Holds the certificate that Teams uses to encrypt change notifications, checks the tokens that
 * come with those notifications and decrypts their content. GetEncryptionCertificate loads or
 * creates the certificate, renews it when it is within a month of expiry, and returns its public
 * part. TryDecryptNotification uses the same cached certificate but never creates one. Token
 * checks take their signing keys from the common Microsoft identity OpenID configuration through a
 * ConfigurationManager, which caches them between calls.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Graph.Access;
using MI = Integration.Microsoft365.Notifications.Models;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Integration.Presence;

public class RichNotificationsService : IRichNotificationsService
{
    TimeProvider timeProvider;
    IPhoneSystem phoneSystem;
    ILogger<RichNotificationsService> logger;
    /// <summary>
    /// Guards _cert, so only one call at a time loads or renews the certificate.
    /// </summary>
    readonly object _sync = new object();
    private X509Certificate2? _cert = null;
    private const string CertificateId = "DEFAULT";

    private readonly ConfigurationManager<OpenIdConnectConfiguration> configurationManager;

    public RichNotificationsService(
        IHttpClientFactory httpClientFactory,
        TimeProvider timeProvider,
        IPhoneSystem phoneSystem,
        ILogger<RichNotificationsService> logger)
    {
        this.timeProvider = timeProvider;
        this.phoneSystem = phoneSystem;
        this.logger = logger;

        this.configurationManager = new(
            "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration",
            new OpenIdConnectConfigurationRetriever(),
            new LoggedDocumentRetriever(httpClientFactory));
    }

    public (string publicKeyThumbprint, string publicKey, bool changed) GetEncryptionCertificate()
    {
        // Passing true lets a missing or nearly expired certificate be replaced; the third tuple
        // element tells the caller that a new one was made.
        var (cert, isRenewed) = GetCert(true);

        return (CertificateId, Convert.ToBase64String(cert.Export(X509ContentType.Cert)), isRenewed);
    }

    /// <summary>
    /// Saves the new certificate and its key to the phone system and then reloads it from there, so
    /// _cert holds the stored copy. This is only ever called while GetCert holds the lock.
    /// </summary>
    private (X509Certificate2, bool) Renew()
    {
        var (mscert, key) = Microsoft365AuthorizationToolkit.GenerateSelfSignedX509Certificate();

        Microsoft365AuthorizationToolkit.SaveNotifCertificate(phoneSystem, mscert, key);

        _cert = Microsoft365AuthorizationToolkit.GetNotificationCertValue(phoneSystem);

        return (_cert, true);
    }

    private (X509Certificate2, bool) GetCert(bool allowRegenerate)
    {
        lock (_sync)
        {
            if (_cert is null)
            {
                try
                {
                    _cert = Microsoft365AuthorizationToolkit.GetNotificationCertValue(phoneSystem);
                }
                catch
                {
                    // Without regeneration, a missing or unreadable certificate is an error;
                    // TryDecryptNotification catches it and returns false.
                    if (!allowRegenerate)
                        throw new Exception("No known certificate");

                    // Renew if not found
                    return Renew();
                }
            }

            // Renewal starts once now plus one month reaches NotAfter: a certificate with five
            // weeks left is kept, and one with three weeks left is replaced.
            if (allowRegenerate)
            {
                // Check expiry
                if (timeProvider.GetUtcNow().AddMonths(1) >= _cert.NotAfter)
                    return Renew();
            }

            return (_cert, false);
        }
    }

    public async Task<bool> ValidateToken(
        string token,
        string tenantId,
        IEnumerable<string> appIds,
        CancellationToken cancellationToken)
    {
        var openidConfig = await this.configurationManager.GetConfigurationAsync(cancellationToken);

        // The issuer must be the token service URL for this tenant, the audience must be one of
        // the given app IDs, and the signing key must be among the published keys.
        var validationResult = await new JwtSecurityTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateIssuerSigningKey = true,
            ValidateLifetime = true,
            ValidIssuer = $"https://sts.windows.net/{tenantId}/",
            ValidAudiences = appIds,
            IssuerSigningKeys = openidConfig.SigningKeys
        });

        if (!validationResult.IsValid ||
            validationResult.SecurityToken is not JwtSecurityToken jwt)
            return false;

        // Ensure correct appid for notifications
        var claim = jwt.Claims.FirstOrDefault(claim => claim.Type == "appid");

        // A token that passes every check above is still rejected unless its appid claim equals
        // this exact fixed value.
        return claim?.Value == "0bf30f3b-4a52-48df-9a82-234910c4a086";
    }

    public bool TryDecryptNotification<T>(
        MI.EncryptedContent encryptedContent,
        [NotNullWhen(true)] out T? data) where T : class
    {
        try
        {
            // All three parts are required; a missing one gives false rather than an exception.
            if (string.IsNullOrEmpty(encryptedContent.DataKey) ||
                string.IsNullOrEmpty(encryptedContent.DataSignature) ||
                string.IsNullOrEmpty(encryptedContent.Data))
            {
                data = null;
                return false;
            }

            var dataKey = Convert.FromBase64String(encryptedContent.DataKey);

            var (cert, _) = this.GetCert(false);

            // The data key is RSA-OAEP (SHA-1) encrypted for this certificate; the recovered
            // symmetric key serves both the HMAC and the AES steps.
            var symmetricKey = cert.GetRSAPrivateKey()!
                .Decrypt(dataKey, RSAEncryptionPadding.OaepSHA1);

            using var hmacSha256 = new HMACSHA256(symmetricKey);

            // Validate data signature
            var check = hmacSha256.ComputeHash(Convert.FromBase64String(encryptedContent.Data));

            // The signature is checked over the still-encrypted bytes, so data that fails it is
            // never decrypted.
            if (!check.SequenceEqual(Convert.FromBase64String(encryptedContent.DataSignature)))
            {
                data = null;
                return false;
            }

            using var aes = Aes.Create();
            aes.Key = symmetricKey;
            aes.Padding = PaddingMode.PKCS7;
            aes.Mode = CipherMode.CBC;

            // IV is given by first 16 bytes of key
            var lenIV = 16;
            var IV = new byte[lenIV];
            Array.Copy(symmetricKey, IV, lenIV);
            aes.IV = IV;

            var encryptedBytes = Convert.FromBase64String(encryptedContent.Data);

            using var decryptor = aes.CreateDecryptor();
            using var msDecrypt = new MemoryStream(encryptedBytes);
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var sr = new StreamReader(csDecrypt);
            var json = sr.ReadToEnd();

            // Default options are used, so property names must match T exactly; a JSON null
            // returns false.
            data = (T?)JsonSerializer.Deserialize(json, typeof(T));
            return data is not null;
        }
        catch (Exception ex)
        {
            // Any failure, such as bad Base64, a wrong key, bad padding or invalid JSON, is logged
            // and returned as false.
            logger.LogWarning(ex, "Decrypt notification");
            data = null;
            return false;
        }
    }
}
