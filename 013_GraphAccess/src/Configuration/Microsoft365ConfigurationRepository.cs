/*
 * Keeps an in-memory copy of a configuration that is stored as JSON in a phone-system parameter,
 * and reloads it whenever the phone system reports that parameter inserted, updated or deleted, then raises
 * Updated with the new object. A second parameter works only as a signal: a notification for it
 * raises ResetCache and reads no data. The constructor subscribes to the phone system's
 * notifications and parses once, and Dispose unsubscribes. Reloading and the Updated event run
 * under the same lock that ReadConfig takes. Writes go straight to the phone system and return the
 * previous and new JSON text.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using SOLLAVEX.Configuration;

namespace Graph.Access.Configuration;

public sealed class Microsoft365ConfigurationRepository : IMicrosoft365ConfigurationRepository, IDisposable
{
    private const string Office365ConfigurationParam = "OFFICE365_CONFIG";
    private const string Office365ConfigurationResetCacheParam = "OFFICE365_CONFIG_RESET_CACHE";
    private readonly ILogger<Microsoft365ConfigurationRepository> _logger;
    private readonly IPhoneSystem _phoneSystem;
    /// <summary>
    /// Guards _config between reloads triggered by notifications and callers of ReadConfig.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds an empty configuration only until the constructor's ParseConfig runs, and is replaced
    /// as a whole on every reload.
    /// </summary>
    private Microsoft365Configuration _config = new();

    public event EventHandler<Microsoft365ConfigurationEventArgs>? Updated;
    public event EventHandler<EventArgs>? ResetCache;

    public Microsoft365ConfigurationRepository(ILogger<Microsoft365ConfigurationRepository> logger, IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        _logger = logger;
        _phoneSystem.Updated += Root_Updated;
        // The first write of the parameter inserts it, so insertion is routed here as well.
        _phoneSystem.Inserted += Root_Updated;
        // Deletion is routed to the same handler, so removing the parameter also causes a reload,
        // which falls back to a default object when no value can be read.
        _phoneSystem.Deleted += Root_Updated;
        ParseConfig();
    }

    public void Dispose()
    {
        _phoneSystem.Updated -= Root_Updated;
        _phoneSystem.Inserted -= Root_Updated;
        _phoneSystem.Deleted -= Root_Updated;
    }

    private bool IsOffice365ConfigEvent(NotificationEventArgs e)
    {
        if (e.EntityName != "PARAMETER")
            return false;
        // Any PARAMETER notification is assumed to carry a Parameter, and another object type
        // throws InvalidCastException here.
        var p = (Parameter)e.ConfObject;
        // Ordinal comparison, so the name must match exactly, including case.
        if (p.Name.Equals(Office365ConfigurationParam, StringComparison.Ordinal))
        {
            _logger.LogTrace("Microsoft 365 configuration event happened {Name} ", p.Name);
            return true;
        }
        return false;
    }

    public bool IsResetCacheEvent(NotificationEventArgs e)
    {
        if (e.EntityName != "PARAMETER")
            return false;
        var p = (Parameter)e.ConfObject;
        if (p.Name.Equals(Office365ConfigurationResetCacheParam, StringComparison.Ordinal))
        {
            return true;
        }
        return false;
    }

    private void Root_Updated(object? sender, NotificationEventArgs e)
    {
        if (IsOffice365ConfigEvent(e))
        {
            // Handlers run while the lock is held, so ReadConfig on other threads waits until
            // every Updated subscriber has returned.
            lock (_sync)
            {
                ParseConfig();
                Updated?.Invoke(this, new Microsoft365ConfigurationEventArgs(_config));
            }
        }
        else if (IsResetCacheEvent(e))
        {
            // Nothing is reloaded here, and subscribers decide what to clear.
            ResetCache?.Invoke(this, new EventArgs());
        }
    }

    private Microsoft365Configuration ReadFreshObject()
    {
        try
        {
            var config = _phoneSystem.GetParameterValue(Office365ConfigurationParam);
            if (!string.IsNullOrWhiteSpace(config))
            {
                // A JSON literal null deserialises to null and is replaced by a default object, as
                // are an empty value and any exception below.
                return JsonSerializer.Deserialize(config, Microsoft365ConfigurationJsonContext.Default.Microsoft365Configuration)
                       ?? new Microsoft365Configuration();
            }
            return new Microsoft365Configuration();
        }
        catch (Exception ex)
        {
            // Failures are logged only at trace level, so a malformed value silently yields
            // defaults.
            _logger.LogTrace("{ErrorMessage}", ex.Message);
            return new Microsoft365Configuration();
        }
    }

    private void ParseConfig()
    {
        _config = ReadFreshObject();
    }

    /// <summary>
    /// Reads the parameter on every call, outside the lock, and leaves the cached _config
    /// unchanged.
    /// </summary>
    public Microsoft365Configuration ReadFreshConfig()
    {
        return ReadFreshObject();
    }

    public Microsoft365Configuration ReadConfig()
    {
        lock (_sync)
        {
            return _config;
        }
    }
    public void NotifyConfig()
    {
        // Only the parameter name is passed, and no value is written.
        _phoneSystem.NotifyParameterUpdate(Office365ConfigurationParam, null);
    }
    public void NotifyCache()
    {
        _phoneSystem.NotifyParameterUpdate(Office365ConfigurationResetCacheParam, null);
    }

    public (string old, string updated) WriteConfig(Microsoft365Configuration config)
    {
        // The current value is read before the write so that both versions can be returned to the
        // caller.
        var existingConfig = _phoneSystem.GetParameterValue(Office365ConfigurationParam);
        // Uses default serializer options rather than the generated context that reading uses.
        var newConfig = JsonSerializer.Serialize(config);
        // Does not touch _config or raise Updated; the cache changes only when a notification for
        // the parameter arrives.
        _phoneSystem.SetParameter(Office365ConfigurationParam, newConfig);
        return (existingConfig, newConfig);
    }
}
