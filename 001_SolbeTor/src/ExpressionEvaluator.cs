/*
 * Public entry point: parses a template with a caching LexParser, then evaluates the tree with
 * LexEvaluator against a value manager. The parse cache lives as long as this instance.
 */
namespace SolbeTor;

public class ExpressionEvaluator : IExpressionEvaluator
{
  private readonly IValueManager _valueManager;
  private readonly ICustomScript _script;
  private readonly LexParser _lexParser;
  private readonly LexEvaluator _lexProcessor;

  public ExpressionEvaluator(IValueManager valueManager, ICustomScript script)
  {
    _valueManager = valueManager;
    _script = script;
    _lexParser = new LexParser();
    _lexProcessor = new LexEvaluator(_script);
  }

  public object ParseExpression(string expression, bool asExpression = false, IValueManager customManager = null)
  {
    // customManager replaces the default value source for this call only.
    var el = _lexParser.Parse(expression, asExpression);
    return _lexProcessor.Process(el, customManager ?? _valueManager, false);
  }
}
