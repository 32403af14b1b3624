/*
 * Gives each test a tag, a start time and a record of what it creates, so that its changes can be
 * undone over the one shared host. SetParameter keeps the old parameter values and Save keeps the
 * saved objects, and NewExtension builds on Save. The two query helpers read refresh-token and
 * audit rows straight from the database. Dispose walks the saved objects in reverse order, removes
 * each extension's token and audit rows before deleting it, then restores the parameters and
 * deletes signing keys created since Started.
 */
using _BRIVOLIA.Authorization;
using ExtensionUtils.Passwords;
using Microsoft.Extensions.DependencyInjection;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part040;

/// <summary>Extensions, parameters and rows of one test over the shared host, removed afterwards.</summary>
[Collection(AuthorizationCollection.Name)]
public abstract class AuthorizationTestBase : IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID follow "t040", e.g. "t0403f9a1c2e". E-mail addresses,
    /// contacts and names carry the tag, so they differ from those of other tests.
    /// </summary>
    protected readonly string Tag = "t040" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// One second before construction, giving a margin for signing keys whose creation date Dispose
    /// compares against it.
    /// </summary>
    protected readonly DateTime Started = DateTime.UtcNow.AddSeconds(-1);
    protected static IPhoneSystem Ps => AuthorizationHost.Ps;
    readonly List<OMObject> created = new();
    /// <summary>
    /// Holds each parameter's value from before its first change in this test, or null when it was
    /// not set.
    /// </summary>
    readonly Dictionary<string, string> savedParameters = new();

    protected AuthorizationTestBase()
    {
        // Both secure web roots are fixed so that links built from them are predictable.
        // LoginTests checks the first one's host and port in the two-factor set-up URI.
        SetParameter("WEB_ROOT_EXT_SEC", "https://pbx.test.example:5001/");
        SetParameter("WEB_ROOT_LOCAL_SEC", "https://pbx.test.local:5001/");
    }

    protected void SetParameter(string name, string value)
    {
        // TryAdd keeps only the first value, so setting one name twice still restores the value
        // from before the test.
        savedParameters.TryAdd(name, Ps.GetParameterValue(name));
        // A null value removes the parameter, the same way Dispose restores a name that had no
        // value.
        if (value == null) Ps.DeleteParameter(name);
        else Ps.SetParameter(name, value);
    }

    protected T Save<T>(T o) where T : OMObject
    {
        // The object is saved before it is recorded, so one whose Save throws is not in the list
        // Dispose deletes.
        o.Save();
        created.Add(o);
        return o;
    }

    /// <summary>A saved extension with a number of its own, an e-mail address and a web password.</summary>
    protected Extension NewExtension(string password = "Secret-pw1", Action<Extension> more = null)
    {
        // "40" plus a seven-digit random value gives a nine-digit number such as 401234567.
        var ext = Ps.GetTenant().CreateExtension("40" + Random.Shared.Next(1000000, 9999999));
        ext.FirstName = "Ann";
        ext.LastName = "Lee";
        ext.EmailAddress = ext.Number + "-" + Tag + "@test.local";
        ext.SetUserPassword(Ps, password);
        more?.Invoke(ext);
        return Save(ext);
    }

    /// <summary>
    /// Reads the extension again by number to see values the services saved since, such as the TOTP
    /// secret.
    /// </summary>
    protected static Extension Reload(Extension ext) => (Extension)Ps.GetDNByNumber(ext.Number);

    protected static T Resolve<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    protected static IServiceScope Scope() => AuthorizationHost.Services.CreateScope();

    protected static async Task<List<(bool Revoked, string Token)>> RefreshTokens(string username)
    {
        // ORDER BY id gives the rows in the order they were inserted. The revoked column becomes a
        // flag by testing whether it holds a value.
        await using var cmd = AuthorizationHost.Db.CreateCommand("SELECT revoked IS NOT NULL, token FROM private.refresh_tokens WHERE username = $1 ORDER BY id");
        cmd.Parameters.AddWithValue(username);
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<(bool, string)>();
        while (await reader.ReadAsync())
            rows.Add((reader.GetBoolean(0), reader.GetString(1)));
        return rows;
    }

    /// <summary>(action, object type, object name) of the audit rows whose user names the number; waits for the writer.</summary>
    protected static async Task<List<(int Action, int Type, string Name)>> AuditRows(string number)
    {
        // Polls up to 100 times with 50 ms pauses, about five seconds, because the host's audit
        // writer adds the rows after the call returns.
        for (int i = 0; i < 100; i++)
        {
            await using var cmd = AuthorizationHost.Db.CreateCommand("SELECT action, object_type, object_name FROM audit_log WHERE user_name LIKE $1 ORDER BY id");
            // The LIKE pattern matches any user name containing the number.
            cmd.Parameters.AddWithValue("%" + number + "%");
            await using var reader = await cmd.ExecuteReaderAsync();
            var rows = new List<(int, int, string)>();
            while (await reader.ReadAsync())
                rows.Add((reader.GetInt32(0), reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
            if (rows.Count > 0) return rows;
            await Task.Delay(50);
        }
        // Returns an empty list after the wait, so an Assert.Contains on it fails.
        return [];
    }

    protected static void WaitFor(Func<bool> condition)
    {
        // Checks every 50 ms for up to 20 seconds. Once the deadline passes, the assertion fails
        // the test with "timed out".
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(50);
        }
    }

    public virtual void Dispose()
    {
        // Reverse order deletes later objects first, e.g. a registrar record before the extension
        // it names. The GetByID filter skips objects that are already gone.
        foreach (var o in Enumerable.Reverse(created).Where(o => Ps.GetByID<OMObject>(o.ID) != null))
        {
            if (o is DN dn)
            {
                // Token and audit rows are keyed by the number and are deleted before the DN
                // itself.
                using var tokens = AuthorizationHost.Db.CreateCommand("DELETE FROM private.refresh_tokens WHERE username = $1");
                tokens.Parameters.AddWithValue(dn.Number);
                tokens.ExecuteNonQuery();
                using var audit = AuthorizationHost.Db.CreateCommand("DELETE FROM audit_log WHERE user_name LIKE $1");
                audit.Parameters.AddWithValue("%" + dn.Number + "%");
                audit.ExecuteNonQuery();
            }
            o.Delete();
        }
        foreach (var (name, value) in savedParameters)
        {
            if (value == null) Ps.DeleteParameter(name);
            else Ps.SetParameter(name, value);
        }
        // Deletes signing keys created since the test began, so keys it caused do not remain for
        // later tests.
        using var keys = AuthorizationHost.Db.CreateCommand("DELETE FROM private.jwt_signing_keys WHERE creation_date >= $1");
        keys.Parameters.AddWithValue(Started);
        keys.ExecuteNonQuery();
    }
}
