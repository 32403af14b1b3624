using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part049;

/// <summary>
/// Shared pieces of the contacts, history, files and meetings tests: parameters set for a test and
/// put back after it, SQL against database_single, waiting for the server to take a change in.
/// </summary>
internal static class Fixtures
{
    public static NpgsqlDataSource Db => MyPhoneHost.Get<NpgsqlDataSource>();

    /// <summary>Sets the parameters; disposing puts the values they had back (or removes them).</summary>
    public static IDisposable Parameters(params (string Name, string Value)[] values)
    {
        var ps = PhoneSystem.Root;
        var old = values.Select(v => (v.Name, Old: ps.GetParameterValue(v.Name))).ToArray();
        foreach (var (name, value) in values) ps.SetParameter(name, value);
        return new Undo(() =>
        {
            foreach (var (name, value) in old)
                if (value != null) ps.SetParameter(name, value);
                else ps.GetParameterByName(name)?.Delete();
        });
    }

    public static async Task<int> Sql(string sql, params object[] args)
    {
        await using var cmd = Db.CreateCommand(sql);
        foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
        return await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<T> Scalar<T>(string sql, params object[] args)
    {
        await using var cmd = Db.CreateCommand(sql);
        foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
        return (T)await cmd.ExecuteScalarAsync();
    }

    /// <summary>Asks again until the answer passes (the server takes configuration changes in on its own thread).</summary>
    public static async Task<T> Until<T>(Func<Task<T>> ask, Func<T, bool> done)
    {
        T last = default;
        for (var i = 0; i < 100; i++)
        {
            last = await ask();
            if (done(last)) return last;
            await Task.Delay(100);
        }
        return last;
    }

    /// <summary>A number of its own for a test (unique in a run and across runs).</summary>
    public static string Number() => "+4930" + Random.Shared.Next(10000000, 99999999);

    sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
