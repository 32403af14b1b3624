/*
 * Keeps one cancellation source per username so that cached entries can be evicted as a group.
 * GetOrAdd hands out a change token tied to the user's source. InvalidateUsername removes, cancels
 * and disposes that source, which fires every cache entry linked to it. The next GetOrAdd creates
 * a fresh source, and Dispose releases any sources still held.
 */
namespace _BRIVOLIA.UserData.TokenStorage;

using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Primitives;

/// <summary> We are disposing the CancellationTokenSource as there is no need to clean up that array.
/// </summary>
internal class UsernameTokenExpiry : IDisposable
{
    public void Dispose()
    {
        foreach (CancellationTokenSource cancellationTokenSource in _usernameToExpire.Values)
        {
            cancellationTokenSource.Dispose();
        }
    }

    private readonly ConcurrentDictionary<string, CancellationTokenSource> _usernameToExpire = new();

    /// <summary>
    /// Will return a new or existing token for a username.
    /// </summary>
    /// <param name="username"></param>
    /// <returns></returns>
    public IChangeToken GetOrAdd(string username)
    {
        // Each call wraps the shared source in a new change token, and all of them fire together
        // when that source is cancelled.
        try
        {
            return new CancellationChangeToken(_usernameToExpire.GetOrAdd(username, _ => new CancellationTokenSource())
                                                                .Token);
        }
        catch (ObjectDisposedException)
        {
            // The source was cancelled and disposed after lookup, so hand out an already-cancelled token.
            return new CancellationChangeToken(new CancellationToken(true));
        }
    }

    public void InvalidateUsername(string username)
    {
        // Removing before cancelling means a later GetOrAdd creates a new, uncancelled source
        // instead of reusing this one.
        if (_usernameToExpire.TryRemove(username, out CancellationTokenSource? cancellationTokenSource))
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }
    }
}
