/*
 * Defines the nodes of the template parse tree and the character-driven state machine that builds
 * them. LexParser feeds each character to the current element's AddChar. The returned result tells
 * the parser's stack what to do next: push a new child, keep going, finish and attach to the
 * parent, finish and re-feed the character, or finish and start a sibling. The returned element
 * becomes current. Plain text accumulates in StringElement, and a bracket opens a ConcatElement
 * whose first character starts a path (CodeElement). A path followed by "(" becomes a
 * FunctionElement that collects raw argument text and parses each argument recursively, and a dot
 * after a completed call becomes a MethodElement that turns into an instance call.
 */
namespace SolbeTor;

internal abstract class Element
{
  protected LexParser _parser;
  public Element(LexParser parser)
  {
    _parser = parser;
  }

  /// <summary>
  /// Returns the next parser action and the element that becomes current; that element may differ
  /// from the one on the parser's stack top.
  /// </summary>
  public abstract Tuple<ElementProcessingResult, Element> AddChar(char c);
  public abstract void AddChild(Element current);
}

internal class ConcatElement : Element
{
  private readonly bool _isExpression;
  private readonly bool _isCode;

  public IList<Element> Elements
  {
    get { return _elements.AsReadOnly(); }
  }

  private readonly List<Element> _elements = new List<Element>();

  public ConcatElement(LexParser parser, bool isExpression, bool isCode) : base(parser)
  {
    _isExpression = isExpression;
    _isCode = isCode;
  }

  public override void AddChild(Element element)
  {
    if (element != null)
    {
      _elements.Add(element);
    }
  }

  public override Tuple<ElementProcessingResult, Element> AddChar(char c)
  {
    // Opens a nested bracket whose first character starts a path.
    if (c == '[')
    {
      return new Tuple<ElementProcessingResult, Element>(
          ElementProcessingResult.New, new ConcatElement(_parser, true, true));
    }
    if (c == ']')
    {
      // Outside brackets a lone "]" has nothing to close.
      if (!_isExpression)
        throw new ArgumentException("Unexpected closing bracket");
      // A bracket with one child collapses to that child; several children in an expression are
      // reordered into an operator tree.
      return new Tuple<ElementProcessingResult, Element>(
          ElementProcessingResult.Finish, LexParser.ProcessConcatElement(this, _isExpression));
    }
    // A dot after a completed child inside brackets starts a method call on that child, e.g.
    // "[f(x).Trim()]"; the child leaves this list and becomes the call's target. Dots inside a
    // path never get here because CodeElement consumes them.
    if ((c == '.') && (_elements.Count != 0) && _isExpression)
    {
      var el = _elements.Last();
      _elements.Remove(el);
      return new Tuple<ElementProcessingResult, Element>(
          ElementProcessingResult.New, new MethodElement(_parser, el));
    }
    // Only the first character in a bracket starts a path; later characters become literal pieces,
    // which RpnInfixModifier splits at operators.
    if (_isCode && (_elements.Count == 0))
    {
      return new Tuple<ElementProcessingResult, Element>(
          ElementProcessingResult.New, new CodeElement(_parser, c.ToString()));
    }
    return new Tuple<ElementProcessingResult, Element>(
        ElementProcessingResult.New, new StringElement(_parser, c.ToString()));
  }
}

internal class StringElement : Element
{
  private string _content;

  public StringElement(LexParser parser, string content) : base(parser)
  {
    _content = content;
  }

  public override Tuple<ElementProcessingResult, Element> AddChar(char c)
  {
    // A bracket ends this text piece: the parser attaches this piece to its parent and pushes the
    // new bracket in one step.
    if (c == '[')
    {
      return new Tuple<ElementProcessingResult, Element>(
          ElementProcessingResult.FinishAndNew, new ConcatElement(_parser, true, true));
    }
    _content += c;
    return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Continue, this);
  }

  public override void AddChild(Element current)
  {
    throw new NotSupportedException();
  }

  public string Content { get { return _content; } }
  public LexParser Parser { get { return _parser; } }

  internal CodeElement ToCodeElement()
  {
    return new CodeElement(_parser, _content);
  }
}

internal class MethodElement : Element
{
  private string _content;
  private readonly Element _lastElement;

  public MethodElement(LexParser parser, Element lastElement) : base(parser)
  {
    _lastElement = lastElement;
    _content = "";
  }

  public override Tuple<ElementProcessingResult, Element> AddChar(char c)
  {
    // Becomes an instance call whose argument 0 is the target. Continue keeps this MethodElement
    // on the parser stack, and the parser pops it when the call finishes.
    if (c == '(')
    {
      var el = new FunctionElement(_parser, _content, true);
      el.AddChild(_lastElement);
      return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Continue, el);
    }
    _content += c;
    return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Continue, this);
  }

  public override void AddChild(Element current)
  {
    throw new NotSupportedException();
  }
}

internal class CodeElement : Element
{
  private string _content;

  public CodeElement(LexParser parser, string content) : base(parser)
  {
    _content = content;
  }

  public override Tuple<ElementProcessingResult, Element> AddChar(char c)
  {
    if (c == '[')
    {
      // A path cannot contain a nested bracket.
      throw new ArgumentException($"Unable to parse at index {c}: Second opening bracket.");
    }
    if (c == ']')
    {
      // DoubleFinish makes the parser attach this path and feed the same "]" again, so the
      // enclosing bracket closes too.
      return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.DoubleFinish, this);
    }
    if (c == '(')
    {
      // A path followed by "(" is a static call named by the whole text before it, dots included.
      // Continue leaves this CodeElement on the stack; when the call finishes the parser pops it
      // and attaches the call instead.
      return new Tuple<ElementProcessingResult, Element>(
          ElementProcessingResult.Continue, new FunctionElement(_parser, _content, false));
    }
    _content += c;
    return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Continue, this);
  }

  public override void AddChild(Element current)
  {
    throw new NotSupportedException();
  }

  /// <summary>
  /// Example: "Order.Total" gives ["Order", "Total"].
  /// </summary>
  public string[] Path { get { return _content.Split('.'); } }
}

internal class FunctionElement : Element
{
  private string _function;
  private bool _isInstanceFunction;
  private string _currentArgument;
  private List<Element> _arguments;
  /// <summary>
  /// Starts at 1 because the call's opening parenthesis was consumed before this element existed.
  /// </summary>
  private int _bracketsCount = 1;
  private int _sqBracketsCount;
  private bool _isQuote;

  public List<Element> Arguments { get { return _arguments; } }
  public string Function { get { return _function; } }
  public bool IsInstanceFunction { get { return _isInstanceFunction; } }

  public FunctionElement(LexParser parser, string function, bool isInstanceFunction) : base(parser)
  {
    _function = function;
    _isInstanceFunction = isInstanceFunction;
    _arguments = new List<Element>();
  }

  public override Tuple<ElementProcessingResult, Element> AddChar(char c)
  {
    // Inside quotes, commas, brackets and parentheses are ordinary argument text.
    if (c == '"')
    {
      _isQuote = !_isQuote;
      return AddCurrentAndContinue(c);
    }
    if (_isQuote)
    {
      return AddCurrentAndContinue(c);
    }
    if (c == '(')
    {
      _bracketsCount++;
      return AddCurrentAndContinue(c);
    }
    if (c == ')')
    {
      _bracketsCount--;
      if (_bracketsCount == 0)
      {
        // Depth 0 means the call's own closing parenthesis; "f()" ends with no arguments.
        if (!string.IsNullOrEmpty(_currentArgument))
        {
          FlushCurrentArgument();
        }
        return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Finish, this);
      }
      return AddCurrentAndContinue(c);

    }
    // Only commas at the call's own level split arguments, so "f(g(a, b), [x])" yields two
    // arguments.
    if ((c == ',') && (_sqBracketsCount == 0) && (_bracketsCount == 1))
    {
      FlushCurrentArgument();
      return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Continue, this);
    }
    if (c == '[') _sqBracketsCount++;
    else if (c == ']') _sqBracketsCount--;
    return AddCurrentAndContinue(c);
  }

  private Tuple<ElementProcessingResult, Element> AddCurrentAndContinue(char c)
  {
    _currentArgument += c;
    return new Tuple<ElementProcessingResult, Element>(ElementProcessingResult.Continue, this);
  }

  private void FlushCurrentArgument()
  {
    // Each argument is parsed as its own expression through the parser cache, so it may hold
    // paths, calls and operators.
    _arguments.Add(_parser.Parse(_currentArgument, true));
    _currentArgument = "";
  }

  public override void AddChild(Element current)
  {
    // Used for the target of an instance call, which becomes argument 0.
    _arguments.Add(current);
  }
}
