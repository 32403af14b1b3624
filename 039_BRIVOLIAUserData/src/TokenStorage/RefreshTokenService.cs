/*
 * Issues, validates, records use of, revokes and deletes refresh tokens held in the RefreshTokens
 * set of the data context. Adding a token first trims the user's tokens: active ones past the
 * configured cap are revoked, and revoked ones past the inactive cap are deleted. Then a random
 * token that is not yet stored is saved. A successful validity lookup is cached for five minutes
 * under a per-token key. That entry is tied to a per-username change token from
 * UsernameTokenExpiry, so revoking or deleting all of a user's tokens evicts every such entry at
 * once.
 */
using GenericUtilsNet;

namespace _BRIVOLIA.UserData.TokenStorage;

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

internal class RefreshTokenService : IRefreshTokenService
{
    /// <summary>
    /// How long a positive validity result stays cached. RevokeToken or invalidating the username
    /// drops an entry earlier.
    /// </summary>
    static readonly TimeSpan TokenValidnessL1Timeout = TimeSpan.FromMinutes(5);

    readonly RefreshTokenDataContext _context;
    readonly IMemoryCache _memory;
    readonly TimeProvider _provider;
    readonly SOLLAVEX.Configuration.IPhoneSystem _phoneSystem;
    readonly UsernameTokenExpiry _tokenExpiry;
    /// <summary>
    /// Length cap passed to MaxLen for display name, IP address and user agent before they are
    /// stored.
    /// </summary>
    const int FieldMaxLength = 255;

    /// <summary>
    /// Used when MAX_ACTIVE_TOKENS is missing or not an integer.
    /// </summary>
    public const int DefaultMaxActiveTokens = 15;
    /// <summary>
    /// Used when MAX_INACTIVE_TOKENS is missing or not an integer.
    /// </summary>
    public const int DefaultMaxInActiveTokens = 100;

    #region Construction

    public RefreshTokenService(IMemoryCache memoryCache, UsernameTokenExpiry usernameTokenExpiry, RefreshTokenDataContext context, TimeProvider timeProvider, SOLLAVEX.Configuration.IPhoneSystem phoneSystem)
    {
        _memory = memoryCache;
        _tokenExpiry = usernameTokenExpiry;
        _context = context;
        _provider = timeProvider;
        _phoneSystem = phoneSystem;
    }

    #endregion

    #region Add

    /// <summary>
    /// Both stamps come from one clock read, so they differ by exactly expiry: now 10:00 with 30
    /// minutes gives expires 10:30.
    /// </summary>
    public Task<RefreshToken> AddRefreshToken(TokenSource tokenSource, TimeSpan expiry, bool slidingExpiration = false, CancellationToken cancellationToken = default)
    {
        var now = _provider.GetUtcNow();
        return AddRefreshToken(tokenSource, now, now.Add(expiry), slidingExpiration, cancellationToken);
    }

    public async Task<RefreshToken> AddRefreshToken(TokenSource tokenSource, DateTimeOffset created, DateTimeOffset expires, bool slidingExpiration = false, CancellationToken cancellationToken = default)
    {
        // int.TryParse fails on null or non-numeric text, so an unset parameter falls back to the
        // default of 15.
        if (!int.TryParse(_phoneSystem.GetParameterValue("MAX_ACTIVE_TOKENS"), out int maxTokens))
        {
            maxTokens = DefaultMaxActiveTokens;
        }

        // At least 1, so Skip(maxTokens - 1) never gets a negative count. With 1, every active
        // token is revoked before the new one is added.
        maxTokens = Math.Max(maxTokens, 1);

        if (!int.TryParse(_phoneSystem.GetParameterValue("MAX_INACTIVE_TOKENS"), out int maxInactiveTokens))
        {
            maxInactiveTokens = DefaultMaxInActiveTokens;
        }

        // Zero is allowed, and then every revoked token of the user is deleted.
        maxInactiveTokens = Math.Max(maxInactiveTokens, 0);

        // Most recently used first, so the Skip calls below keep the newest tokens and act on the
        // oldest. Nothing runs here; each statement below builds its own query from this one.
        var myTokens = _context.RefreshTokens
                               .Where(token => token.Username == tokenSource.Username)
                               .OrderByDescending(token => token.Used);

        // Keeps maxTokens - 1 active tokens so that the new one brings the count to the cap. With
        // a cap of 15 and 20 active tokens, the 6 least recently used are revoked with reason
        // TooMany.
        await RevokeTokens(myTokens.Where(token => token.Revoked == null).Skip(maxTokens - 1), tokenSource.IpAddress, RevokeReason.TooMany, cancellationToken);
        // Runs as a direct DELETE in the database. Tokens revoked by the previous statement
        // already count as revoked here.
        await myTokens.Where(token => token.Revoked != null).Skip(maxInactiveTokens).ExecuteDeleteAsync(cancellationToken);

        // The bulk revoke and delete above have already run on their own. Only the new token goes
        // through the change tracker and this save.
        var result = await GenerateRefreshToken(tokenSource, created, expires, slidingExpiration, cancellationToken);
        _context.Add(result);
        await _context.SaveChangesAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// A fresh token starts with Used equal to created, and its using IP and user agent equal the
    /// creating ones, so it reads as used at creation.
    /// </summary>
    private async Task<RefreshToken> GenerateRefreshToken(TokenSource tokenSource, DateTimeOffset created, DateTimeOffset expires, bool slidingExpiration, CancellationToken cancellationToken = default)
    {
        var token = await GetUniqueToken(cancellationToken);

        return new RefreshToken
        {
            Username         = tokenSource.Username,
            DisplayName      = tokenSource.DisplayName.MaxLen(FieldMaxLength),
            Token            = token,
            Expires          = expires,
            CreatedByUserAgent = tokenSource.UserAgent.MaxLen(FieldMaxLength),
            Created          = created,
            CreatedByIp      = tokenSource.IpAddress.MaxLen(FieldMaxLength),
            UsedByUserAgent  = tokenSource.UserAgent.MaxLen(FieldMaxLength),
            UsedByIp         = tokenSource.IpAddress.MaxLen(FieldMaxLength),
            SlidingExpiration = slidingExpiration,
            Used             = created
        };
    }

    #endregion

    /// <summary>
    /// Overwrites the last-use fields and saves. Update marks the whole entity modified, so every
    /// column is written, not just these four.
    /// </summary>
    public async Task RecordUsage(RefreshToken token, string displayName, string ipAddress, string userAgent, CancellationToken cancellationToken = default)
    {
        token.DisplayName      = displayName.MaxLen(FieldMaxLength);
        token.Used             = _provider.GetUtcNow();
        token.UsedByIp         = ipAddress.MaxLen(FieldMaxLength);
        token.UsedByUserAgent  = userAgent.MaxLen(FieldMaxLength);

        _context.Update(token);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// 32 bytes from the cryptographic generator, Base64 encoded to 44 characters. If a stored
    /// token matches, it recurses and draws again.
    /// </summary>
    private async Task<string> GetUniqueToken(CancellationToken cancellationToken)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        if (await _context.RefreshTokens.AnyAsync(u => u.Token == token, cancellationToken))
        {
            return await GetUniqueToken(cancellationToken);
        }

        return token;
    }

    #region Valid

    /// <summary>
    /// Cache key made of a fixed prefix followed by the token itself.
    /// </summary>
    private static string GetL1TokenKey(string token) => $"_TOKEN_VALID{token}";

    /// <summary>
    /// Only GetValidTokenById writes this key, and only with true, so a hit always means valid. A
    /// miss queries the database, which also refills the cache when the token is valid.
    /// </summary>
    public async Task<bool> IsTokenValid(string token, CancellationToken cancellationToken = default)
    {
        string key = GetL1TokenKey(token);
        if (_memory.TryGetValue(key, out bool l1Valid))
        {
            return l1Valid;
        }

        return await GetValidTokenById(token, cancellationToken) != null;
    }

    /// <summary>
    /// Valid means not revoked and expiring after the current time. SingleOrDefaultAsync throws if
    /// more than one row holds the same token string.
    /// </summary>
    public async Task<RefreshToken?> GetValidTokenById(string token, CancellationToken cancellationToken = default)
    {
        var now = _provider.GetUtcNow();
        var result = await _context.RefreshTokens
                                   .SingleOrDefaultAsync(x => x.Token == token && x.Revoked == null && now < x.Expires, cancellationToken);

        if (result != null)
        {
            // Size 1 lets the entry count toward a size limit if the cache is configured with one.
            var cacheEntryOptions = new MemoryCacheEntryOptions
            {
                Size = 1,
                AbsoluteExpirationRelativeToNow = TokenValidnessL1Timeout
            };

            // Links the entry to the username's change token, so InvalidateUsername evicts it
            // together with the user's other cached entries.
            cacheEntryOptions.ExpirationTokens.Add(_tokenExpiry.GetOrAdd(result.Username));
            _memory.Set(GetL1TokenKey(token), true, cacheEntryOptions);
        }

        return result;
    }

    #endregion

    #region delete

    /// <summary>
    /// The cache is invalidated first so no cached true outlives the rows. Returns the number of
    /// deleted rows.
    /// </summary>
    public Task<int> DeleteTokens(string username, CancellationToken cancellationToken = default)
    {
        _tokenExpiry.InvalidateUsername(username);
        return _context.RefreshTokens.Where(token => token.Username == username).ExecuteDeleteAsync(cancellationToken);
    }

    #endregion

    #region Revoke

    /// <summary>
    /// Only tokens not yet revoked are touched, so an earlier revocation keeps its time, reason and
    /// IP. Returns the number of rows changed.
    /// </summary>
    public Task<int> RevokeTokens(string username, string ipAddress, RevokeReason reason, CancellationToken cancellationToken = default)
    {
        _tokenExpiry.InvalidateUsername(username);
        return RevokeTokens(_context.RefreshTokens.Where(token => token.Username == username && token.Revoked == null), ipAddress, reason, cancellationToken);
    }

    /// <summary>
    /// Removes only this token's cache key; other cached tokens of the same user stay in the cache.
    /// </summary>
    public Task<int> RevokeToken(string tokenId, string ipAddress, RevokeReason reason, CancellationToken cancellationToken = default)
    {
        _memory.Remove(GetL1TokenKey(tokenId));
        return RevokeTokens(_context.RefreshTokens.Where(token => token.Token == tokenId && token.Revoked == null), ipAddress, reason, cancellationToken);
    }

    /// <summary>
    /// Sets revoked time, reason and truncated IP in one bulk UPDATE without loading entities.
    /// Entities already tracked by this context keep their old values.
    /// </summary>
    private async Task<int> RevokeTokens(IQueryable<RefreshToken> predicate, string ipAddress, RevokeReason reason, CancellationToken cancellationToken = default)
    {
        var now = _provider.GetUtcNow();
        var result = await predicate.ExecuteUpdateAsync(updates =>
                                                                updates.SetProperty(token => token.Revoked, now)
                                                                       .SetProperty(token => token.ReasonRevoked, reason)
                                                                       .SetProperty(token => token.RevokedByIp, ipAddress.MaxLen(FieldMaxLength)),
                                                        cancellationToken);
        return result;
    }

    #endregion

    #region IQueryable

    /// <summary>
    /// Returns an unexecuted query over all tokens; callers compose filters and it runs on
    /// enumeration against this scoped context.
    /// </summary>
    public IQueryable<RefreshToken> GetTokens() => _context.RefreshTokens;

    public IQueryable<RefreshToken> GetTokens(string username) => _context.RefreshTokens.Where(token => token.Username == username);
    #endregion
}
