/*
 * Evaluates scenario expressions through one ExpressionEvaluator, built from the given value
 * manager and script, and can turn escape sequences back into literal characters. ParseExpression
 * and DoReplace map "{{" to "[", "}}" to "]" and "^^" to a double quote, applied in that order.
 * ParseExpressionNoReplace returns the evaluated text unchanged.
 */
using System;
using SolbeTor;

namespace Integration.Crm.Engine;
internal class EscapedExpressionEvaluator
{
    private readonly ExpressionEvaluator _expressionEvaluator;

    public EscapedExpressionEvaluator(IValueManager valueManager, ICustomScript script)
    {
        _expressionEvaluator = new ExpressionEvaluator(valueManager, script);
    }

    /// <summary>
    /// Parses expression and replaces all escape symbols in resulting string
    /// </summary>
    /// <param name="expression">String value to be evaluated.</param>
    /// <param name="asExpression">If <see langword="true"/>, parse expression, as logical expression (expression is "true" , if all <see cref="ExpressionPart.Values"/> are <see cref="ExpressionPart"/> are true, and expression is "false" otherwise)</param>
    /// <param name="customManager">Custom value manager, containing user custom values.</param>
    /// <returns>Returns string, containing value of <see langword="expression"/></returns>
    /// <exception cref="Exception">Thowns sandbox exceptions</exception>
    public string ParseExpression(string expression, bool asExpression = false, IValueManager? customManager = null)
    {
        // A null result, or a null string form of it, makes the whole chain return null; otherwise
        // {{a}}^^x^^ becomes [a]"x".
        return _expressionEvaluator.ParseExpression(expression, asExpression, customManager)?.ToString()?.Replace("{{", "[")?.Replace("}}", "]")?.Replace("^^", "\"");
    }

    /// <summary>
    /// Parses expression without replacing escape symbols in resulting string
    /// </summary>
    /// <param name="expression">String value to be evaluated.</param>
    /// <param name="asExpression">If <see langword="true"/>, parse expression, as logical expression (expression is "true" , if all <see cref="ExpressionPart.Values"/> are <see cref="ExpressionPart"/> are true, and expression is "false" otherwise)</param>
    /// <param name="customManager">Custom value manager, containing user custom values.</param>
    /// <returns>Returns string, containing value of <see langword="expression"/></returns>
    /// <exception cref="Exception">Thowns sandbox exceptions</exception>
    public string ParseExpressionNoReplace(string expression, bool asExpression = false, IValueManager? customManager = null)
    {
        return _expressionEvaluator.ParseExpression(expression, asExpression, customManager)?.ToString();
    }

    public string DoReplace(string expression)
    {
        // Replacements run left to right, so "{{{" becomes "[{". A null expression throws here,
        // unlike the null-propagating chain in ParseExpression.
        return expression.Replace("{{", "[").Replace("}}", "]").Replace("^^", "\"");
    }
}
