/*
 * Table of infix operators with their binding priority and operand count, which RpnInfixModifier
 * uses to split text and order operators. A higher priority binds tighter, and every operator here
 * takes two operands.
 */
namespace SolbeTor;

class Operator
{
  public readonly string Sign;

  public readonly byte Priority;

  public readonly byte OperandCount;

  public static readonly Operator[] Operators =
  {
    new Operator("==", 100),
    new Operator("!=", 100),
    new Operator(">=", 100),
    new Operator("<=", 100),
    new Operator(">", 100),
    new Operator("<", 100),
    new Operator("||", 50),
    new Operator("&&", 50),
    new Operator("+", 150),
    new Operator("-", 150),
    new Operator("*", 150),
    new Operator("/", 150),
    new Operator("?", 155),
    new Operator(":", 160)
  };

  public static readonly Dictionary<string, Operator> OperatorsDictionary = Operators.ToDictionary(o => o.Sign);

  /// <summary>
  /// Parentheses come first, and each two-character sign precedes its one-character prefix, so
  /// "&gt;=" is matched before "&gt;".
  /// </summary>
  public static readonly string[] Signs = new List<string> { "(", ")" }.Concat(Operators.Select(s => s.Sign)).ToArray();

  public Operator(string sign, byte priority, byte operandCount = 2)
  {
    Sign = sign;
    Priority = priority;
    OperandCount = operandCount;
  }
}
