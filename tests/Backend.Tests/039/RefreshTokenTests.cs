/*
 * Exercises the refresh-token service end to end against the database. Each fact resolves
 * IRefreshTokenService in a fresh DI scope through InScope and acts only on tokens owned by one
 * random user name. It then checks the stored rows through the service, through
 * UserDataHost.Tokens or through raw SQL. DisposeAsync deletes that user's rows after every fact,
 * so facts never see each other's tokens.
 */
using _BRIVOLIA.UserData.TokenStorage;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part039.UserDataHost;

namespace Backend.Tests.Part039;

/// <summary>Refresh tokens in private.refresh_tokens through the scoped IRefreshTokenService.</summary>
public sealed class RefreshTokenTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds one instance per fact, so each fact gets its own user name and its own token
    /// rows; the first twelve characters of the "N" GUID form keep the name short.
    /// </summary>
    readonly string user = "t039-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// A new TokenSource on every read; its third argument is what the first fact reads back as
    /// CreatedByIp.
    /// </summary>
    TokenSource Source => new(user, "Ann Guest", "10.0.0.1", "tests");

    /// <summary>
    /// Fixes the service type of InScope, so each call runs in its own scope against its own
    /// service instance.
    /// </summary>
    Task<T> Tokens<T>(Func<IRefreshTokenService, Task<T>> call) => InScope(call);

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => Cleanup(user);

    [Fact]
    public async Task Token_is_stored_validated_used_revoked_and_deleted()
    {
        var token = await Tokens(s => s.AddRefreshToken(Source, TimeSpan.FromHours(1)));
        Assert.Equal(44, token.Token.Length);
        Assert.True(await Tokens(s => s.IsTokenValid(token.Token)));

        // Both calls run in one scope, so RecordUsage receives the entity that the same scope
        // loaded; the usage IP and agent are then stored as UsedByIp and UsedByUserAgent, while
        // CreatedByIp keeps the creating IP.
        await InScope<IRefreshTokenService>(async s => await s.RecordUsage(await s.GetValidTokenById(token.Token), "Ann", "10.0.0.2", "phone"));
        var stored = await Tokens(s => s.GetTokens(user).SingleAsync());
        Assert.Equal(("10.0.0.2", "phone", "10.0.0.1"), (stored.UsedByIp, stored.UsedByUserAgent, stored.CreatedByIp));

        // RevokeToken returns how many rows it revoked, which is one here; the raw row then shows
        // revoked with reason Logout.
        Assert.Equal(1, await Tokens(s => s.RevokeToken(token.Token, "10.0.0.3", RevokeReason.Logout)));
        Assert.False(await Tokens(s => s.IsTokenValid(token.Token)));
        Assert.Equal([(true, (int)RevokeReason.Logout)], await UserDataHost.Tokens(user));

        // DeleteTokens removes the rows rather than marking them, so the raw query afterwards
        // finds none.
        Assert.Equal(1, await Tokens(s => s.DeleteTokens(user)));
        Assert.Empty(await UserDataHost.Tokens(user));
    }

    [Fact]
    public async Task Adding_past_the_caps_revokes_the_least_recently_used_and_deletes_old_revoked_ones()
    {
        // The caps are phone-system parameters, and the finally block deletes them so that later
        // facts run without them.
        Ps.SetParameter("MAX_ACTIVE_TOKENS", "2");
        Ps.SetParameter("MAX_INACTIVE_TOKENS", "1");
        try
        {
            var start = DateTimeOffset.UtcNow;
            // Creation times are one second apart, which fixes the order. With caps 2 and 1, four
            // adds leave three rows: the oldest is revoked as TooMany and the two newest are still
            // active.
            for (int i = 0; i < 4; i++)
                await Tokens(s => s.AddRefreshToken(Source, start.AddSeconds(i), start.AddHours(1)));
            // token 1 revoked by the third, token 2 by the fourth; then token 1 is past the inactive cap
            Assert.Equal([(true, (int)RevokeReason.TooMany), (false, null), (false, null)], await UserDataHost.Tokens(user));
        }
        finally
        {
            Ps.DeleteParameter("MAX_ACTIVE_TOKENS");
            Ps.DeleteParameter("MAX_INACTIVE_TOKENS");
        }
    }

    [Fact]
    public async Task Cached_validity_outlives_a_row_change_until_the_users_tokens_are_revoked()
    {
        var token = await Tokens(s => s.AddRefreshToken(Source, TimeSpan.FromHours(1)));
        Assert.True(await Tokens(s => s.IsTokenValid(token.Token)));

        // Revokes the row behind the service's back. IsTokenValid still answers true from its
        // cached result, while GetValidTokenById reads the row and returns null.
        await using (var cmd = Db.CreateCommand("UPDATE private.refresh_tokens SET revoked = now() WHERE token = $1"))
        {
            cmd.Parameters.AddWithValue(token.Token);
            await cmd.ExecuteNonQueryAsync();
        }
        Assert.True(await Tokens(s => s.IsTokenValid(token.Token)));
        Assert.Null(await Tokens(s => s.GetValidTokenById(token.Token)));

        // RevokeTokens counts only the rows it changes, and this row was already revoked, so the
        // count is zero; the call still ends the cached validity.
        Assert.Equal(0, await Tokens(s => s.RevokeTokens(user, "10.0.0.1", RevokeReason.Manual)));
        Assert.False(await Tokens(s => s.IsTokenValid(token.Token)));
    }

    [Fact]
    public async Task Expired_tokens_are_refused_and_a_sliding_renewal_is_saved_by_RecordUsage()
    {
        var now = DateTimeOffset.UtcNow;
        // Issued two hours ago and expiring now, so the token is past its expiry by the time it is
        // checked.
        var expired = await Tokens(s => s.AddRefreshToken(Source, now.AddHours(-2), now));
        Assert.False(await Tokens(s => s.IsTokenValid(expired.Token)));

        // One-minute lifetime with sliding expiration. The fact moves Expires thirty days out on
        // the loaded entity and expects RecordUsage to persist that change.
        var sliding = await Tokens(s => s.AddRefreshToken(Source, TimeSpan.FromMinutes(1), slidingExpiration: true));
        var renewed = now.AddDays(30);
        await InScope<IRefreshTokenService>(async s =>
        {
            var entity = await s.GetValidTokenById(sliding.Token);
            Assert.True(entity.SlidingExpiration);
            entity.Expires = renewed;
            await s.RecordUsage(entity, "Ann", "10.0.0.2", "phone");
        });
        var stored = await Tokens(s => s.GetTokens().SingleAsync(t => t.Token == sliding.Token));
        // Compared at millisecond precision, because the stored timestamp need not keep every tick
        // of the DateTimeOffset.
        Assert.Equal(renewed.ToUnixTimeMilliseconds(), stored.Expires.ToUnixTimeMilliseconds());
    }
}
