/*
 * Keeps a thread-safe map from each script's DN to a static factory method, plus counters.
 * UpdateScript either unloads a loaded DN when given empty code, or compiles the code under a
 * namespace-safe form of the DN. On success it stores the script base type's public static
 * createNew under the original DN. In both compile outcomes it turns the diagnostics into a report
 * with the source line and a caret marker. GetInstance invokes the stored factory for a call.
 * Counters change through Interlocked and are read live through CompilationStatistics, and
 * instance counts are published through an event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace CallFlow;
/// <summary>
/// Hosts the call flow scripts:
/// - compiles the script code into in-memory assemblies
/// - keeps the factory method of every loaded script by its DN
/// - creates handler instances of the scripts for calls
/// </summary>
public static partial class ScriptingHost
{
    /// <summary>
    /// Keyed by the DN as given, not by the substituted namespace name.
    /// </summary>
    static readonly ConcurrentDictionary<string, MethodInfo> scripts = new ConcurrentDictionary<string, MethodInfo>();
    /// <summary>
    /// Shared with Compiler.Compile, which only increments it, so every compile gets a fresh
    /// suffix.
    /// </summary>
    static long currentSctiptID;
    /// <summary>
    /// Counters are changed only through Interlocked calls; volatile reads give the statistics
    /// their current values.
    /// </summary>
    static volatile int _CompilationAttempts;
    static volatile int _Failures;
    static volatile int _TotalLoaded;
    internal static volatile int _ActiveScriptInstances;
    static volatile int _TryLoadAssembly;

    static int Active => scripts.Count;

    /// <summary>
    /// Receives the instance count after each change.
    /// </summary>
    public static event Action<int> OnScriptInstanceCount;
    internal static void FireScriptIntanceCreated()
    {
        // Passing the value Increment returns gives handlers the count produced by this change,
        // even with concurrent calls.
        OnScriptInstanceCount?.Invoke(Interlocked.Increment(ref _ActiveScriptInstances));
    }
    
    internal static void FireScriptIntanceDestroyed()
    {
        OnScriptInstanceCount?.Invoke(Interlocked.Decrement(ref _ActiveScriptInstances));
    }
    /// <summary>
    /// Runtime statistics of compiling and loading the scripts
    /// </summary>
    public struct CompilationStatistics
    {
        /// <summary>
        /// The struct holds no data: every property reads the static counters when called, so two
        /// reads of one value can differ.
        /// </summary>
        public int CompilationAttempts           => _CompilationAttempts;
        public int TotalLoaded                   => _TotalLoaded;
        public int FailedCompilationAttempts     => _Failures;
        public int Active                        => scripts.Count;
        public int AssemblyLoadRequests          => _TryLoadAssembly;
        public int ActiveScriptInstances         => _ActiveScriptInstances;

        public override string ToString() => $"\nActive={Active}\nTotalLoaded={TotalLoaded}\nCompilationAttempts={CompilationAttempts}({FailedCompilationAttempts} failed)\nAssemblyLoadRequests={AssemblyLoadRequests}\nActiveScriptInstances={ActiveScriptInstances}\n";


    }
    /// <summary>
    /// Retrieve runtime stats
    /// </summary>
    public static CompilationStatistics GetCompilationStatistics() => new CompilationStatistics();


    public static string[] AssemblyLoadReport() => Compiler.AssemblyLoadReport; 

    /// <summary>
    /// Adds builtIn scripts that are not available in the Scripts dir
    /// </summary>
    public static void AddBuiltInScript(string builtInDN, MethodInfo createNew) => scripts.AddOrUpdate(builtInDN, createNew, (x, y) => createNew);
    /// <summary>
    /// Removes (and unloads the script) by a given dn - useful to clean up if the script is deleted from the pbx
    /// </summary>
    public static bool RemoveBuiltInScript(string builtInDN)
    {
        // Only drops the map entry; _TotalLoaded is left unchanged here.
        return scripts.TryRemove(builtInDN, out _);
    }

    /// <summary>
    /// Adds/updates a script name, source code
    /// </summary>
    public static bool UpdateScript(string scriptNameDN, string code, out EmitResult CompilationResult, out string report, out List<string> referenced_assemblies)
    {
        referenced_assemblies = new List<string>();
        // Each char maps through substituteNamespace, for example "*100#" becomes "_star100hash"
        // and "+1" becomes "_plus1".
        var substitutedscriptNameDN = substituteNamespace(scriptNameDN);

        MethodInfo createNew;
        // The unload path applies only to a DN that is already loaded; empty code for an unknown
        // DN goes on to Compile, finds no namespace, and ends as "Invalid Script structure" with
        // false.
        if (scripts.TryGetValue(scriptNameDN, out createNew))
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                //We could've gotten the request to just drop/remove a compiled assembly
                if (scripts.TryRemove(scriptNameDN, out _))
                {
                    // Decremented only if this call actually removed the entry, so a concurrent
                    // removal is not counted twice.
                    Interlocked.Decrement(ref ScriptingHost._TotalLoaded);
                }

                CompilationResult = null;
                report = "Unloaded";
                return true;
            }
        }
        
        // Counted before compiling, so structure rejections count as attempts too.
        Interlocked.Increment(ref ScriptingHost._CompilationAttempts);

        Assembly assembly = Compiler.Compile(substitutedscriptNameDN, code, out CompilationResult, out var className, out var after, out var shift);
        if (assembly != null)
        {
            // The rewritten namespace equals the assembly name, so DN "100" on its seventh compile
            // with class MyScript resolves "_100_7.MyScript".
            Type type = assembly.GetType(assembly.GetName().Name + "." + className);
            // createNew is taken from the script class's base type; replacing the entry makes
            // later GetInstance calls use the new assembly.
            var factory = type.BaseType.GetMethod("createNew", BindingFlags.Public | BindingFlags.Static);
            if (scripts.TryAdd(scriptNameDN, factory))
                Interlocked.Increment(ref _TotalLoaded);
            else
                scripts[scriptNameDN] = factory;

            // Sorted by line, then column; a successful compile can still report warnings.
            var diagnostics = CompilationResult
                .Diagnostics.OrderBy(x => x.Location.GetLineSpan().StartLinePosition.Line)
                .ThenBy(x => x.Location.GetLineSpan().StartLinePosition.Character)
                .Select(codeIssue =>
                {
                    //shift the span to compensate for the rewritten namespace
                    var location = codeIssue.Location;
                    // Spans starting at or after the renamed name move by shift: with after 17 and
                    // shift 3, a start of 40 becomes 43 and a start of 5 stays.
                    var shiftedSpan = new TextSpan(location.SourceSpan.Start + (location.SourceSpan.Start < after ? 0 : shift), location.SourceSpan.Length);
                    // Location.None has no source tree, so only the header line is built;
                    // otherwise the source line follows, then spaces up to the column and one '^'
                    // per character of the span.
                    var issue = location == Location.None
                    ? $":{shiftedSpan}{codeIssue.Severity.ToString().First()}{location.GetLineSpan()}: {codeIssue.Severity} {codeIssue.Id}: {codeIssue.GetMessage()}\n"
                    : $":{shiftedSpan}{codeIssue.Severity.ToString().First()}{location.GetLineSpan()}: {codeIssue.Severity} {codeIssue.Id}: {codeIssue.GetMessage()}\n" +
                        $"{location.SourceTree.GetText().Lines[location.GetLineSpan().StartLinePosition.Line]}\n" +
                        $"{new string(' ', location.GetLineSpan().StartLinePosition.Character) + new string('^', location.SourceTree.GetText().GetSubText(location.SourceSpan).ToString().Length)}";
                    return issue;
                });
            report = string.Join("\n", diagnostics);
            // Names of the assemblies the emitted code actually references.
            referenced_assemblies.AddRange(assembly.GetReferencedAssemblies().Select(x=>x.Name));
            
            return true;
        }
        else
        {
            // Structure rejections and failed emits both count as failures.
            Interlocked.Increment(ref ScriptingHost._Failures);
            // A null result means Compile rejected the structure before compiling, so there are no
            // diagnostics to format.
            if (CompilationResult != null)
            {
                var diagnostics = CompilationResult
                    .Diagnostics.OrderBy(x => x.Location.GetLineSpan().StartLinePosition.Line)
                    .ThenBy(x => x.Location.GetLineSpan().StartLinePosition.Character)
                    .Select(codeIssue =>
                    {
                        //shift the span to compensate for the rewritten namespace
                        var location = codeIssue.Location;
                        var shiftedSpan = new TextSpan(location.SourceSpan.Start + (location.SourceSpan.Start < after ? 0 : shift), location.SourceSpan.Length);
                        var issue = location == Location.None
                        ? $":{shiftedSpan}{codeIssue.Severity.ToString().First()}{location.GetLineSpan()}: {codeIssue.Severity} {codeIssue.Id}: {codeIssue.GetMessage()}\n"
                        : $":{shiftedSpan}{codeIssue.Severity.ToString().First()}{location.GetLineSpan()}: {codeIssue.Severity} {codeIssue.Id}: {codeIssue.GetMessage()}\n" +
                            $"{location.SourceTree.GetText().Lines[location.GetLineSpan().StartLinePosition.Line]}\n" +
                            $"{new string(' ', location.GetLineSpan().StartLinePosition.Character) + new string('^', location.SourceTree.GetText().GetSubText(location.SourceSpan).ToString().Length)}";
                        return issue;
                    });

                report = string.Join("\n", diagnostics);
            }
            else
            {
                report = "Invalid Script structure" ;
            }
        }
        // Both failure cases leave any previously loaded version of the script in the map.
        return false;
    }

    /// <summary>
    /// Creates a handler instance of the named script for the given call; null if the script is not loaded.
    /// </summary>
    public static ICallHandler GetInstance(ICall theCall ,string scriptName)
    {
        // A miss leaves createNew null, so the null-conditional call returns null without invoking
        // anything.
        scripts.TryGetValue(scriptName, out var createNew);
        // The factory gets the call and the DN object that the phone system configuration returns
        // for the same name.
        return (ICallHandler)createNew?.Invoke(null, new object[]{theCall, SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(scriptName)});
    }

    public static Assembly TryLoadAssembly(string name)
    {
        // Counted for every request, whether or not the load succeeds.
        Interlocked.Increment(ref ScriptingHost._TryLoadAssembly);
        return ScriptingHost.Compiler.LoadAssembly(name);
    }
}                                               
