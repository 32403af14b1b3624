/*
 * Contract for resolving a value from a path of segments and for layering another provider on top.
 */
namespace SolbeTor;
/// <summary>
/// Value manager provides tooling to get value for path
/// </summary>
public interface IValueManager
{
    /// <summary>
    /// Determines value in provider by path
    /// Path separated by dot sign
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    object? GetByPath(params string[] path);

    /// <summary>
    /// ValueManager returns a new manager that searches the given provider first, leaving the
    /// original unchanged.
    /// </summary>
    IValueManager With(IValueProvider provider);
}
