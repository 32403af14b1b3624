/*
 * Checks the template and expression evaluator against a value manager fed from an in-memory
 * dictionary, plus a custom script that records its arguments. Create builds a new manager,
 * provider and script on every call, so arguments one test's script records never show up in
 * another test. A bracketed template is either resolved to a raw value when it stands alone, or
 * joined into text when mixed with other text. Passing asExpression switches to infix evaluation.
 * The tests also fix provider layering, built-in functions, reflected instance calls, error
 * messages and bracket checks.
 */
using SolbeTor;
using Xunit;

namespace Backend.Tests.Part001;

public class ExpressionEvaluatorTests
{
    /// <summary>
    /// A nested Values used as a value lets a dotted path go one level down per segment, as
    /// order.lines.amount does.
    /// </summary>
    private sealed class Values(Dictionary<string, object> map) : IValueProvider
    {
        public bool TryGetValue(string path, out object value) => map.TryGetValue(path, out value);
    }

    /// <summary>
    /// The constructor arguments become the sequence that sum and count read; in Data it holds 3, 4
    /// and 5, giving 12 and 3.
    /// </summary>
    private sealed class Column(params object[] values) : IAggregatable
    {
        public IEnumerable<object> Values => values;
    }

    /// <summary>
    /// Greet is the only name the script accepts, so any name that is neither a built-in nor Greet
    /// ends in the "Unknown function" error.
    /// </summary>
    private sealed class Script : ICustomScript
    {
        public List<object> Received = new();
        public bool HasMethod(string methodName) => methodName == "Greet";
        public object Execute(string methodName, IEnumerable<object> argValues)
        {
            // Received grows across calls on one instance, so the greeting lists every argument
            // seen so far, not only this call's.
            Received.AddRange(argValues);
            return "Hi " + string.Join(" ", Received);
        }
    }

    /// <summary>
    /// The tests only read this shared map; "none" maps to null for the null-target, null-argument
    /// and concat cases.
    /// </summary>
    private static readonly Dictionary<string, object> Data = new()
    {
        ["name"] = "Ann", ["word"] = "abcdef", ["s"] = "a;b;c", ["d"] = 2.9, ["q"] = "a b&c",
        ["lb"] = "a\r\nb\"c", ["n"] = 5, ["a"] = 10, ["b"] = 4, ["c"] = 1, ["none"] = null,
        ["order"] = new Values(new() { ["total"] = 42, ["lines"] = new Values(new() { ["amount"] = new Column(3, 4, 5) }) }),
    };

    /// <summary>
    /// The manager and script come back too, so tests can layer providers or inspect what the
    /// script received.
    /// </summary>
    private static (ExpressionEvaluator, ValueManager, Script) Create()
    {
        var manager = new ValueManager();
        manager.AddProvider(new Values(Data));
        var script = new Script();
        return (new ExpressionEvaluator(manager, script), manager, script);
    }

    private static object Eval(string text, bool asExpression = false) => Create().Item1.ParseExpression(text, asExpression);

    // Job: evaluate a template (lone placeholder keeps its type, mixed text is joined).
    [Fact]
    public void Template_LonePathGivesRawValue_MixedTextGivesString()
    {
        // A lone placeholder yields the int 42 itself, while mixed text turns each value into
        // text.
        Assert.Equal(42, Eval("[order.total]"));
        Assert.Equal("Total: 42 for Ann", Eval("Total: [order.total] for [name]"));
    }

    // Job: evaluate as expression (infix operators, precedence of && below ==).
    [Fact]
    public void Expression_InfixOperatorsGiveBool()
    {
        // The && operator binds looser than > and ==, so this is (5 > 3) && ("Ann" == "Ann").
        Assert.Equal(true, Eval("[n] > 3 && [name] == \"Ann\"", true));
        Assert.Equal("small", Eval("([n] > 9) ? \"big\" : \"small\"", true));
    }

    // Job: parse with cache; the cached tree is evaluated afresh against each call's value manager.
    [Fact]
    public void CachedParse_EvaluatesAgainstEachCustomManager()
    {
        // One evaluator parses the same text three times, and each call must read its own manager
        // rather than a result fixed at the first parse.
        var (evaluator, manager, _) = Create();
        var first = manager.With(new Values(new() { ["name"] = "Bob" }));
        var second = manager.With(new Values(new() { ["name"] = "Eve" }));
        Assert.Equal("Hi Bob", evaluator.ParseExpression("Hi [name]", false, first));
        Assert.Equal("Hi Eve", evaluator.ParseExpression("Hi [name]", false, second));
        // Without a manager argument, the manager given to the constructor is used.
        Assert.Equal("Hi Ann", evaluator.ParseExpression("Hi [name]"));
    }

    // Job: built-in functions.
    [Theory]
    [InlineData("[MD5([name])]", "82e335f7ac0e0e412b2ae15abe662110")]
    [InlineData("[base64([name])]", "QW5u")]
    [InlineData("[toint32([d])]", 2)]
    [InlineData("[escape([q])]", "a%20b%26c")]
    [InlineData("[nolb([lb])]", "abc")]
    [InlineData("[limitto([word], 3)]", "abc")]
    [InlineData("[concat(\"x\", [name], \"y\")]", "xAnny")]
    [InlineData("[split([s], \";\", 1)]", "b")]
    [InlineData("[split(\"a,b\", \",\", 5)]", "")]
    [InlineData("[iif([name] == \"Ann\", \"yes\", [missing])]", "yes")]
    [InlineData("[sum(order.lines.amount)]", 12)]
    [InlineData("[count(order.lines.amount)]", 3)]
    public void BuiltIns(string template, object expected) => Assert.Equal(expected, Eval(template));

    // Job: reflected instance call on a looked-up value or on a call's result; a null target gives null.
    [Fact]
    public void InstanceCall_InvokesPublicMethodByRuntimeArgumentTypes()
    {
        // Substring is found by the runtime int arguments: "Ann" from index 1 for 2 characters
        // gives "nn".
        Assert.Equal("nn", Eval("[[name].Substring(1, 2)]"));
        // The call applies to the base64 result: "QW5u" cut to 2 characters gives "QW".
        Assert.Equal("QW", Eval("[base64([name]).Substring(0, 2)]"));
        // A null target skips the call and yields null instead of throwing.
        Assert.Null(Eval("[[none].Trim()]"));
    }

    // A null argument (a path with no value) still resolves the method.
    [Fact]
    public void InstanceCall_WithNullArgument_ResolvesMethod() => Assert.Equal(false, Eval("[[name].Equals([none])]"));

    // Job: custom script call; integer text arrives as int.
    [Fact]
    public void UnknownName_GoesToCustomScript()
    {
        var (evaluator, _, script) = Create();
        Assert.Equal("Hi Ann 42", evaluator.ParseExpression("[Greet([name], 42)]"));
        // The 42 written in the template must reach the script as an int, not as text.
        Assert.IsType<int>(script.Received[1]);
        var error = Assert.Throws<ArgumentException>(() => evaluator.ParseExpression("[Nope([name])]"));
        Assert.Equal("Unknown function: Nope", error.Message);
    }

    // Job: value resolution: newest provider first, With leaves the original alone, missing segment names the path.
    [Fact]
    public void ValueManager_LayersProvidersAndReportsMissingPath()
    {
        var manager = new ValueManager();
        manager.AddProvider(new Values(Data));
        var layered = manager.With(new Values(new() { ["name"] = "Bob" }));
        Assert.Equal("Bob", layered.GetByPath("name"));
        Assert.Equal("Ann", manager.GetByPath("name"));
        // The path "order" exists but has no "missing" segment, and the message names both the
        // full path and the failing part.
        var error = Assert.Throws<Exception>(() => manager.GetByPath("order", "missing"));
        Assert.Equal("Unknown expression: order.missing. Part: missing.", error.Message);
    }

    [Fact]
    public void Operators_SamePriorityApplyLeftToRight_AndMixIntWithText()
    {
        // Left to right gives (10 - 4) + 1 = 7; grouping from the right would give 10 - 5 = 5.
        Assert.Equal(7, Eval("[a] - [b] + [c]", true));
        // Integer division gives (10 / 4) * 4 = 2 * 4 = 8.
        Assert.Equal(8, Eval("[a] / [b] * [b]", true));
        Assert.Equal(7, Eval("[n] + 2", true));
        // The int 5 and the text "5" compare as equal.
        Assert.Equal(true, Eval("[n] == \"5\"", true));
        Assert.Equal(false, Eval("[n] != \"5\"", true));
    }

    [Fact]
    public void Operators_AfterQuotedSignsAndCalls_AndTextPlusInt()
    {
        // The + inside the quotes is text, not an operator.
        Assert.Equal("a+bAnn", Eval("\"a+b\" + [name]", true));
        // A fresh script with no arguments returns "Hi ", and appending "!" gives "Hi !".
        Assert.Equal("Hi !", Eval("[Greet()] + \"!\"", true));
        Assert.Equal("Page 5", Eval("\"Page \" + [n]", true));
        Assert.Equal("5 pages", Eval("[n] + \" pages\"", true));
    }

    [Fact]
    public void NullValues_AreSkippedByConcat_AndEndAPath()
    {
        // concat drops the null from [none] instead of writing anything for it.
        Assert.Equal("xy", Eval("[concat(\"x\", [none], \"y\")]"));
        // A null value partway along a path stops the lookup with an exception.
        Assert.Throws<Exception>(() => Create().Item2.GetByPath("none", "name"));
    }

    [Fact]
    public void TrailingToStringIsDroppedToALookup() => Assert.Equal(42, Eval("[order.total.ToString()]"));

    /// <summary>
    /// The inner split yields "b,c"; neither that comma nor the quoted one splits concat's
    /// arguments.
    /// </summary>
    [Fact]
    public void QuotedCommasAndNestedCallsStayInOneArgument() =>
        Assert.Equal("b,cAnn", Eval("[concat([split(\"a;b,c\", \";\", 1)], [name])]"));

    [Fact]
    public void WrongArgumentCount_Throws()
    {
        var error = Assert.Throws<ArgumentException>(() => Eval("[limitto([word])]"));
        Assert.Equal("Wrong argument count for limitto function: 1 instead of 2", error.Message);
    }

    /// <summary>
    /// One template has an extra closing bracket, the other a bracket opened inside a path.
    /// </summary>
    [Theory]
    [InlineData("[a]]")]
    [InlineData("[a[b]]")]
    public void MalformedBrackets_FailToParse(string template)
    {
        var error = Assert.Throws<Exception>(() => Eval(template));
        Assert.StartsWith("Unable to parse expression: ", error.Message);
    }
}
