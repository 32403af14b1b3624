/*
 * Declares two contracts used by the presence services. One maps directory users, identified by
 * Azure ids, to phone extensions and signals when that mapping changes. The other handles
 * encrypted change notifications: publishing an encryption key, checking a notification's token
 * against a tenant and a set of app ids, and decrypting the payload into a typed object.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using SOLLAVEX.Configuration;
using System.Threading.Tasks.Dataflow;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Graph.Access;
using Azure.Core;
using Microsoft.Identity.Client;
using Integration.Microsoft365;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Integration.Microsoft365.Notifications.Models;
using Org.BouncyCastle.Crypto.Signers;
using System.Security.Claims;
using System.Diagnostics.CodeAnalysis;

namespace _BRIVOLIA.Integration.Presence
{
    /// <summary>
    /// GetAzureIdList and GetExtension work as a pair: the first yields the known Azure ids, and
    /// the second turns one id into its extension configuration.
    /// </summary>
    public interface IPresenceUsersLookup
    {
        /// <summary>
        /// Uses a plain EventHandler, so listeners learn nothing about what changed and must query
        /// the list again.
        /// </summary>
        event EventHandler Updated;

        IEnumerable<string> GetAzureIdList();

        SOLLAVEX.Configuration.Extension GetExtension(string azureId);
    }

    /// <summary>
    /// TryDecryptNotification follows the Try pattern: after a false result its out value may be
    /// null, and T must be a reference type.
    /// </summary>
    public interface IRichNotificationsService
    {
        /// <summary>
        /// Generate a public key encryption certificate
        /// </summary>
        /// <returns>Returns a publicKeyThumbprint, publicKey and boolean if the returned data is changed</returns>
        public (string publicKeyThumbprint, string publicKey, bool changed) GetEncryptionCertificate();

        /// <summary>
        /// Try to decrypt a Microsoft 365 notification
        /// </summary>
        /// <param name="encryptedContent">The encrypted content to decrypt</param>
        /// <typeparam name="T">The target type of the data to decrypt</typeparam>
        /// <returns>Returns true and the data if decryption was successful, else false</returns>
        public bool TryDecryptNotification<T>(EncryptedContent encryptedContent, [NotNullWhen(true)] out T? data) where T : class;

        /// <summary>
        /// Verify that the token was issued by Microsoft and is intended for the current application
        /// </summary>
        /// <param name="token">The JWT token to validate</param>
        /// <param name="tenantId">The tenant Id the JWT token should be issued for</param>
        /// <param name="appIds">The application Ids the JWT token should be issued for</param>
        /// <param name="cancellationToken">The token to monitor for request cancellations</param>
        /// <returns>A boolean value indicating whether the operation was successful</returns>
        public Task<bool> ValidateToken(string token, string tenantId, IEnumerable<string> appIds, CancellationToken cancellationToken);
    }
}
