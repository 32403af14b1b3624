/*
 * Evaluates a parsed element tree to a value. Process dispatches on element type. Literal text
 * returns itself or an unquoted string, and a bracket of several pieces returns their joined text.
 * A path is looked up in the value manager. A call goes by name to a built-in, an operator, a
 * reflected instance method or a custom script function. Every built-in evaluates its arguments by
 * calling Process again, so nested calls and operator trees are evaluated depth first with the
 * same value manager.
 */
using System.Security.Cryptography;
using System.Text;

namespace SolbeTor;

internal class LexEvaluator
{
  private readonly ICustomScript _script;

  public LexEvaluator(ICustomScript script)
  {
    _script = script;
  }

  /// <summary>
  /// isFunctionArgument is true only for arguments of script and instance calls, where bare integer
  /// text becomes an int.
  /// </summary>
  internal object Process(Element element, IValueManager valueManager, bool isFunctionArgument)
  {
    switch (element)
    {
      case StringElement stringElement:
        return ProcessInt(stringElement, isFunctionArgument);
      case ConcatElement concatElement:
        return ProcessInt(concatElement, valueManager, isFunctionArgument);
      case CodeElement codeElement:
        return ProcessInt(codeElement, valueManager);
      case FunctionElement functionElement:
        return ProcessInt(functionElement, valueManager);
      default:
        throw new Exception("Unknown element type: " + element.GetType().Name);
    }
  }

  private static object ProcessInt(StringElement stringElement, bool isFunctionArgument)
  {
    // Example: ' "abc" ' gives abc, and with isFunctionArgument " 42" gives the int 42. Trim('"')
    // strips every leading and trailing quote. Anything else returns the untrimmed original
    // content.
    var content = stringElement.Content?.Trim(' ') ?? string.Empty;
    if (content.StartsWith('"') && content.EndsWith('"'))
    {
      return content.Trim('"');
    }
    if (isFunctionArgument)
    {
      if (int.TryParse(content, out var intContent))
      {
        return intContent;
      }
    }
    return stringElement.Content;
  }

  private string ProcessInt(ConcatElement concatElement, IValueManager valueManager, bool isFunctionArgument)
  {
    var result = new StringBuilder();
    foreach (var element in concatElement.Elements)
    {
      // Each part is appended as text, so the result is a string even when parts are numbers; a
      // null part adds nothing.
      result.Append(Process(element, valueManager, isFunctionArgument));
    }
    return result.ToString();
  }

  private static object ProcessInt(CodeElement codeElement, IValueManager valueManager)
  {
    var path = codeElement.Path;
    // Returns whatever the value manager yields for the path segments, without converting it to
    // text.
    return valueManager.GetByPath(path);
  }

  private static void ThrowArgumentCountException(string name, int count, int referenceCount)
  {
    // Throws only when the counts differ.
    if (count != referenceCount)
    {
      throw new ArgumentException($"Wrong argument count for {name} function: {count} instead of {referenceCount}");
    }
  }

  private object ProcessInt(FunctionElement functionElement, IValueManager valueManager)
  {
    var args = functionElement.Arguments;
    // Instance calls are checked first, so a method whose name matches a built-in still calls the
    // instance method.
    if (functionElement.IsInstanceFunction)
    {
      return InstanceFunction(valueManager, functionElement);
    }

    // Built-in names match case-insensitively, so "IIF" equals "iif", and operators match exactly;
    // script functions receive the original spelling.
    switch (functionElement.Function.ToLowerInvariant())
    {
      case "iif":
        ThrowArgumentCountException(functionElement.Function, args.Count, 3);
        return IIf(valueManager, args[0], args[1], args[2]);
      case "md5":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return Md5(valueManager, args[0]);
      case "base64":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return Base64(valueManager, args[0]);
      case "toint32":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return ToInt32(valueManager, args[0]);
      case "escape":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return UriEscape(valueManager, args[0]);
      case "nolb":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return RemoveLineBreaks(valueManager, args[0]);
      case "limitto":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return LimitTo(valueManager, args[0], args[1]);
      case "concat":
        // concat takes any number of arguments, including none.
        return Concat(valueManager, args);
      case "split":
        ThrowArgumentCountException(functionElement.Function, args.Count, 3);
        return Split(valueManager, args[0], args[1], args[2]);
      case "?":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return IIfQuestion(valueManager, args[0], args[1]);
      case "==":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return Eq(valueManager, args[0], args[1]);
      case "!=":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return NotEq(valueManager, args[0], args[1]);
      case ">":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return More(valueManager, args[0], args[1]);
      case "||":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return Or(valueManager, args[0], args[1]);
      case "&&":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return And(valueManager, args[0], args[1]);
      case "+":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return Plus(valueManager, args[0], args[1]);
      case "-":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return Minus(valueManager, args[0], args[1]);
      case "*":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return Multiply(valueManager, args[0], args[1]);
      case "/":
        ThrowArgumentCountException(functionElement.Function, args.Count, 2);
        return Divide(valueManager, args[0], args[1]);
      case "sum":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return Sum(valueManager, args[0]);
      case "count":
        ThrowArgumentCountException(functionElement.Function, args.Count, 1);
        return Count(valueManager, args[0]);
      default:
        if (_script.HasMethod(functionElement.Function))
        {
          return ScriptFunction(valueManager, functionElement.Function, args);
        }
        else
        {
          throw new ArgumentException("Unknown function: " + functionElement.Function);
        }
    }
  }

  private object InstanceFunction(IValueManager valueManager, FunctionElement functionElement)
  {
    // Argument 0 is the target; the rest are evaluated as function arguments, so "3" becomes the
    // int 3.
    var instance = Process(functionElement.Arguments[0], valueManager, false);
    var arr = new object[functionElement.Arguments.Count - 1];
    for (var i = 1; i < functionElement.Arguments.Count; i++)
    {
      arr[i - 1] = Process(functionElement.Arguments[i], valueManager, true);
    }

    // A null target gives null without any call, though the arguments were already evaluated.
    if (instance == null) return null;

    // The method is found by name and the exact runtime types of the arguments: Substring(0, 2)
    // needs Substring(int, int). A null argument is looked up as object: Equals(null) needs Equals(object).
    var method = instance.GetType().GetMethod(functionElement.Function, arr.Select(p => p?.GetType() ?? typeof(object)).ToArray());
    return method.Invoke(instance, arr);
  }

  private object ScriptFunction(IValueManager valueManager, string functionName, List<Element> arguments)
  {
    // Select is deferred, so arguments are evaluated only when Execute enumerates them, and again
    // on each enumeration.
    var args = arguments.Select(a => Process(a, valueManager, true));
    return _script.Execute(functionName, args);
  }

  private object IIf(IValueManager valueManager, Element condition, Element arg1, Element arg2)
  {
    // The condition's text must parse as a boolean ("True", "false"); only the chosen branch is
    // evaluated.
    if (Boolean.Parse(Process(condition, valueManager, false).ToString()))
    {
      return Process(arg1, valueManager, false);
    }
    else
    {
      return Process(arg2, valueManager, false);
    }
  }

  private static string GetMd5Hash(string input)
  {
    var strBytes = Encoding.UTF8.GetBytes(input);
    var data = MD5.HashData(strBytes);
    var sBuilder = new StringBuilder();

    for (var i = 0; i < data.Length; i++)
    {
      // "x2" gives two lowercase hex digits per byte, so the hash is 32 characters.
      sBuilder.Append(data[i].ToString("x2"));
    }
    return sBuilder.ToString();
  }

  private string Md5(IValueManager valueManager, Element arg1)
  {
    return GetMd5Hash(Process(arg1, valueManager, false).ToString());
  }

  private string Base64(IValueManager valueManager, Element arg1)
  {
    // Encoding.ASCII replaces characters outside ASCII with '?' before the Base64 step.
    return Convert.ToBase64String(Encoding.ASCII.GetBytes(Process(arg1, valueManager, false).ToString()));
  }

  private object ToInt32(IValueManager valueManager, Element arg1)
  {
    // The casts truncate toward zero: 2.9 and -2.9 give 2 and -2. Any other type, numeric text
    // included, yields 0.
    object value = Process(arg1, valueManager, false);
    if (value is double d)
      return (int)d;
    if (value is float f)
      return (int)f;
    if (value is int i)
      return i;
    if (value is decimal m)
      return (int)m;
    if (value is long l)
      return (int)l;
    return 0;
  }

  private string UriEscape(IValueManager valueManager, Element arg1)
  {
    return Uri.EscapeDataString(Process(arg1, valueManager, false) as string);
  }

  private string RemoveLineBreaks(IValueManager valueManager, Element arg1)
  {
    // Removes line feeds, carriage returns and double quotes.
    return (Process(arg1, valueManager, false) as string).Replace("\n", "").Replace("\r", "").Replace("\"", "");
  }

  private string LimitTo(IValueManager valueManager, Element arg1, Element arg2)
  {
    var str = (Process(arg1, valueManager, false) as string);
    // The limit arrives as text because this argument is not evaluated as a function argument.
    // "abcdef" with "3" gives "abc", and a shorter string is returned as is.
    var limit = Int32.Parse(Process(arg2, valueManager, false) as string);
    if (str.Length < limit) return str;
    return str.Substring(0, limit);
  }

  private string Split(IValueManager valueManager, Element arg1, Element arg2, Element arg3)
  {
    var str = Process(arg1, valueManager, false).ToString();
    var separator = Process(arg2, valueManager, false).ToString();
    var index = Int32.Parse(Process(arg3, valueManager, false).ToString());
    // Example: "a;b;c" with ";" and "1" gives "b"; an index past the last part gives an empty
    // string.
    var splitData = str.Split([separator], StringSplitOptions.None);
    if (index >= splitData.Length) return string.Empty;
    return splitData[index];
  }

  private string Concat(IValueManager valueManager, List<Element> args)
  {
    return string.Concat(args.Select(arg => Process(arg, valueManager, false)?.ToString()));
  }

  private object IIfQuestion(IValueManager valueManager, Element condition, Element choose)
  {
    // RpnInfixModifier turns "c ? a : b" into ?(c, :(a, b)), so the second operand must be the ":"
    // node holding both branches.
    if (!(choose is FunctionElement func) || func.Function != ":")
      throw new ArgumentException($"Wrong argument of type {choose.GetType().FullName} for conditional operation over argument {condition}");
    return IIf(valueManager, condition, func.Arguments[0], func.Arguments[1]);
  }

  private object Or(IValueManager valueManager, Element arg1, Element arg2)
  {
    // Each side must evaluate to bool. || and && short-circuit, so the second side is evaluated
    // only when the first does not decide.
    return (bool)Process(arg1, valueManager, false) || (bool)Process(arg2, valueManager, false);
  }

  private object And(IValueManager valueManager, Element arg1, Element arg2)
  {
    return (bool)Process(arg1, valueManager, false) && (bool)Process(arg2, valueManager, false);
  }

  private object Eq(IValueManager valueManager, Element arg1, Element arg2)
  {
    // Compares text forms, so 5 and "5" are equal, two nulls are equal, and null differs from "".
    return Process(arg1, valueManager, false)?.ToString() == Process(arg2, valueManager, false)?.ToString();

  }

  private object NotEq(IValueManager valueManager, Element arg1, Element arg2)
  {
    return Process(arg1, valueManager, false)?.ToString() != Process(arg2, valueManager, false)?.ToString();
  }

  private bool More(IValueManager valueManager, Element arg1, Element arg2)
  {
    var o1 = Process(arg1, valueManager, false);
    var o2 = Process(arg2, valueManager, false);
    return Utils.Greater(o1, o2);
  }

  private object Plus(IValueManager valueManager, Element arg1, Element arg2)
  {
    var o1 = Process(arg1, valueManager, false);
    var o2 = Process(arg2, valueManager, false);
    return Utils.Plus(o1, o2);
  }

  private object Minus(IValueManager valueManager, Element arg1, Element arg2)
  {
    var o1 = Process(arg1, valueManager, false);
    var o2 = Process(arg2, valueManager, false);
    return Utils.Minus(o1, o2);
  }

  private object Multiply(IValueManager valueManager, Element arg1, Element arg2)
  {
    var o1 = Process(arg1, valueManager, false);
    var o2 = Process(arg2, valueManager, false);
    return Utils.Multiply(o1, o2);
  }

  private object Divide(IValueManager valueManager, Element arg1, Element arg2)
  {
    var o1 = Process(arg1, valueManager, false);
    var o2 = Process(arg2, valueManager, false);
    return Utils.Divide(o1, o2);

  }

  private object Sum(IValueManager valueManager, Element arg1)
  {
    // A bare name such as sum(Lines.Amount) parses as literal text; converting it to a path turns
    // it into a lookup.
    if (arg1 is StringElement)
    {
      arg1 = ((StringElement)arg1).ToCodeElement();
    }
    var aggregatable = (IAggregatable)Process(arg1, valueManager, false);
    // Starts from null and folds each value with Utils.Plus, so an empty set returns null.
    object sum = null;
    foreach (var o in aggregatable.Values)
    {
      sum = Utils.Plus(sum, o);
    }
    return sum;
  }

  private int Count(IValueManager valueManager, Element arg1)
  {
    if (arg1 is StringElement)
    {
      arg1 = ((StringElement)arg1).ToCodeElement();
    }
    var aggregatable = (IAggregatable)Process(arg1, valueManager, false);
    // Count() walks the whole value sequence.
    return aggregatable.Values.Count();
  }
}
