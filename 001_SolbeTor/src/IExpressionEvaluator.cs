namespace SolbeTor;
/// <summary>
/// Parses expressions
/// </summary>
public interface IExpressionEvaluator
{
    /// <summary>
    /// parses string expressions into value
    /// </summary>
    /// <param name="expression"></param>
    /// <param name="asExpression"></param>
    /// <param name="customManager">Gets values for named arguments</param>
    /// <returns></returns>
    object? ParseExpression(string expression, bool asExpression = false, IValueManager? customManager = null);
}
