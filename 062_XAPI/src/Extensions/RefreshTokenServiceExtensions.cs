/*
 * Revokes one still-active refresh token picked by id from the given query and then disconnects
 * clients that use it. It returns the service's revoke count, or 0 when no unrevoked token has
 * that id.
 */
extern alias MyPhone;
using _BRIVOLIA.UserData.TokenStorage;
using Microsoft.EntityFrameworkCore;
using MyPhone::MyPhoneServer.Http;

namespace XAPI.Extensions;

internal static class RefreshTokenServiceExtensions
{
    public static async Task<int> RevokeToken(this IRefreshTokenService refreshTokenService,
        IQueryable<RefreshToken> tokens, int key, string ip, CancellationToken cancellationToken)
    {
        // Revoked tokens are filtered out, so a second call for the same id returns 0;
        // SingleOrDefaultAsync throws if several unrevoked rows share the id.
        var refreshToken = await tokens.SingleOrDefaultAsync(token => token.Id == key && token.Revoked == null,
            cancellationToken);
        if (refreshToken == null) return 0;
        var count = await refreshTokenService.RevokeToken(refreshToken.Token, ip, RevokeReason.AdminAction,
            cancellationToken);
        HttpClientFactory.DisconnectClientsByToken(refreshToken.Token);
        return count;
    }
}
