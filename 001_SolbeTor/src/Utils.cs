/*
 * Converts loosely typed values to a type named by a string and performs arithmetic and comparison
 * on mixed boxed values. Cast resolves the type through a shared cache, and Greater uses Cast to
 * bring the right operand to the left operand's runtime type before comparing. Plus, Divide and
 * Multiply handle common primitives directly and otherwise call the left operand's public static
 * operator method by name. Minus is built from Neg and Plus.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace SolbeTor;
/// <summary>
/// Utils class for common operations with fail-safe checks and exceptions
/// </summary>
public static class Utils
{
    /// <summary>
    /// Caches every lookup, including names that resolve to null, so each name is resolved only
    /// once and concurrent callers share the result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Type?> _typesCache = new();

    public static Type? GetType(string type)
    {
        // Type.GetType finds types in the calling assembly or core library by full name; other
        // types need an assembly-qualified name.
        return _typesCache.GetOrAdd(type, Type.GetType);
    }

    /// <summary>
    /// Casts value to data type
    /// </summary>
    /// <param name="value"></param>
    /// <param name="dataType"></param>
    /// <returns></returns>
    public static object? Cast(object? value, string dataType)
    {
        // The IEnumerable name skips type lookup, and null passes through unchanged.
        if (dataType == nameof(IEnumerable))
        {
            return (IEnumerable)value!;
        }

        var type = GetType(dataType)!;

        if (value == null)
        {
            // A null value becomes the type's default, such as 0 for Int32 or null for reference
            // types.
            return GetDefaultValue(type);
        }

        if (type == typeof(string))
        {
            return value.ToString();
        }

        if (type == typeof(TimeSpan))
        {
            if (value is TimeSpan span)
            {
                return span;
            }

            // TimeSpan.Parse throws FormatException on text it cannot read, including an empty
            // string.
            return TimeSpan.Parse(value.ToString() ?? string.Empty);
        }

        if (type == typeof(DateTime))
        {
            if (value is DateTime dateTime)
            {
                return dateTime;
            }

            var stringValue = value.ToString() ?? string.Empty;

            if (DateTime.TryParse(stringValue, out var result))
            {
                return result;
            }

            // For example, "5m30s" becomes "5m30", splits into "5" and "30", and gives today at
            // 00:05:30.
            var split = stringValue.TrimEnd('s').Split('m');
            return DateTime.Now.Date.AddMinutes(int.Parse(split[0])).AddSeconds(int.Parse(split[1]));
        }

        // This relies on the value implementing IConvertible; otherwise Convert.ChangeType throws.
        return Convert.ChangeType(value, type);
    }

    private static object? GetDefaultValue(Type type)
    {
        // Activator.CreateInstance on a value type returns its zeroed instance.
        if (type.GetTypeInfo().IsValueType)
        {
            return Activator.CreateInstance(type);
        }

        return null;
    }

    /// <summary>
    /// Returns minimum of two objects
    /// </summary>
    /// <param name="o1"></param>
    /// <param name="o2"></param>
    /// <returns></returns>
    public static object? Min(object? o1, object? o2)
    {
        if (o1 == null)
        {
            return o2;
        }

        if (o2 == null)
        {
            return o1;
        }

        // On equal values Greater is false, so ties return o1.
        return Greater(o1, o2) ? o2 : o1;
    }

    /// <summary>
    /// Determines if object 1 is greater than object 2
    /// </summary>
    /// <param name="o1"></param>
    /// <param name="o2"></param>
    /// <exception cref="ArgumentException"></exception>
    /// <returns></returns>
    public static bool Greater(object? o1, object? o2)
    {
        if (o1 == null)
        {
            throw new ArgumentException("o1 is null", nameof(o1));
        }

        var object1 = (IComparable)o1;

        // Converts o2 to o1's runtime type by its full name, so Greater(5, "3") compares 5 with 3
        // and returns true. A null o2 becomes that type's default.
        var object2 = Cast(o2, o1.GetType().FullName!);

        return object1.CompareTo(object2) > 0;
    }

    public static object? Plus(object? o1, object? o2)
    {
        if (o1 == null)
        {
            return o2;
        }
        if (o2 == null)
        {
            return o1;
        }
        if (o1 is byte b)
        {
            // Unboxing requires o2 to be a boxed byte exactly, and adding two bytes yields an int.
            return b + (byte)o2;
        }
        if (o1 is int i)
        {
            // Numeric text on the right is parsed, so 2 + "3" gives 5, not "23"; other text is
            // concatenated.
            if (o2 is string stringVal)
            {
                return int.TryParse(stringVal, out var number) ? i + number : (object)(i + stringVal);
            }
            return i + (int)o2;
        }
        if (o1 is long l)
        {
            return l + (long)o2;
        }
        if (o1 is double d)
        {
            return d + (double)o2;
        }
        if (o1 is string)
        {
            if (o2 is int i2 && int.TryParse((string)o1, out var parsed))
            {
                // Numeric text plus an int is added as numbers: "2" + 3 gives 5; otherwise the
                // operands are concatenated.
                return parsed + i2;
            }

            return o1 + o2.ToString();
        }

        var type = o1.GetType();
        // Only the left operand's type is searched for an operator, and both operands are passed
        // as they are.
        var operatorMethod = type.GetMethod("op_Addition", BindingFlags.Static | BindingFlags.Public);

        if (operatorMethod == null)
        {
            throw new ArgumentException("Unable to sum objects of type " + type.FullName + ".");
        }

        return operatorMethod.Invoke(null, new[] { o1, o2 });
    }

    public static object? Divide(object? o1, object? o2)
    {
        if (o1 == null)
        {
            return null;
        }
        if (o1 is byte b)
        {
            // Integer division truncates, for example 7 / 2 gives 3, and a zero divisor throws
            // DivideByZeroException.
            return (byte)(b / (byte)o2!);
        }
        if (o1 is int i)
        {
            return i / (int)o2!;
        }
        if (o1 is long l)
        {
            return l / (long)o2!;
        }
        if (o1 is double d)
        {
            return d / (double)o2!;
        }
        if (o1 is TimeSpan span)
        {
            // The divisor must be a boxed int; ticks are divided, so 10 seconds divided by 4 gives
            // 2.5 seconds.
            return TimeSpan.FromTicks(span.Ticks / (int)o2!);
        }
        var type = o1.GetType();
        var operatorMethod = type.GetMethod("op_Division", BindingFlags.Static | BindingFlags.Public);

        if (operatorMethod == null)
        {
            throw new ArgumentException("Unable to divide objects of type " + type.FullName + ".");
        }

        return operatorMethod.Invoke(null, new[] { o1, o2 });
    }


    public static object? Multiply(object? o1, object? o2)
    {
        if (o1 == null)
        {
            return null;
        }

        if (o1 is byte b)
        {
            return (byte)(b * (byte)o2!);
        }
        if (o1 is int i)
        {
            return i * (int)o2!;
        }
        if (o1 is long l)
        {
            return l * (long)o2!;
        }
        if (o1 is double d)
        {
            return d * (double)o2!;
        }

        if (o1 is TimeSpan span)
        {
            return TimeSpan.FromTicks(span.Ticks * (int)o2!);
        }

        var type = o1.GetType();
        var operatorMethod = type.GetMethod("op_Multiply", BindingFlags.Static | BindingFlags.Public);

        if (operatorMethod == null)
        {
            throw new ArgumentException("Unable to divide objects of type " + type.FullName + ".");
        }

        return operatorMethod.Invoke(null, new[] { o1, o2 });
    }

    public static object? Minus(object? o1, object? o2)
    {
        if (o2 == null)
        {
            return o1;
        }

        // Subtraction is addition of the negated right operand, so Minus(5, 3) is Plus(5, -3),
        // giving 2.
        var o2Neg = Neg(o2);

        return Plus(o1, o2Neg);
    }

    public static object? Neg(object? o)
    {
        if (o == null)
        {
            return null;
        }
        if (o is byte b)
        {
            // Negating a byte yields an int.
            return -b;
        }
        if (o is int i)
        {
            return -i;
        }
        if (o is long l)
        {
            return -l;
        }
        if (o is double d)
        {
            return -d;
        }

        var type = o.GetType();
        // This overload searches public methods taking exactly one parameter of the operand's own
        // type.
        var operatorMethod = type.GetMethod("op_UnaryNegation", new[] { type });

        if (operatorMethod == null)
        {
            throw new ArgumentException("Unable to unary minus object of type " + type.FullName + ".");
        }

        return operatorMethod.Invoke(null, new[] { o });
    }

    public static object? DefaultValue(object? value)
    {
        if (value == null)
        {
            return null;
        }

        var type = value.GetType();

        // Returns a zeroed instance of the value's runtime type for value types, and null for
        // reference types.
        if (type.GetTypeInfo().IsValueType && Nullable.GetUnderlyingType(type) == null)
        {
            return Activator.CreateInstance(type);
        }

        return null;
    }
}
