using System.Collections.Generic;

namespace SolbeTor;
/// <summary>
/// Allows transforming sql functions into custom transform functions
/// </summary>
public interface ICustomScript
{
    /// <summary>
    /// Detemines if func mathod exists in script
    /// </summary>
    /// <param name="methodName"></param>
    /// <returns></returns>
    bool HasMethod(string methodName);

    /// <summary>
    /// Executes function
    /// </summary>
    /// <param name="methodName"></param>
    /// <param name="argValues"></param>
    /// <returns></returns>
    object? Execute(string methodName, IEnumerable<object?> argValues);
}
