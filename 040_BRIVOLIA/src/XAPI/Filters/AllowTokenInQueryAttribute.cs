/*
 * Marks classes or methods that accept a token, named access_token by default, from the query or
 * the body.
 */
namespace XAPI.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
public sealed class AllowTokenInQueryAttribute(string name = "access_token", bool isBody = false) : Attribute
{
    public bool IsBody { get; } = isBody;
    public string Name { get; } = name;
}
