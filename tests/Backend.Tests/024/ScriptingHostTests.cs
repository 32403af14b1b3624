/*
 * Drives ScriptingHost from outside: UpdateScript compiles C# source for a DN, GetInstance builds
 * a handler for a ScriptCall, and the tests read back the returned result and log lines. Script
 * builds the source by wrapping a method body in one namespace holding one ScriptBase-derived
 * class, the shape UpdateScript accepts. Each test takes a fresh DN from a shared counter and
 * unloads its script by passing empty code, so the host's static state doesn't leak between tests.
 * The compile statistics, built-in scripts and assembly loading are covered too.
 */
using CallFlow;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part024;

public class ScriptingHostTests
{
    /// <summary>
    /// Random.Next(100, 900) is 100..899, so the counter starts at a multiple of 10 from 1000 to
    /// 8990, and the first Increment gives e.g. 4571. Separate runs are therefore unlikely to reuse
    /// a DN.
    /// </summary>
    private static int next = new Random().Next(100, 900) * 10;

    /// <summary>
    /// With $$ single braces stay literal C# and only {{body}} is interpolated; the body lands
    /// inside StartAsync, so it must end by returning a bool.
    /// </summary>
    private static string Script(string body) => $$"""
        using System.Threading.Tasks;
        using CallFlow;
        namespace MyScripts
        {
            public class Flow : ScriptBase<Flow>
            {
                public override async Task<bool> StartAsync()
                {
        {{body}}
                }
            }
        }
        """;

    [Fact]
    public async Task Compiled_script_runs_for_a_call_on_its_dn_and_sees_the_dn()
    {
        // Yields e.g. "*84571". A real extension is created because the script reads MyDN.Number.
        var number = "*8" + Interlocked.Increment(ref next);
        var ext = PhoneSystem.Root.GetTenant().CreateExtension(number);
        ext.Save();
        try
        {
            // The script logs its DN and returns whether the DN is this extension. refs is
            // expected to list the assemblies the script references.
            var ok = ScriptingHost.UpdateScript(number, Script($"MyCall.Info(\"dn \" + MyDN.Number); return MyDN.Number == \"{number}\";"),
                out var result, out var report, out var refs);
            Assert.True(ok, report);
            Assert.True(result.Success);
            Assert.Contains("PhoneSystem", refs);

            var call = new ScriptCall();
            var handler = ScriptingHost.GetInstance(call, number);
            // GetInstance is expected to store the handler on the call it was given.
            Assert.Same(handler, call.CallHandler);
            handler.Start();
            // WaitAsync caps the wait at 10 s, so a script that never calls Return fails with a
            // TimeoutException instead of hanging.
            Assert.True(await call.Returned.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Contains($"dn {number}", call.Lines);

            // a second compile of the same DN replaces the first (unique namespace each time)
            Assert.True(ScriptingHost.UpdateScript(number, Script("return false;"), out _, out _, out _));
            var second = new ScriptCall();
            ScriptingHost.GetInstance(second, number).Start();
            // A false result shows the second source replaced the first, which returned true.
            Assert.False(await second.Returned.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // In finally so that an assertion failure still unloads the script and deletes the
            // extension.
            ScriptingHost.UpdateScript(number, "", out _, out _, out _);
            ext.Delete();
        }
    }

    [Fact]
    public void Failed_compile_reports_the_line_with_a_caret_and_keeps_the_loaded_script()
    {
        var dn = "9" + Interlocked.Increment(ref next);
        Assert.True(ScriptingHost.UpdateScript(dn, Script("return true;"), out _, out _, out _));
        // Read before the failing compile so the test checks an increase of exactly one, whatever
        // earlier tests counted.
        var failures = ScriptingHost.GetCompilationStatistics().FailedCompilationAttempts;

        var ok = ScriptingHost.UpdateScript(dn, Script("return undefinedName;"), out var result, out var report, out _);

        Assert.False(ok);
        Assert.False(result.Success);
        Assert.Contains("CS0103", report);
        var lines = report.Split('\n');
        // at > 0 requires at least one report line, the error, before the echoed source line.
        var at = Array.FindIndex(lines, l => l.Contains("return undefinedName;"));
        Assert.True(at > 0, report);
        var column = lines[at].IndexOf("undefinedName", StringComparison.Ordinal);
        // The caret line is spaces up to the name's column, then one caret per character. For a
        // column of 24 that is 24 spaces and 13 carets ("undefinedName" has 13 characters).
        Assert.Equal(new string(' ', column) + new string('^', "undefinedName".Length), lines[at + 1]);
        Assert.Equal(failures + 1, ScriptingHost.GetCompilationStatistics().FailedCompilationAttempts);
        // the working script stays loaded
        Assert.NotNull(ScriptingHost.GetInstance(new ScriptCall(), dn));
        ScriptingHost.UpdateScript(dn, "", out _, out _, out _);
    }

    /// <summary>
    /// The three sources: a class with no namespace, one namespace with two classes, and two
    /// namespaces. Each should be refused before compiling, so result stays null, the report is the
    /// fixed text and nothing is loaded for the DN.
    /// </summary>
    [Theory]
    [InlineData("public class A {}")]
    [InlineData("namespace N { public class A {} public class B {} }")]
    [InlineData("namespace N { public class A {} } namespace M { public class B {} }")]
    public void Source_without_one_namespace_holding_one_class_is_rejected_uncompiled(string code)
    {
        var dn = "9" + Interlocked.Increment(ref next);
        Assert.False(ScriptingHost.UpdateScript(dn, code, out var result, out var report, out _));
        Assert.Null(result);
        Assert.Equal("Invalid Script structure", report);
        Assert.Null(ScriptingHost.GetInstance(new ScriptCall(), dn));
    }

    [Fact]
    public void Script_in_a_dotted_namespace_is_compiled()
    {
        var dn = "9" + Interlocked.Increment(ref next);
        // Only the namespace line changes, to a two-part name.
        var code = Script("return true;").Replace("namespace MyScripts", "namespace MyScripts.Office");
        Assert.True(ScriptingHost.UpdateScript(dn, code, out var result, out var report, out _), report);
        Assert.True(result.Success);
        Assert.NotNull(ScriptingHost.GetInstance(new ScriptCall(), dn));
        ScriptingHost.UpdateScript(dn, "", out _, out _, out _);
    }

    [Fact]
    public void Empty_code_unloads_a_loaded_script()
    {
        var dn = "9" + Interlocked.Increment(ref next);
        Assert.True(ScriptingHost.UpdateScript(dn, Script("return true;"), out _, out _, out _));
        var loaded = ScriptingHost.GetCompilationStatistics().TotalLoaded;

        // Whitespace-only code counts as empty. It unloads the script and succeeds, with a null
        // result, the report "Unloaded" and TotalLoaded one lower.
        Assert.True(ScriptingHost.UpdateScript(dn, "  ", out var result, out var report, out _));

        Assert.Null(result);
        Assert.Equal("Unloaded", report);
        Assert.Equal(loaded - 1, ScriptingHost.GetCompilationStatistics().TotalLoaded);
        Assert.Null(ScriptingHost.GetInstance(new ScriptCall(), dn));
    }

    [Fact]
    public async Task Built_in_script_is_instantiated_until_removed_and_a_failing_script_returns_false()
    {
        var dn = "BUILTIN" + Interlocked.Increment(ref next);
        // Registers the static createNew factory of ScriptBase<Throwing> as a MethodInfo;
        // GetInstance should then return a Throwing.
        ScriptingHost.AddBuiltInScript(dn, typeof(ScriptBase<Throwing>).GetMethod(nameof(ScriptBase<Throwing>.createNew)));
        var call = new ScriptCall();
        var handler = ScriptingHost.GetInstance(call, dn);
        Assert.IsType<Throwing>(handler);
        handler.Start();
        // StartAsync throws, and the host is expected to return false and log a line naming the
        // failure and the message "boom".
        Assert.False(await call.Returned.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains(call.Lines, l => l.Contains("failed") && l.Contains("boom"));

        // Removing a registered built-in reports true, and afterwards the DN has no handler.
        Assert.True(ScriptingHost.RemoveBuiltInScript(dn));
        Assert.Null(ScriptingHost.GetInstance(new ScriptCall(), dn));
    }

    [Fact]
    public void Assembly_requests_load_from_the_host_folder_and_are_counted()
    {
        var before = ScriptingHost.GetCompilationStatistics().AssemblyLoadRequests;
        Assert.NotNull(ScriptingHost.TryLoadAssembly("CallFlow"));
        Assert.Null(ScriptingHost.TryLoadAssembly("NoSuchAssembly"));
        // Both the found and the missing assembly count as requests, hence +2.
        Assert.Equal(before + 2, ScriptingHost.GetCompilationStatistics().AssemblyLoadRequests);
        Assert.Contains(ScriptingHost.AssemblyLoadReport(), l => l.StartsWith("CallFlow.CFD - "));
    }

    /// <summary>
    /// The expression body throws synchronously from StartAsync rather than returning a faulted
    /// task.
    /// </summary>
    public class Throwing : ScriptBase<Throwing>
    {
        public override Task<bool> StartAsync() => throw new InvalidOperationException("boom");
    }
}
