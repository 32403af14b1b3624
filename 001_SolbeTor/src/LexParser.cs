/*
 * Parses template text into an element tree and caches it per text and expression flag.
 * ParseInternal keeps a stack of open elements, feeds each character to the current one and
 * applies the action it returns. Elements still open at the end are attached to their parents. A
 * root with one child returns that child, so "[a.b]" evaluates to the raw looked-up value instead
 * of text. Expression roots with several children go through RpnInfixModifier.
 */
using System.Collections.Concurrent;
using CustomFastReport.Lexical;
namespace SolbeTor;

internal class LexParser
{
  private readonly ConcurrentDictionary<Tuple<string, bool>, Element> _elementCache = new ConcurrentDictionary<Tuple<string, bool>, Element>();

  public LexParser()
  {

  }

  static LexParser()
  {
    new LexParser();
  }

  internal Element Parse(string text, bool asExpression)
  {
    var key = new Tuple<string, bool>(text, asExpression);
    // Trees are shared between calls with the same key; under contention ConcurrentDictionary may
    // run the factory more than once but stores one result.
    return _elementCache.GetOrAdd(key, new Func<Tuple<string, bool>, Element>(t => ParseInternal(t.Item1, t.Item2)));
  }

  private Element ParseInternal(string text, bool asExpression)
  {
    try
    {
      if (string.IsNullOrEmpty(text))
      {
        return new StringElement(this, string.Empty);
      }
      text = Simplify(text, asExpression);

      var stack = new Stack<Element>();
      // The root is not a path bracket, so leading characters are literal text.
      stack.Push(new ConcatElement(this, asExpression, false));
      var current = stack.Peek();

      for (var i = 0; i < text.Length; i++)
      {
        var c = text[i];
        var probe = current.AddChar(c);
        current = probe.Item2;
        switch (probe.Item1)
        {
          case ElementProcessingResult.Finish:
          case ElementProcessingResult.DoubleFinish:
            // Pops the stack top, which may be the CodeElement or MethodElement the finished call
            // grew from, then attaches current to the new top.
            var el = stack.Pop();
            el = stack.Peek();
            el.AddChild(current);
            current = stack.Peek();
            if (probe.Item1 == ElementProcessingResult.DoubleFinish)
            {
              // Re-feeds the same character to the parent.
              i--;
              continue;
            }
            break;
          case ElementProcessingResult.FinishAndNew:
            var child = stack.Pop();
            stack.Peek().AddChild(child);
            stack.Push(current);
            break;
          case ElementProcessingResult.New:
            stack.Push(current);
            break;
        }
      }

      while (stack.Count > 1)
      {
        var child = stack.Pop();
        stack.Peek().AddChild(child);
      }
      var concatElement = (ConcatElement)stack.Peek();
      if (concatElement.Elements.Count == 1)
      {
        return concatElement.Elements.First();
      }
      return ProcessConcatElement(concatElement, asExpression);
    }
    catch (Exception ex)
    {
      // Wraps any failure together with the text being parsed.
      throw new Exception("Unable to parse expression: " + text + ".", ex);
    }
  }

  private static string Simplify(string text, bool asExpression)
  {
    const string needle = ".ToString()]";

    if (text.EndsWith(needle, StringComparison.Ordinal))
    {
      // A trailing ".ToString()" before the last bracket is dropped, so "[a.b.ToString()]" becomes
      // the lookup "[a.b]" rather than a call named "a.b.ToString".
      text = text[..^needle.Length] + "]";
    }
    if (asExpression)
    {
      text = text.Trim();
    }

    return text;
  }

  internal static Element ProcessConcatElement(ConcatElement concatElement, bool asExpression)
  {
    if (concatElement.Elements.Count == 1)
    {
      return concatElement.Elements.First();
    }

    if (asExpression)
    {
      return RpnInfixModifier.Process(concatElement);
    }
    else
    {
      return concatElement;
    }
  }
}
