/*
 * Holds one phone client's session state: its identity, login phase, nonces and a key/value bag,
 * plus a one-shot timer that abandons the session when it fires. The timer first fires after one
 * minute. Each NotificationChannelAlive call, which setting SessionTimeout also makes, pushes it
 * out by the current timeout. Abandoning stops and disposes the timer under the lock, clears both
 * nonces, asks the cache to remove the session id and then raises Closed. A null timer means the
 * session is already abandoned.
 */
using MyPhoneServer;
using MyPhoneServer.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static LoggerNet.Log;

namespace ManagementConsoleJS.MyPhone;

public sealed class MyPhoneSession : IMyPhoneSession, IDisposable
{
    /// <summary>
    /// Set to null on abandon; every later access goes through _syncRoot, so timer callbacks and
    /// channel activity do not race on it.
    /// </summary>
    private Timer _sessionTimer;
    /// <summary>
    /// Milliseconds: 20 * 60 * 1000 = 1,200,000, i.e. twenty minutes.
    /// </summary>
    private int _sessionTimeout = 20 * 60 * 1000;
    private readonly IMyPhoneSessionCache _cache;
    private LoginPhase _authPhase;
    private DateTime _connectedAt = DateTime.UtcNow;
    private readonly object _syncRoot = new();
    private bool _timerDisposed;
    private readonly Dictionary<string, object> _sessionContext = new();

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="cache">cache for memorizing sessions</param>
    /// <param name="remoteIp">Remote IP address of the client</param>
    /// <param name="sessionId">Client's session ID</param>
    /// <param name="tokenId">Client ID</param>
    public MyPhoneSession(IMyPhoneSessionCache cache, string remoteIp, string sessionId, string tokenId = null)
    {
        AuthPhase = LoginPhase.None;
        UserHostAddress = remoteIp;
        SessionID = sessionId;
        SessionID4Log = sessionId.Truncate4Log();
        TokenID = tokenId;
        _cache = cache;
        // The period is Infinite, so the timer fires once after 60,000 ms unless
        // NotificationChannelAlive reschedules it first.
        _sessionTimer = new(SessionTimedout, null, dueTime: 60000, Timeout.Infinite);
    }
    
    public ClientTypes ClientType { get; set; }
    public int SessionTimeout
    {
        get => _sessionTimeout;
        set
        {
            _sessionTimeout = value;
            NotificationChannelAlive(); // update timer settings if set while running
        }
    }

    public string SessionID { get; }
    public string SessionID4Log { get; }
    public string UserHostAddress { get; private set; }

    /// <summary>
    /// Syncronously releases all resources used by the session, by removing it from a collection with other sessions
    /// </summary>
    public void SyncAbandon()
    {
        try
        {
            Trace("SyncAbandon() enter...");
            lock (_syncRoot) // lock 
            {
                // Only the first caller finds a live timer; repeated or concurrent calls return
                // here, so this path raises Closed at most once.
                if (_sessionTimer == null)
                    return;
                if (!_timerDisposed)
                    _sessionTimer.Change(-1, -1);
                _sessionTimer.Dispose();
                _sessionTimer = null;
            }

            Nonce = null;
            AsyncNonce = null;

            _cache.Remove(SessionID);

            FireClosed(this, EventArgs.Empty);
            Trace("SyncAbandon() exit");
        }
        catch
        {
            // Any exception, whether from the timer, the cache or a Closed handler, is swallowed
            // and logged with only the truncated id.
            Error("SyncAbandon failed for a session: {0}", SessionID4Log);
        }
    }

    /// <summary>
    /// Aynchronously releases all resources used by the session, by removing it from a collection with other sessions
    /// </summary>
    public void Abandon()
    {
        // Runs the abandon on the thread pool, so the caller, such as the stream's finally block,
        // does not wait on cache removal or Closed handlers.
        Task.Run(SyncAbandon);
    }

    public LoginPhase AuthPhase
    {
        get
        {
            return _authPhase;
        }

        set
        {
            // The comparison is made before assigning, so AuthStateChanged fires only on a real
            // change, while setting Authenticated again still refreshes ConnectedAt.
            bool fireAuthStateChanged = _authPhase != value;
            _authPhase = value;
            if (_authPhase == LoginPhase.PwdValidated)
            {
                _connectedAt = DateTime.UtcNow;
            }
            if (fireAuthStateChanged)
            {
                AuthStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public string Nonce { get; set; }

    public string AsyncNonce { get; set; }

    /// <summary>
    /// Fires cleanup when this session has been closed.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    internal void FireClosed(object sender, EventArgs e)
    {
        Trace("FireClosed enter...");
        Closed?.Invoke(sender, e);
        Trace("FireClosed exit");
    }

    public event EventHandler Closed;

    public event EventHandler AuthStateChanged;

    /// <summary>
    /// Cleanups after notification channel was closed.
    /// </summary>
    internal void NotificationChannelClosed()
    {
        Abandon();
    }
    internal void NotificationChannelAlive()
    {
        lock (_syncRoot) // lock 
        {
            var timer = _sessionTimer;
            if (timer == null || _timerDisposed)
                return;

            // Restarts the countdown from now, e.g. with the default timeout the session ends
            // twenty minutes after the last flushed notification batch.
            timer.Change(_sessionTimeout, Timeout.Infinite); // try to get rid of this session on timeout
        }
    }

    private void SessionTimedout([MaybeNull] object state)
    {
        Trace("SessionID {0} - Session has been timed out", SessionID4Log);
        SyncAbandon();
    }

    public DateTime ConnectedAt => _connectedAt;
    public string ClientInfo { get; set; }
    public string ClientProtocolVersion { get; set; }
    public string TokenID { get; }

    public object this[string key]
    {
        // A missing key reads as null and assigning null removes the key, so the bag never holds
        // null values.
        get => _sessionContext.TryGetValue(key, out var value) ? value : null;
        set
        {
            if (value == null)
            {
                _sessionContext.Remove(key);
                return;
            }

            _sessionContext[key] = value;
        }
    }

    public void Dispose()
    {
        lock (_syncRoot) // lock 
        {
            var timer = _sessionTimer;
            if (timer == null)
                return;

            // Disposing only stops the timer; unlike SyncAbandon, it neither removes the cache
            // entry nor raises Closed.
            timer.Dispose();
            _timerDisposed = true;
        }
    }
}
