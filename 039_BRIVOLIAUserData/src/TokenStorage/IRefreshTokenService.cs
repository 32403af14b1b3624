/*
 * Contract for refresh token storage: creation with per-user caps, usage recording, validity
 * checks, revocation of one token or all of a user's, deletion per user, and query access. Both
 * AddRefreshToken forms store and return the new token; the TimeSpan form takes created and
 * expires from the current time. GetValidTokenById returns the entity or null. IsTokenValid
 * answers the same question as a bool, and that answer may come from a five-minute cache. Revoke
 * and delete calls return the number of affected rows.
 */
namespace _BRIVOLIA.UserData.TokenStorage;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public interface IRefreshTokenService
{
    /// <summary>
    /// Creates a new token and stores it, revokes the tokens if to many.
    /// </summary>
    /// <param name="tokenSource"></param>
    /// <param name="expiry">Time from now until the token expires.</param>
    /// <param name="slidingExpiration">If true, will renew the token if it is used before it expires.</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<RefreshToken> AddRefreshToken(TokenSource tokenSource, TimeSpan expiry, bool slidingExpiration = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new token and stores it, revokes the tokens if to many.
    /// </summary>
    /// <param name="tokenSource"></param>
    /// <param name="created"></param>
    /// <param name="expires"></param>
    /// <param name="slidingExpiration">If true, will renew the token if it is used before it expires.</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<RefreshToken> AddRefreshToken(TokenSource tokenSource, DateTimeOffset created, DateTimeOffset expires, bool slidingExpiration = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark the token as used.
    /// </summary>
    /// <param name="token"></param>
    /// <param name="displayName"></param>
    /// <param name="ipAddress"></param>
    /// <param name="userAgent"></param>
    /// <param name="cancellationToken"></param>
    Task RecordUsage(RefreshToken token, string displayName, string ipAddress, string userAgent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates the server login token
    /// </summary>
    /// <param name="token"></param>
    /// <param name="cancellationToken"></param>
    Task<RefreshToken?> GetValidTokenById(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates the server login token
    /// </summary>
    /// <param name="token"></param>
    /// <param name="cancellationToken"></param>
    Task<bool> IsTokenValid(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes the token. Returns 0 or 1.
    /// </summary>
    /// <param name="token"></param>
    /// <param name="ipAddress"></param>
    /// <param name="reason"></param>
    /// <param name="cancellationToken"></param>
    Task<int> RevokeToken(string token, string ipAddress, RevokeReason reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes all tokens for given username.
    /// </summary>
    /// <param name="username"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<int> DeleteTokens(string username, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes all tokens for given username.
    /// </summary>
    /// <param name="username"></param>
    /// <param name="ipAddress"></param>
    /// <param name="reason"></param>
    /// <param name="cancellationToken"></param>
    Task<int> RevokeTokens(string username, string ipAddress, RevokeReason reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an IQueryable for the specified username.
    /// </summary>
    /// <param name="username"></param>
    IQueryable<RefreshToken> GetTokens(string username);

    /// <summary>
    /// Returns an unfiltered, unexecuted query over the tokens of every user.
    /// </summary>
    IQueryable<RefreshToken> GetTokens();
}
