/*
 * Turns the flat children of an expression ConcatElement into a single operator tree. Literal text
 * pieces are first cut at every operator sign and parenthesis outside double quotes, giving
 * operand StringElements and empty FunctionElements. The token list then goes through a
 * shunting-yard pass into postfix order. That postfix list is folded on a stack so each operator
 * FunctionElement receives its operands as Arguments.
 */
using SolbeTor;

namespace CustomFastReport.Lexical;

class RpnInfixModifier
{
  /// <summary>
  /// Non-text children, such as path lookups and completed calls, pass through unchanged as
  /// operands.
  /// </summary>
  public static Element Process(ConcatElement concatElement)
  {
    var modifierElements = new List<Element>();
    foreach (var element in concatElement.Elements)
    {
      if (element is StringElement strElement)
      {
        modifierElements.AddRange(ParseStringElement(strElement));
      }
      else
      {
        modifierElements.Add(element);
      }
    }

    return ProcessElements(modifierElements);
  }

  private static List<Element> ParseStringElement(StringElement element)
  {
    var result = new List<Element>();

    var str = element.Content;
    var quoted = false;

    for (var i = 0; i < str.Length; i++)
    {
      if (str[i] == '"') quoted = !quoted;

      if (quoted) continue;

      // Signs are tried in table order, so at one position a two-character sign such as ">=" wins
      // over ">". Example: "a + b" yields "a ", "+" and " b".
      foreach (var sign in Operator.Signs)
      {
        if (str.IndexOf(sign, i, StringComparison.Ordinal) != i) continue;
        if (i > 0)
        {
          var newStr = str.Substring(0, i);
          if (!string.IsNullOrEmpty(newStr.Trim()))
          {
            result.Add(new StringElement(element.Parser, newStr));
          }
        }
        result.Add(new FunctionElement(element.Parser, sign, false));
        str = str.Substring(i + sign.Length);
        // Resetting to -1 makes the loop rescan the shortened remainder from its start.
        i = -1;
        break;
      }
    }

    var lastString = str;
    if (!string.IsNullOrEmpty(lastString.Trim()))
    {
      result.Add(new StringElement(element.Parser, lastString));
    }
    return result;
  }

  private static Element ProcessElements(List<Element> elements)
  {
    var functionsStack = new Stack<FunctionElement>();
    var processedElements = new List<Element>();

    foreach (var element in elements)
    {
      // Calls that already carry arguments were parsed as real calls and count as operands, not
      // operators.
      if (!(element is FunctionElement functionElement) || functionElement.Arguments.Count > 0 || (GetOperator(functionElement) == null && functionElement.Function != "(" && functionElement.Function != ")")) { processedElements.Add(element); continue; }
      if (functionElement.Function == "(")
      {
        functionsStack.Push(functionElement);
        continue;
      }

      if (functionElement.Function == ")")
      {
        while (functionsStack.Count != 0 && functionsStack.Peek()?.Function != "(")
        {
          processedElements.Add(functionsStack.Pop());
        }

        // Drops the matching "(" without emitting it.
        functionsStack.Pop();
        continue;
      }

      // Equal priority also pops, so operators of one level apply left to right: "a - b + c"
      // becomes a b - c +. "(" has priority 0 here, so no operator ever pops it.
      while (functionsStack.Count != 0 && GetPriority(functionsStack.Peek()) >= GetPriority(functionElement))
      {
        processedElements.Add(functionsStack.Pop());
      }

      functionsStack.Push(functionElement);
    }

    while (functionsStack.Count != 0)
    {
      processedElements.Add(functionsStack.Pop());
    }

    var answerStack = new Stack<Element>();
    for (var i = 0; i < processedElements.Count; i++)
    {
      if (processedElements[i] is FunctionElement funcElem && funcElem.Arguments.Count == 0 && GetOperator(funcElem) != null)
      {
        for (var j = 0; j < GetOperator(funcElem).OperandCount; j++)
        {
          // Inserting at index 0 restores left-to-right operand order; the number of operands
          // taken comes from the Operator table.
          funcElem.Arguments.Insert(0, answerStack.Pop());
        }
      }

      answerStack.Push(processedElements[i]);
    }

    // For a well-formed expression the single element left on the stack is the root.
    return answerStack.Peek();
  }

  private static Operator GetOperator(FunctionElement c)
  {
    Operator.OperatorsDictionary.TryGetValue(c.Function, out var op);
    return op;
  }

  private static int GetPriority(FunctionElement c)
  {
    var op = GetOperator(c);
    return op == null ? 0 : op.Priority;
  }
}
