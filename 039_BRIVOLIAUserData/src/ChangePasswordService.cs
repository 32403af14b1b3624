/*
 * Changes or invalidates an extension's login credentials through the phone system and revokes the
 * extension's refresh tokens, tagging each revocation with a RevokeReason. Both operations finish
 * by resetting the user's last-updated marker once the awaited revocation has completed.
 */
using System.Threading;
using System.Threading.Tasks;
using _BRIVOLIA.UserData.TokenStorage;
using ExtensionUtils.Passwords;
using System;
using SOLLAVEX.Configuration;
using ExtensionUtils;

namespace _BRIVOLIA.UserData
{
    using Extension = SOLLAVEX.Configuration.Extension;
    internal class ChangePasswordService : IChangePasswordService
    {
        private readonly IPhoneSystem ps;
        private readonly IRefreshTokenService tokenService;

        public ChangePasswordService(IPhoneSystem phoneSystem, IRefreshTokenService refreshTokenService)
        {
            ps = phoneSystem;
            tokenService = refreshTokenService;
        }

        /// <summary>
        /// Steps run in a fixed order: set the password, disable 2FA, revoke tokens, reset
        /// last-updated. A null newPassword is passed straight to SetUserPassword.
        /// </summary>
        public async Task SetPassword(Extension ext, string? newPassword, string ipAddress, CancellationToken token)
        {
            ext.SetUserPassword(ps, newPassword);
            // If the user provides a new password and invalidates both the access token services hash and the refresh token then any 2FA cookies would also be invalidated.
            // If 2FA is enabled for the user then upon login would require a 2FA verification which is different from the desktop or mobile applications.
            ext.Set2FAEnabled(false);
            await tokenService.RevokeTokens(ext.Number, ipAddress, RevokeReason.SetPassword, token);
            ext.ResetUserLastUpdated();
        }

        public async Task InvalidateUserPassword(Extension ext, string ipAddress, CancellationToken token)
        {
            await tokenService.RevokeTokens(ext.Number, ipAddress, RevokeReason.InvalidatePassword, token);
            // The access hash is removed only after revocation succeeds. If RevokeTokens throws,
            // the hash property stays and last-updated is not reset.
            ext.DeleteProperty("SERVICES_ACCESS_HASH");
            ext.ResetUserLastUpdated();
        }
    }
}
