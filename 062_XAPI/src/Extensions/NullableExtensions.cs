/*
 * Reads a nullable value: true and the value when it has one, false and the type's default when
 * it is null.
 */
namespace XAPI.Extensions;

public static class NullableExtensions
{
    public static bool DefaultIfNull<T>(this T? value, out T result) where T : struct
    {
        result = value.GetValueOrDefault();
        return value.HasValue;
    }
}
